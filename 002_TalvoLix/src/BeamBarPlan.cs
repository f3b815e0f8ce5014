/*
 * Immutable record that bundles the inputs for one rebar set on a host family instance: the bar
 * curves, normal, style, bar and hook types, and set layout.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System.Collections.Generic;

namespace TalvoLix
{
    /// <summary>
    /// Both termination orientations default to BottomOrLeft when the caller omits them.
    /// </summary>
    internal sealed record BeamBarPlan(
        FamilyInstance Host,
        string Key,
        IList<Curve> Curves,
        XYZ Normal,
        RebarStyle Style,
        RebarBarType Type,
        RebarHookType StartHook,
        RebarHookType EndHook,
        double SetLength,
        double Spacing,
        bool IncludeFirst,
        RebarTerminationOrientation StartOrientation = RebarTerminationOrientation.BottomOrLeft,
        RebarTerminationOrientation EndOrientation = RebarTerminationOrientation.BottomOrLeft);
}
