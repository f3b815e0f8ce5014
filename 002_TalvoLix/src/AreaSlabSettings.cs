/*
 * Immutable settings: a topping-concrete flag, main and temperature bar types, and three spacings.
 */
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

internal sealed record AreaSlabSettings(
    bool ToppingConcrete, RebarBarType MainBar, RebarBarType TemperatureBar,
    double OneWayMainSpacing, double OneWayTemperatureSpacing, double TwoWaySpacing);
