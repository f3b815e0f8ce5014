using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace TalvoLix
{
    /// <summary>
    /// Positional record with init-only properties; its equality compares the Curves list by
    /// reference, not contents.
    /// </summary>
    internal sealed record RebarPlan(Element Host, string Key, IList<Curve> Curves, XYZ Normal, double SetLength, RebarStyle Style, RebarBarType Type, double Spacing);
}
