// Stand-in for Revit's API: geometry objects, prism solids with their faces and edges.
using System.Collections;

namespace Autodesk.Revit.DB;

public class GeometryObject { }

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> items;
    internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement geometry;
    internal GeometryInstance(GeometryElement geometry) { this.geometry = geometry; }
    public GeometryElement GetInstanceGeometry() => geometry;
}

/// <summary>
/// Only Fine exists here, whereas Revit's ViewDetailLevel also has Undefined, Coarse and Medium.
/// </summary>
public enum ViewDetailLevel { Fine }

public class Options
{
    public ViewDetailLevel DetailLevel { get; set; }
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

/// <summary>A straight extrusion of planar loops (the first is the outline, the rest are holes).</summary>
public class Solid : GeometryObject
{
    internal readonly List<List<XYZ>> Loops;
    internal readonly XYZ Extrusion;
    private List<Face>? faces;
    private List<Edge>? edges;

    internal Solid(IEnumerable<IList<XYZ>> loops, XYZ extrusion)
    {
        Loops = loops.Select(l => l.ToList()).Where(l => l.Count >= 3).ToList();
        Extrusion = extrusion;
    }

    /// <summary>Builds the faces (bottom, top, one per loop edge) and edges on first use.</summary>
    private void Build()
    {
        if (faces != null) return;
        faces = new(); edges = new();
        if (Loops.Count == 0) return;
        var n = Polygon.Normal(Loops[0]);
        var outward = n.DotProduct(Extrusion) > 0 ? -n : n;
        var top = Loops.Select(l => l.Select(p => p + Extrusion).ToList()).ToList();
        faces.Add(new PlanarFace(outward, Loops));
        faces.Add(new PlanarFace(-outward, top));
        for (int k = 0; k < Loops.Count; k++)
        {
            var loop = Loops[k];
            for (int i = 0; i < loop.Count; i++)
            {
                XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                if (a.DistanceTo(b) < 1e-9) continue;
                var m = (b - a).CrossProduct(Extrusion).Normalize();
                var probe = (a + b) / 2 + m * 1e-4;
                bool inside = Polygon.Contains(loop, probe, n);
                if (k == 0 ? inside : !inside) m = -m;
                faces.Add(new PlanarFace(m, new List<List<XYZ>> { new() { a, b, b + Extrusion, a + Extrusion } }));
                edges.Add(new Edge(Line.CreateBound(a, b)));
                edges.Add(new Edge(Line.CreateBound(a + Extrusion, b + Extrusion)));
                edges.Add(new Edge(Line.CreateBound(a, a + Extrusion)));
            }
        }
    }
    /// <summary>
    /// Faces and Edges are plain sequences here, whereas Revit's Solid returns a FaceArray and an
    /// EdgeArray.
    /// </summary>
    public IEnumerable<Face> Faces { get { Build(); return faces!; } }
    public IEnumerable<Edge> Edges { get { Build(); return edges!; } }
    private double BaseArea => Loops.Count == 0 ? 0 : Polygon.Area(Loops[0]) - Loops.Skip(1).Sum(Polygon.Area);
    public double Volume => Loops.Count == 0 ? 0 : BaseArea * Math.Abs(Extrusion.DotProduct(Polygon.Normal(Loops[0])));
    internal IEnumerable<XYZ> Vertices => Loops.SelectMany(l => l.Concat(l.Select(p => p + Extrusion)));
    internal BoundingBoxXYZ? Box => BoundingBoxXYZ.Of(Vertices);

    /// <summary>The distinct edge directions: those of the loops' edges and the extrusion.</summary>
    private List<XYZ> Directions()
    {
        var found = new List<XYZ> { Extrusion.Normalize() };
        foreach (var l in Loops)
            for (int i = 0; i < l.Count; i++)
            {
                var d = (l[(i + 1) % l.Count] - l[i]).Normalize();
                if (!d.IsZeroLength() && !found.Any(f => Math.Abs(Math.Abs(f.DotProduct(d)) - 1) < 1e-9)) found.Add(d);
            }
        return found;
    }

