// Stand-in for Revit's API: rebar, its types, hooks and shapes, and area reinforcement.
namespace Autodesk.Revit.DB.Structure
{
    public enum RebarStyle { Standard, StirrupTie, StirrupTieWithInternalTies }
    public enum RebarTerminationOrientation { Automatic, Left, Right, BottomOrLeft }

    public partial class RebarBarType : ElementType
    {
        public double BarModelDiameter { get; set; }
        public double BarNominalDiameter { get; set; }
        /// <summary>Every hook type may be used with every bar type here.</summary>
        public bool GetHookPermission(ElementId hookId) => Document.GetElement(hookId) is RebarHookType;
    }

    public partial class RebarHookType : ElementType
    {
        public RebarStyle Style { get; set; }
        public double HookAngle { get; set; }
    }

    public partial class RebarShape : ElementType
    {
        internal int Segments;
    }

    public static class RebarHostData
    {
        /// <summary>Concrete framing, columns and footings, structural floors and walls take rebar.</summary>
        public static bool IsValidHost(Element element) => element switch
        {
            FamilyInstance fi => fi.Category?.BuiltInCategory is BuiltInCategory.OST_StructuralFraming or BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFoundation
                && fi.StructuralMaterialType is StructuralMaterialType.Concrete or StructuralMaterialType.PrecastConcrete,
            Floor or Wall => true,
            _ => false,
        };
    }

    /// <summary>Hook types and their orientation at each end of bars about to be made.</summary>
    public class BarTerminationsData : IDisposable
    {
        public BarTerminationsData(Document document) { }
        public ElementId HookTypeIdAtStart { get; set; } = ElementId.InvalidElementId;
        public ElementId HookTypeIdAtEnd { get; set; } = ElementId.InvalidElementId;
        public RebarTerminationOrientation TerminationOrientationAtStart { get; set; }
        public RebarTerminationOrientation TerminationOrientationAtEnd { get; set; }
        public void Dispose() { }
    }

    public partial class Rebar : Element
    {
        internal List<Curve> Curves = new();
        internal double Spacing, ArrayLength;
        internal bool IncludeFirst = true, IncludeLast = true;

