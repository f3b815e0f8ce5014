// Stand-in for Revit's API: lines, arcs and curve collections.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract class Curve : GeometryObject
{
    public abstract XYZ GetEndPoint(int index);
    public abstract double Length { get; }
    /// <summary>Points along the curve, end points included.</summary>
    public abstract IList<XYZ> Tessellate();
    internal abstract Curve Transformed(Func<XYZ, XYZ> map);
}

public class Line : Curve
{
    private readonly XYZ start, end;
    private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
    public static Line CreateBound(XYZ start, XYZ end)
    {
        // This stub rejects only lines shorter than 1e-9 ft. Revit throws for any line shorter
        // than the application's short-curve tolerance, so a line slightly shorter than that
        // tolerance is made here but fails in Revit.
        if (start.DistanceTo(end) < 1e-9) throw new Exceptions.ArgumentException("Curve length is too small.");
        return new Line(start, end);
    }
    public XYZ Origin => start;
    public XYZ Direction => (end - start).Normalize();
    public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
    public override double Length => start.DistanceTo(end);
    public override IList<XYZ> Tessellate() => new List<XYZ> { start, end };
    internal override Curve Transformed(Func<XYZ, XYZ> map) => new Line(map(start), map(end));
}

public class Arc : Curve
{
    private readonly double startAngle, endAngle, radius;
    private readonly XYZ xAxis, yAxis;
    private Arc(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        Center = center; this.radius = radius; this.startAngle = startAngle; this.endAngle = endAngle;
        this.xAxis = xAxis.Normalize(); this.yAxis = yAxis.Normalize();
    }
    public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
    {
        if (Math.Abs(xAxis.Normalize().DotProduct(yAxis.Normalize())) > 1e-9) throw new Exceptions.ArgumentException("xAxis and yAxis are not perpendicular.");
        return new(center, radius, startAngle, endAngle, xAxis, yAxis);
    }
    internal XYZ Center { get; }
    private XYZ At(double angle) => Center + xAxis * (radius * Math.Cos(angle)) + yAxis * (radius * Math.Sin(angle));
    public override XYZ GetEndPoint(int index) => At(index == 0 ? startAngle : endAngle);
    public override double Length => radius * Math.Abs(endAngle - startAngle);
    public override IList<XYZ> Tessellate()
    {
        int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(endAngle - startAngle) / (Math.PI / 24)));
        return Enumerable.Range(0, n + 1).Select(i => At(startAngle + (endAngle - startAngle) * i / n)).ToList();
    }
    internal override Curve Transformed(Func<XYZ, XYZ> map)
    {
        var c = map(Center);
        return new Arc(c, radius, startAngle, endAngle, map(Center + xAxis) - c, map(Center + yAxis) - c);
    }
}

public class CurveLoop : IEnumerable<Curve>
{
    private readonly List<Curve> curves = new();
    public void Append(Curve curve) => curves.Add(curve);
    public double GetExactLength() => curves.Sum(c => c.Length);
    public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : IEnumerable
{
    internal readonly List<Curve> Items = new();
    public void Append(Curve curve) => Items.Add(curve);
    internal int Size => Items.Count;
    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}
