/*
 * Groups rebar inputs (cover, stirrup bar type, hooks and zones, main bar type and hooks, bar
 * counts, dowel options) into one immutable record built on Revit structural bar and hook types.
 */
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

/// <summary>
/// Record equality compares the Zones and Spacings arrays by reference, not by their contents. The
/// last two parameters default to 0 and Simple, so callers may leave them out.
/// </summary>
internal sealed record ColumnRebarSettings(
    double Cover,
    int StirrupMode,
    int OverlapFactor,
    int MiddleBars,
    RebarBarType StirrupType,
    RebarHookType StirrupStart,
    RebarHookType StirrupEnd,
    int ZoneCount,
    bool ZoneLengths,
    double[] Zones,
    double[] Spacings,
    RebarBarType MainType,
    RebarHookType MainTop,
    RebarHookType MainBottom,
    int BarsX,
    int BarsY,
    bool Dowels,
    int DowelMode,
    RebarBarType DowelType,
    int DowelOverlapFactor,
    int DistributionStandard = 0,
    RebarMemberMode MemberMode = RebarMemberMode.Simple
);
