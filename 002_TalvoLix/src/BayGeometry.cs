using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalvoLix;

/// <summary>
/// Plan polygons of the bays between two sets of grid lines, with area and inset helpers.
/// </summary>
static class BayGeometry
{
    /// <summary>
    /// One four-corner polygon (Z = 0) per pair of neighbouring lines in each set. Corners 0-1 and
    /// 3-2 lie on lines of the first set, corners 1-2 and 0-3 on lines of the second set.
    /// </summary>
    public static List<List<XYZ>> BuildBayPolygons(Line[] first, Line[] second)
    {
        var a = Sorted(first); var b = Sorted(second); var bays = new List<List<XYZ>>();
        for (int i = 0; i + 1 < a.Length; i++)
            for (int j = 0; j + 1 < b.Length; j++)
                bays.Add(new List<XYZ> { Corner(a[i], b[j]), Corner(a[i], b[j + 1]), Corner(a[i + 1], b[j + 1]), Corner(a[i + 1], b[j]) });
        return bays;
    }
    /// <summary>
    /// Signed shoelace area in plan: positive for counter-clockwise corners.
    /// </summary>
    public static double PolygonArea(IReadOnlyList<XYZ> points)
    {
        double area = 0;
        for (int i = 0; i < points.Count; i++) { var p = points[i]; var q = points[(i + 1) % points.Count]; area += p.X * q.Y - q.X * p.Y; }
        return area / 2;
    }
    /// <summary>
    /// Moves every edge of a convex polygon inward by <paramref name="inset"/> and returns the
    /// corners where the moved edges meet, in the same order.
    /// </summary>
    public static List<XYZ> OffsetConvexBoundary(List<XYZ> points, double inset)
    {
        // The inward side is left of each edge for counter-clockwise corners, right otherwise.
        var side = PolygonArea(points) >= 0 ? 1 : -1; var n = points.Count;
        XYZ Inward(int i) { var d = (points[(i + 1) % n] - points[i]).Normalize(); return new XYZ(-d.Y, d.X, 0) * (side * inset); }
        return Enumerable.Range(0, n).Select(i =>
        {
            var previous = (i + n - 1) % n;
            return Intersect(points[previous] + Inward(previous), points[i] - points[previous], points[i] + Inward(i), points[(i + 1) % n] - points[i]);
        }).ToList();
    }
    /// <summary>
    /// Lines ordered by their offset across the first line's direction, taken toward +Y (or +X
    /// for lines along X), so the order stays the same whichever way the lines were drawn.
    /// </summary>
    private static Line[] Sorted(Line[] lines)
    {
        var d = lines[0].Direction;
        if (d.Y < -1e-9 || (Math.Abs(d.Y) <= 1e-9 && d.X < 0)) d = -d;
        var normal = new XYZ(-d.Y, d.X, 0);
        return lines.OrderBy(line => normal.DotProduct(line.GetEndPoint(0))).ToArray();
    }
    private static XYZ Corner(Line a, Line b) => Intersect(a.GetEndPoint(0), a.Direction, b.GetEndPoint(0), b.Direction);
    /// <summary>
    /// Plan intersection of the unbounded lines p + t·u and q + s·v; parallel lines have none.
    /// </summary>
    private static XYZ Intersect(XYZ p, XYZ u, XYZ q, XYZ v)
    {
        var det = u.X * v.Y - u.Y * v.X;
        if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("Parallel grid lines do not meet.");
        var t = ((q.X - p.X) * v.Y - (q.Y - p.Y) * v.X) / det;
        return new XYZ(p.X + u.X * t, p.Y + u.Y * t, 0);
    }
}
