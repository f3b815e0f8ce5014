using System;

namespace TalvoLix;

// Small, geometry-independent rules used by the opening window. Keeping them
// pure makes the most likely user mistakes deterministic and unit-testable.
static class OpeningFit
{
    /// <summary>
    /// Clearance is added on every side; a round opening uses width as diameter and ignores height.
    /// </summary>
    public static (bool IsRound, double WidthFt, double HeightFt) Size(
        bool round, double width, double height, double clearance)
    {
        return round
            ? (true, width + 2.0 * clearance, width + 2.0 * clearance)
            : (false, width + 2.0 * clearance, height + 2.0 * clearance);
    }

    // Accepts the exact edge position so a typed value such as 0.300 still
    // opens when a wall centerline is exactly 0.300 plus 300 mm.
    public static bool Fits(double center, double size, double min, double max, double edge)
    {
        // Tolerance keeps an edge-flush opening from failing on floating rounding.
        const double epsilon = 1e-9;
        return center - size / 2.0 >= min + edge - epsilon
            && center + size / 2.0 <= max - edge + epsilon;
    }

    /// <summary>
    /// Returns t with p + t*d on the plane through q with normal n, or null when d is parallel to
    /// the plane.
    /// </summary>
    public static double? LinePlane(double[] p, double[] d, double[] q, double[] n)
    {
        var denominator = d[0] * n[0] + d[1] * n[1] + d[2] * n[2];
        if (Math.Abs(denominator) < 1e-9) return null;
        return ((q[0] - p[0]) * n[0] + (q[1] - p[1]) * n[1] + (q[2] - p[2]) * n[2]) / denominator;
    }
}
