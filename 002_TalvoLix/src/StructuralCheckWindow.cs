/*
 * Builds and shows a modal WPF window that runs the structural checks on the open Revit document,
 * lists the issues found in a filterable grid and applies their automatic fixes. Show assembles
 * the controls and then defines local functions that share the captured rows list. Recheck
 * rebuilds rows from StructuralChecks.Run, updates the count chips and the category picker, and
 * then calls ApplyFilter to refill the grid. ApplyFixes runs StructuralChecks.Fix for each chosen
 * row inside one Revit transaction and then calls Recheck so the grid matches the changed model.
 * The first Recheck runs before the dialog opens, so the grid is already filled when the window
 * appears.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;

namespace TalvoLix;

/// <summary>The Structural Model Check window: browsing and fixing of structural errors and warnings.</summary>
internal static class StructuralCheckWindow
{
    /// <summary>One table row: an issue plus its fix, flattened for the grid bindings.</summary>
    public sealed class Row
    {
        /// <summary>
        /// Every other property reads through to this issue on each get, so the grid bindings need
        /// no copied values.
        /// </summary>
        public required CheckIssue Issue { get; init; }

        public string Severity => Issue.Severity;
        public string Category => Issue.Category;
        /// <summary>
        /// The invariant culture keeps the element id as plain digits whatever the user's regional
        /// settings are.
        /// </summary>
        public string Id => Issue.ElementId.Value.ToString(CultureInfo.InvariantCulture);
        public string Level => Issue.Level;
        public string Message => Issue.Message;
        public string FixText => FixDescription(Issue.Fix);
        /// <summary>
        /// True for any fix other than CheckFix.None. This flag drives the Fixable filter, the
        /// fixable chip count and whether the fix buttons are enabled.
        /// </summary>
        public bool Fixable => Issue.Fix != CheckFix.None;
    }

    public static void Show(UIDocument uiDoc, IntPtr owner)
    {
        var doc = uiDoc.Document;
        var w = DalnevexUi.Window("Structural Model Check", 1040, 660, resizable: true);
        // Recheck replaces this list. The closures capture the variable rather than one list, so
        // ApplyFilter and "Fix all fixable" always use the latest results.
        var rows = new List<Row>();

        // The chips start empty and get their text from SetChip during Recheck.
        var errors = DalnevexUi.Chip("", "#FEE4E2", "#B42318");
        var warnings = DalnevexUi.Chip("", "#FFF4D6", "#9A6700");
        var fixable = DalnevexUi.Chip("", "#EEF3FD", "#1D5FD1");
        var header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(errors);
        header.Children.Add(warnings);
        header.Children.Add(fixable);

        // The order of these items matters: ApplyFilter maps index 1 to errors, 2 to warnings and
        // 3 to fixable issues, and any other index shows all rows.
        var filter = DalnevexUi.Combo(new[] { "All issues", "Errors", "Warnings", "Fixable" });
        filter.Width = 160;
        // Recheck fills this picker, and its index 0 is always "All categories".
        var category = new ComboBox { Width = 160, Height = 30, Margin = new Thickness(10, 3, 0, 3), VerticalContentAlignment = VerticalAlignment.Center };
        var lastChecked = DalnevexUi.Label(w, "");
        var recheck = DalnevexUi.Button(w, "Re-check", "BaseButton", 88);

        var filterRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var pickers = new StackPanel { Orientation = Orientation.Horizontal };
        pickers.Children.Add(filter);
        pickers.Children.Add(category);
        // In a DockPanel, children dock in the order they are added. Re-check takes the far right,
        // the timestamp sits to its left, and the pickers, added last, fill the remaining space.
        DockPanel.SetDock(recheck, Dock.Right);
        filterRow.Children.Add(recheck);
        DockPanel.SetDock(lastChecked, Dock.Right);
        filterRow.Children.Add(lastChecked);
        filterRow.Children.Add(pickers);

        var table = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            RowHeight = 34, ColumnHeaderHeight = 34, CanUserAddRows = false,
            BorderThickness = new Thickness(1), BorderBrush = DalnevexUi.B(w, "B.Border", "#E1E4EA"),
            HorizontalGridLinesBrush = DalnevexUi.B(w, "B.Border", "#E1E4EA"),
            Background = DalnevexUi.B(w, "B.Panel", "#FFFFFF"),
            RowBackground = DalnevexUi.B(w, "B.Panel", "#FFFFFF"),
        };
        table.Columns.Add(Col("Severity", "Severity", 86));
        table.Columns.Add(Col("Category", "Category", 110));
        table.Columns.Add(Col("Element ID", "Id", 100, mono: true));
        table.Columns.Add(Col("Level", "Level", 110));
        // A width of 0 makes Col build a star-sized column, so the message column takes whatever
        // width is left.
        table.Columns.Add(Col("Issue", "Message", 0));

        // Error rows are shown in red.
        var errorStyle = new Style(typeof(DataGridRow));
        // The trigger compares the row's Severity string with "Error" exactly, so any other
        // severity keeps the default text colour.
        var errorTrigger = new DataTrigger { Binding = new System.Windows.Data.Binding("Severity"), Value = "Error" };
        errorTrigger.Setters.Add(new Setter(Control.ForegroundProperty, DalnevexUi.Hex("#B42318")));
        errorStyle.Triggers.Add(errorTrigger);
        table.RowStyle = errorStyle;

        // --- Detail -------------------------------------------------------------
        var detailTitle = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Text = "Select an issue" };
        var detailMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = DalnevexUi.B(w, "B.Muted", "#5B6270") };
        var detailFix = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), FontWeight = FontWeights.SemiBold, Foreground = DalnevexUi.B(w, "B.Accent", "#1D5FD1") };
        var detail = new StackPanel();
        detail.Children.Add(detailTitle);
        detail.Children.Add(detailMessage);
        detail.Children.Add(detailFix);
        var card = DalnevexUi.Card(w, "Details", detail, new Thickness(12, 0, 0, 0));

        var grid = new Grid { Margin = new Thickness(20, 16, 20, 16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The details card gets a fixed 300-pixel column, and the filter row spans both columns.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(300) });
        Grid.SetColumnSpan(filterRow, 2);
        grid.Children.Add(filterRow);
        Grid.SetRow(table, 1);
        grid.Children.Add(table);
        Grid.SetRow(card, 1);
        Grid.SetColumn(card, 1);
        grid.Children.Add(card);

        void ApplyFilter()
        {
            // Index 0 ("All categories") and -1 (nothing selected) both mean no category filter.
            var cat = category.SelectedIndex > 0 ? category.SelectedItem as string : null;
            // Both conditions must hold. With "Errors" and a category "Beams" picked, only rows
            // whose Severity is "Error" and whose Category is "Beams" are kept.
            table.ItemsSource = rows.Where(r =>
                (filter.SelectedIndex switch { 1 => r.Severity == "Error", 2 => r.Severity == "Warning", 3 => r.Fixable, _ => true })
                && (cat is null || r.Category == cat)).ToList();
        }

        void Recheck()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch times the check run together with wrapping each issue in a Row,
            // because ToList forces the query to run at this point.
            rows = StructuralChecks.Run(doc).Select(i => new Row { Issue = i }).ToList();
            sw.Stop();
            SetChip(errors, $"{rows.Count(r => r.Severity == "Error")} errors");
            // This counts every row that is not an error. The Warnings filter, by contrast,
            // matches only the exact string "Warning".
            SetChip(warnings, $"{rows.Count(r => r.Severity != "Error")} warnings");
            SetChip(fixable, $"{rows.Count(r => r.Fixable)} fixable");
            // The current category is saved before the list is cleared. Clearing raises
            // SelectionChanged with no selected item, and the category handler ignores that event.
            var keep = category.SelectedItem as string;
            category.Items.Clear();
            category.Items.Add("All categories");
            foreach (var c in rows.Select(r => r.Category).Distinct().OrderBy(c => c))
                category.Items.Add(c);
            // The previous choice is restored only if it still exists. If a fix removed every
            // issue in "Beams", for example, the picker falls back to "All categories".
            category.SelectedItem = keep is not null && category.Items.Contains(keep) ? keep : "All categories";
            lastChecked.Text = $"Last checked {DateTime.Now:HH:mm} · {sw.Elapsed.TotalSeconds:0.0} s · {rows.Count} issue(s)";
            ApplyFilter();
        }

        List<Row> Selected() => table.SelectedItems.OfType<Row>().ToList();

        void ApplyFixes(List<Row> target)
        {
            // Rows without a fix are dropped first, so both the confirmation and the final "Fixed
            // x of y" message count only fixable rows.
            target = target.Where(r => r.Fixable).ToList();
            if (target.Count == 0)
            {
                MessageBox.Show(w, "None of the selected issues has an automatic fix.", "Structural Model Check");
                return;
            }
            if (MessageBox.Show(w, $"Apply {target.Count} automatic fix(es)? You can undo them with Ctrl+Z in Revit.",
                "Structural Model Check", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            int fixed_;
            // All fixes run in one transaction, so Revit records them as a single undo step.
            using (var t = new Transaction(doc, "TalvoLix - Fix Structural Issues"))
            {
                t.Start();
                // StructuralChecks.Fix returns a bool for each issue, and fixed_ counts only the
                // calls that returned true.
                fixed_ = target.Count(r => StructuralChecks.Fix(doc, r.Issue));
                // If the commit does not succeed, an exception is thrown instead of showing a
                // count.
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit could not commit the structural fixes.");
            }
            // Rechecking after the commit rebuilds the rows from the changed model before the
            // result message appears.
            Recheck();
            MessageBox.Show(w, $"Fixed {fixed_} of {target.Count} issue(s).", "Structural Model Check", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        var select = DalnevexUi.Button(w, "Select in model", "BaseButton", 88);
        select.Click += WpfHost.Handler("Select", () =>
            uiDoc.Selection.SetElementIds(Selected().Select(r => r.Issue.ElementId).ToList()));
        var zoom = DalnevexUi.Button(w, "Zoom to", "BaseButton", 88);
        zoom.Click += WpfHost.Handler("Zoom to", () =>
        {
            // Ids whose elements no longer exist in the document are dropped. If none are left,
            // the handler returns before selecting or zooming.
            var ids = Selected().Select(r => r.Issue.ElementId).Where(id => doc.GetElement(id) is not null).ToList();
            if (ids.Count == 0) return;
            uiDoc.Selection.SetElementIds(ids);
            uiDoc.ShowElements(ids);
        });

        var fixSelected = DalnevexUi.Button(w, "Fix selected", "PrimaryButton", 110);
        fixSelected.Click += WpfHost.Handler("Fix selected", () => ApplyFixes(Selected()));
        var fixAll = DalnevexUi.Button(w, "Fix all fixable", "BaseButton", 88);
        // The list is read when the button is clicked. It holds every row from the latest check,
        // including rows that the current filters hide.
        fixAll.Click += WpfHost.Handler("Fix all", () => ApplyFixes(rows));
        var close = DalnevexUi.Button(w, "Close", "BaseButton", 88);
        close.IsCancel = true;
        close.Click += (_, _) => w.Close();

        var outer = new DockPanel();
        outer.Children.Add(DalnevexUi.Header(w, "Structural Model Check", "BrateRix · Structure Tools", header));
        outer.Children.Add(DalnevexUi.Footer(w, new[] { select, zoom }, new[] { fixAll, fixSelected, close }));
        outer.Children.Add(grid);
        w.Content = outer;

        // --- Events ---------------------------------------------------------------
        filter.SelectionChanged += (_, _) => ApplyFilter();
        // This ignores the null selection produced while Recheck clears and refills the picker.
        // Recheck calls ApplyFilter itself at its end.
        category.SelectionChanged += (_, _) => { if (category.SelectedItem is not null) ApplyFilter(); };
        recheck.Click += WpfHost.Handler("Re-check", Recheck);

        // Selecting one row shows its full details. Selecting several rows shows only a count and
        // how many of them can be fixed.
        table.SelectionChanged += (_, _) =>
        {
            var sel = Selected();
            if (sel.Count == 1)
            {
                detailTitle.Text = $"{sel[0].Severity} · {sel[0].Category} #{sel[0].Id}";
                detailMessage.Text = sel[0].Message + "\nLevel: " + sel[0].Level;
                detailFix.Text = sel[0].FixText;
            }
            else
            {
                detailTitle.Text = sel.Count == 0 ? "Select an issue" : $"{sel.Count} issues selected";
                detailMessage.Text = "";
                detailFix.Text = sel.Count > 1 ? $"{sel.Count(r => r.Fixable)} can be fixed automatically" : "";
            }
            fixSelected.IsEnabled = sel.Any(r => r.Fixable);
            // Select and Zoom need at least one selected row. Fix selected needs at least one
            // selected row that is fixable.
            select.IsEnabled = zoom.IsEnabled = sel.Count > 0;
        };

        // Nothing is selected when the window first loads, so these buttons start disabled until
        // the first selection change.
        w.Loaded += (_, _) => { fixSelected.IsEnabled = select.IsEnabled = zoom.IsEnabled = false; };
        // The checks run synchronously here, before the dialog is shown.
        Recheck();
        WpfHost.ShowDialog(w, owner, "Structural Model Check");
    }

    private static DataGridTextColumn Col(string header, string path, double width, bool mono = false)
    {
        var c = new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path),
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star),
        };
        // Only the element id column uses the monospace font.
        if (mono) c.FontFamily = DalnevexUi.Mono;
        return c;
    }

    /// <summary>
    /// The cast assumes the chip's child is a TextBlock and throws if it is not.
    /// </summary>
    private static void SetChip(Border chip, string text) => ((TextBlock)chip.Child).Text = text;

    /// <summary>
    /// The default branch covers CheckFix.None and any fix value not listed here.
    /// </summary>
    internal static string FixDescription(CheckFix fix) => fix switch
    {
        CheckFix.SnapColumn => "Snap the column to the nearest grid intersection",
        CheckFix.ResetColumnOffsets => "Reset base / top offsets to 0",
        CheckFix.DeleteDuplicate => "Delete the duplicate element",
        CheckFix.AddFoundation => "Add an isolated foundation under the column",
        _ => "No automatic fix — correct it in the model",
    };
}