        /// <summary>Makes one bar from its centre-line curves in a host that takes rebar; a set comes from its layout afterwards.</summary>
        public static Rebar? CreateFromCurves(Document doc, RebarStyle style, RebarBarType barType, Element host, XYZ norm, IList<Curve> curves,
            BarTerminationsData terminationsData, bool useExistingShapeIfPossible, bool createNewShape)
        {
            // The style, norm and terminationsData arguments are not used here, whereas Revit lays
            // the bar in the plane of norm and puts on the hooks given. A shape is also matched by
            // its segment count alone, whereas Revit matches the bars' geometry.
            if (!RebarHostData.IsValidHost(host)) throw new Exceptions.ArgumentException("The host cannot take rebar.");
            if (curves.Count == 0) throw new Exceptions.ArgumentException("No curves.");
            var shapes = doc.All.OfType<RebarShape>().ToList();
            var shape = useExistingShapeIfPossible ? shapes.FirstOrDefault(s => s.Segments == curves.Count) : null;
            if (shape == null && createNewShape)
                shape = doc.Add(new RebarShape { Segments = curves.Count, Name = Naming.Next(doc, "Shape ", e => e is RebarShape ? e.Name : null), Category = Rebars });
            if (shape == null) return null;
            var bar = doc.Add(new Rebar { Curves = curves.ToList(), Category = Rebars, TypeId = barType.Id, HostId = host.Id });
            bar.Define(BuiltInParameter.REBAR_ELEM_BAR_SHAPE, StorageType.ElementId, shape.Id, readOnly: true);
            bar.Define(BuiltInParameter.REBAR_BAR_MARK, StorageType.String, null);
            return bar;
        }
        internal static Category Rebars => Category.Get(-3903, "Structural Rebar");
        public ElementId GetHostId() => HostId;
        public RebarShapeDrivenAccessor GetShapeDrivenAccessor() => new(this);
        /// <summary>Bars in the set: one for a single bar, else as few as spread evenly over the set length stand no further apart than the spacing, less the ends left out.</summary>
        public int Quantity => Spacing <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling(ArrayLength / Spacing - 1e-9) + 1 - (IncludeFirst ? 0 : 1) - (IncludeLast ? 0 : 1));
        public double TotalLength => Curves.Sum(c => c.Length) * Quantity;
        /// <summary>
        /// Has no effect here, whereas Revit changes how the bar shows in that view.
        /// </summary>
        public void SetUnobscuredInView(View view, bool unobscured) { }
    }

    public class RebarShapeDrivenAccessor
    {
        private readonly Rebar bar;
        internal RebarShapeDrivenAccessor(Rebar bar) { this.bar = bar; }
        /// <summary>
        /// barsOnNormalSide is ignored here, whereas Revit uses it to choose the side of the bar
        /// plane that the set extends to.
        /// </summary>
        public void SetLayoutAsMaximumSpacing(double spacing, double arrayLength, bool barsOnNormalSide, bool includeFirstBar, bool includeLastBar)
        {
            if (spacing <= 0 || arrayLength < 0) throw new Exceptions.ArgumentException("Spacing must be positive.");
            bar.Spacing = spacing; bar.ArrayLength = arrayLength; bar.IncludeFirst = includeFirstBar; bar.IncludeLast = includeLastBar;
        }
    }

    public partial class AreaReinforcementType : ElementType
    {
        public static ElementId CreateDefaultAreaReinforcementType(Document doc) =>
            doc.Add(new AreaReinforcementType { Name = "Area Reinforcement 1", Category = Rebars }).Id;
        private static Category Rebars => Category.Get(-3904, "Structural Area Reinforcement");
    }

    /// <summary>Reinforcement over a floor outline in up to four layers (bottom and top, two directions each), set by its parameters.</summary>
    public partial class AreaReinforcement : Element
    {
        internal List<Curve> Boundary = new();
        internal XYZ Major = XYZ.BasisX;
        public static AreaReinforcement Create(Document document, Element hostElement, IList<Curve> curveArray, XYZ majorDirection,
            ElementId areaReinforcementTypeId, ElementId rebarBarTypeId, ElementId rebarHookTypeId)
        {
            // rebarHookTypeId is never stored here, whereas Revit applies that hook type to the
            // layers' bar ends.
            if (!RebarHostData.IsValidHost(hostElement)) throw new Exceptions.ArgumentException("The host cannot take rebar.");
            var area = document.Add(new AreaReinforcement
            {
                Boundary = curveArray.ToList(), Major = majorDirection.Normalize(), TypeId = areaReinforcementTypeId, HostId = hostElement.Id,
                Category = Category.Get(-3904, "Structural Area Reinforcement"),
            });
            var spacing = 200 / 304.8;
            foreach (var (active, type, space, dir) in Layers)
            {
                area.Define(active, StorageType.Integer, 1);
                area.Define(type, StorageType.ElementId, rebarBarTypeId);
                area.Define(space, StorageType.Double, spacing);
                document.Add(new RebarInSystem { HostId = area.Id, Area = area.Id, Active = active, BarType = type, Space = space, SecondDirection = dir == 2, Category = Rebar.Rebars });
            }
            return area;
        }
        internal static readonly (BuiltInParameter Active, BuiltInParameter Type, BuiltInParameter Spacing, int Dir)[] Layers =
        {
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_1, 1),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_BOTTOM_DIR_2, 2),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_1, 1),
            (BuiltInParameter.REBAR_SYSTEM_ACTIVE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2, BuiltInParameter.REBAR_SYSTEM_SPACING_TOP_DIR_2, 2),
        };
    }

    /// <summary>One layer of an area reinforcement: bars along its direction across the outline at its spacing; none when the layer is off.</summary>
    public partial class RebarInSystem : Element
    {
        internal ElementId Area = ElementId.InvalidElementId;
        internal BuiltInParameter Active, BarType, Space;
        internal bool SecondDirection;
        private AreaReinforcement? Owner => Document.GetElement(Area) as AreaReinforcement;
        public ElementId GetHostId() => Owner?.HostId ?? ElementId.InvalidElementId;
        internal override ElementId CurrentTypeId => Owner?.IdParam(BarType) ?? ElementId.InvalidElementId;
        private (int Count, double Length) Bars()
        {
            var a = Owner;
            if (a == null || a.Get(Active) is not 1 || a.Double(Space) <= 0) return (0, 0);
            var along = SecondDirection ? XYZ.BasisZ.CrossProduct(a.Major) : a.Major;
            var across = XYZ.BasisZ.CrossProduct(along);
            var points = a.Boundary.SelectMany(c => c.Tessellate()).ToList();
            double length = points.Max(p => p.DotProduct(along)) - points.Min(p => p.DotProduct(along));
            double width = points.Max(p => p.DotProduct(across)) - points.Min(p => p.DotProduct(across));
            // The count and length come from the outline's extents across and along the layer, so
            // a non-rectangular outline gets the bars of its bounding rectangle, whereas Revit
            // lays bars within the outline itself. For example, a 1 m wide outline at the 200 mm
            // spacing gives floor(5) + 1 = 6 bars.
            return ((int)Math.Floor(width / a.Double(Space) + 1e-9) + 1, length);
        }
        public int Quantity => Bars().Count;
        public double TotalLength => Bars().Count * Bars().Length;
    }
}
