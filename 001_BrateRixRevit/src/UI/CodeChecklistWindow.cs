/*
 * Shows a modal checklist with one box per code, labelled with its count and ticked at the start.
 * The top buttons change every box at once. The action button copies the Tag of each ticked box
 * into SelectedCodes, in input order, and then sets DialogResult to true. Cancel sets DialogResult
 * to false and leaves SelectedCodes empty, so callers should read SelectedCodes only after
 * ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrateRix.Revit.UI
{
    /// <summary>ติ๊กเลือกหลาย BOQ Code พร้อมกัน (มี check all)</summary>
    public sealed class CodeChecklistWindow : Window
    {
        /// <summary>
        /// Holds every checkbox in creation order; the bulk buttons and the action button both walk
        /// this list.
        /// </summary>
        private readonly List<CheckBox> _boxes = new List<CheckBox>();

        /// <summary>
        /// Filled only by the action button and cleared first, so a repeat click never appends
        /// twice; duplicate keys in the input still give duplicate entries.
        /// </summary>
        public List<string> SelectedCodes { get; } = new List<string>();

        public CodeChecklistWindow(string title, IEnumerable<KeyValuePair<string, int>> codesWithCounts, string actionText)
        {
            Ui.Prepare(this, title, 560, 560);
            MinWidth = 420;
            MinHeight = 320;
            Background = Ui.Surface;

            DockPanel root = new DockPanel { Margin = new Thickness(14) };

            StackPanel topBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(topBar, Dock.Top);
            // Each tuple pairs a caption with a mode: 0 ticks every box, 1 clears every box, 2
            // inverts each box.
            foreach (var info in new[] { ("เลือกทั้งหมด (Check All)", 0), ("ไม่เลือกทั้งหมด (Uncheck All)", 1), ("สลับ (Toggle)", 2) })
            {
                Button tb = Ui.Button(info.Item1, System.Windows.Media.Brushes.White, Ui.Ink);
                tb.BorderThickness = new Thickness(1);
                tb.BorderBrush = Ui.Border;
                tb.Margin = new Thickness(0, 0, 6, 0);
                // Copied into a local so each handler keeps its own mode; a box whose IsChecked is
                // null counts as unchecked, so Toggle ticks it.
                int mode = info.Item2;
                tb.Click += delegate
                {
                    foreach (CheckBox cb in _boxes)
                        cb.IsChecked = mode == 0 ? true : mode == 1 ? false : !(cb.IsChecked ?? false);
                };
                topBar.Children.Add(tb);
            }
            root.Children.Add(topBar);

            StackPanel actionBar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0)
            };
            DockPanel.SetDock(actionBar, Dock.Bottom);
            Button cancel = Ui.Button("ยกเลิก (Cancel)", Ui.Hex("#ECF0F1"), Ui.Ink);
            cancel.Margin = new Thickness(0, 0, 8, 0);
            cancel.Click += delegate { DialogResult = false; };
            Button actionBtn = Ui.Button(actionText, Ui.Hex("#C0392B"), System.Windows.Media.Brushes.White);
            actionBtn.Click += delegate
            {
                SelectedCodes.Clear();
                // Reads the raw key from Tag, not Content, so a box shown as "A01  (3 ชิ้น)"
                // yields "A01"; only boxes that are exactly true are taken, and a null state is
                // skipped.
                SelectedCodes.AddRange(_boxes.Where(cb => cb.IsChecked == true).Select(cb => (string)cb.Tag));
                DialogResult = true;
            };
            actionBar.Children.Add(cancel);
            actionBar.Children.Add(actionBtn);
            root.Children.Add(actionBar);

            StackPanel list = new StackPanel();
            foreach (KeyValuePair<string, int> pair in codesWithCounts)
            {
                CheckBox cb = new CheckBox
                {
                    Content = pair.Key + "  (" + pair.Value + " ชิ้น)",
                    Tag = pair.Key,
                    IsChecked = true,
                    Margin = new Thickness(4, 3, 4, 3)
                };
                _boxes.Add(cb);
                list.Children.Add(cb);
            }
            Border border = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(1),
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list, Padding = new Thickness(6) }
            };
            // Added after both bars because the DockPanel's default LastChildFill gives the
            // leftover space to the last child, which places the scrolling list between the top
            // and bottom bars.
            root.Children.Add(border);

            Content = root;
        }
    }
}
