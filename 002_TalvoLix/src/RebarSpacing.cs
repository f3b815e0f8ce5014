/*
 * Gives maximum tie and bar spacings for columns and foundations under standards 1 and 2, as the
 * smallest of a fixed millimetre cap and limits based on member size and bar size. All inputs and
 * results are in feet.
 */
namespace TalvoLix;

// Named seismic standards. Internal Revit lengths are feet.
static class RebarSpacing
{
    public const double FeetPerMillimeter = 0.0032808398950131233;
    private static double Mm(double value) => value * FeetPerMillimeter;

    /// <summary>
    /// For standard 2, a 300 mm column with 16 mm bars gives min(150, 75, 96) = 75 mm for the first
    /// and last entries and min(300, 150, 192) = 150 mm for the middle one. Other standards return
    /// null.
    /// </summary>
    public static double[] ColumnTieLimits(int standard, double width, double depth, double mainBarDiameter)
    {
        var small = System.Math.Min(width, depth);
        return standard switch
        {
            1 => new[] {
                System.Math.Min(Mm(100), System.Math.Min(small / 4, 6 * mainBarDiameter)), Mm(200),
                System.Math.Min(Mm(100), System.Math.Min(small / 4, 6 * mainBarDiameter)) },
            2 => new[] {
                System.Math.Min(Mm(150), System.Math.Min(small / 4, 6 * mainBarDiameter)),
                System.Math.Min(Mm(300), System.Math.Min(small / 2, 12 * mainBarDiameter)),
                System.Math.Min(Mm(150), System.Math.Min(small / 4, 6 * mainBarDiameter)) },
            _ => null
        };
    }

    public static double FoundationLimit(double requested, int standard, double thickness, double barDiameter)
    {
        return standard switch
        {
            1 => System.Math.Min(Mm(200), System.Math.Min(thickness / 2, 12 * barDiameter)),
            2 => System.Math.Min(Mm(300), System.Math.Min(thickness * 2 / 3, 18 * barDiameter)),
            _ => requested
        };
    }
}
