// Stand-in for Revit's API: elements, element types, categories and locations.
namespace Autodesk.Revit.DB;

public partial class Element
{
    private string name = "";
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; } = null!;
    public Category? Category { get; internal set; }
    /// <summary>Its own name, or else (for instances) the name of its type.</summary>
    public virtual string Name { get => name != "" ? name : Document?.GetElement(TypeId)?.Name ?? ""; set => name = value; }
    public Location? Location { get; internal set; }
    public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;
    /// <summary>The element this one is hosted by or depends on; deleting the host deletes it.</summary>
    internal ElementId HostId = ElementId.InvalidElementId;
    internal ElementId TypeId = ElementId.InvalidElementId;
    /// <summary>The view that owns a view-specific element; deleting the view deletes it.</summary>
    internal ElementId OwnerViewId = ElementId.InvalidElementId;
    public ElementId GetTypeId() => CurrentTypeId;
    internal virtual ElementId CurrentTypeId => TypeId;
    public void ChangeTypeId(ElementId typeId) => TypeId = typeId;
    public ICollection<ElementId> GetDependentElements(ElementFilter? filter) =>
        Document.Dependents(Id).Where(e => filter == null || filter.Passes(e)).Select(e => e.Id).ToList();
    /// <summary>Other elements whose deletion deletes this one too.</summary>
    internal virtual bool DependsOn(HashSet<ElementId> ids) => false;

    /// <summary>The element's simple solid (a box or vertical prism), or null when it has no body.</summary>
    internal virtual Solid? Shape() => null;
    public BoundingBoxXYZ? get_BoundingBox(View? view) => Shape()?.Box;
    public GeometryElement? get_Geometry(Options options) => Shape() is { } s ? new GeometryElement(new[] { s }) : null;
}

public class ElementType : Element
{
}

public class Category
{
    private static readonly Dictionary<BuiltInCategory, Category> all = new();
    private Category(BuiltInCategory c, string name) { BuiltInCategory = c; Id = new ElementId(c); Name = name; }
    public ElementId Id { get; }
    public string Name { get; }
    public BuiltInCategory BuiltInCategory { get; }
    /// <summary>The one category object per built-in category; its name spells out the enum name.</summary>
    internal static Category Get(BuiltInCategory c)
    {
        lock (all)
        {
            if (!all.TryGetValue(c, out var cat))
                all[c] = cat = new Category(c, Spell(c.ToString()));
            return cat;
        }
    }
    /// <summary>Categories the code never names: an id outside the enum's members and a plain name.</summary>
    internal static Category Get(int id, string name)
    {
        lock (all)
        {
            var c = (BuiltInCategory)id;
            if (!all.TryGetValue(c, out var cat)) all[c] = cat = new Category(c, name);
            return cat;
        }
    }
    private static string Spell(string s) => System.Text.RegularExpressions.Regex.Replace(s.Replace("OST_", ""), "(?<=[a-z])(?=[A-Z])", " ");
}

public class Location { }

public class LocationPoint : Location
{
    internal LocationPoint(XYZ point, double rotation = 0) { Point = point; Rotation = rotation; }
    public XYZ Point { get; }
    public double Rotation { get; }
}

public class LocationCurve : Location
{
    internal LocationCurve(Curve curve) { Curve = curve; }
    public Curve Curve { get; }
}
