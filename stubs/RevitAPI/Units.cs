// Stand-in for Revit's API: units, their conversion (the internal length unit is the foot) and formatting.
using System.Globalization;

namespace Autodesk.Revit.DB;

public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    internal ForgeTypeId(string typeId, double perInternal = 1, string symbol = "")
    {
        TypeId = typeId; PerInternal = perInternal; Symbol = symbol;
    }
    public string TypeId { get; }
    /// <summary>How many of this unit make one internal unit (foot, square foot, cubic foot).</summary>
    internal double PerInternal { get; }
    internal string Symbol { get; }
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class UnitTypeId
{
    public static ForgeTypeId Millimeters { get; } = new("unit:millimeters", 304.8, "mm");
    public static ForgeTypeId Centimeters { get; } = new("unit:centimeters", 30.48, "cm");
    public static ForgeTypeId Meters { get; } = new("unit:meters", 0.3048, "m");
    public static ForgeTypeId Feet { get; } = new("unit:feet", 1, "ft");
    public static ForgeTypeId FeetFractionalInches { get; } = new("unit:feetFractionalInches", 1, "ft");
    public static ForgeTypeId Inches { get; } = new("unit:inches", 12, "in");
    public static ForgeTypeId FractionalInches { get; } = new("unit:fractionalInches", 12, "in");
    public static ForgeTypeId SquareMeters { get; } = new("unit:squareMeters", 0.3048 * 0.3048, "m²");
    public static ForgeTypeId CubicMeters { get; } = new("unit:cubicMeters", 0.3048 * 0.3048 * 0.3048, "m³");
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("spec:length");
}

public static class UnitUtils
{
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / unitTypeId.PerInternal;
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * unitTypeId.PerInternal;
}

public static class LabelUtils
{
    /// <summary>
    /// Gives the unit's symbol, such as mm, whereas Revit gives the unit's name.
    /// </summary>
    public static string GetLabelForUnit(ForgeTypeId unitTypeId) => unitTypeId.Symbol;
}

public class FormatOptions
{
    private readonly ForgeTypeId unit;
    internal FormatOptions(ForgeTypeId unit) { this.unit = unit; }
    public ForgeTypeId GetUnitTypeId() => unit;
}

/// <summary>A document's display units; lengths show in millimetres unless set otherwise.</summary>
public class Units
{
    internal ForgeTypeId LengthUnit = UnitTypeId.Millimeters;
    /// <summary>
    /// The spec argument is ignored and every spec gets the length unit's options, whereas Revit
    /// returns the options of the spec asked for.
    /// </summary>
    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => new(LengthUnit);
}

public static class UnitFormatUtils
{
    /// <summary>
    /// The spec and forEditing are ignored: every value is formatted as a length, rounded to two
    /// decimals and given no symbol, whereas Revit formats it by the spec's own format options.
    /// </summary>
    public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
        Math.Round(UnitUtils.ConvertFromInternalUnits(value, units.LengthUnit), 2).ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>Reads a number in the display unit, or a number followed by a unit symbol (mm, cm, m, ft, in).</summary>
    public static bool TryParse(Units units, ForgeTypeId specTypeId, string text, out double value)
    {
        value = 0;
        var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^([-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?)\s*([a-zA-Z]*)$");
        if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return false;
        var unit = m.Groups[2].Value switch
        {
            "" => units.LengthUnit,
            "mm" => UnitTypeId.Millimeters,
            "cm" => UnitTypeId.Centimeters,
            "m" => UnitTypeId.Meters,
            "ft" => UnitTypeId.Feet,
            "in" => UnitTypeId.Inches,
            _ => null,
        };
        if (unit == null) return false;
        value = UnitUtils.ConvertToInternalUnits(number, unit);
        return true;
    }
}

public partial class Document
{
    internal Units Units = new();
    public Units GetUnits() => Units;
}
