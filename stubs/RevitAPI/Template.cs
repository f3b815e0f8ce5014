// Stand-in for Revit's API: a new project document and the types a project template would give it.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>
    /// A new project with millimetre units, Level 1 at 0 with its floor plan as the active view, and a
    /// small template set: level, grid, dimension, floor and wall types; column, beam and footing
    /// family types; rebar bar types, hooks and shapes; view family types and a title block.
    /// </summary>
    public Document()
    {
        // Revit's Document has no public constructor, since a project comes from
        // Application.NewProjectDocument. Here constructing a Document builds the project directly
        // and fills it as a template would.
        Create = new Creation.Document(this);
        static double Mm(double v) => v / 304.8;
        T Type<T>(string name, Category category) where T : ElementType, new() => Add(new T { Name = name, Category = category });

        Type<LevelType>("Level Head", Category.Get(-3900, "Levels"));
        Type<ElementType>("Grid Head", Category.Get(BuiltInCategory.OST_Grids));
        Type<DimensionType>("Linear Dimension", Category.Get(-3905, "Dimensions"));
        var concrete = Add(new Material { Name = "Concrete", Category = Category.Get(-3906, "Materials") });
        foreach (var t in new[] { 150, 300 })
        {
            var floorType = Type<FloorType>($"Generic {t}mm", Category.Get(BuiltInCategory.OST_Floors));
            floorType.Define(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, StorageType.Double, Mm(t), readOnly: true);
            floorType.Structure = new CompoundStructure();
            floorType.Structure.Layers.Add(new CompoundStructureLayer(Mm(t), MaterialFunctionAssignment.Structure, concrete.Id));
        }
        var wallType = Type<WallType>("Generic 200mm", Category.Get(BuiltInCategory.OST_Walls));
        wallType.DefineNamed("Width", StorageType.Double, Mm(200));

        FamilySymbol Symbol(Family family, string name, BuiltInCategory category)
        {
            var s = Add(new FamilySymbol { Name = name, Category = Category.Get(category), FamilyId = family.Id });
            return s;
        }
        // A family has no category of its own; its types and instances carry the family's category.
        Family NewFamily(string name) => Add(new Family { Name = name });
        void Section(Family family, BuiltInCategory category, double b, double h)
        {
            var s = Symbol(family, $"{b} x {h}mm", category);
            foreach (var p in new[] { BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, BuiltInParameter.STRUCTURAL_SECTION_COMPOUND_WIDTH })
                s.Define(p, StorageType.Double, Mm(b));
            s.Define(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, StorageType.Double, Mm(h));
            s.DefineNamed("b", StorageType.Double, Mm(b));
            s.DefineNamed("h", StorageType.Double, Mm(h));
        }
        var columns = NewFamily("Concrete-Rectangular-Column");
        Section(columns, BuiltInCategory.OST_StructuralColumns, 300, 300);
        Section(columns, BuiltInCategory.OST_StructuralColumns, 400, 400);
        var beams = NewFamily("Concrete-Rectangular Beam");
        Section(beams, BuiltInCategory.OST_StructuralFraming, 250, 500);
        Section(beams, BuiltInCategory.OST_StructuralFraming, 300, 600);
        var footings = NewFamily("Footing-Rectangular");
        // A pad footing, then a pile (deeper than it is wide).
        foreach (var (side, thickness) in new[] { (1500, 500), (300, 12000) })
        {
            var footing = Symbol(footings, $"{side} x {side} x {thickness}mm", BuiltInCategory.OST_StructuralFoundation);
            footing.DefineNamed("Width", StorageType.Double, Mm(side));
            footing.DefineNamed("Length", StorageType.Double, Mm(side));
            footing.DefineNamed("Thickness", StorageType.Double, Mm(thickness));
        }
        var titleBlocks = NewFamily("A1 metric");
        Symbol(titleBlocks, "A1", BuiltInCategory.OST_TitleBlocks);

        var rebar = Category.Get(-3907, "Structural Rebar Types");
        foreach (var (name, d) in new[] { ("RB9", 9), ("DB10", 10), ("DB12", 12), ("DB16", 16), ("DB20", 20), ("DB25", 25) })
        {
            var bar = Type<RebarBarType>(name, rebar);
            bar.BarModelDiameter = bar.BarNominalDiameter = Mm(d);
        }
        foreach (var (name, style, angle) in new[] { ("Standard - 90 deg.", RebarStyle.Standard, 90), ("Standard - 180 deg.", RebarStyle.Standard, 180), ("Stirrup/Tie - 90 deg.", RebarStyle.StirrupTie, 90), ("Stirrup/Tie - 135 deg.", RebarStyle.StirrupTie, 135) })
        {
            var hook = Type<RebarHookType>(name, rebar);
            hook.Style = style; hook.HookAngle = angle * Math.PI / 180;
        }
        foreach (var (name, segments) in new[] { ("Straight", 1), ("L-Bar", 2), ("U-Bar", 3), ("Stirrup", 4) })
            Type<RebarShape>(name, rebar).Segments = segments;

        foreach (var (name, family) in new[] { ("Floor Plan", ViewFamily.FloorPlan), ("Ceiling Plan", ViewFamily.CeilingPlan), ("Structural Plan", ViewFamily.StructuralPlan), ("Building Section", ViewFamily.Section), ("3D View", ViewFamily.ThreeDimensional) })
            Type<ViewFamilyType>(name, Category.Get(-3901, "Views")).ViewFamily = family;

        Add(new BasePoint { Name = "Project Base Point", Category = Category.Get(-3908, "Project Base Point") });
        Add(new BasePoint { Name = "Survey Point", IsShared = true, Category = Category.Get(-3909, "Survey Point") });
        Add(new ProjectLocation { Name = "Internal" });
        Add(new SiteLocation { Name = "Site" });

        var level = Level.Create(this, 0);
        ActiveView = ViewPlan.Create(this, All.OfType<ViewFamilyType>().First(v => v.ViewFamily == ViewFamily.FloorPlan).Id, level.Id);
    }

    public Creation.Document Create { get; }
    public ApplicationServices.Application Application { get; } = new();
    /// <summary>The view the user works in.</summary>
    public View? ActiveView { get; }
    internal ElementId DefaultType<T>() where T : ElementType => All.OfType<T>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    internal ElementId DefaultType(BuiltInCategory category) =>
        All.OfType<ElementType>().FirstOrDefault(t => t.Category?.BuiltInCategory == category)?.Id ?? ElementId.InvalidElementId;
}
