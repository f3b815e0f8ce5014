// Stand-in for Revit's API: MEP runs and their connectors, and direct shapes.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>
/// Revit has more connector types, such as Curve and Physical; here every connector is End.
/// </summary>
public enum ConnectorType { End }

public class Connector
{
    internal Connector(XYZ origin) { Origin = origin; }
    internal XYZ Origin { get; }
    public ConnectorType ConnectorType => ConnectorType.End;
    internal MEPCurve Owner = null!;
    /// <summary>Connected when another run of the same kind has an end at the same point.</summary>
    public bool IsConnected => Owner.Document.All.OfType<MEPCurve>().Any(o => o != Owner && o.Category == Owner.Category
        && o.Ends().Any(p => p.DistanceTo(Origin) < 1e-6));
}

public class ConnectorSet : IEnumerable
{
    private readonly List<Connector> items;
    internal ConnectorSet(IEnumerable<Connector> items) { this.items = items.ToList(); }
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public class ConnectorManager
{
    private readonly MEPCurve owner;
    internal ConnectorManager(MEPCurve owner) { this.owner = owner; }
    public ConnectorSet Connectors => new(owner.Ends().Select(p => new Connector(p) { Owner = owner }));
}

/// <summary>A straight pipe, duct, conduit or cable tray run with a square section of its size.</summary>
public partial class MEPCurve : Element
{
    internal double Size;
    /// <summary>For tests and the host: a run of the given category along a line.</summary>
    public static MEPCurve Create(Document document, BuiltInCategory category, Line line, double size, ElementId levelId)
    {
        return document.Add(new MEPCurve { Category = Category.Get(category), Location = new LocationCurve(line), Size = size, LevelId = levelId });
    }
    public ConnectorManager ConnectorManager => new(this);
    internal IEnumerable<XYZ> Ends() => Location is LocationCurve lc ? new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) } : Array.Empty<XYZ>();
    internal override Solid? Shape()
    {
        if (Location is not LocationCurve lc || Size <= 0) return null;
        XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1), d = (p1 - p0).Normalize();
        var side = (Math.Abs(d.Z) > 0.99 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(d).Normalize()) * (Size / 2);
        var up = d.CrossProduct(side).Normalize() * (Size / 2);
        return new Solid(new[] { new List<XYZ> { p0 - side - up, p0 + side - up, p0 + side + up, p0 - side + up } }, p1 - p0);
    }
}

public partial class DirectShape : Element
{
    private List<GeometryObject> shape = new();
    public string ApplicationId { get; set; } = "";
    public string ApplicationDataId { get; set; } = "";
    public static DirectShape CreateElement(Document document, ElementId categoryId) =>
        document.Add(new DirectShape { Category = Category.Get((BuiltInCategory)categoryId.Value) });
    public void SetShape(IList<GeometryObject> shapes) => shape = shapes.ToList();
    /// <summary>
    /// Only the first solid set gives the body and box; Revit uses every geometry object passed to
    /// SetShape.
    /// </summary>
    internal override Solid? Shape() => shape.OfType<Solid>().FirstOrDefault();
}

public static class GeometryCreationUtilities
{
    /// <summary>
    /// No check is made that loops are closed and planar, which Revit checks before it builds the
    /// solid.
    /// </summary>
    public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist) =>
        new(profileLoops.Select(l => (IList<XYZ>)l.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList()), extrusionDir.Normalize() * extrusionDist);
}
