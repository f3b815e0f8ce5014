// Stand-in for Revit's API: floors, walls, roofs, openings, materials and layered types.
namespace Autodesk.Revit.DB;

public partial class Floor : Element
{
    internal List<List<XYZ>> Boundary = new();
    /// <summary>Makes a floor from plan loops (the first is the outline); its top sits at its level plus its offset.</summary>
    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        if (document.GetElement(floorTypeId) is not FloorType) throw new Exceptions.ArgumentException("floorTypeId is not a floor type.");
        if (document.GetElement(levelId) is not Level) throw new Exceptions.ArgumentException("levelId is not a level.");
        var floor = document.Add(new Floor { Category = Category.Get(BuiltInCategory.OST_Floors), TypeId = floorTypeId, LevelId = levelId });
        floor.Boundary = profile.Select(loop => loop.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList()).ToList();
        floor.Define(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, StorageType.Double, 0.0);
        floor.Define(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, StorageType.Integer, 0);
        floor.Define(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, null);
        return floor;
    }
    /// <summary>The direction (radians from X) that slab spans run in.</summary>
    public double SpanDirectionAngle { get; set; }
    internal double Top => ((Document.GetElement(LevelId) as Level)?.ProjectElevation ?? 0) + Double(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
    internal double Thickness => Document.GetElement(TypeId)?.Double(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM) ?? 0;
    internal override Solid? Shape()
    {
        double bottom = Top - Thickness;
        // Openings cut in this floor become holes through it.
        var holes = Document.All.OfType<Opening>().Where(o => o.HostId == Id && o.IsRecordedInPlan).Select(o => o.PlanLoop);
        var loops = Boundary.Concat(holes).Select(l => (IList<XYZ>)l.Select(p => new XYZ(p.X, p.Y, bottom)).ToList());
        return Thickness > 0 ? new Solid(loops, new XYZ(0, 0, Thickness)) : null;
    }
}

public partial class FloorType : ElementType
{
    internal CompoundStructure? Structure;
    public CompoundStructure? GetCompoundStructure() => Structure;
}

public class CompoundStructure
{
    internal readonly List<CompoundStructureLayer> Layers = new();
    public IList<CompoundStructureLayer> GetLayers() => Layers.ToList();
}

public class CompoundStructureLayer
{
    internal CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        Width = width; Function = function; MaterialId = materialId;
    }
    public double Width { get; }
    public MaterialFunctionAssignment Function { get; }
    public ElementId MaterialId { get; }
}

public enum MaterialFunctionAssignment { Structure }

public class Material : Element { }

public partial class WallType : ElementType { }

public partial class Wall : Element
{
    internal double Height;
    /// <summary>For tests and the host: a straight wall from its level up by a height, of the document's wall type.</summary>
    public static Wall Create(Document document, Line line, ElementId levelId, double height, bool structural)
    {
        var wall = document.Add(new Wall { Category = Category.Get(BuiltInCategory.OST_Walls), Location = new LocationCurve(line), LevelId = levelId, Height = height });
        wall.TypeId = document.All.OfType<WallType>().First().Id;
        wall.Define(BuiltInParameter.WALL_BASE_CONSTRAINT, StorageType.ElementId, levelId);
        wall.Define(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, StorageType.Integer, structural ? 1 : 0);
        return wall;
    }
    public double Width => Document.GetElement(TypeId)?.Double("Width") ?? 0;
    internal override Solid? Shape()
    {
        if (Location is not LocationCurve { Curve: Line line } || Width <= 0) return null;
        double bottom = ((Document.GetElement(IdParam(BuiltInParameter.WALL_BASE_CONSTRAINT)) as Level)?.ProjectElevation ?? line.GetEndPoint(0).Z);
        double height = Height;
        XYZ p0 = new(line.GetEndPoint(0).X, line.GetEndPoint(0).Y, bottom), p1 = new(line.GetEndPoint(1).X, line.GetEndPoint(1).Y, bottom);
        var side = XYZ.BasisZ.CrossProduct(p1 - p0).Normalize() * (Width / 2);
        return height > 0 ? new Solid(new[] { new List<XYZ> { p0 - side, p1 - side, p1 + side, p0 + side } }, new XYZ(0, 0, height)) : null;
    }
}

public partial class RoofBase : Element
{
    internal Solid? Body;
    /// <summary>For tests and the host: a roof whose body is a profile (e.g. a gable triangle in a vertical plane) extruded along a vector.</summary>
    public static RoofBase Create(Document document, ElementId levelId, IList<XYZ> profile, XYZ extrusion) =>
        document.Add(new RoofBase { LevelId = levelId, Body = new Solid(new[] { profile }, extrusion), Category = Category.Get(-3913, "Roofs") });
    internal override Solid? Shape() => Body;
}

public partial class Opening : Element
{
    internal List<Curve> Curves = new();
    /// <summary>Floor openings and shafts are drawn in plan; beam openings in the beam's vertical plane.</summary>
    internal bool IsRecordedInPlan;
    internal List<XYZ> PlanLoop => Curves.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
}

public static class PartUtils
{
    /// <summary>The stand-in makes no parts, so no element has any.</summary>
    public static bool HasAssociatedParts(Document document, ElementId hostOrLinkElementId) => false;
}
