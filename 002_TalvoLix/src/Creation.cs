using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

internal static class Creation
{
    /// <summary>
    /// The active project document, or null when no document is open or it is a family document;
    /// the callers then end as Cancelled.
    /// </summary>
    public static Document? Project(ExternalCommandData data)
    {
        var doc = data.Application.ActiveUIDocument?.Document;
        return doc is null || doc.IsFamilyDocument ? null : doc;
    }

    /// <summary>
    /// Millimetres to Revit's internal feet, e.g. 304.8 mm gives 1 ft.
    /// </summary>
    public static double Millimeters(double millimeters) => millimeters / 304.8;
}
