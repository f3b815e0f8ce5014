using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

/// <summary>
/// ToString gives the list its display text; a null Type stands for a choice with no hook.
/// </summary>
internal sealed record SlabHookOption(string Name, RebarHookType? Type)
{
    public override string ToString() => Name;
}

internal sealed record SlabRebarSettings(
    int System,
    int Standard,
    bool Bottom,
    bool Top,
    RebarBarType BottomType,
    RebarBarType TopType,
    double BottomSpacing,
    double TopSpacing,
    double Cover,
    RebarHookType? StartHook,
    RebarHookType? EndHook);
