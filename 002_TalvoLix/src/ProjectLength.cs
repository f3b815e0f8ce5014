using Autodesk.Revit.DB;
using System;

namespace TalvoLix;

// Numeric geometry methods always work in Revit feet. This presenter keeps
// labels and parsing in the native Project Units while preserving that core.
sealed class ProjectLength(Units units)
{
    /// <summary>
    /// Units are captured once; later Project Units changes are not seen.
    /// </summary>
    private readonly Units projectUnits = units;

    public string Format(double internalValue) =>
        UnitFormatUtils.Format(projectUnits, SpecTypeId.Length, internalValue, false);

    public double Parse(string text, string field)
    {
        // Trimming lets padded input parse; non-finite results are rejected with the field name in
        // the message.
        if (!UnitFormatUtils.TryParse(projectUnits, SpecTypeId.Length, text.Trim(), out var feet) || double.IsNaN(feet) || double.IsInfinity(feet))
            throw new ArgumentException(field + ": enter a valid length using the current Project Units.");
        return feet;
    }

    /// <summary>
    /// Converts a millimetre default to internal feet, e.g. 300 mm gives about 0.984 ft.
    /// </summary>
    public double DefaultMillimeters(double millimeters) =>
        UnitUtils.ConvertToInternalUnits(millimeters, UnitTypeId.Millimeters);
}
