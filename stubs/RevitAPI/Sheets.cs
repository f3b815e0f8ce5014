// Stand-in for Revit's API: section views and the tags placed on elements in a view.
namespace Autodesk.Revit.DB;

public partial class ViewSection : View
{
    /// <summary>The section box: Min and Max in the view's own frame, placed in the model by its Transform.</summary>
    public BoundingBoxXYZ CropBox { get; set; } = new();
    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Section })
            throw new Exceptions.ArgumentException("viewFamilyTypeId is not a section view type.");
        var section = Make<ViewSection>(document, viewFamilyTypeId, "Section");
        section.CropBox = sectionBox;
        return section;
    }
}

public enum TagMode { TM_ADDBY_CATEGORY }

public enum TagOrientation { Horizontal }

/// <summary>An annotation in one view that labels one element; it goes when the view or the element goes.</summary>
public partial class IndependentTag : Element
{
    internal ElementId TaggedId = ElementId.InvalidElementId;
    public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
        TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
    {
        if (document.GetElement(ownerDBViewId) is not View) throw new Exceptions.ArgumentException("ownerDBViewId is not a view.");
        if (document.GetElement(referenceToTag) == null) throw new Exceptions.ArgumentException("The reference is not an element.");
        return document.Add(new IndependentTag
        {
            TaggedId = referenceToTag.ElementId, OwnerViewId = ownerDBViewId, Location = new LocationPoint(pnt),
            Category = Category.Get(-3930, "Tags"),
        });
    }
    internal override bool DependsOn(HashSet<ElementId> ids) => ids.Contains(TaggedId);
}
