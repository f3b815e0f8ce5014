using Autodesk.Revit.DB;

namespace TalvoLix;

// The fields of a SetupForm. They hold plain values only, so the WPF window and the WinForms
// fallback both read and write them, and SetupForm loads where WPF does not.
internal abstract class SetupField
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    // When set, the control is enabled only while this returns true.
    public Func<bool>? EnabledIf { get; set; }
}

internal sealed class ChoiceField : SetupField
{
    public object[] Items { get; set; } = Array.Empty<object>();
    public int SelectedIndex { get; set; } = -1;

    /// <summary>
    /// The item at SelectedIndex, or null when nothing is selected; setting it selects the matching
    /// item.
    /// </summary>
    public object? SelectedItem
    {
        get => SelectedIndex >= 0 && SelectedIndex < Items.Length ? Items[SelectedIndex] : null;
        set => SelectedIndex = Array.IndexOf(Items, value);
    }

    // Revit elements show their name; anything else its ToString().
    public static string Display(object item) => item is Element element ? element.Name : item?.ToString() ?? "";
}

internal sealed class TextField : SetupField
{
    public string Text { get; set; } = "";
}

internal sealed class CheckField : SetupField
{
    public bool Checked { get; set; }
}

internal sealed class NoteField : SetupField { }

internal sealed class SectionField : SetupField { }

internal sealed class MultiChoiceField : SetupField
{
    public object[] Items { get; set; } = Array.Empty<object>();
    public bool[] Checked { get; set; } = Array.Empty<bool>();
    public IEnumerable<object> CheckedItems => Items.Where((_, i) => Checked[i]);
}
