/*
 * Builds the reinforcement dialog for structural floors and packs its entries into a
 * SlabRebarSettings record. Bar types come from the array the caller passes in. The system and
 * spacing standard are kept as raw choice indices for later code to interpret. Both hook choices
 * share one option list whose first entry means no hook. The defaults are a 2-way system, bottom
 * bars only, and cover and spacings set from 25 mm and 200 mm through ProjectLength. Settings is
 * filled only when Validate passes.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

/// <summary>
/// Pairs a display name with a hook type. A null Type means the bar end gets no hook.
/// </summary>
internal sealed record SlabHookOption(string Name, RebarHookType? Type)
{
    public override string ToString() => Name;
}

/// <summary>
/// System and Standard are the selected indices, not names. BottomType, TopType and both spacings
/// are always filled, even when their layer is unchecked.
/// </summary>
internal sealed record SlabRebarSettings(
    int System,
    int Standard,
    bool Bottom,
    bool Top,
    RebarBarType BottomType,
    RebarBarType TopType,
    double BottomSpacing,
    double TopSpacing,
    double Cover,
    RebarHookType? StartHook,
    RebarHookType? EndHook);

internal sealed class SlabRebarDialog : IDisposable
{
    private readonly ChoiceField system, standard, bottomType, topType, startHook, endHook;
    private readonly CheckField bottom, top;
    private readonly TextField bottomSpacing, topSpacing, cover;
    private readonly ProjectLength length;

    public SlabRebarSettings? Settings { get; private set; }

    private readonly SetupForm form = new("Slab Reinforcement", 520, false);

    /// <summary>
    /// floorCount is used only in the note text.
    /// </summary>
    public SlabRebarDialog(ProjectLength length, RebarBarType[] types, RebarHookType[] hooks, int floorCount)
    {
        this.length = length;
        // The first hook option is "None", so a bar end without a hook is the default.
        var hookOptions = new[] { new SlabHookOption("None", null) }.Concat(hooks.Select(h => new SlabHookOption(h.Name, h))).Cast<object>().ToArray();

        form.Section("System");
        // The order matches the system names in the preview: 1-way X, 1-way Y, 2-way, PC Wiremesh.
        system = form.Choice("Slab System", new object[] { "1-way X", "1-way Y", "2-way", "PC Wiremesh" });
        system.SelectedIndex = 2;
        // Standard 0 keeps the spacings as entered; the others cap them (see SlabSpacing).
        standard = form.Choice("Spacing Standard", new object[] { "As entered", "DPT / Seismic", "EIT", "ACI" });
        cover = form.Input("Concrete Cover", length.Format(length.DefaultMillimeters(25)));

        form.Section("Layers");
        bottom = form.Check("Bottom bars", true);
        bottomType = form.Choice("Bottom Bar Type", types.Cast<object>());
        bottomSpacing = form.Input("Bottom Spacing", length.Format(length.DefaultMillimeters(200)));
        top = form.Check("Top bars", false);
        topType = form.Choice("Top Bar Type", types.Cast<object>());
        topSpacing = form.Input("Top Spacing", length.Format(length.DefaultMillimeters(200)));
        // The chained assignment gives the type and spacing fields of each layer the same
        // condition. Unchecking a layer disables both of its fields.
        bottomType.EnabledIf = bottomSpacing.EnabledIf = () => bottom.Checked;
        topType.EnabledIf = topSpacing.EnabledIf = () => top.Checked;

        form.Section("Hooks");
        startHook = form.Choice("Start Hook", hookOptions);
        endHook = form.Choice("End Hook", hookOptions);
        form.Note($"{floorCount} Structural Floor(s). Bars run in both directions of each floor's bay boundary, or one way for a 1-way system. " +
                  "A spacing standard caps the spacing at 3 × slab thickness and 450 mm (ACI: 18 in).");
        form.Finish("Preview");
        form.Validate = Validate;
    }

    private string? Validate()
    {
        try
        {
            // Cleared first so a failed check never leaves settings from an earlier attempt.
            Settings = null;
            // At least one layer must be on.
            if (!bottom.Checked && !top.Checked) throw new ArgumentException("Choose bottom bars, top bars or both.");
            var bottomBar = bottomType.SelectedItem as RebarBarType ?? throw new ArgumentException("Load a Rebar Bar Type before using this command.");
            // Only the bottom choice is checked for a missing bar type.
            var topBar = (RebarBarType)topType.SelectedItem!;
            double b = length.Parse(bottomSpacing.Text, "Bottom Spacing"), t = length.Parse(topSpacing.Text, "Top Spacing"), c = length.Parse(cover.Text, "Concrete Cover");
            // Both spacings are parsed and must be positive even if their layer is off, so a bad
            // top spacing blocks a bottom-only setup.
            if (b <= 0 || t <= 0 || c <= 0) throw new ArgumentException("Spacings and Concrete Cover must be positive.");
            // The hook options are cast back to SlabHookOption. Picking "None" passes a null hook
            // type.
            Settings = new SlabRebarSettings(system.SelectedIndex, standard.SelectedIndex, bottom.Checked, top.Checked, bottomBar, topBar, b, t, c,
                ((SlabHookOption)startHook.SelectedItem!).Type, ((SlabHookOption)endHook.SelectedItem!).Type);
            return null;
        }
        catch (ArgumentException exception) { return exception.Message; }
    }

    public DialogResult ShowDialog(IWin32Window owner) => form.ShowDialog(owner);
    public void Dispose() => form.Dispose();
}
