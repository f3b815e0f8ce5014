using Autodesk.Revit.DB;

namespace BrateRix.Revit.UI;

/// <summary>
/// Grouped element ids shown by the BOQ tools.
/// <see cref="Groups"/> is Family: Type group → (Category, element ids).
/// </summary>
public sealed class ElementTree
{
    /// <summary>Family: Type group → Category → Element ids.</summary>
    public SortedDictionary<string, List<KeyValuePair<string, List<ElementId>>>> Groups { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Element ids of one row in a group (empty when not found).</summary>
    public List<ElementId> Get(string group, string category)
    {
        // An unknown group or category yields a fresh empty list rather than null, so callers can
        // iterate without checks.
        if (!Groups.TryGetValue(group, out var rows)) return new List<ElementId>();
        // The rows are a list, not a dictionary, so lookup is linear and the first row with an
        // exact ordinal key match wins.
        foreach (var kv in rows) if (kv.Key == category) return kv.Value;
        return new List<ElementId>();
    }

    /// <summary>Total elements found.</summary>
    public int ElementCount { get; set; }
}
