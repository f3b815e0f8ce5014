// Stand-in for Revit's API: parameters, stored on their element.
namespace Autodesk.Revit.DB;

/// <summary>One parameter's definition and value; replaced whole when set, so snapshots stay cheap.</summary>
internal sealed record ParamSlot(StorageType Type, object? Value, bool ReadOnly);

public partial class Parameter
{
    private readonly Element element;
    private readonly string key;
    internal Parameter(Element element, string key) { this.element = element; this.key = key; }
    private ParamSlot Slot => element.Params[key];
    private object? Value => Slot.Value;
    public StorageType StorageType => Slot.Type;
    public bool IsReadOnly => Slot.ReadOnly;
    public bool HasValue => Value != null;
    public string? AsString() => Value as string;
    public double AsDouble() => Value is double d ? d : 0;
    public int AsInteger() => Value is int i ? i : 0;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;
    /// <summary>
    /// AsValueString formats differently from Revit: a double comes back as its raw internal value
    /// with up to three decimals and no unit, whereas Revit formats it in the document's display
    /// units.
    /// </summary>
    public string? AsValueString() => Value switch
    {
        null => null,
        double d => d.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
        ElementId id => element.Document?.GetElement(id)?.Name,
        var v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
    };
    public bool Set(string value) => Write(StorageType.String, value);
    public bool Set(double value) => Write(StorageType.Double, value);
    public bool Set(int value) => Write(StorageType.Integer, value);
    public bool Set(ElementId value) => Write(StorageType.ElementId, value);
    private bool Write(StorageType type, object? value)
    {
        var slot = Slot;
        if (IsReadOnly || slot.Type != type) return false;
        element.Params[key] = slot with { Value = value };
        return true;
    }
}

public partial class Element
{
    internal Dictionary<string, ParamSlot> Params = new(StringComparer.Ordinal);
    private static readonly Dictionary<BuiltInParameter, string> keys = new();
    private static string Key(BuiltInParameter p)
    {
        lock (keys) return keys.TryGetValue(p, out var k) ? k : keys[p] = "#" + (int)p;
    }

    public Parameter? get_Parameter(BuiltInParameter p) => Params.ContainsKey(Key(p)) ? new Parameter(this, Key(p)) : null;
    public Parameter? LookupParameter(string name) => Params.ContainsKey(name) ? new Parameter(this, name) : null;
    /// <summary>Adds (or replaces) a named parameter, as a shared or project parameter bound to this element would give.</summary>
    public Parameter AddParameter(string name, StorageType type, object? value = null, bool readOnly = false)
    {
        Params[name] = new ParamSlot(type, value == null ? null : type switch
        {
            StorageType.Double => Convert.ToDouble(value),
            StorageType.Integer => Convert.ToInt32(value),
            _ => value,
        }, readOnly);
        return new Parameter(this, name);
    }
    internal void Define(BuiltInParameter p, StorageType type, object? value, bool readOnly = false) =>
        Params[Key(p)] = new ParamSlot(type, value, readOnly);
    internal void DefineNamed(string name, StorageType type, object? value) => Params[name] = new ParamSlot(type, value, false);
    internal object? Get(BuiltInParameter p) => Params.TryGetValue(Key(p), out var s) ? s.Value : null;
    internal double Double(BuiltInParameter p) => Get(p) is double d ? d : 0;
    internal double Double(string name) => Params.TryGetValue(name, out var s) && s.Value is double d ? d : 0;
    internal ElementId IdParam(BuiltInParameter p) => Get(p) as ElementId ?? ElementId.InvalidElementId;
    internal void SetValue(BuiltInParameter p, object? value) { if (Params.TryGetValue(Key(p), out var s)) Params[Key(p)] = s with { Value = value }; }
}
