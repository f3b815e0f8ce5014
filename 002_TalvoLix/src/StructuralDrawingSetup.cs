/*
 * Helpers for the drawing setup command: a transform placed at a given origin, and a view name
 * made unique among the document's views.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

[Autodesk.Revit.Attributes.Transaction(TransactionMode.Manual)]
public sealed partial class StructuralDrawingSetup : IExternalCommand
{
  private sealed class TransformWrapper
  {
    public Transform Value { get; }
    public TransformWrapper(XYZ origin)
    {
      Value = Transform.Identity;
      Value.Origin = origin;
      Value.BasisX = XYZ.BasisX;
      Value.BasisY = XYZ.BasisZ;
      Value.BasisZ = -XYZ.BasisY;
    }
  }

  private static string UniqueViewName(Document doc, string baseName)
  {
    var existing = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name)
      .ToHashSet(StringComparer.OrdinalIgnoreCase);
    string name = baseName;
    int n = 2;
    // Names compare case-insensitively; with "Plan" and "Plan (2)" taken, this yields "Plan (3)".
    while (existing.Contains(name))
      name = $"{baseName} ({n++})";
    return name;
  }
}