    /// <summary>Separating-axis test on the convex hulls of two prisms; touching counts as no overlap.</summary>
    internal bool Intersects(Solid other, double tolerance = 1e-6)
    {
        if (Loops.Count == 0 || other.Loops.Count == 0) return false;
        BoundingBoxXYZ p = Box!, q = other.Box!;
        if (p.Max.X <= q.Min.X + tolerance || q.Max.X <= p.Min.X + tolerance || p.Max.Y <= q.Min.Y + tolerance
            || q.Max.Y <= p.Min.Y + tolerance || p.Max.Z <= q.Min.Z + tolerance || q.Max.Z <= p.Min.Z + tolerance) return false;
        var axes = Faces.Concat(other.Faces).OfType<PlanarFace>().Select(f => f.FaceNormal).ToList();
        foreach (var d1 in Directions()) foreach (var d2 in other.Directions())
            { var c = d1.CrossProduct(d2); if (c.GetLength() > 1e-9) axes.Add(c.Normalize()); }
        var a = Vertices.ToList(); var b = other.Vertices.ToList();
        foreach (var axis in axes)
        {
            double amin = a.Min(p => p.DotProduct(axis)), amax = a.Max(p => p.DotProduct(axis));
            double bmin = b.Min(p => p.DotProduct(axis)), bmax = b.Max(p => p.DotProduct(axis));
            if (amax <= bmin + tolerance || bmax <= amin + tolerance) return false;
        }
        return true;
    }
}

public abstract class Face : GeometryObject
{
    public abstract double Area { get; }
    public abstract IList<CurveLoop> GetEdgesAsCurveLoops();
    public abstract BoundingBoxUV GetBoundingBox();
    public abstract XYZ ComputeNormal(UV point);
}

public class PlanarFace : Face
{
    private readonly List<List<XYZ>> loops;
    internal PlanarFace(XYZ normal, List<List<XYZ>> loops) { FaceNormal = normal; this.loops = loops; }
    public XYZ FaceNormal { get; }
    public XYZ Origin => loops[0][0];
    public override double Area => Polygon.Area(loops[0]) - loops.Skip(1).Sum(Polygon.Area);
    public override IList<CurveLoop> GetEdgesAsCurveLoops() => loops.Select(l =>
    {
        var loop = new CurveLoop();
        for (int i = 0; i < l.Count; i++) if (l[i].DistanceTo(l[(i + 1) % l.Count]) > 1e-9) loop.Append(Line.CreateBound(l[i], l[(i + 1) % l.Count]));
        return loop;
    }).ToList();
    /// <summary>
    /// The UV box is fixed at (0,0) to (1,1) for every face here, whereas Revit returns the face's
    /// own parameter range, which grows with the face's size.
    /// </summary>
    public override BoundingBoxUV GetBoundingBox() => new(new UV(0, 0), new UV(1, 1));
    public override XYZ ComputeNormal(UV point) => FaceNormal;
    /// <summary>The nearest point of the face's plane, or null when it falls outside the face.</summary>
    public IntersectionResult? Project(XYZ point)
    {
        var q = point - FaceNormal * (point - Origin).DotProduct(FaceNormal);
        bool onEdge = loops[0].Select((a, i) => (a, b: loops[0][(i + 1) % loops[0].Count])).Any(e =>
        {
            var d = e.b - e.a; double t = Math.Max(0, Math.Min(1, (q - e.a).DotProduct(d) / d.DotProduct(d)));
            return (e.a + d * t).DistanceTo(q) < 1e-6;
        });
        return onEdge || Polygon.Contains(loops[0], q, FaceNormal) ? new IntersectionResult(q) : null;
    }
}

/// <summary>
/// Only the projected point is carried here, whereas Revit's IntersectionResult also gives UVPoint
/// and Distance.
/// </summary>
public class IntersectionResult
{
    internal IntersectionResult(XYZ point) { XYZPoint = point; }
    public XYZ XYZPoint { get; }
}

public class Edge : GeometryObject
{
    private readonly Curve curve;
    internal Edge(Curve curve) { this.curve = curve; }
    public Curve AsCurve() => curve;
}

public class UV
{
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
    public static UV operator +(UV a, UV b) => new(a.U + b.U, a.V + b.V);
    public static UV operator /(UV a, double k) => new(a.U / k, a.V / k);
}

public class BoundingBoxUV
{
    public BoundingBoxUV(UV min, UV max) { Min = min; Max = max; }
    public UV Min { get; }
    public UV Max { get; }
}

/// <summary>Plane polygon helpers (Newell's normal and area, an even-odd inside test).</summary>
internal static class Polygon
{
    private static XYZ Newell(IList<XYZ> p)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < p.Count; i++)
        {
            XYZ a = p[i], b = p[(i + 1) % p.Count];
            x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new XYZ(x, y, z);
    }
    public static XYZ Normal(IList<XYZ> p) => Newell(p).Normalize();
    public static double Area(IList<XYZ> p) => Newell(p).GetLength() / 2;
    public static bool Contains(IList<XYZ> poly, XYZ point, XYZ normal)
    {
        // Project onto the plane's two axes that are least along the normal.
        var ax = Math.Abs(normal.X) >= Math.Abs(normal.Y) && Math.Abs(normal.X) >= Math.Abs(normal.Z) ? 0 : Math.Abs(normal.Y) >= Math.Abs(normal.Z) ? 1 : 2;
        (double, double) P(XYZ q) => ax == 0 ? (q.Y, q.Z) : ax == 1 ? (q.X, q.Z) : (q.X, q.Y);
        var (px, py) = P(point); bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var (xi, yi) = P(poly[i]); var (xj, yj) = P(poly[j]);
            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }
}
