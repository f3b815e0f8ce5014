// Stand-in for Revit's API: views, sheets, viewports, view types, dimensions and references.
namespace Autodesk.Revit.DB;

public enum ViewFamily { FloorPlan, CeilingPlan, StructuralPlan, Section, ThreeDimensional }

public class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily { get; internal set; }
}

public partial class View : Element
{
    public override string Name { get => base.Name; set => base.Name = Naming.Unique(this, value); }
    internal static T Make<T>(Document doc, ElementId typeId, string name) where T : View, new()
    {
        var view = doc.Add(new T { Category = Category.Get(-3901, "Views"), TypeId = typeId });
        var free = name; for (int i = 1; doc.All.Any(o => o != view && o is View && o.Name == free); i++) free = $"{name} ({i})";
        view.Name = free;
        return view;
    }
}

public partial class ViewPlan : View
{
    public bool CropBoxActive { get; set; }
    public bool CropBoxVisible { get; set; } = true;
    public BoundingBoxXYZ? CropBox { get; set; }
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var level = document.GetElement(levelId) as Level ?? throw new Exceptions.ArgumentException("levelId is not a level.");
        var plan = Make<ViewPlan>(document, viewFamilyTypeId, level.Name);
        plan.LevelId = levelId;
        plan.HostId = levelId;
        return plan;
    }
}

public partial class View3D : View
{
    public bool IsSectionBoxActive { get; set; }
    /// <summary>
    /// The box is neither stored nor applied, whereas Revit sets the view's section box.
    /// </summary>
    public void SetSectionBox(BoundingBoxXYZ box) { }
    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) => Make<View3D>(document, viewFamilyTypeId, "{3D}");
}

public partial class ViewSheet : View
{
    public string SheetNumber { get; set; } = "";
    public BoundingBoxUV Outline { get; } = new(new UV(0, 0), new UV(2.75, 1.95));
    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        var sheet = Make<ViewSheet>(document, ElementId.InvalidElementId, "Unnamed");
        sheet.SheetNumber = Naming.Next(document, "A", e => (e as ViewSheet)?.SheetNumber);
        // The title block is an instance of the given type drawn on the sheet.
        if (document.GetElement(titleBlockTypeId) is FamilySymbol titleBlock)
            document.Add(new FamilyInstance { Category = titleBlock.Category, TypeId = titleBlock.Id, OwnerViewId = sheet.Id });
        return sheet;
    }
}

public partial class Viewport : Element
{
    internal ElementId ViewId = ElementId.InvalidElementId;
    /// <summary>A view may sit on one sheet only, and a sheet may not be placed on a sheet.</summary>
    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View and not ViewSheet
        && !document.All.OfType<Viewport>().Any(v => v.ViewId == viewId);
    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId)) throw new Exceptions.ArgumentException("The view cannot be added to the sheet.");
        var vp = document.Add(new Viewport { ViewId = viewId, Category = Category.Get(-3902, "Viewports") });
        vp.HostId = viewSheetId;
        // The point is ignored and no position is stored, whereas Revit centres the viewport on
        // that point.
        return vp;
    }
    internal override bool DependsOn(HashSet<ElementId> ids) => ids.Contains(ViewId);
}

public class DimensionType : ElementType { }

public partial class Dimension : Element
{
    internal ReferenceArray References = new();
    internal override bool DependsOn(HashSet<ElementId> ids) => References.Any(r => ids.Contains(r.ElementId));
}

public class Reference
{
    public Reference(Element element) { ElementId = element.Id; }
    public ElementId ElementId { get; }
}

public class ReferenceArray : IEnumerable<Reference>
{
    private readonly List<Reference> items = new();
    public void Append(Reference reference) => items.Add(reference);
    internal int Size => items.Count;
    public IEnumerator<Reference> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
