// Stand-in for Revit's API: families, family types and placed family instances.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element { }

    public partial class FamilySymbol : ElementType
    {
        internal ElementId FamilyId = ElementId.InvalidElementId;
        public Family Family => (Family)Document.GetElement(FamilyId)!;
        public string FamilyName => Family?.Name ?? "";
        public bool IsActive { get; private set; }
        public void Activate() => IsActive = true;
        internal StructuralMaterialType Material = StructuralMaterialType.Concrete;
        /// <summary>A section or plan size, by built-in parameter or by name; 0 when absent.</summary>
        internal double Size(BuiltInParameter p, string name) => Double(p) is > 0 and var d ? d : Double(name);
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol
        {
            get => (FamilySymbol)Document.GetElement(TypeId)!;
            set => TypeId = value.Id;
        }
        public StructuralType StructuralType { get; internal set; }
        public StructuralMaterialType StructuralMaterialType => Symbol.Material;

        /// <summary>
        /// Bodies are boxes built from size parameters; Revit takes instance geometry from the
        /// family definition.
        /// </summary>
        internal override Solid? Shape()
        {
            var s = Symbol;
            if (Location is LocationCurve lc)
            {
                // A beam: its section hangs below the location line.
                double b = s.Size(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b"), h = s.Size(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "h");
                XYZ p0 = lc.Curve.GetEndPoint(0), p1 = lc.Curve.GetEndPoint(1);
                var side = XYZ.BasisZ.CrossProduct(p1 - p0).Normalize() * (b / 2);
                if (b <= 0 || h <= 0 || side.GetLength() < 1e-9) return null;
                var down = new XYZ(0, 0, -h);
                return new Solid(new[] { new List<XYZ> { p0 - side, p0 + side, p0 + side + down, p0 - side + down } }, p1 - p0);
            }
            if (Location is not LocationPoint lp) return null;
            double rot = lp.Rotation; var p = lp.Point;
            XYZ ax = new(Math.Cos(rot), Math.Sin(rot), 0), ay = new(-Math.Sin(rot), Math.Cos(rot), 0);
            List<XYZ> Rect(double w, double d, double z)
            {
                var c = new XYZ(p.X, p.Y, z); XYZ u = ax * (w / 2), v = ay * (d / 2);
                return new() { c - u - v, c + u - v, c + u + v, c - u + v };
            }
            if (StructuralType == StructuralType.Column)
            {
                double b = s.Size(BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH, "b"), h = s.Size(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT, "h");
                var (bottom, top) = ColumnExtent();
                return b > 0 && h > 0 && top > bottom ? new Solid(new[] { Rect(b, h, bottom) }, new XYZ(0, 0, top - bottom)) : null;
            }
            // A footing or other point-placed body: its top sits at the placement point.
            double width = s.Double("Width"), length = s.Double("Length"), thickness = s.Double("Thickness");
            return width > 0 && length > 0 && thickness > 0 ? new Solid(new[] { Rect(width, length, p.Z - thickness) }, new XYZ(0, 0, thickness)) : null;
        }

        private (double Bottom, double Top) ColumnExtent()
        {
            double z = ((LocationPoint)Location!).Point.Z;
            var baseLevel = Document.GetElement(IdParam(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)) as Level;
            var topLevel = Document.GetElement(IdParam(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)) as Level;
            double bottom = (baseLevel?.ProjectElevation ?? z) + Double(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
            // A column with no top level gets a fixed height of 10 in this stub.
            double top = topLevel != null ? topLevel.ProjectElevation + Double(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM) : bottom + 10;
            return (bottom, top);
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's enum also has Brace and UnknownFraming, which this stub lacks.
    /// </summary>
    public enum StructuralType { NonStructural, Beam, Column, Footing }
    /// <summary>
    /// Revit's enum has more materials, such as Steel and Wood, which this stub lacks.
    /// </summary>
    public enum StructuralMaterialType { Undefined, Concrete, PrecastConcrete }
}
