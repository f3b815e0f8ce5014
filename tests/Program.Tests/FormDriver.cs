using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TalvoLix;
using FormsTimer = System.Windows.Forms.Timer;

namespace Program.Tests;

/// <summary>
/// Answers the WinForms dialogs that a command opens on the test's own thread (for example a
/// SetupForm's WinForms form). Create it before calling Execute: its WinForms timer ticks inside the
/// dialog's modal loop and hands each newly opened modal form to the next answer, which fills the
/// fields (Set, Field) and presses a button (Press). A form that opens when no answer is left, or
/// that is still open after its answer (a failed validation), is cancelled, so a test fails instead
/// of hanging.
/// </summary>
internal sealed class FormDriver : IDisposable
{
    private readonly FormsTimer timer = new() { Interval = 100 };
    private readonly Queue<Action<Form>> answers;
    private readonly HashSet<Form> answered = new();

    // Platform repair, tests only: Mono's libgdiplus 6.1 makes a private font collection's Pango font
    // map before the font is added, and Pango 1.50 lists a map's fonts once, so ToolStyle's embedded
    // font cannot be measured (FontFamilyNotFound) and every form using it fails. Telling Pango that
    // the collection's font configuration changed lists the font again.
    static FormDriver()
    {
        var fonts = typeof(ToolStyle).GetField("fonts", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        var native = (IntPtr)typeof(FontCollection).GetField("_nativeFontCollection", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(fonts);
        pango_fc_font_map_config_changed(Marshal.ReadIntPtr(native, 2 * IntPtr.Size));
    }

    [DllImport("libpangoft2-1.0.so.0")]
    private static extern void pango_fc_font_map_config_changed(IntPtr fontMap);

    public FormDriver(params Action<Form>[] answers)
    {
        this.answers = new Queue<Action<Form>>(answers);
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
            if (form is null) return;
            // The answer runs after this tick returns, so that the timer goes on ticking inside any
            // message box the answer opens.
            if (answered.Add(form) && this.answers.Count > 0) form.BeginInvoke(this.answers.Dequeue(), form);
            else form.DialogResult = DialogResult.Cancel;
        };
        timer.Start();
    }


    /// <summary>The check box with this text, or the control to the right of the label with this text.</summary>
    public static Control Field(Form form, string label)
    {
        var all = All(form).ToList();
        var check = all.FirstOrDefault(c => c is CheckBox && c.Text == label);
        if (check is not null) return check;
        var caption = all.First(c => c is Label && c.Text == label);
        return all.Where(c => c is not Label && c.Parent == caption.Parent && c.Left > caption.Left && Math.Abs(c.Top - caption.Top) <= 10)
            .OrderBy(c => c.Left).First();
    }

    /// <summary>Chooses a combo item by its text, types into a text box, ticks a check box, or ticks exactly the named list items.</summary>
    public static void Set(Form form, string label, object value)
    {
        switch (Field(form, label))
        {
            case ComboBox combo:
                combo.SelectedIndex = combo.Items.IndexOf(value);
                if (combo.SelectedIndex < 0) throw new ArgumentException($"{label}: no item {value}");
                break;
            case CheckedListBox list:
                for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, ((IEnumerable<string>)value).Contains(list.Items[i].ToString()));
                break;
            case CheckBox box: box.Checked = (bool)value; break;
            case var control: control.Text = (string)value; break;
        }
    }

    public static void Press(Form form, string text) => All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

    /// <summary>An answer that fills the named fields, then presses the button.</summary>
    public static Action<Form> Answer(string button, params (string Label, object Value)[] values) => form =>
    {
        foreach (var (label, value) in values) Set(form, label, value);
        Press(form, button);
    };

    /// <summary>Answers a save dialog: its name box is an editable combo box, so the full path is typed, then Save.</summary>
    public static Action<Form> SaveAs(string path) => form => { Field(form, "File name:").Text = path; Press(form, "Save"); };

    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public void Dispose() => timer.Dispose();
}
