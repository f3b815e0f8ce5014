// Stand-in for Revit's API: points, vectors, transforms and boxes.
namespace Autodesk.Revit.DB;

public class XYZ
{
    public static readonly XYZ Zero = new(0, 0, 0), BasisX = new(1, 0, 0), BasisY = new(0, 1, 0), BasisZ = new(0, 0, 1);
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static XYZ operator *(double k, XYZ a) => a * k;
    public static XYZ operator /(XYZ a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public XYZ Negate() => -this;
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; }
    public double DistanceTo(XYZ o) => (this - o).GetLength();
    internal bool IsZeroLength() => GetLength() < 1e-12;
    public override string ToString() => FormattableString.Invariant($"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})");
}

public class Transform
{
    public static Transform Identity => new();
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
}

public class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    internal static BoundingBoxXYZ? Of(IEnumerable<XYZ> points)
    {
        var list = points.ToList();
        if (list.Count == 0) return null;
        return new()
        {
            Min = new(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            Max = new(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)),
        };
    }
}

public class Outline
{
    public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
    /// <summary>
    /// These are internal fields here, while Revit exposes MinimumPoint and MaximumPoint as public
    /// properties.
    /// </summary>
    internal XYZ MinimumPoint, MaximumPoint;
}
