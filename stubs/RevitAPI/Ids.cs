// Stand-in for Revit's API: element ids, built-in categories and parameters, common enums.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory category) : this((long)category) { }
    public long Value { get; }
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Category ids equal these values.</summary>
public enum BuiltInCategory
{
    /// <summary>
    /// These numbers are the stub's own and differ from Revit's enum values, so raw values do not
    /// carry over between the two.
    /// </summary>
    OST_Walls = -3001,
    OST_Floors = -3002,
    OST_Ceilings = -3003,
    OST_GenericModel = -3004,
    OST_Grids = -3005,
    OST_TitleBlocks = -3006,
    OST_StructuralColumns = -3007,
    OST_StructuralFraming = -3008,
    OST_StructuralFoundation = -3009,
    OST_DuctCurves = -3010,
    OST_PipeCurves = -3011,
    OST_CableTray = -3012,
    OST_Conduit = -3013,
}

public enum BuiltInParameter
{
    STRUCTURAL_SECTION_COMMON_WIDTH = -4000,
    ALL_MODEL_MARK = -4001,
    FAMILY_BASE_LEVEL_PARAM = -4002,
    FAMILY_TOP_LEVEL_PARAM = -4003,
    FAMILY_BASE_LEVEL_OFFSET_PARAM = -4004,
    FAMILY_TOP_LEVEL_OFFSET_PARAM = -4005,
    FLOOR_ATTR_THICKNESS_PARAM = -4006,
    FLOOR_HEIGHTABOVELEVEL_PARAM = -4007,
    FLOOR_PARAM_IS_STRUCTURAL = -4008,
    LEVEL_IS_BUILDING_STORY = -4009,
    LEVEL_IS_STRUCTURAL = -4010,
    REBAR_BAR_MARK = -4011,
    REBAR_ELEM_BAR_SHAPE = -4012,
    REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_1 = -4013,
    REBAR_SYSTEM_ACTIVE_BOTTOM_DIR_2 = -4014,
    REBAR_SYSTEM_ACTIVE_TOP_DIR_1 = -4015,
    REBAR_SYSTEM_ACTIVE_TOP_DIR_2 = -4016,
    REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_1 = -4017,
    REBAR_SYSTEM_BAR_TYPE_BOTTOM_DIR_2 = -4018,
    REBAR_SYSTEM_BAR_TYPE_TOP_DIR_1 = -4019,
    REBAR_SYSTEM_BAR_TYPE_TOP_DIR_2 = -4020,
    REBAR_SYSTEM_SPACING_BOTTOM_DIR_1 = -4021,
    REBAR_SYSTEM_SPACING_BOTTOM_DIR_2 = -4022,
    REBAR_SYSTEM_SPACING_TOP_DIR_1 = -4023,
    REBAR_SYSTEM_SPACING_TOP_DIR_2 = -4024,
    STRUCTURAL_SECTION_COMMON_HEIGHT = -4025,
    STRUCTURAL_SECTION_COMPOUND_WIDTH = -4026,
    WALL_BASE_CONSTRAINT = -4028,
    WALL_STRUCTURAL_SIGNIFICANT = -4029,
}

/// <summary>
/// Revit's enum starts with None, so the numeric values here are shifted from Revit's.
/// </summary>
public enum StorageType { Integer, Double, String, ElementId }

/// <summary>
/// Revit's enum also has Pending, Error and Proceed, which this stub lacks.
/// </summary>
public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
