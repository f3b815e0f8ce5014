/*
 * Shows the element groups returned by a caller-supplied loader and lets the user give each
 * (group, category) row a code label through a searchable popup picker. The loader is called with
 * the three discipline checkbox states when the window opens, on Refresh and on Reset. Each load
 * clears `Selection`. Search text only re-renders rows; pickers are rebuilt from `Selection`, so
 * picks survive filtering. Apply closes the window with `Applied` set, and the caller then reads
 * `Selection` and `Tree` and turns each label into a code with `CodeFor`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.UI;

/// <summary>
/// BOQ Material Manager: pick a discipline (Structure / Architecture / MEP), search, and choose a
/// BOQ Item Code per Family/Type + Category row — the caller applies all selections in one transaction.
/// </summary>
public sealed class BoqManagerWindow : Window
{
    /// <summary>
    /// Initial states of the structure, architecture and MEP checkboxes, in that order; `ResetAll`
    /// reuses them so a reset matches the opening state.
    /// </summary>
    private static readonly bool[] DefaultChecked = { true, true, false };
    private const string SearchHint = "ค้นหาชื่อ Family/Type หรือ Category...";

    /// <summary>
    /// Takes the structure, architecture and MEP flags in the order `LoadData` passes them.
    /// </summary>
    private readonly Func<bool, bool, bool, ElementTree> _loader;
    /// <summary>
    /// One sorted list shared by every row's picker; an empty query shows it whole.
    /// </summary>
    private readonly List<string> _labels;              // cached picker list (display labels)
    private readonly CheckBox _str, _arc, _mep;
    private readonly TextBox _search;
    private readonly TextBlock _searchHint, _summary;
    private readonly StackPanel _rows;

    /// <summary>Family: Type group → (Category, element ids), as returned by the loader.</summary>
    private ElementTree _tree = new();

    /// <summary>Selected code label per (group, category) row key.</summary>
    public Dictionary<Tuple<string, string>, string> Selection { get; } = new();

    /// <summary>Label → code, for the codes passed in when the window opened.</summary>
    private readonly Dictionary<string, string> _codeByLabel = new(StringComparer.Ordinal);

    public BoqManagerWindow(
        IEnumerable<BoqTemplateItem> master,
        Func<bool, bool, bool, ElementTree> loader,
        string modeLabel)
    {
        _loader = loader;
        // The indexer overwrites, so when two items share a `PickerLabel` the later item's code
        // wins and the label is listed once.
        foreach (BoqTemplateItem t in master) _codeByLabel[t.PickerLabel] = t.Code;
        // Ordinal ordering sorts by character code, so uppercase letters come before lowercase
        // ones.
        _labels = _codeByLabel.Keys.OrderBy(l => l, StringComparer.Ordinal).ToList();

        Ui.Prepare(this, "BOQ Material Manager - โหมด: " + modeLabel, 760, 680);

        Background = Ui.DarkBg;
        Foreground = System.Windows.Media.Brushes.White;
        MinWidth = 620;
        MinHeight = 420;

        var root = new Grid { Margin = new Thickness(15) };
        // The rows are filters, search, the list (star height, taking the leftover space) and the
        // button bar.
        for (int i = 0; i < 4; i++) root.RowDefinitions.Add(new RowDefinition
            { Height = i == 2 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var filterBox = new GroupBox { Header = "เลือกกลุ่มงาน (Discipline)", Foreground = System.Windows.Media.Brushes.White,
            BorderBrush = Ui.Hex("#555555"), Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(10) };
        var filterRow = new StackPanel { Orientation = Orientation.Horizontal };
        _str = new CheckBox { Content = "โครงสร้าง", IsChecked = DefaultChecked[0], Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 15, 0), VerticalAlignment = VerticalAlignment.Center };
        _arc = new CheckBox { Content = "สถาปัตยกรรม", IsChecked = DefaultChecked[1], Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 15, 0), VerticalAlignment = VerticalAlignment.Center };
        _mep = new CheckBox { Content = "งานระบบ", IsChecked = DefaultChecked[2], Foreground = System.Windows.Media.Brushes.White,
            Margin = new Thickness(0, 0, 15, 0), VerticalAlignment = VerticalAlignment.Center };
        var refresh = Ui.Button("Refresh Data", Ui.DarkPanel, System.Windows.Media.Brushes.White, 110);
        // Reloads with the current checkbox states, which also drops every pick made so far.
        refresh.Click += (_, _) => LoadData();
        filterRow.Children.Add(_str);
        filterRow.Children.Add(_arc);
        filterRow.Children.Add(_mep);
        filterRow.Children.Add(refresh);
        filterBox.Content = filterRow;
        Grid.SetRow(filterBox, 0);
        root.Children.Add(filterBox);

        var searchGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        _search = new TextBox { Height = 26, Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center };
        // The hint sits in the same grid cell over the search box; `IsHitTestVisible = false` lets
        // clicks pass through to the box underneath.
        _searchHint = new TextBlock { Text = SearchHint, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        _search.TextChanged += (_, _) =>
        {
            _searchHint.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
            // Re-renders on every keystroke without touching `Selection`.
            RenderRows(_search.Text);
        };
        searchGrid.Children.Add(_search);
        searchGrid.Children.Add(_searchHint);
        Grid.SetRow(searchGrid, 1);
        root.Children.Add(searchGrid);

        var listBox = new GroupBox
        {
            Header = "รายการ Family/Type และหมวดหมู่ — พิมพ์ค้นหารหัส BOQ ให้แต่ละแถวได้เลย",
            Foreground = System.Windows.Media.Brushes.White, BorderBrush = Ui.Hex("#555555"), Padding = new Thickness(5)
        };
        _rows = new StackPanel();
        listBox.Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows };
        Grid.SetRow(listBox, 2);
        root.Children.Add(listBox);

        var bar = new Grid { Margin = new Thickness(0, 15, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var resetButton = Ui.Button("Reset", Ui.Hex("#555555"), System.Windows.Media.Brushes.White, 100);
        resetButton.Click += (_, _) => ResetAll();
        _summary = new TextBlock { Text = "พร้อมใช้งาน", Foreground = Ui.Hex("#AAAAAA"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var applyButton = Ui.Button("+ Apply BOQ Code", Ui.Success, System.Windows.Media.Brushes.White, 160);
        applyButton.Click += (_, _) =>
        {
            // Apply is refused until at least one row has a pick.
            if (Selection.Count == 0)
            {
                MessageBox.Show(this, "กรุณาเลือกรหัส BOQ ให้อย่างน้อย 1 แถวก่อน", "แจ้งเตือน", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // `Applied` becomes true only here, so closing the window any other way leaves it
            // false.
            Applied = true;
            Close();
        };
        Grid.SetColumn(resetButton, 0);
        Grid.SetColumn(_summary, 1);
        Grid.SetColumn(applyButton, 2);
        bar.Children.Add(resetButton);
        bar.Children.Add(_summary);
        bar.Children.Add(applyButton);
        Grid.SetRow(bar, 3);
        root.Children.Add(bar);

        Content = root;
        // The first load runs only after every control exists, because `LoadData` reads the
        // checkboxes and writes `_summary`.
        LoadData();
    }

    /// <summary>Whether the user pressed Apply (false = cancelled).</summary>
    public bool Applied { get; private set; }

    /// <summary>Tree currently shown in the window.</summary>
    public ElementTree Tree => _tree;

    /// <summary>Resolves a picker label to its BOQ code.</summary>
    public string CodeFor(string pickerLabel)
    {
        // The indexer throws `KeyNotFoundException` for an unknown label; labels stored in
        // `Selection` are always known ones.
        return _codeByLabel[pickerLabel];
    }

    private void ResetAll()
    {
        // Clearing the search box fires `TextChanged` and one render; `LoadData` then renders
        // again with the new tree.
        _search.Text = "";
        _str.IsChecked = DefaultChecked[0];
        _arc.IsChecked = DefaultChecked[1];
        _mep.IsChecked = DefaultChecked[2];
        LoadData();
    }

    private void LoadData()
    {
        // Old row keys may be absent from the new tree, so every pick is discarded.
        Selection.Clear();
        bool s = _str.IsChecked == true, a = _arc.IsChecked == true, m = _mep.IsChecked == true;
        // With no discipline ticked, the loader is not called and an empty tree is shown instead.
        if (!s && !a && !m)
        {
            _tree = new ElementTree();
            _summary.Text = "ไม่ได้เลือกกลุ่มงาน";
        }
        else
        {
            _tree = _loader(s, a, m);
            // The count is of Family: Type groups; `ElementCount` comes from whatever tree the
            // loader built.
            _summary.Text = $"พบ {_tree.Groups.Count} Family/Type ({_tree.ElementCount} Elements)";
        }
        RenderRows(_search.Text);
    }

    private void RenderRows(string filter)
    {
        _rows.Children.Clear();
        // The query is trimmed and lowercased, so " Wall " matches a group named "Basic Wall:
        // Generic".
        string q = (filter ?? "").Trim().ToLowerInvariant();
        foreach (var group in _tree.Groups)
        {
            // When the group name matches, all its categories are shown; otherwise only categories
            // whose own name contains the query are shown.
            var matched = group.Value.Where(kv => q.Length == 0
                || group.Key.ToLowerInvariant().Contains(q)
                || kv.Key.ToLowerInvariant().Contains(q)).ToList();
            if (matched.Count == 0) continue;
            // The total counts only the rows being shown, so it shrinks while a search is active.
            int total = matched.Sum(kv => kv.Value.Count);
            _rows.Children.Add(new TextBlock
            {
                Text = $"◆ {group.Key} (รวม {total} ชิ้น)", FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White, Margin = new Thickness(4, 10, 0, 4), TextWrapping = TextWrapping.Wrap
            });
            foreach (var pair in matched)
            {
                // The Selection key is the pair (group, row), so the same Category under two
                // groups is picked separately.
                var key = Tuple.Create(group.Key, pair.Key);
                var row = new Grid { Margin = new Thickness(20, 2, 4, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
                var categoryLabel = new TextBlock { Text = $"▸ {pair.Key}", Foreground = System.Windows.Media.Brushes.Gainsboro,
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(categoryLabel, 0);
                row.Children.Add(categoryLabel);
                // Pickers are rebuilt on every render; each is prefilled from `Selection`, so a
                // filtered-out row keeps its pick.
                var combo = BuildCodePicker(key);
                Grid.SetColumn(combo, 1);
                row.Children.Add(combo);
                var count = new TextBlock { Text = $"[{pair.Value.Count} ชิ้น]", Foreground = System.Windows.Media.Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                Grid.SetColumn(count, 2);
                row.Children.Add(count);
                _rows.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// A searchable code picker: typing filters the whole catalog in a popup list, picking stores the label.
    /// </summary>
    private FrameworkElement BuildCodePicker(Tuple<string, string> key)
    {
        var panel = new Grid();
        // A row without a pick starts with an empty text box.
        Selection.TryGetValue(key, out string? existing);
        var textbox = new TextBox
        {
            Text = existing ?? "", Margin = new Thickness(4, 2, 4, 2), Padding = new Thickness(4, 3, 4, 3),
            Background = System.Windows.Media.Brushes.White, Foreground = System.Windows.Media.Brushes.Black,
            ToolTip = "-- ไม่ระบุ / พิมพ์เพื่อค้นหารหัส BOQ --"
        };
        var list = new ListBox { MaxHeight = 240 };
        // Virtualizing keeps a long code list from creating one item control per label.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        // With `StaysOpen = false`, the popup closes when the user clicks elsewhere.
        var popup = new Popup
        {
            PlacementTarget = textbox, Placement = PlacementMode.Bottom, StaysOpen = false, Width = 380,
            Child = new Border { Background = System.Windows.Media.Brushes.White, BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1), Child = list }
        };

        Action<string> show = query =>
        {
            string q = (query ?? "").Trim().ToLowerInvariant();
            // An empty query reuses the full shared list; otherwise a case-insensitive substring
            // match builds a new list.
            var hits = q.Length == 0 ? _labels : _labels.Where(l => l.ToLowerInvariant().Contains(q)).ToList();
            list.ItemsSource = hits;
            // The popup opens only when at least one label matches.
            popup.IsOpen = hits.Count > 0;
        };

        textbox.TextChanged += (_, _) =>
        {
            // An exact label, typed in full or set by a pick from the list, is the row's pick; no
            // list is needed then.
            if (_codeByLabel.ContainsKey(textbox.Text)) { Selection[key] = textbox.Text; return; }
            // Any text that is not an exact label, such as a half-edited one, leaves the row
            // without a pick.
            Selection.Remove(key);                                 // typing invalidates any earlier pick
            show(textbox.Text);
        };
        // On focus, a box that already holds a valid label shows the whole list so the pick can be
        // changed; partial text shows matching labels only.
        textbox.GotKeyboardFocus += (_, _) => show(_codeByLabel.ContainsKey(textbox.Text) ? "" : textbox.Text);
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is not string label) return;
            // Setting the text fires `TextChanged`, which records the pick because the label
            // matches exactly; the line after stores the same value again.
            textbox.Text = label;        // labels come from the loaded codes, so this is a known label
            Selection[key] = label;
            popup.IsOpen = false;
        };

        panel.Children.Add(textbox);
        // The popup is kept in the picker's own panel so it is created and thrown away together
        // with its row.
        panel.Children.Add(popup);
        return panel;
    }
}
