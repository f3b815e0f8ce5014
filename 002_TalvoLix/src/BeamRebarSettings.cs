/*
 * Holds one immutable set of beam reinforcement options: cover, stirrup zones and spacings, and
 * top, bottom and side bar groups, each with a nullable bar type, start and end hooks, and a
 * count.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

/// <summary>
/// As a positional record, it supports `with` copies that change single options, and its equality
/// compares Zones and Spacings by array reference, not by contents; callers may omit the defaulted
/// trailing parameters.
/// </summary>
internal sealed record BeamRebarSettings(
    double Cover,
    bool Stirrups,
    bool DoubleStirrups,
    RebarBarType? StirrupType,
    RebarHookType? StirrupStartHook,
    RebarHookType? StirrupEndHook,
    int ZoneCount,
    bool ZoneLengths,
    double[] Zones,
    double[] Spacings,
    bool Top,
    RebarBarType? TopType,
    RebarHookType? TopStartHook,
    RebarHookType? TopEndHook,
    int TopCount,
    bool Bottom,
    RebarBarType? BottomType,
    RebarHookType? BottomStartHook,
    RebarHookType? BottomEndHook,
    int BottomCount,
    bool Side,
    RebarBarType? SideType,
    RebarHookType? SideStartHook,
    RebarHookType? SideEndHook,
    int SideCount,
    int StirrupMode = 0,
    int OverlapFactor = 10,
    int MiddleBarCount = 2,
    bool SupportTopBars = true,
    int SupportBarCount = 2,
    int SupportExtensionPercent = 25,
    bool MidspanBottomBars = true,
    int MidspanBarCount = 2,
    int MidspanLengthPercent = 50,
    bool AutoBendOverlaps = true,
    int DistributionStandard = 0,
    RebarMemberMode MemberMode = RebarMemberMode.Simple);
