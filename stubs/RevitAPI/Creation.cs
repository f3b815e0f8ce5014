// Stand-in for Revit's API: the document's factory for family instances, openings and dimensions.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

public enum eRefFace { CenterY }

public class Document
{
    private readonly DB.Document doc;
    internal Document(DB.Document doc) { this.doc = doc; }

    private FamilyInstance Place(FamilySymbol symbol, Location location, Level level, StructuralType type)
    {
        if (!symbol.IsActive) throw new Exceptions.ArgumentException("The family symbol is not active.");
        var fi = doc.Add(new FamilyInstance { Category = symbol.Category, TypeId = symbol.Id, Location = location, LevelId = level.Id, StructuralType = type });
        fi.Define(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, null);
        return fi;
    }

    /// <summary>A column or footing at a point. A column runs from its level up to the next level (or 10 ft when there is none).</summary>
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        var fi = Place(symbol, new LocationPoint(location), level, structuralType);
        if (structuralType == StructuralType.Column)
        {
            var above = doc.All.OfType<Level>().Where(l => l.ProjectElevation > level.ProjectElevation + 1e-6).OrderBy(l => l.ProjectElevation).FirstOrDefault();
            fi.Define(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, StorageType.ElementId, level.Id);
            fi.Define(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, above?.Id ?? ElementId.InvalidElementId);
            fi.Define(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, location.Z - level.ProjectElevation);
            fi.Define(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0);
        }
        return fi;
    }

    /// <summary>A beam or brace along a curve, its top on the curve.</summary>
    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType) =>
        Place(symbol, new LocationCurve(curve), level, structuralType);

    /// <summary>A floor opening from a plan profile.</summary>
    public Opening NewOpening(Element hostElement, CurveArray profile, bool pickPerpendicularFace) =>
        MakeOpening(hostElement.Id, profile, true, -3910, "Floor Openings");

    /// <summary>A vertical shaft between two levels.</summary>
    public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile)
    {
        var o = MakeOpening(ElementId.InvalidElementId, profile, false, -3911, "Shaft Openings");
        o.LevelId = bottomLevel.Id;
        return o;
    }

    /// <summary>An opening through a beam or other family instance, from a profile in its plane.</summary>
    public Opening NewOpening(Element famInstElement, CurveArray profile, eRefFace iFace) =>
        MakeOpening(famInstElement.Id, profile, false, -3912, "Structural Framing Openings");

    private Opening MakeOpening(ElementId host, CurveArray profile, bool plan, int category, string name)
    {
        if (profile.Size == 0) throw new Exceptions.ArgumentException("The profile is empty.");
        return doc.Add(new Opening { HostId = host, Curves = profile.Items.ToList(), IsRecordedInPlan = plan, Category = Category.Get(category, name) });
    }

    public Dimension NewDimension(View view, Line line, ReferenceArray references)
    {
        if (references.Size < 2) throw new Exceptions.ArgumentException("A dimension needs two references.");
        return doc.Add(new Dimension { References = references, Category = Category.Get(-3905, "Dimensions"), TypeId = doc.DefaultType<DimensionType>(), OwnerViewId = view.Id });
    }
}
