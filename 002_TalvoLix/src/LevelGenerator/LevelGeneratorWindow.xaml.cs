/*
 * Code-behind for a WPF dialog that edits a list of levels through a LevelGeneratorViewModel and
 * draws a vertical preview of their elevations on a canvas. The view model raises GeometryChanged,
 * which triggers a full Redraw, and RequestClose, which sets DialogResult. Key and button handlers
 * route Insert, Delete and Enter to view-model commands, usually calling EndEdit first so a
 * pending cell edit is committed before rows change. Each Redraw rebuilds every canvas child from
 * _vm.Preview and refills _hitTargets, which the canvas click handler reads to map a click height
 * back to a row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalvoLix.LevelGenerator;

public partial class LevelGeneratorWindow : Window
{
    /// <summary>
    /// Margins kept clear above the highest and below the lowest previewed level when elevations
    /// are mapped to canvas heights.
    /// </summary>
    private const double PadTop = 40;
    private const double PadBottom = 40;
    private const double LeftX = 70;
    private const double HeadZone = 118;   // output label column width, anchored at the right edge
    private const double LabelGap = 28;    // minimum vertical pitch of output labels

    private readonly LevelGeneratorViewModel _vm;
    /// <summary>
    /// Set by the first close request so that any later request is ignored and DialogResult is
    /// assigned only once.
    /// </summary>
    private bool _closing;

    // palette
    private static readonly Brush LevelBrush = Freeze(Color.FromRgb(0x1d, 0x5f, 0xd1));
    private static readonly Brush StrBrush = Freeze(Color.FromRgb(0xb4, 0x53, 0x0f));
    private static readonly Brush StrText = Freeze(Color.FromRgb(0x8a, 0x3f, 0x0b));
    private static readonly Brush ExistingBrush = Freeze(Color.FromRgb(0x8a, 0x92, 0x9c));
    private static readonly Brush ExcludedBrush = Freeze(Color.FromRgb(0xb8, 0xc2, 0xcf));
    private static readonly Brush InkBrush = Freeze(Color.FromRgb(0x16, 0x1a, 0x1f));
    private static readonly Brush MutedBrush = Freeze(Color.FromRgb(0x5b, 0x64, 0x70));
    private static readonly Brush DimBrush = Freeze(Color.FromRgb(0x4a, 0x52, 0x5c));
    private static readonly Brush MassFill = Freeze(Color.FromRgb(0xee, 0xf2, 0xf8));
    private static readonly Brush MassStroke = Freeze(Color.FromRgb(0xdc, 0xe3, 0xee));
    private static readonly Brush SelBand = Freeze(Color.FromArgb(0x12, 0x1d, 0x5f, 0xd1));
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Pairs of canvas Y and row, rebuilt on each Redraw; a row gets one entry at its level line
    /// and one at its label, so clicking either selects it.
    /// </summary>
    private readonly List<Tuple<double, LevelRow>> _hitTargets = new();

    public LevelGeneratorWindow(LevelGeneratorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        vm.GeometryChanged += OnGeometryChanged;
        vm.RequestClose += OnRequestClose;
        Closed += (_, _) =>
        {
            // Unsubscribing on Closed means the view model keeps no handlers pointing at the
            // closed window.
            vm.GeometryChanged -= OnGeometryChanged;
            vm.RequestClose -= OnRequestClose;
        };

        PreviewKeyDown += Window_PreviewKeyDown;
        // The first draw waits for Loaded because ActualWidth and ActualHeight are zero before
        // layout, and Redraw skips canvases under 50 pixels.
        Loaded += (_, _) => Redraw();
    }

    private void OnRequestClose(bool ok)
    {
        if (_closing) return;
        _closing = true;
        DialogResult = ok;
    }

    private void OnGeometryChanged(object sender, EventArgs e) => Redraw();
    private void PreviewCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => Redraw();

    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Checked only for Delete, so Delete inside a text cell still edits the text instead of
        // deleting the row.
        var inTextBox = Keyboard.FocusedElement is TextBox;

        if (e.Key == Key.F1)
        {
            ShowHelp();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Insert)
        {
            // Shift+Ins inserts below and plain Ins inserts above; the key is marked handled even
            // when the command cannot run.
            var cmd = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? _vm.InsertBelowCommand : _vm.InsertAboveCommand;
            if (cmd.CanExecute(null))
            {
                _vm.EndEdit();
                cmd.Execute(null);
            }
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete && !inTextBox && _vm.DeleteCommand.CanExecute(null))
        {
            _vm.DeleteCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void QuickAdd_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked handled even when the command cannot run, so no other handler acts on
        // it.
        if (_vm.QuickAddCommand.CanExecute(null)) _vm.QuickAddCommand.Execute(null);
        e.Handled = true;
    }

    private void LevelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or non-row selection leaves SelectedRow unchanged.
        if (LevelList.SelectedItem is LevelRow row)
            _vm.SelectedRow = row;
    }

    private void InsertAbove_Click(object sender, RoutedEventArgs e) => Insert(_vm.InsertAboveCommand);
    private void InsertBelow_Click(object sender, RoutedEventArgs e) => Insert(_vm.InsertBelowCommand);

    private void Insert(ICommand command)
    {
        _vm.EndEdit();
        if (command.CanExecute(null)) command.Execute(null);
    }

    private void EditableCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking an editable cell selects its row first, so SelectedRow matches the row being
        // edited; read-only cells are left to default handling.
        if (sender is not TextBox box || box.DataContext is not LevelRow row || box.IsReadOnly) return;
        LevelList.SelectedItem = row;
        _vm.SelectedRow = row;
        box.Focus();
    }

    private void Cell_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;

        var box = (TextBox)sender;
        // The column is identified by the box's automation name, which FocusCell uses to find the
        // same column in the next row.
        var column = AutomationProperties.GetName(box);
        var row = box.DataContext as LevelRow;
        var up = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        _vm.EndEdit();

        // Focus moves at Background priority after EndEdit, so the list can re-sort and rebuild
        // its containers before the target cell is searched.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => FocusCell(row, column, up ? -1 : 1));
    }

    /// <summary>
    /// The commit is deferred in the same way, so it runs after the focus change has finished.
    /// </summary>
    private void Cell_EndEdit(object sender, KeyboardFocusChangedEventArgs e) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, _vm.EndEdit);

    private void FocusCell(LevelRow from, string column, int step)
    {
        var rows = LevelList.Items.Cast<LevelRow>().ToList();
        var i = rows.IndexOf(from);
        if (i < 0) return;
        // The step is clamped to the list, so Enter on the last row stays there: with 5 rows, i =
        // 4 and step 1 give min(4, 5) = 4.
        var target = Math.Max(0, Math.Min(rows.Count - 1, i + step));

        LevelList.ScrollIntoView(rows[target]);
        // Scrolling and forcing layout make sure the target row's container exists before it is
        // looked up.
        LevelList.UpdateLayout();
        var item = LevelList.ItemContainerGenerator.ContainerFromIndex(target) as ListBoxItem;
        var cell = item == null ? null : FindChildren<TextBox>(item).FirstOrDefault(t => AutomationProperties.GetName(t) == column && !t.IsReadOnly);

        if (cell != null)
        {
            cell.Focus();
            cell.SelectAll();
        }
        else
            _vm.SelectedRow = rows[target];
    }

    /// <summary>
    /// A depth-first walk that yields matches in tree order, so FirstOrDefault returns the first
    /// matching cell within the row.
    /// </summary>
    private static IEnumerable<T> FindChildren<T>(DependencyObject root) where T : DependencyObject
    {
        var n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T hit) yield return hit;
            foreach (var deeper in FindChildren<T>(child)) yield return deeper;
        }
    }

    private void ShowHelp()
    {
        MessageBox.Show(this,
            "Add storeys\n" +
            "  3600*4               four storeys of 3600 above the selected level\n" +
            "  4500, 3600*3         mixed heights (comma, space or ; separated)\n" +
            "  New levels are named on from the selected one (L2 → L3, L4 …);\n" +
            "  new levels above it are renumbered and, with 'Keep storey heights', moved up.\n\n" +
            "Table\n" +
            "  Elevation      edit to move one level (the table re-sorts when you leave the cell)\n" +
            "  Floor height   distance to the level below; editing it moves this level\n" +
            "  Str. offset    per-level override of the structural offset (empty = default)\n" +
            "  Grey rows are levels already in the model — they are never changed.\n\n" +
            "Keys\n" +
            "  Ins / Shift+Ins   insert above / below      Del   delete selected new level\n" +
            "  Enter / Shift+Enter   next / previous row   Esc   cancel\n\n" +
            "Structural levels\n" +
            "  Created at level elevation + offset and named with the pattern, e.g. {name}-SSL.",
            "Level Generator · Help", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void PreviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var y = e.GetPosition(PreviewCanvas).Y;
        // The nearest target wins, and OrderBy is stable, so on equal distances the earlier entry
        // is used; 12 pixels matches half the height of the selection band.
        var hit = _hitTargets.OrderBy(t => Math.Abs(t.Item1 - y)).FirstOrDefault();
        if (hit != null && Math.Abs(hit.Item1 - y) <= 12)
            _vm.SelectedRow = hit.Item2;
    }

    private void Redraw()
    {
        if (PreviewCanvas == null) return;
        var c = PreviewCanvas;
        c.Children.Clear();
        _hitTargets.Clear();

        var w = c.ActualWidth;
        var h = c.ActualHeight;
        var previews = _vm.Preview;

        EmptyHint.Visibility = previews.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (previews.Count == 0 || w < 50 || h < 50) return;

        var min = previews.Min(l => l.Elevation);
        var max = previews.Max(l => l.Elevation);
        // A span of at least 1 avoids division by zero when all elevations are equal; every level
        // then maps to the bottom margin.
        var span = Math.Max(max - min, 1);

        // Inverts the axis so higher elevations get smaller Y. For example, with min 0, max 10800
        // and h 500 the usable height is 420, so 3600 maps to 460 − 140 = 320.
        double Y(double e) => h - PadBottom - (e - min) / span * (h - PadTop - PadBottom);

        var plotLeft = LeftX;
        var plotRight = w - HeadZone;

        // Holds only new and existing levels in ascending order, so lv[0] is the lowest and lv[^1]
        // the highest; structural and excluded entries get no mass or stair.
        var lv = previews.Where(l => l.Kind == PreviewKind.New || l.Kind == PreviewKind.Existing).OrderBy(l => l.Elevation).ToList();

        // level mass
        if (lv.Count > 1)
        {
            // The lowest level has the largest Y, so the height is positive; the block is inset 26
            // pixels from each plot edge.
            var mass = new Rectangle { Width = Math.Max(0, plotRight - plotLeft - 52), Height = Y(lv[0].Elevation) - Y(lv[^1].Elevation), Fill = MassFill, Stroke = MassStroke };
            Canvas.SetLeft(mass, plotLeft + 26);
            Canvas.SetTop(mass, Y(lv[^1].Elevation));
            c.Children.Add(mass);
        }

        // stair: a tick per level, a riser to the level below and the storey height beside it
        for (var i = 0; i < lv.Count; i++)
        {
            var y = Y(lv[i].Elevation);
            c.Children.Add(new Line { X1 = 29, Y1 = y + 5, X2 = 39, Y2 = y - 5, Stroke = DimBrush, StrokeThickness = 1.2 });

            if (i == 0) continue;

            var above = Y(lv[i - 1].Elevation);
            // Vertical riser at x = 34 joining this level to the previous, lower one in lv.
            c.Children.Add(new Line { X1 = 34, Y1 = above, X2 = 34, Y2 = y, Stroke = DimBrush, StrokeThickness = 1 });

            // The storey-height label is drawn only when the two levels are at least 16 pixels
            // apart.
            if (above - y < 16) continue;
            var riser = Text(LevelGeneratorViewModel.Fmt(lv[i].Elevation - lv[i - 1].Elevation), 10, DimBrush, mono: true);
            // Measuring here gives DesiredSize before layout; its unrotated width is the text
            // length used for centring.
            riser.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            riser.RenderTransform = new RotateTransform(-90);
            Canvas.SetLeft(riser, 20);
            // After a −90° turn about its top-left corner the text runs upward from Top, so adding
            // half its length centres it between the two levels.
            Canvas.SetTop(riser, (above + y) / 2 + riser.DesiredSize.Width / 2);
            c.Children.Add(riser);
        }

        // selection band
        var selected = previews.FirstOrDefault(l => ReferenceEquals(l.Row, _vm.SelectedRow) && l.Kind != PreviewKind.Structural);
        // Only a non-structural entry can be selected, because one row can appear both as a level
        // and as its structural offset.
        if (selected != null)
        {
            var band = new Rectangle { Width = w, Height = 24, Fill = SelBand };
            Canvas.SetLeft(band, 0);
            Canvas.SetTop(band, Y(selected.Elevation) - 12);
            c.Children.Add(band);
        }

        // level lines
        foreach (var l in previews.OrderBy(l => l.Kind == PreviewKind.Structural ? 1 : 0))
        {
            // Structural entries are ordered last, so their dashed lines are added after the other
            // lines and drawn over them.
            var y = Y(l.Elevation);
            var isSel = ReferenceEquals(l, selected);

            var line = new Line { X1 = plotLeft, X2 = plotRight, Y1 = y, Y2 = y, Stroke = BrushFor(l.Kind), StrokeThickness = isSel ? 2.2 : 1.3 };
            if (l.Kind == PreviewKind.Structural) line.StrokeDashArray = new DoubleCollection { 4, 3 };
            if (l.Kind == PreviewKind.Excluded) line.StrokeDashArray = new DoubleCollection { 2, 2 };
            c.Children.Add(line);

            // Only structural lines get an inline label; the other levels get labels in the
            // right-hand column.
            if (l.Kind != PreviewKind.Structural) continue;

            var plot = new TextBlock { FontSize = 10, Foreground = StrText };
            plot.Inlines.Add(new Run(l.Name + "  "));
            plot.Inlines.Add(new Run(Signed(l.Elevation)) { FontFamily = Mono });
            Canvas.SetLeft(plot, plotLeft + 32);
            Canvas.SetTop(plot, y + 1);
            c.Children.Add(plot);
        }

        // output heights on the right. Placed top-down with a minimum pitch so crowded stacks get
        // easier to read; a nudged head carries a leader back to its real height.
        var heads = previews
            .Where(l => l.Kind != PreviewKind.Structural)
            .Select(l => new Head { L = l, Y = Y(l.Elevation), LabelY = Y(l.Elevation) })
            .OrderBy(x => x.Y)
            .ToList();

        // The first pass pushes labels downward to the minimum pitch: level Ys of 100, 110 and 120
        // give label Ys of 100, 128 and 156.
        for (int i = 1; i < heads.Count; i++)
            if (heads[i].LabelY - heads[i - 1].LabelY < LabelGap) heads[i].LabelY = heads[i - 1].LabelY + LabelGap;
        if (heads.Count > 0)
        {
            // If the lowest label would pass 14 pixels above the canvas bottom, all labels shift
            // up by the excess, which keeps their spacing. With h = 160 the limit is 146, so 156
            // becomes 146 and the labels move to 90, 118 and 146.
            var overflow = heads[heads.Count - 1].LabelY - (h - 14);
            if (overflow > 0) foreach (var x in heads) x.LabelY -= overflow;
        }
        for (int i = heads.Count - 2; i >= 0; i--)
            if (heads[i + 1].LabelY - heads[i].LabelY < LabelGap) heads[i].LabelY = heads[i + 1].LabelY - LabelGap;

        foreach (var head in heads)
        {
            var l = head.L;
            var b = BrushFor(l.Kind);
            var hx = plotRight + 14;
            var hy = head.LabelY;

            // leader from the level to its label when the label had to be nudged
            if (Math.Abs(head.LabelY - head.Y) > 1)
            {
                c.Children
                    .Add(new
                    Polyline
                    {
                        Points
                            = [
                                new Point(plotRight, head.Y), new Point(plotRight + 8, head.Y), new Point(hx, hy)
                            ],
                        Stroke
                            = b,
                        StrokeThickness
                            = 1
                    }
                    );
            }

            // White circle with two filled quarter wedges, top-right and bottom-left, drawn by the
            // path below.
            var ball = new Ellipse { Width = 11, Height = 11, Fill = Brushes.White, Stroke = b, StrokeThickness = 1.5 };
            Canvas.SetLeft(ball, hx - 5.5);
            Canvas.SetTop(ball, hy - 5.5);
            c.Children.Add(ball);
            // Invariant culture keeps '.' as the decimal separator, which the path markup needs in
            // every locale.
            c.Children.Add(new Path { Fill = b, Data = Geometry.Parse(string.Format(CultureInfo.InvariantCulture, "M{0},{1} A5.5,5.5 0 0 1 {2},{3} H{0} Z M{0},{4} A5.5,5.5 0 0 1 {5},{3} H{0} Z", hx, hy - 5.5, hx + 5.5, hy, hy + 5.5, hx - 5.5)) });

            // A width of 88 with ellipsis keeps the name inside the label column: 14 + 11 + 88 =
            // 113, within the 118-pixel HeadZone.
            var h1 = Text(l.Name, 12, l.Kind == PreviewKind.New ? InkBrush : l.Kind == PreviewKind.Existing ? MutedBrush : ExcludedBrush, false);
            h1.FontWeight = FontWeights.SemiBold;
            h1.MaxWidth = 88;
            h1.TextTrimming = TextTrimming.CharacterEllipsis;
            Canvas.SetLeft(h1, hx + 11);
            // The name sits above the marker centre and the elevation text starts at it.
            Canvas.SetTop(h1, hy - 16);
            c.Children.Add(h1);

            var hh = Text(Signed(l.Elevation), 10.5, MutedBrush, mono: true);
            Canvas.SetLeft(hh, hx + 11);
            Canvas.SetTop(hh, hy);
            c.Children.Add(hh);

            // Only entries backed by a row become clickable.
            if (l.Row != null)
            {
                _hitTargets.Add(Tuple.Create(head.Y, l.Row));
                _hitTargets.Add(Tuple.Create(head.LabelY, l.Row));
            }
        }
    }

    private static Brush BrushFor(PreviewKind k) => k switch
    {
        PreviewKind.New => LevelBrush,
        PreviewKind.Existing => ExistingBrush,
        PreviewKind.Structural => StrBrush,
        _ => ExcludedBrush
    };

    private static TextBlock Text(string s, double size, Brush b, bool mono)
    {
        var t = new TextBlock { Text = s, FontSize = size, Foreground = b };
        if (mono) t.FontFamily = Mono;
        return t;
    }

    /// <summary>
    /// Uses a typographic minus and ± for zero, with thousands grouping and up to two decimals:
    /// −3600.5 gives "−3,600.5" and 0 gives "±0".
    /// </summary>
    private static string Signed(double v)
        => (v > 0 ? "+" : v < 0 ? "−" : "±") + Math.Abs(v).ToString("#,0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps the true level Y apart from the adjustable label Y, so the placement passes can move
    /// LabelY while leaders still point back to Y.
    /// </summary>
    private sealed class Head
    {
        public PreviewLevel L = null!;
        public double Y;
        public double LabelY;
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared by every redraw without being copied.
    /// </summary>
    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
