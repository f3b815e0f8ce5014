/*
 * Collects the column rebar settings through a SetupForm and turns them into a
 * ColumnRebarSettings. The constructor adds the fields in display order and assigns Validate to
 * form.Validate. Validate returns null to accept the input, or the message of the first failed
 * check, and fills Settings or DeleteRequested on the way. ShowDialog turns an accepted delete
 * choice into Abort, so callers read the intent from the result and then take Settings or act on
 * DeleteRequested.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

/// <summary>
/// Column Rebar settings on the setup form. OK applies the settings; Abort with DeleteRequested
/// asks to delete the managed rebar of the columns; Cancel does nothing.
/// </summary>
internal sealed class ColumnRebarDialog : IDisposable
{
    /// <summary>
    /// Field handles kept from construction so Validate can read the user's choices and text
    /// afterwards.
    /// </summary>
    private readonly ChoiceField action, mainType, mainTop, mainBottom, tieType, tieMode, tieStart, tieEnd, standard, zoneInput, member, dowelType, dowelMode;
    private readonly TextField cover, barsX, barsY, dowelLap;
    private readonly TextField[] zones, spacings;
    private readonly CheckField dowels;
    private readonly ProjectLength length;

    public ColumnRebarSettings? Settings { get; private set; }
    public bool DeleteRequested { get; private set; }

    private readonly SetupForm form = new("Column Rebar", 560, false);

    /// <summary>
    /// count and height only feed the note; a null height leaves the height sentence out.
    /// </summary>
    public ColumnRebarDialog(ProjectLength length, RebarBarType[] types, RebarHookType[] hooks, int count, double? height)
    {
        this.length = length;
        // The first hook option is "None", so a bar end without a hook is the default.
        var hookOptions = new[] { new SlabHookOption("None", null) }.Concat(hooks.Select(h => new SlabHookOption(h.Name, h))).Cast<object>().ToArray();
        // Index 1 is the delete choice, which Validate reads as DeleteRequested.
        action = form.Choice("Action", new object[] { "Create / update column rebar", "Delete TalvoLix column rebar" });
        // Index 1 maps to RebarMemberMode.Continuous, anything else to Simple.
        member = form.Choice("Columns", new object[] { "Each column separately", "Continuous stacked columns (40 d laps)" });
        cover = form.Input("Concrete Cover", length.Format(length.DefaultMillimeters(40)));

        form.Section("Main bars");
        mainType = form.Choice("Main Bar Type", types.Cast<object>());
        // Validate requires at least 2 bars per X face and accepts 0 extra bars per Y face.
        barsX = form.Input("Bars per X face (corners included)", "3");
        barsY = form.Input("Extra bars per Y face", "1");
        mainTop = form.Choice("Top Hook", hookOptions);
        mainBottom = form.Choice("Base Hook", hookOptions);

        form.Section("Ties");
        tieType = form.Choice("Tie Bar Type", types.Cast<object>());
        tieMode = form.Choice("Tie Layout", new object[] { "One hoop", "Two overlapping loops + middle bars", "Two loops meeting at the middle" });
        tieStart = form.Choice("Tie Start Hook", hookOptions);
        tieEnd = form.Choice("Tie End Hook", hookOptions);
        // Standards 1 and 2 cap the zone spacings by RebarSpacing.ColumnTieLimits.
        standard = form.Choice("Spacing Standard", new object[] { "Uniform", "DPT / Seismic", "ACI", "Custom" });
        // Preselects "DPT / Seismic".
        standard.SelectedIndex = 1;
        zoneInput = form.Choice("Zones given as", new object[] { "Ratios", "Lengths" });
        string[] names = { "Bottom", "Middle", "Top" };
        // Default ratios are 1 : 2 : 1, the middle zone getting twice the bottom and top.
        zones = names.Select((name, i) => form.Input(name + " Zone", i == 1 ? "2" : "1")).ToArray();
        // Default spacings are 100 mm at the ends and 200 mm in the middle, shown in project
        // units.
        spacings = names.Select((name, i) => form.Input(name + " Spacing", length.Format(length.DefaultMillimeters(i == 1 ? 200 : 100)))).ToArray();

        form.Section("Dowels");
        dowels = form.Check("Create dowels at the column base", false);
        dowelType = form.Choice("Dowel Bar Type", types.Cast<object>());
        dowelMode = form.Choice("Dowel Shape", new object[] { "Straight", "Cranked" });
        dowelLap = form.Input("Dowel Lap (× bar diameter)", "40");
        // One lambda drives all three dowel fields, so they follow the checkbox together.
        dowelType.EnabledIf = dowelMode.EnabledIf = dowelLap.EnabledIf = () => dowels.Checked;

        form.Note($"{count} column(s)." + (height is double h ? $" Column height: {length.Format(h)}." : "") +
                  " Zone lengths must add up to the tie height (the height less cover and half a tie at each end); ratios are scaled to it.");
        form.Finish("Preview");
        form.Validate = Validate;
    }

    private string? Validate()
    {
        try
        {
            // Cleared first so a failed check never leaves settings from an earlier attempt.
            Settings = null;
            // Delete returns before any other check, so deleting works even with no bar type
            // loaded.
            DeleteRequested = action.SelectedIndex == 1;
            if (DeleteRequested) return null;
            // SelectedItem is null when the type list is empty.
            var main = mainType.SelectedItem as RebarBarType ?? throw new ArgumentException("Load a Rebar Bar Type before using this command.");
            double c = length.Parse(cover.Text, "Concrete Cover");
            if (c <= 0) throw new ArgumentException("Concrete Cover must be positive.");
            // The checks run in order and the first failure wins. The lap is checked even when
            // dowels are off.
            int x = Count(barsX, "Bars per X face", 2), y = Count(barsY, "Extra bars per Y face", 0), lap = Count(dowelLap, "Dowel Lap", 0);
            bool lengths = zoneInput.SelectedIndex == 1;
            // In "Lengths" mode each zone goes through project-unit parsing; ratios are plain
            // numbers in the current culture.
            double[] zoneValues = zones.Select(z => lengths ? length.Parse(z.Text, z.Label) : Ratio(z)).ToArray();
            double[] spacingValues = spacings.Select(s => length.Parse(s.Text, s.Label)).ToArray();
            if (zoneValues.Any(v => v <= 0) || spacingValues.Any(v => v <= 0)) throw new ArgumentException("Zones and spacings must be positive.");
            // Overlap factor 10 and two middle bars, as the ribbon's Column Rebar window sets them.
            Settings = new ColumnRebarSettings(c, tieMode.SelectedIndex, 10, 2, (RebarBarType)tieType.SelectedItem!, Hook(tieStart), Hook(tieEnd),
                zones.Length, lengths, zoneValues, spacingValues, main, Hook(mainTop), Hook(mainBottom), x, y,
                dowels.Checked, dowelMode.SelectedIndex, (RebarBarType)dowelType.SelectedItem!, lap, standard.SelectedIndex,
                member.SelectedIndex == 1 ? RebarMemberMode.Continuous : RebarMemberMode.Simple);
            return null;
        }
        catch (ArgumentException exception) { return exception.Message; }
    }

    /// <summary>
    /// The "None" option carries a null type, so that bar end gets no hook.
    /// </summary>
    private static RebarHookType? Hook(ChoiceField field) => ((SlabHookOption)field.SelectedItem!).Type;

    /// <summary>
    /// Accepts only whole numbers at or above the minimum. For example, "1" for Bars per X face
    /// fails with "enter a whole number of at least 2".
    /// </summary>
    private static int Count(TextField field, string name, int minimum) =>
        int.TryParse(field.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) && value >= minimum
            ? value : throw new ArgumentException($"{name}: enter a whole number of at least {minimum}.");

    private static double Ratio(TextField field) =>
        double.TryParse(field.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var value)
            ? value : throw new ArgumentException(field.Label + ": enter a number.");

    /// <summary>OK applies, Abort asks for the delete (DeleteRequested), Cancel closes.</summary>
    public DialogResult ShowDialog(IWin32Window owner)
    {
        // Only an accepted OK with the delete action becomes Abort; Cancel and the settings OK
        // pass through unchanged.
        var result = form.ShowDialog(owner);
        return result == DialogResult.OK && DeleteRequested ? DialogResult.Abort : result;
    }

    public void Dispose() => form.Dispose();
}
