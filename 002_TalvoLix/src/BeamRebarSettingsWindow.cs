/*
 * Builds and runs a modal WPF dialog, created entirely in code, that collects beam reinforcement
 * settings. It returns the button the user chose together with the validated settings. Show
 * creates every control and wires each input to a Refresh local function. Refresh revalidates the
 * whole form through Read and redraws a section preview on a Canvas. Read is the single place
 * where text becomes a BeamRebarSettings, so Refresh, Apply and preset saving all apply the same
 * rules and messages. Named presets are stored as a JSON dictionary in the user's application-data
 * folder, and a shared loading flag keeps change events from overwriting values while a preset is
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB.Structure;

namespace TalvoLix;

/// <summary>
/// Richer code-created beam rebar window:
/// - stirrup proportioning by explicit zone lengths or percentages of span,
/// - independent top, bottom and side bar groups,
/// - additional support/midspan bars,
/// - preset save/load/delete,
/// - bar hooks.
/// </summary>
internal static class BeamRebarSettingsWindow
{
    /// <summary>
    /// Multiplying millimetres by this gives feet, the unit of BarModelDiameter and of the returned
    /// cover; for example 40 mm × (1/304.8) ≈ 0.1312 ft.
    /// </summary>
    private const double FeetPerMm = 1 / 304.8;

    /// <summary>
    /// Returns (Cancel, null) when the dialog is closed, (Apply, settings) after a successful
    /// Apply, and (Delete, null) for Delete rebar. Combo indices are used directly as indices into
    /// types and hooks. When singleBeamLength is null, only percentage zones can be chosen.
    /// </summary>
    public static (Action, BeamRebarSettings?) Show(nint owner, ProjectLength units, RebarBarType[] types, RebarHookType[] hooks,
        IReadOnlyList<BeamPreviewInfo> beams, int runCount, double? singleBeamLength)
    {
        Window w = DalnevexUi.Window("Beam Rebar", 1240, 860, true);
        // Both values are captured by the button handlers below; these defaults are what a Close
        // or title-bar close reports.
        Action action = Action.Cancel;
        BeamRebarSettings? result = null;
        string[] typeNames = types.Select(t => t.Name).ToArray();
        // Putting "None" first means hook combo index 0 is "no hook" and index i maps to hooks[i -
        // 1]; Hook and SelectByName rely on this offset.
        string[] hookNames = new[] { "None" }.Concat(hooks.Select(h => h.Name)).ToArray();

        // --- main bars --------------------------------------------------------------
        BarGroup topG = MakeGroup("Top bars", true, 4, out UIElement topView);
        BarGroup bottomG = MakeGroup("Bottom bars", true, 4, out UIElement bottomView);
        BarGroup sideG = MakeGroup("Side bars", false, 2, out UIElement sideView);
        var mainBars = new StackPanel();
        // A separator follows every group view, and the last one is then removed, so separators
        // sit only between groups.
        foreach (UIElement view in new[] { topView, bottomView, sideView })
        {
            mainBars.Children.Add(view);
            mainBars.Children.Add(new Border { Height = 1, Background = DalnevexUi.B(w, "B.Border", "#E1E4EA"), Margin = new Thickness(0, 8, 0, 8) });
        }
        mainBars.Children.RemoveAt(mainBars.Children.Count - 1);

        // --- stirrups ---------------------------------------------------------------
        string[] modeNames = ["Perimeter", "Middle-bar tie", "Multi-leg"];
        var modeTiles = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
        RadioButton[] modes = modeNames.Select((n, i) =>
        {
            var tile = new RadioButton { Content = n, GroupName = "mode", IsChecked = i == 0, MinHeight = 38, Margin = new Thickness(0, 0, 6, 0) };
            // The "Tile" style is applied only if the window can resolve it; otherwise the tiles
            // keep the default radio-button look.
            if (w.TryFindResource("Tile") is Style style) tile.Style = style;
            tile.ToolTip = i switch
            {
                0 => "Perimeter stirrup around the full section",
                1 => "Perimeter stirrup plus a tie around the middle bars",
                _ => "Multi-leg stirrups (needs 3+ top bars)",
            };
            modeTiles.Children.Add(tile);
            return tile;
        }).ToArray();
        // Overlap is a whole-number multiple of the bar diameter, as the adjacent label shows; it
        // is validated (1–100) only in Middle-bar tie mode.
        TextBox overlap = NumberBox("10");
        TextBox middle = NumberBox("2");
        // The stirrup type starts at the bar type whose diameter is closest to 9 mm.
        ComboBox stirrupType = DalnevexUi.Combo(typeNames, NearestType(9));
        ComboBox stirrupStart = DalnevexUi.Combo(hookNames, 0);
        ComboBox stirrupEnd = DalnevexUi.Combo(hookNames, 0);
        // Covers are entered in millimetres in T, B, L, R order; DrawPreview reads them by index
        // (0 top, 1 bottom, 2 left, 3 right) and presets store them in the same order.
        TextBox[] covers = [NumberBox("40"), NumberBox("40"), NumberBox("40"), NumberBox("40")];
        var coverRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (box, side) in covers.Zip(new[] { "T", "B", "L", "R" }))
        {
            coverRow.Children.Add(new TextBlock { Text = side, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), Foreground = DalnevexUi.B(w, "B.Muted", "#5B6270") });
            box.Width = 48;
            box.Margin = new Thickness(0, 3, 8, 3);
            coverRow.Children.Add(box);
        }
        var overlapRow = new StackPanel { Orientation = Orientation.Horizontal };
        overlapRow.Children.Add(overlap);
        overlapRow.Children.Add(DalnevexUi.Label(w, "  × Ø + 100 mm"));
        Grid stirrupForm = DalnevexUi.Form(w, 120, [("", modeTiles), ("Overlap", overlapRow), ("Middle bars", middle), ("Bar type", stirrupType),
            ("Hook at start", stirrupStart), ("Hook at end", stirrupEnd), ("Cover (mm)", coverRow)]);

        // --- stirrup distribution ---------------------------------------------------
        string[] standardNames = ["Uniform", "DPT / Seismic", "ACI", "Custom"];
        var stdTiles = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 8) };
        RadioButton[] standards = standardNames.Select((n, i) =>
        {
            var tile = new RadioButton { Content = n, GroupName = "std", IsChecked = i == 0, MinHeight = 38, Margin = new Thickness(0, 0, 6, 0) };
            if (w.TryFindResource("Tile") is Style style) tile.Style = style;
            tile.ToolTip = i switch
            {
                0 => "Equal spacing over the clear span",
                1 => "Thai DPT seismic: confined end zones + wider middle zone",
                2 => "ACI seismic: 2h end zones, code-limited spacing",
                _ => "Define 1–3 zones yourself",
            };
            stdTiles.Children.Add(tile);
            return tile;
        }).ToArray();
        ComboBox zoneCount = DalnevexUi.Combo(["1 zone", "2 zones", "3 zones"], 0);
        var percent = new RadioButton { Content = "Percent of span", GroupName = "zl", IsChecked = true, Margin = new Thickness(0, 4, 16, 4) };
        // Fixed zone lengths can only be related to one known clear span, so this option starts
        // enabled only when singleBeamLength has a value.
        var lengths = new RadioButton
        {
            Content = "Length", GroupName = "zl", Margin = new Thickness(0, 4, 0, 4),
            IsEnabled = singleBeamLength.HasValue, ToolTip = "Fixed lengths need exactly one selected beam",
        };
        var zoneLengthRow = new StackPanel { Orientation = Orientation.Horizontal };
        zoneLengthRow.Children.Add(percent);
        zoneLengthRow.Children.Add(lengths);
        // Zone 1 starts at 100 % and the other two at 0, matching the Uniform default of one
        // full-span zone.
        TextBox[] zoneValues = [DalnevexUi.Text("100", true), DalnevexUi.Text("0", true), DalnevexUi.Text("0", true)];
        // Spacing boxes hold lengths in project units. Each row starts with the project-unit text
        // built from 100, 200 and 100 mm defaults.
        TextBox[] spacings =
        [
            DalnevexUi.Text(units.Format(units.DefaultMillimeters(100)), true),
            DalnevexUi.Text(units.Format(units.DefaultMillimeters(200)), true),
            DalnevexUi.Text(units.Format(units.DefaultMillimeters(100)), true),
        ];
        var zoneGrid = new Grid();
        // A width above 1 is a fixed pixel column for the L/S labels; exactly 1 becomes a star
        // column, so the two text-box columns share the remaining width.
        foreach (double columnWidth in new double[] { 34, 1, 34, 1 })
            zoneGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = columnWidth > 1 ? new GridLength(columnWidth) : new GridLength(1, GridUnitType.Star) });
        for (int row = 0; row < 3; row++)
        {
            zoneGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock lengthLabel = DalnevexUi.Label(w, $"L{row + 1}");
            TextBlock spacingLabel = DalnevexUi.Label(w, $"S{row + 1}");
            zoneValues[row].Margin = new Thickness(0, 3, 10, 3);
            // Each row places the Ln label, the zone box, the Sn label and the spacing box in
            // columns 0–3.
            foreach (var (cell, column) in new (UIElement, int)[] { (lengthLabel, 0), (zoneValues[row], 1), (spacingLabel, 2), (spacings[row], 3) })
            {
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, column);
                zoneGrid.Children.Add(cell);
            }
        }
        // Filled by Refresh with either the running percentage total or the clear span.
        TextBlock zoneSum = DalnevexUi.Label(w, "");
        Grid distributionForm = DalnevexUi.Form(w, 120, [("", stdTiles), ("Zones", zoneCount), ("Zone length", zoneLengthRow), ("", zoneGrid), ("", zoneSum)]);

        // --- beams and additional bars ----------------------------------------------
        ComboBox memberMode = DalnevexUi.Combo(["Simple beam", "Continuous beam"], 0);
        var beamList = new ListBox { Height = 150, Margin = new Thickness(0, 4, 0, 0) };
        // Items are added in the same order as beams, so beamList.SelectedIndex can index beams
        // directly in DrawPreview.
        foreach (BeamPreviewInfo info in beams)
            beamList.Items.Add(info.ToString());
        TextBlock beamSummary = DalnevexUi.Label(w, $"{beams.Count} beam(s) in {runCount} continuous run(s)");
        var beamPanel = new StackPanel();
        beamPanel.Children.Add(beamSummary);
        beamPanel.Children.Add(DalnevexUi.Form(w, 100, [("Beam type", memberMode)]));
        beamPanel.Children.Add(beamList);

        // Defaults are 2 support top bars at 25 % and 2 midspan bottom bars at 50 %; Read limits
        // them to 1–12 bars with 5–75 % and 10–90 % respectively.
        CheckBox support = DalnevexUi.Check("Support top bars", true);
        TextBox supportCount = NumberBox("2");
        TextBox supportPct = NumberBox("25");
        CheckBox midspan = DalnevexUi.Check("Midspan bottom bars", true);
        TextBox midspanCount = NumberBox("2");
        TextBox midspanPct = NumberBox("50");
        CheckBox autoBend = DalnevexUi.Check("Auto bend at rebar laps", true);
        var extraPanel = new StackPanel();
        extraPanel.Children.Add(ExtraRow(support, supportCount, supportPct));
        extraPanel.Children.Add(ExtraRow(midspan, midspanCount, midspanPct));
        extraPanel.Children.Add(autoBend);

        // --- presets ----------------------------------------------------------------
        var preset = new ComboBox { IsEditable = true, Width = 230, Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Text = "<In session>" };
        Button saveButton = DalnevexUi.Button(w, "Save", "BaseButton", 64);
        Button loadButton = DalnevexUi.Button(w, "Load", "BaseButton", 64);
        Button deleteButton = DalnevexUi.Button(w, "Delete", "BaseButton", 64);
        var presetBar = new StackPanel { Orientation = Orientation.Horizontal };
        presetBar.Children.Add(DalnevexUi.Label(w, "Setting"));
        presetBar.Children.Add(preset);
        presetBar.Children.Add(loadButton);
        presetBar.Children.Add(saveButton);
        presetBar.Children.Add(deleteButton);

        // --- preview ----------------------------------------------------------------
        var canvas = new Canvas { Background = DalnevexUi.Hex("#FFFFFF"), ClipToBounds = true, MinHeight = 360 };
        TextBlock previewText = DalnevexUi.Label(w, "");
        var previewPanel = new DockPanel();
        DockPanel.SetDock(previewText, Dock.Bottom);
        previewPanel.Children.Add(previewText);
        previewPanel.Children.Add(canvas);

        // --- layout -----------------------------------------------------------------
        var body = new Grid { Margin = new Thickness(20, 16, 20, 8) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });
        var leftColumn = new StackPanel();
        leftColumn.Children.Add(DalnevexUi.Card(w, "Beams", beamPanel));
        leftColumn.Children.Add(DalnevexUi.Card(w, "Additional reinforcement", extraPanel));
        var rightColumn = new StackPanel();
        rightColumn.Children.Add(DalnevexUi.Card(w, "Main bars", mainBars));
        rightColumn.Children.Add(DalnevexUi.Card(w, "Stirrups", stirrupForm));
        rightColumn.Children.Add(DalnevexUi.Card(w, "Stirrup distribution", distributionForm));
        var leftScroll = new ScrollViewer { Content = leftColumn, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Border previewCard = DalnevexUi.Card(w, "Section preview", previewPanel, new Thickness(12, 0, 12, 12));
        var rightScroll = new ScrollViewer { Content = rightColumn, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        body.Children.Add(leftScroll);
        Grid.SetColumn(previewCard, 1);
        body.Children.Add(previewCard);
        Grid.SetColumn(rightScroll, 2);
        body.Children.Add(rightScroll);

        TextBlock status = DalnevexUi.Label(w, "");
        Button deleteRebar = DalnevexUi.Button(w, "Delete rebar", "DangerButton", 110);
        Button apply = DalnevexUi.Button(w, "Apply", "PrimaryButton", 100);
        // IsDefault makes Enter press Apply. IsCancel lets Esc or Close end the dialog without a
        // handler, leaving action at Cancel.
        apply.IsDefault = true;
        Button close = DalnevexUi.Button(w, "Close", "BaseButton", 88);
        close.IsCancel = true;
        var root = new DockPanel();
        root.Children.Add(DalnevexUi.Header(w, "Beam Rebar Generator", "BrateRix · Rebar and Reinforcement Tools", presetBar));
        root.Children.Add(DalnevexUi.Footer(w, [deleteRebar, status], [close, apply]));
        root.Children.Add(body);
        w.Content = root;

        // While true, Refresh does nothing and the standard, zone-count and percent/length
        // handlers skip their auto-fill. LoadPreset sets it so that assigning many controls in a
        // row does not trigger defaults or half-finished validation.
        bool loading = false;

        // --- events -----------------------------------------------------------------
        saveButton.Click += WpfHost.Handler("Save setting", SavePreset);
        loadButton.Click += WpfHost.Handler("Load setting", LoadPreset);
        deleteButton.Click += WpfHost.Handler("Delete setting", DeletePreset);
        // Every text input revalidates on each keystroke, so the status line and the Apply button
        // always reflect the current text.
        foreach (TextBox box in new[] { topG.Count, bottomG.Count, sideG.Count, overlap, middle, supportCount, supportPct, midspanCount, midspanPct }
                     .Concat(covers).Concat(zoneValues).Concat(spacings))
            box.TextChanged += (_, _) => Refresh();
        foreach (CheckBox box in new[] { topG.Enabled, bottomG.Enabled, sideG.Enabled, support, midspan, autoBend })
        {
            box.Checked += (_, _) => Refresh();
            box.Unchecked += (_, _) => Refresh();
        }
        foreach (ComboBox box in new[] { topG.Type, bottomG.Type, sideG.Type, stirrupType, topG.Start, topG.End, memberMode })
            box.SelectionChanged += (_, _) => Refresh();
        foreach (RadioButton mode in modes)
            mode.Checked += (_, _) => Refresh();
        // Choosing a standard fills its fixed zone values, except while a preset is loading,
        // because the preset's own zones must survive.
        foreach (RadioButton standard in standards)
            standard.Checked += (_, _) =>
            {
                if (!loading) ApplyStandard();
                Refresh();
            };
        // A new zone count is split evenly only under Custom; the other standards set their own
        // zone count in ApplyStandard.
        zoneCount.SelectionChanged += (_, _) =>
        {
            if (!loading && SelectedStandard() == 3) FillEvenZones();
            Refresh();
        };
        // Switching between percent and length changes the meaning of the zone boxes, so they are
        // refilled with an even split in the new unit.
        lengths.Checked += (_, _) =>
        {
            if (!loading) FillEvenZones();
            Refresh();
        };
        percent.Checked += (_, _) =>
        {
            if (!loading) FillEvenZones();
            Refresh();
        };
        beamList.SelectionChanged += (_, _) => DrawPreview();
        canvas.SizeChanged += (_, _) => DrawPreview();
        // On load, the preset list is filled and the first beam is selected, which draws the
        // preview through beamList.SelectionChanged. Refresh then sets the initial status and the
        // Apply enabled state.
        w.Loaded += (_, _) =>
        {
            RefreshPresets();
            if (beamList.Items.Count > 0) beamList.SelectedIndex = 0;
            Refresh();
        };
        // Read runs again here even though Refresh keeps Apply disabled while there is an error. A
        // failure shows the message and leaves the dialog open with action still Cancel.
        apply.Click += (_, _) =>
        {
            try { result = Read(); }
            catch (ArgumentException ex)
            {
                MessageBox.Show(w, ex.Message, "Check the input", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            action = Action.Apply;
            w.DialogResult = true;
        };
        // Delete rebar closes the dialog without reading the form, so result stays null.
        deleteRebar.Click += (_, _) =>
        {
            action = Action.Delete;
            w.DialogResult = true;
        };

        // Blocks until the dialog closes. The local functions below stay in use because the event
        // handlers created above capture them.
        WpfHost.ShowDialog(w, owner, "Beam Rebar");
        return (action, result);

        // --- local helpers ----------------------------------------------------------
        int NearestType(double mm)
        {
            int best = 0;
            double bestDiff = double.MaxValue;
            for (int t = 0; t < types.Length; t++)
            {
                double diff = Math.Abs(types[t].BarModelDiameter * 304.8 - mm);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = t;
                }
            }
            return best;
        }

        // Builds one bar group whose check box is also its title. The bar type defaults to the
        // type nearest 16 mm and both hooks default to "None".
        BarGroup MakeGroup(string title, bool on, int count, out UIElement view)
        {
            var group = new BarGroup
            {
                Enabled = DalnevexUi.Check(title, on),
                Type = DalnevexUi.Combo(typeNames, NearestType(16)),
                Start = DalnevexUi.Combo(hookNames, 0),
                End = DalnevexUi.Combo(hookNames, 0),
                Count = NumberBox(count.ToString(CultureInfo.CurrentCulture)),
            };
            group.Enabled.FontWeight = FontWeights.SemiBold;
            // Side bars are counted per side; for the other groups the count is the total number
            // of bars in the row.
            view = DalnevexUi.Form(w, 120, [("", group.Enabled), ("Bar type", group.Type), ("Hook at start", group.Start), ("Hook at end", group.End),
                (title == "Side bars" ? "Bars per side" : "Number of bars", group.Count)]);
            return group;
        }

        // Lays out the count and percentage boxes under their check box; enabling of both boxes is
        // driven by Refresh.
        UIElement ExtraRow(CheckBox check, TextBox count, TextBox percentBox)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(count);
            count.Width = 50;
            row.Children.Add(DalnevexUi.Label(w, " bars "));
            percentBox.Width = 50;
            row.Children.Add(percentBox);
            row.Children.Add(DalnevexUi.Label(w, " %"));
            var panel = new StackPanel();
            panel.Children.Add(check);
            panel.Children.Add(row);
            return panel;
        }

        // Returns -1 when no mode is checked; Read clamps it with Math.Max(0, mode) when building
        // the settings.
        int SelectedMode() => Array.FindIndex(modes, r => r.IsChecked == true);

        // When no standard is checked, the result is treated as 0 (Uniform).
        int SelectedStandard() => Math.Max(0, Array.FindIndex(standards, r => r.IsChecked == true));

        // units.Parse reports bad text with ArgumentException, which is turned into null so each
        // caller can raise its own zone- or spacing-specific message.
        double? ParseLength(TextBox t)
        {
            try { return units.Parse(t.Text, "value"); }
            catch (ArgumentException) { return null; }
        }

        // Index 0 ("None") and -1 (nothing selected) both mean no hook; other indices are shifted
        // down by one because of the "None" entry.
        RebarHookType? Hook(ComboBox c) => c.SelectedIndex <= 0 ? null : hooks[c.SelectedIndex - 1];

        // All three boxes are filled, including unused ones. In percent mode 3 zones give "33.33"
        // each, a total of 99.99 that passes Read's 0.5 % tolerance. In length mode the clear span
        // is divided by the zone count and formatted in project units.
        void FillEvenZones()
        {
            int count = zoneCount.SelectedIndex + 1;
            for (int z = 0; z < 3; z++)
                zoneValues[z].Text = lengths.IsChecked == true && singleBeamLength is double span
                    ? units.Format(span / count)
                    : (100d / count).ToString("0.##", CultureInfo.CurrentCulture);
        }

        // Uniform resets to one 100 % zone, DPT / Seismic and ACI to three zones of 25/50/25 %,
        // and Custom leaves the values alone. The order matters: setting zoneCount and percent can
        // fire their handlers, and checking percent can run FillEvenZones. The explicit zone texts
        // are assigned last so they win.
        void ApplyStandard()
        {
            int standard = SelectedStandard();
            if (standard == 0)
            {
                zoneCount.SelectedIndex = 0;
                percent.IsChecked = true;
                zoneValues[0].Text = "100";
                return;
            }
            if (standard is 1 or 2)
            {
                zoneCount.SelectedIndex = 2;
                percent.IsChecked = true;
                zoneValues[0].Text = "25";
                zoneValues[1].Text = "50";
                zoneValues[2].Text = "25";
            }
        }

        // Checks run in a fixed order and the first failure throws, so the user sees one message
        // at a time. Covers, counts and ranges are checked before zones, and zones before
        // additional bars.
        BeamRebarSettings Read()
        {
            double?[] coverValues = covers.Select(ParseDouble).ToArray();
            if (coverValues.Any(c => !(c > 0)))
                throw new ArgumentException("Covers (T/B/L/R) must be positive numbers in millimetres.");
            // A single cover is returned, the largest of the four sides, converted to feet. For
            // example T/B/L/R = 40/40/50/40 gives 50 mm ≈ 0.164 ft. The per-side values are used
            // only by the preview and presets.
            double cover = coverValues.Max()!.Value * FeetPerMm;
            int mode = SelectedMode();
            // A fallback of -1 makes empty or non-numeric text fail the range checks below instead
            // of passing silently.
            int topCount = ParseInt(topG.Count, -1);
            int bottomCount = ParseInt(bottomG.Count, -1);
            int sideCount = ParseInt(sideG.Count, -1);
            int middleCount = ParseInt(middle, -1);
            int overlapFactor = ParseInt(overlap, -1);
            foreach (var (on, count, name) in new[]
                     {
                         (topG.Enabled.IsChecked == true, topCount, "Top bars"),
                         (bottomG.Enabled.IsChecked == true, bottomCount, "Bottom bars"),
                         (sideG.Enabled.IsChecked == true, sideCount, "Side bars"),
                     })
            {
                // Only enabled groups are range-checked; a disabled group may hold any text and is
                // clamped to at least 1 when the settings are built.
                if (on && (count < 1 || count > 20))
                    throw new ArgumentException(name + ": enter a whole number from 1 to 20.");
            }
            if (mode == 1 && (middleCount < 1 || middleCount > 10))
                throw new ArgumentException("Middle-bar tie needs 1–10 middle bars.");
            if (mode == 1 && (overlapFactor < 1 || overlapFactor > 100))
                throw new ArgumentException("Overlap must be 1–100 × Ø.");
            if (mode == 2 && (topG.Enabled.IsChecked != true || topCount < 3))
                throw new ArgumentException("Multi-leg stirrups need top bars with at least 3 bars.");

            int zoneTotal = zoneCount.SelectedIndex + 1;
            bool useLengths = lengths.IsChecked == true;
            double[] zones = new double[3];
            double[] gaps = new double[3];
            // Only the active zones are parsed; entries beyond zoneTotal stay 0 in both arrays.
            for (int z = 0; z < zoneTotal; z++)
            {
                // In percent mode the value is a plain number; in length mode it is parsed as a
                // project-unit length.
                zones[z] = (useLengths ? ParseLength(zoneValues[z]) : ParseDouble(zoneValues[z]))
                    ?? throw new ArgumentException($"Zone L{z + 1}: enter a positive {(useLengths ? "length" : "percentage")}.");
                gaps[z] = ParseLength(spacings[z])
                    ?? throw new ArgumentException($"Spacing S{z + 1}: enter a length in Project Units.");
                if (zones[z] <= 0 || gaps[z] <= 0)
                    throw new ArgumentException("Zone lengths and spacings must be positive.");
                // stirrup diameter + 25 mm, in feet
                if (gaps[z] < types[stirrupType.SelectedIndex].BarModelDiameter + 0.08202099737532809)
                    throw new ArgumentException($"Spacing S{z + 1} is smaller than the stirrup diameter + 25 mm.");
            }
            // A tolerance of 0.5 accepts rounding from even splits, such as 33.33 × 3 = 99.99, but
            // rejects 25 + 50 + 20 = 95.
            if (!useLengths && Math.Abs(zones.Take(zoneTotal).Sum() - 100) > 0.5)
                throw new ArgumentException($"Zone percentages must total 100 % (now {zones.Take(zoneTotal).Sum():0.#} %).");
            // Lengths may add up to less than the clear span; only exceeding it is rejected, with
            // 1e-6 allowed for formatting round-off.
            if (useLengths && singleBeamLength is double span && zones.Take(zoneTotal).Sum() > span + 1e-6)
                throw new ArgumentException("Zone lengths exceed the clear span (" + units.Format(span) + ").");

            int supportBars = ParseInt(supportCount, -1);
            int supportPercent = ParseInt(supportPct, -1);
            int midspanBars = ParseInt(midspanCount, -1);
            int midspanPercent = ParseInt(midspanPct, -1);
            if (support.IsChecked == true && (supportBars < 1 || supportBars > 12 || supportPercent < 5 || supportPercent > 75))
                throw new ArgumentException("Support top bars: 1–12 bars, 5–75 %.");
            if (midspan.IsChecked == true && (midspanBars < 1 || midspanBars > 12 || midspanPercent < 10 || midspanPercent > 90))
                throw new ArgumentException("Midspan bottom bars: 1–12 bars, 10–90 %.");

            // Arguments are positional, so their order must follow the BeamRebarSettings
            // constructor. The second argument is always true and the third is true for any mode
            // other than Perimeter. The Max and Clamp calls change only values that were not
            // validated, such as counts of disabled groups.
            return new BeamRebarSettings(
                cover, true, mode != 0,
                types[stirrupType.SelectedIndex], Hook(stirrupStart), Hook(stirrupEnd),
                zoneTotal, useLengths, zones, gaps,
                topG.Enabled.IsChecked == true, types[topG.Type.SelectedIndex], Hook(topG.Start), Hook(topG.End), Math.Max(1, topCount),
                bottomG.Enabled.IsChecked == true, types[bottomG.Type.SelectedIndex], Hook(bottomG.Start), Hook(bottomG.End), Math.Max(1, bottomCount),
                sideG.Enabled.IsChecked == true, types[sideG.Type.SelectedIndex], Hook(sideG.Start), Hook(sideG.End), Math.Max(1, sideCount),
                Math.Max(0, mode), Math.Max(1, overlapFactor), Math.Max(0, middleCount),
                support.IsChecked == true, Math.Max(1, supportBars), Math.Clamp(supportPercent, 5, 75),
                midspan.IsChecked == true, Math.Max(1, midspanBars), Math.Clamp(midspanPercent, 10, 90),
                autoBend.IsChecked == true, SelectedStandard(), (RebarMemberMode)memberMode.SelectedIndex);
        }

        // Updates enabled states, re-runs Read to show the first error or a ready message, enables
        // Apply only when the form is valid, and redraws the preview.
        void Refresh()
        {
            if (loading) return;
            foreach (BarGroup group in new[] { topG, bottomG, sideG })
                foreach (FrameworkElement input in group.Inputs)
                    input.IsEnabled = group.Enabled.IsChecked == true;
            int mode = SelectedMode();
            // Multi-leg needs enabled top bars with at least 3 bars. If it is selected but no
            // longer allowed, Perimeter is checked, which re-enters Refresh through that tile's
            // Checked handler. The next line therefore re-reads SelectedMode instead of reusing
            // mode.
            bool multiLeg = topG.Enabled.IsChecked == true && ParseInt(topG.Count, 0) >= 3;
            modes[2].IsEnabled = multiLeg;
            if (mode == 2 && !multiLeg) modes[0].IsChecked = true;
            overlap.IsEnabled = middle.IsEnabled = SelectedMode() == 1;
            bool custom = SelectedStandard() == 3;
            int zoneTotal = zoneCount.SelectedIndex + 1;
            // Zone count and the percent/length choice are editable only under Custom. Spacings
            // are editable under Uniform or Custom, and in either case only for zones that are in
            // use.
            zoneCount.IsEnabled = percent.IsEnabled = custom;
            lengths.IsEnabled = custom && singleBeamLength.HasValue;
            for (int z = 0; z < 3; z++)
            {
                zoneValues[z].IsEnabled = custom && z < zoneTotal;
                spacings[z].IsEnabled = (custom || SelectedStandard() == 0) && z < zoneTotal;
            }
            supportCount.IsEnabled = supportPct.IsEnabled = support.IsChecked == true;
            midspanCount.IsEnabled = midspanPct.IsEnabled = midspan.IsChecked == true;
            // In percent mode this shows the total of the active zones, counting unreadable text
            // as 0; in length mode it shows the clear span, or nothing when no single span is
            // known.
            zoneSum.Text = lengths.IsChecked != true
                ? $"Total {zoneValues.Take(zoneTotal).Sum(z => ParseDouble(z) ?? 0):0.#} %"
                : singleBeamLength is double span ? "Clear span " + units.Format(span) : "";
            string? error = null;
            // Read is used here only for validation; its result is discarded and only the error
            // message is kept.
            try { Read(); }
            catch (ArgumentException ex) { error = ex.Message; }
            status.Text = error ?? "Press Apply to create or update the beam rebar.";
            status.Foreground = DalnevexUi.Hex(error == null ? "#5B6270" : "#B42318");
            apply.IsEnabled = error == null;
            DrawPreview();
        }

        // Draws a scaled cross-section of the selected beam, or of the first beam when none is
        // selected. Nothing is drawn while the canvas is under 60 px in either direction.
        void DrawPreview()
        {
            canvas.Children.Clear();
            double width = canvas.ActualWidth;
            double height = canvas.ActualHeight;
            if (width < 60 || height < 60) return;
            BeamPreviewInfo? beam = beamList.SelectedIndex >= 0 ? beams[beamList.SelectedIndex] : beams.FirstOrDefault();
            if (beam == null || beam.Width <= 0 || beam.Depth <= 0)
            {
                previewText.Text = "Section geometry unavailable";
                return;
            }
            // The scale leaves a 40 px margin on every side and keeps the aspect ratio. For
            // example, a 400×360 canvas and a 0.984 × 1.969 ft section give min(320/0.984,
            // 280/1.969) ≈ min(325, 142) = 142 px per foot.
            double scale = Math.Min((width - 80) / beam.Width, (height - 80) / beam.Depth);
            double sectionWidth = beam.Width * scale;
            double sectionHeight = beam.Depth * scale;
            double x0 = (width - sectionWidth) / 2;
            double y0 = (height - sectionHeight) / 2;
            Place(new Rectangle { Width = sectionWidth, Height = sectionHeight, Fill = DalnevexUi.Hex("#E3E7EA"), Stroke = DalnevexUi.Hex("#3F4E59"), StrokeThickness = 2 }, x0, y0);
            // The core rectangle is the section inset by the left (2), right (3), top (0) and
            // bottom (1) covers, scaled from millimetres through feet to pixels.
            double left = x0 + Cover(2);
            double right = x0 + sectionWidth - Cover(3);
            double top = y0 + Cover(0);
            double bottom = y0 + sectionHeight - Cover(1);
            if (right <= left || bottom <= top)
            {
                previewText.Text = "Cover exceeds the section";
                return;
            }
            Brush bar = DalnevexUi.Hex("#F76707");
            Brush tie = DalnevexUi.Hex("#339AF0");
            // The dot size comes from the top bar type's diameter at the current scale, clamped to
            // 5–14 px so small bars stay visible and large ones do not merge.
            double dot = Math.Clamp(types[Math.Max(0, topG.Type.SelectedIndex)].BarModelDiameter * scale, 5, 14);
            double inset = dot / 2 + 3;
            int topCount = topG.Enabled.IsChecked == true ? ParseInt(topG.Count, 0) : 0;
            int bottomCount = bottomG.Enabled.IsChecked == true ? ParseInt(bottomG.Count, 0) : 0;
            // Row counts are capped at the same limits Read enforces (20 and 12), so out-of-range
            // text cannot flood the canvas.
            Row(Math.Min(topCount, 20), top + inset);
            Row(Math.Min(bottomCount, 20), bottom - inset);
            // Support bars are drawn as a second row one dot plus 3 px below the top row; midspan
            // bars are drawn the same distance above the bottom row.
            if (support.IsChecked == true)
                Row(Math.Min(ParseInt(supportCount, 0), 12), top + inset + dot + 3);
            if (midspan.IsChecked == true)
                Row(Math.Min(ParseInt(midspanCount, 0), 12), bottom - inset - dot - 3);
            int sideCount = sideG.Enabled.IsChecked == true ? Math.Min(ParseInt(sideG.Count, 0), 20) : 0;
            // Side bars are spread over the core height excluding the corners; 2 per side sit at
            // 1/3 and 2/3 of the height.
            for (int r = 0; r < sideCount; r++)
            {
                double y = top + (bottom - top) * (r + 1) / (sideCount + 1);
                Dot(left + inset, y);
                Dot(right - inset, y);
            }
            int mode = SelectedMode();
            Place(new Rectangle { Width = right - left, Height = bottom - top, Stroke = tie, StrokeThickness = 2, RadiusX = 3, RadiusY = 3 }, left, top);
            if (mode == 1)
            {
                // Middle bars are clamped to 1–10, defaulting to 1 on bad text, and sit at
                // mid-depth at fractions (m+1)/(n+1) of the core width.
                int middleCount = Math.Clamp(ParseInt(middle, 1), 1, 10);
                for (int m = 0; m < middleCount; m++)
                    Dot(left + (right - left) * (m + 1) / (middleCount + 1), (top + bottom) / 2);
                // The inner tie spans from the first to the last middle bar with 8 px to spare on
                // each side, and is never narrower than 10 px.
                double tieLeft = left + (right - left) / (middleCount + 1) - 8;
                double tieRight = left + (right - left) * middleCount / (middleCount + 1) + 8;
                Place(new Rectangle { Width = Math.Max(10, tieRight - tieLeft), Height = bottom - top - 6, Stroke = tie, StrokeThickness = 1.6 }, tieLeft, top + 3);
            }
            else if (mode == 2 && topCount >= 3)
            {
                // One narrow rectangle is drawn for each gap between neighbouring top-bar
                // positions, giving topCount - 1 legs; for example, 4 top bars give 3.
                for (int leg = 0; leg < topCount - 1; leg++)
                {
                    double x1 = left + (right - left) * leg / (topCount - 1);
                    double x2 = left + (right - left) * (leg + 1) / (topCount - 1);
                    Place(new Rectangle { Width = x2 - x1 + 6, Height = bottom - top - 6, Stroke = tie, StrokeThickness = 1.4 }, x1 - 3, top + 3);
                }
            }
            // The width dimension line is drawn 18 px below the section, with its label just
            // beneath it.
            Place(new Line
            {
                X1 = x0, X2 = x0 + sectionWidth, Y1 = y0 + sectionHeight + 18, Y2 = y0 + sectionHeight + 18,
                Stroke = DalnevexUi.Hex("#4C7CAD"), StrokeThickness = 1.2,
            }, 0, 0);
            Place(new TextBlock { Text = units.Format(beam.Width), FontFamily = DalnevexUi.Mono, FontSize = 11.5 }, x0 + sectionWidth / 2 - 20, y0 + sectionHeight + 22);
            Place(new TextBlock { Text = $"Beam {beam.Id} · {beam.TypeName}", FontSize = 12, FontWeight = FontWeights.SemiBold }, 10, 8);
            previewText.Text = $"Depth {units.Format(beam.Depth)} · span {units.Format(beam.Length)} · clear spans {beam.ClearSpans}";

            // Unreadable cover text falls back to 40 mm, so the preview keeps drawing while the
            // user types.
            double Cover(int i) => (ParseDouble(covers[i]) ?? 40) * FeetPerMm * scale;

            void Dot(double px, double py)
            {
                var circle = new Ellipse { Width = dot, Height = dot, Fill = bar };
                Place(circle, px - dot / 2, py - dot / 2);
            }

            // A single bar is centred. Otherwise the bars are spread so the first and last sit on
            // the left and right core edges; for example, 3 bars fall at 0, 1/2 and 1 of the
            // width.
            void Row(int n, double py)
            {
                if (n <= 0) return;
                if (n == 1)
                {
                    Dot((left + right) / 2, py);
                    return;
                }
                for (int b = 0; b < n; b++)
                    Dot(left + (right - left) * b / (n - 1), py);
            }

            void Place(UIElement e, double px, double py)
            {
                Canvas.SetLeft(e, px);
                Canvas.SetTop(e, py);
                canvas.Children.Add(e);
            }
        }

        // The typed text is saved and restored around rebuilding the item list, so a name being
        // entered survives. The list is sorted by name.
        void RefreshPresets()
        {
            string current = preset.Text;
            preset.Items.Clear();
            foreach (string name in LoadPresets().Keys.OrderBy(k => k))
                preset.Items.Add(name);
            preset.Text = current;
        }

        // Requires a real name, then validates through Read so an invalid form is never stored.
        // Bar and hook types are stored by name, so a preset can be applied in another project
        // with matching type names.
        void SavePreset()
        {
            string name = preset.Text.Trim();
            if (name.Length == 0 || name.StartsWith('<'))
            {
                MessageBox.Show(w, "Type a name for the setting first.", "Save setting");
                return;
            }
            BeamRebarSettings s;
            try { s = Read(); }
            catch (ArgumentException ex)
            {
                MessageBox.Show(w, ex.Message, "Save setting");
                return;
            }
            // Reading with forSave set lets a read error escape instead of returning an empty set,
            // which would otherwise overwrite every stored preset.
            Dictionary<string, Preset> all = LoadPresets(forSave: true);
            // Saving under an existing name replaces that preset. Cover is stored in feet and the
            // per-side covers in millimetres, with unreadable sides saved as 40.
            all[name] = new Preset(
                s.Cover, s.Stirrups, s.DoubleStirrups, s.StirrupType.Name, s.StirrupStartHook?.Name, s.StirrupEndHook?.Name,
                s.ZoneCount, s.ZoneLengths, s.Zones, s.Spacings,
                s.Top, s.TopType.Name, s.TopStartHook?.Name, s.TopEndHook?.Name, s.TopCount,
                s.Bottom, s.BottomType.Name, s.BottomStartHook?.Name, s.BottomEndHook?.Name, s.BottomCount,
                s.Side, s.SideType.Name, s.SideStartHook?.Name, s.SideEndHook?.Name, s.SideCount,
                s.StirrupMode, s.OverlapFactor, s.MiddleBarCount,
                s.SupportTopBars, s.SupportBarCount, s.SupportExtensionPercent,
                s.MidspanBottomBars, s.MidspanBarCount, s.MidspanLengthPercent,
                s.AutoBendOverlaps, s.DistributionStandard,
                covers.Select(c => ParseDouble(c) ?? 40).ToArray());
            // The folder is created first, because WriteAllText does not create missing
            // directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PresetFile)!);
            System.IO.File.WriteAllText(PresetFile, System.Text.Json.JsonSerializer.Serialize(all));
            RefreshPresets();
            status.Text = "Setting \"" + name + "\" saved.";
        }

        // The name must match a stored key exactly after trimming; otherwise the user is asked to
        // pick from the list.
        void LoadPreset()
        {
            if (!LoadPresets().TryGetValue(preset.Text.Trim(), out Preset? p))
            {
                MessageBox.Show(w, "Choose a saved setting from the list.", "Load setting");
                return;
            }
            // This suppresses Refresh and the auto-fill handlers while controls are assigned one
            // by one, so a standard's defaults or an even split cannot replace the preset's
            // values.
            loading = true;
            // A preset without CoversMm uses its single Cover, converted from feet back to mm, for
            // all four sides; for example, 0.1312 ft gives about 40. Math.Min guards against
            // arrays shorter than four.
            double[] coverMm = p.CoversMm ?? Enumerable.Repeat(p.Cover / FeetPerMm, 4).ToArray();
            for (int c = 0; c < 4; c++)
                covers[c].Text = coverMm[Math.Min(c, coverMm.Length - 1)].ToString("0.##", CultureInfo.CurrentCulture);
            // A stored Perimeter mode with DoubleStirrups set is shown as Multi-leg (index 2);
            // other modes are clamped to 0–2.
            modes[Math.Clamp(p.StirrupMode == 0 && p.DoubleStirrups ? 2 : p.StirrupMode, 0, 2)].IsChecked = true;
            overlap.Text = p.OverlapFactor.ToString(CultureInfo.CurrentCulture);
            middle.Text = p.MiddleBarCount.ToString(CultureInfo.CurrentCulture);
            SelectByName(stirrupType, p.StirrupType, typeNames);
            SelectByName(stirrupStart, p.StirrupStartHook, hookNames);
            SelectByName(stirrupEnd, p.StirrupEndHook, hookNames);
            standards[Math.Clamp(p.DistributionStandard, 0, 3)].IsChecked = true;
            zoneCount.SelectedIndex = Math.Clamp(p.ZoneCount, 1, 3) - 1;
            // Length mode is restored only when a single beam length is known; otherwise the
            // preset is shown as percentages.
            bool asLengths = p.ZoneLengths && singleBeamLength.HasValue;
            lengths.IsChecked = asLengths;
            percent.IsChecked = !asLengths;
            for (int z = 0; z < 3; z++)
            {
                // Stored lengths shown in percent mode are replaced by an even split; for example,
                // 3 zones give 33.33 each. Stored percentages are shown as they are.
                zoneValues[z].Text = asLengths
                    ? units.Format(p.Zones[z])
                    : (p.ZoneLengths ? 100d / Math.Max(1, p.ZoneCount) : p.Zones[z]).ToString("0.##", CultureInfo.CurrentCulture);
                spacings[z].Text = units.Format(p.Spacings[z]);
            }
            foreach (var (group, on, type, start, end, count) in new[]
                     {
                         (topG, p.Top, p.TopType, p.TopStartHook, p.TopEndHook, p.TopCount),
                         (bottomG, p.Bottom, p.BottomType, p.BottomStartHook, p.BottomEndHook, p.BottomCount),
                         (sideG, p.Side, p.SideType, p.SideStartHook, p.SideEndHook, p.SideCount),
                     })
            {
                group.Enabled.IsChecked = on;
                // SelectByName falls back to index 0 for an unknown name: the first bar type, or
                // "None" for hooks.
                SelectByName(group.Type, type, typeNames);
                SelectByName(group.Start, start, hookNames);
                SelectByName(group.End, end, hookNames);
                group.Count.Text = count.ToString(CultureInfo.CurrentCulture);
            }
            support.IsChecked = p.SupportTopBars;
            supportCount.Text = p.SupportBarCount.ToString(CultureInfo.CurrentCulture);
            supportPct.Text = p.SupportExtensionPercent.ToString(CultureInfo.CurrentCulture);
            midspan.IsChecked = p.MidspanBottomBars;
            midspanCount.Text = p.MidspanBarCount.ToString(CultureInfo.CurrentCulture);
            midspanPct.Text = p.MidspanLengthPercent.ToString(CultureInfo.CurrentCulture);
            autoBend.IsChecked = p.AutoBendOverlaps;
            // The flag is cleared before a single Refresh, which revalidates and redraws once with
            // all preset values in place.
            loading = false;
            Refresh();
        }

        // If the name is not stored, Remove returns false and nothing happens. The removal is made
        // only in the in-memory copy, and the file is rewritten only if the user confirms.
        void DeletePreset()
        {
            Dictionary<string, Preset> all = LoadPresets();
            string name = preset.Text.Trim();
            if (all.Remove(name) && MessageBox.Show(w, "Delete the setting \"" + name + "\"?", "Delete setting", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                System.IO.File.WriteAllText(PresetFile, System.Text.Json.JsonSerializer.Serialize(all));
                preset.Text = "<In session>";
                RefreshPresets();
            }
        }
    }

    /// <summary>
    /// A single per-user file under the application-data folder holds the presets for every
    /// project.
    /// </summary>
    private static readonly string PresetFile = System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "TalvoLix", "BeamRebarPresets.json");

    // --- shared small builders ------------------------------------------------
    internal static TextBox NumberBox(string v) { TextBox t = DalnevexUi.Text(v, true); t.Width = 70; t.HorizontalAlignment = HorizontalAlignment.Left; return t; }

    /// <summary>
    /// Integer style accepts surrounding whitespace and a leading sign in the current culture;
    /// anything else, including decimals, returns the fallback.
    /// </summary>
    internal static int ParseInt(TextBox t, int fallback) =>
        int.TryParse(t.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int v) ? v : fallback;

    /// <summary>
    /// Float style accepts a sign, a decimal point and an exponent but no thousands separators; it
    /// returns null instead of a number on failure.
    /// </summary>
    internal static double? ParseDouble(TextBox t) =>
        double.TryParse(t.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double v) ? v : null;

    /// <summary>
    /// Holds one bar group's controls so Refresh can enable or disable its inputs together.
    /// </summary>
    private sealed class BarGroup
    {
        public required CheckBox Enabled;
        public required ComboBox Type, Start, End;
        public required TextBox Count;
        /// <summary>
        /// Enabled is left out so the group's own check box stays clickable when the group is off.
        /// </summary>
        public IEnumerable<FrameworkElement> Inputs => [Type, Start, End, Count];
    }

    // --- presets on disk --------------------------------------------------------
    private static System.Collections.Generic.Dictionary<string, Preset> LoadPresets(bool forSave = false)
    {
        // A missing, empty or unreadable file yields an empty set, so the dialog still opens. For a
        // save the read error is passed on instead, so the stored presets are not overwritten.
        try
        {
            // A file that deserializes to null is also treated as an empty set.
            return System.IO.File.Exists(PresetFile)
                ? System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, Preset>>(System.IO.File.ReadAllText(PresetFile)) ?? []
                : [];
        }
        catch when (!forSave) { return []; }
    }

    /// <summary>
    /// A null name and an unknown name both select index 0. For hook combos that index is "None",
    /// consistent with Hook.
    /// </summary>
    internal static void SelectByName(ComboBox c, string? name, string[] names) =>
        c.SelectedIndex = name == null ? 0 : System.Array.IndexOf(names, name) is var i and >= 0 ? i : 0;

    /// <summary>
    /// Cover is in feet, and Zones holds either percentages or lengths depending on ZoneLengths.
    /// The later parameters have defaults, so a stored JSON object without those properties still
    /// deserializes with the listed values.
    /// </summary>
    private sealed record Preset(
        double Cover, bool Stirrups, bool DoubleStirrups, string StirrupType, string? StirrupStartHook, string? StirrupEndHook,
        int ZoneCount, bool ZoneLengths, double[] Zones, double[] Spacings,
        bool Top, string TopType, string? TopStartHook, string? TopEndHook, int TopCount,
        bool Bottom, string BottomType, string? BottomStartHook, string? BottomEndHook, int BottomCount,
        bool Side, string SideType, string? SideStartHook, string? SideEndHook, int SideCount,
        int StirrupMode = 0, int OverlapFactor = 10,
        int MiddleBarCount = 2,
        bool SupportTopBars = true, int SupportBarCount = 2, int SupportExtensionPercent = 25,
        bool MidspanBottomBars = true, int MidspanBarCount = 2, int MidspanLengthPercent = 50,
        bool AutoBendOverlaps = true,
        int DistributionStandard = 0,
        double[]? CoversMm = null);

    /// <summary>
    /// Cancel is the default value and is what Show returns unless Apply succeeds or Delete rebar
    /// is pressed.
    /// </summary>
    public enum Action { Cancel, Apply, Delete }
}
