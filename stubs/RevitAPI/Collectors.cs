// Stand-in for Revit's API: element collectors and filters.
using System.Collections;

namespace Autodesk.Revit.DB;

public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document doc;
    /// <summary>
    /// With no test added, the collector yields every element in the document. Revit throws instead
    /// when a collector with no filter applied is iterated or its elements are extracted.
    /// </summary>
    private readonly List<Func<Element, bool>> tests = new();
    public FilteredElementCollector(Document document) { doc = document; }
    private FilteredElementCollector Where(Func<Element, bool> test) { tests.Add(test); return this; }
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
    public IList<Element> ToElements() => this.ToList();
    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
    public Element? FirstElement() => this.FirstOrDefault();
    public int GetElementCount() => this.Count();
    // The elements are listed when enumeration starts, so the caller may change the document while it walks them.
    public IEnumerator<Element> GetEnumerator() => doc.All.Where(e => tests.All(t => t(e))).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class ElementFilter
{
    internal abstract bool Passes(Element e);
    public bool PassesFilter(Element element) => Passes(element);
}

public class ElementClassFilter : ElementFilter
{
    private readonly Type type;
    public ElementClassFilter(Type type) { this.type = type; }
    internal override bool Passes(Element e) => type.IsInstanceOfType(e);
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<BuiltInCategory> categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = new(categories); }
    internal override bool Passes(Element e) => e.Category != null && categories.Contains(e.Category.BuiltInCategory);
}

public class BoundingBoxIntersectsFilter : ElementFilter
{
    private readonly Outline outline;
    public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }
    internal override bool Passes(Element e)
    {
        var b = e.get_BoundingBox(null);
        XYZ lo = outline.MinimumPoint, hi = outline.MaximumPoint;
        return b != null && b.Min.X <= hi.X && lo.X <= b.Max.X && b.Min.Y <= hi.Y && lo.Y <= b.Max.Y && b.Min.Z <= hi.Z && lo.Z <= b.Max.Z;
    }
}

/// <summary>Passes elements whose solid overlaps the given element's solid.</summary>
public class ElementIntersectsElementFilter : ElementFilter
{
    private readonly Element element;
    private readonly Solid? shape;
    public ElementIntersectsElementFilter(Element element) { this.element = element; shape = element.Shape(); }
    internal override bool Passes(Element e)
    {
        if (e.Id == element.Id) return false;
        var a = shape; var b = e.Shape();
        return a != null && b != null && a.Intersects(b);
    }
}
