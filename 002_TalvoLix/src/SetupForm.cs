/*
 * Builds a modal input dialog from field descriptors that a caller registers in order through
 * Choice, Input, Check, MultiChoice, Section and Note, then shows it with ShowDialog. ShowDialog
 * first builds a WPF window and, if any exception escapes that path, logs it and builds an
 * equivalent WinForms form instead. Both builders keep two lists: apply actions that copy each
 * control's value back into its field, and rules that pair each field having an EnabledIf
 * condition with its control. Reapply runs every apply action before it evaluates the conditions,
 * so each condition sees current values. On confirm, the values are copied back and the optional
 * Validate callback can keep the dialog open by returning a message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using MBrush = System.Windows.Media.Brush;
using MBrushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Orientation = System.Windows.Controls.Orientation;
using WinForms = System.Windows.Forms;
using VertAlign = System.Windows.VerticalAlignment;
using HorzAlign = System.Windows.HorizontalAlignment;

namespace TalvoLix
{
    // Modal setup dialog for the tools. It is native WPF (themed by DalnevexTheme.xaml)
    // and keeps the WinForms calling convention: ShowDialog(owner) returns
    // DialogResult.OK / Cancel. A plain WinForms form is used when WPF can't start.
    internal sealed class SetupForm : IDisposable
    {
        readonly string title;
        readonly int width;
        readonly bool generalTool;
        /// <summary>
        /// Field descriptors in registration order; both builders emit one row per entry in this
        /// order, so the order of the builder calls is the on-screen order.
        /// </summary>
        readonly List<SetupField> fields = new List<SetupField>();
        /// <summary>
        /// Caption of the confirm button. Both builders read it while building the dialog, so
        /// Finish has to be called before ShowDialog to change it.
        /// </summary>
        string action = "Create";

        public SetupForm(string title, int width = 440, bool generalTool = false)
        {
            this.title = title;
            this.width = width;
            // Two specific titles force the general-tools grouping even when the caller passes
            // false; this changes the subtitle from Group and which header the WinForms form
            // draws.
            this.generalTool = generalTool || title == "Ground Beam Generator" || title == "Auto Structure Roof";
        }

        string DisplayTitle
        {
            // Only one title is shortened; every other title is shown unchanged in the WPF caption
            // and header.
            get { return title == "Auto Structure Roof" ? "Structure Roof" : title; }
        }

        string Group
        {
            get { return generalTool ? "General Tools" : "Structure & Coordination Tools"; }
        }

        public ChoiceField Choice(string label, IEnumerable<object> choices)
        {
            var field = new ChoiceField { Label = label, Items = choices.ToArray() };
            // An empty choice list leaves SelectedIndex at -1, so the combo box starts with no
            // selection; otherwise the first item is preselected.
            field.SelectedIndex = field.Items.Length > 0 ? 0 : -1;
            fields.Add(field);
            return field;
        }

        public TextField Input(string label, string initial)
        {
            var field = new TextField { Label = label, Text = initial };
            fields.Add(field);
            return field;
        }

        public CheckField Check(string text, bool value = true)
        {
            var field = new CheckField { Label = text, Checked = value };
            fields.Add(field);
            return field;
        }

        // Informational, non-interactive line.
        public void Note(string text)
        {
            fields.Add(new NoteField { Label = text });
        }

        public void Section(string text)
        {
            fields.Add(new SectionField { Label = text });
        }

        // Checklist with Select all / Clear shortcuts.
        public MultiChoiceField MultiChoice(string label, IEnumerable<object> choices, bool checkAll = true)
        {
            // Choices are materialized once so Items and Checked share a length; for example 3
            // choices with checkAll false give Checked = [false, false, false], and both builders
            // index Checked by item position.
            var items = choices.ToArray();
            var field = new MultiChoiceField
            {
                Label = label,
                Items = items,
                Checked = Enumerable.Repeat(checkAll, items.Length).ToArray()
            };
            fields.Add(field);
            return field;
        }

        /// <summary>
        /// Called after the control values have been copied into the fields. Returning null accepts
        /// the input; any other string is shown in a warning box and the dialog stays open. A null
        /// property means no validation.
        /// </summary>
        public Func<string> Validate { get; set; }

        public void Finish(string action = "Create")
        {
            this.action = action;
        }

        /// <summary>
        /// Only a true result maps to OK; false or null both map to Cancel. The WPF path gets the
        /// owner's handle, while the WinForms path gets the IWin32Window itself. Any exception from
        /// the WPF path sends control to the WinForms builder, which shows the same fields again.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner)
        {
            bool? result;
            try { result = ShowWpf(owner.Handle); }
            catch (Exception ex)
            {
                // The log entry carries the dialog title; the user then gets the WinForms form
                // with the same fields.
                ErrorLog.Write(ex, "SetupForm WPF fallback (" + title + ")");
                result = ShowWinForms(owner);
            }
            return result == true ? DialogResult.OK : DialogResult.Cancel;
        }

        /// <summary>
        /// Dispose does nothing here; the WinForms form is disposed in a finally block inside
        /// ShowWinForms.
        /// </summary>
        public void Dispose() { }

        // ---------------- WPF modal -------------------------------------------------

        bool? ShowWpf(IntPtr owner)
        {
            // Width follows the requested width plus 60 but never drops below 460: width 440 gives
            // 500, width 300 gives 460. Height follows the content up to the work area height
            // minus 40, past which the scroller around the card scrolls.
            var window = new Window
            {
                Title = "BrateRix | " + DisplayTitle,
                Width = Math.Max(460, width + 60),
                SizeToContent = SizeToContent.Height,
                MaxHeight = SystemParameters.WorkArea.Height - 40,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                UseLayoutRounding = true
            };
            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
            // The theme is loaded by pack URI from this assembly's name, so it resolves only if
            // Themes/DalnevexTheme.xaml is compiled into the same assembly.
            window.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/" + typeof(SetupForm).Assembly.GetName().Name +
                                 ";component/Themes/DalnevexTheme.xaml")
            });
            // Brush reads the theme key and falls back to the literal color when the key is
            // missing.
            window.Background = Brush("B.Ground", "#F4F5F7");
            window.Foreground = Brush("B.Text", "#171A21");
            if (window.TryFindResource("F.Ui") is FontFamily uiFont) window.FontFamily = uiFont;
            window.FontSize = 13;

            // LastChildFill makes the scroller, added after the header and footer, take the space
            // left between them.
            var chrome = new DockPanel { LastChildFill = true };

            // --- header ---
            var header = new Border
            {
                Background = Brush("B.Panel", "#FFFFFF"),
                BorderBrush = Brush("B.Border", "#E1E4EA"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 14, 20, 14)
            };
            var headerStack = new StackPanel { Orientation = Orientation.Horizontal };
            headerStack.Children.Add(new Border
            {
                Width = 32, Height = 32, CornerRadius = new CornerRadius(6),
                Background = Brush("B.Text", "#171A21"),
                Child = new TextBlock
                {
                    Text = "\u25C6", Foreground = new SolidColorBrush(Color.FromRgb(0x4D, 0xAB, 0xF7)),
                    FontSize = 14, HorizontalAlignment = HorzAlign.Center, VerticalAlignment = VertAlign.Center
                }
            });
            var titles = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VertAlign.Center };
            titles.Children.Add(new TextBlock { Text = DisplayTitle, FontSize = 16, FontWeight = FontWeights.SemiBold });
            titles.Children.Add(new TextBlock
            {
                Text = "BrateRix · " + Group,
                FontSize = 11.5, Foreground = Brush("B.Muted", "#5B6270")
            });
            headerStack.Children.Add(titles);
            header.Child = headerStack;
            DockPanel.SetDock(header, Dock.Top);
            chrome.Children.Add(header);

            // --- footer: Cancel / Create, right aligned ---
            var footer = new Border
            {
                Background = Brush("B.Panel", "#FFFFFF"),
                BorderBrush = Brush("B.Border", "#E1E4EA"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 12, 20, 12)
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorzAlign.Right };
            // IsCancel lets Esc close the window without a true result, which ShowDialog maps to
            // Cancel.
            var cancel = new Button
            {
                Content = "Cancel", IsCancel = true, MinWidth = 88, Height = 34,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Theme styles are applied only when the resource is found; otherwise the buttons keep
            // the default look.
            if (window.TryFindResource("BaseButton") is Style baseButton) cancel.Style = baseButton;
            // IsDefault lets Enter trigger the same Click handler as pressing the button, so
            // validation runs either way.
            var create = new Button
            {
                Content = action, IsDefault = true, MinWidth = 96, Height = 34
            };
            if (window.TryFindResource("PrimaryButton") is Style primaryButton) create.Style = primaryButton;
            buttons.Children.Add(cancel);
            buttons.Children.Add(create);
            footer.Child = buttons;
            DockPanel.SetDock(footer, Dock.Bottom);
            chrome.Children.Add(footer);

            // --- content: the tool's fields, label on the left / control right ---
            var card = new Border
            {
                Background = Brush("B.Panel", "#FFFFFF"),
                BorderBrush = Brush("B.Border", "#E1E4EA"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12),
                Margin = new Thickness(20, 16, 20, 16)
            };
            // When the Card style is found it sets the border's look; Margin is assigned again so
            // the outer spacing is the same with or without the style.
            if (window.TryFindResource("Card") is Style cardStyle)
            {
                card.Style = cardStyle;
                card.Margin = new Thickness(20, 16, 20, 16);
            }
            var grid = new Grid();
            // Column 0 is a fixed 170-pixel label column and column 1 takes the rest; spanning
            // rows (check boxes, sections, notes) cover both.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // apply and rules are filled per field below and used later by Reapply, the Create
            // click and Loaded; row is shared with the local AddRow, which advances it.
            var apply = new List<Action>();
            var rules = new List<KeyValuePair<SetupField, UIElement>>();
            int row = 0;
            foreach (var item in fields)
            {
                if (item is ChoiceField choice)
                {
                    var box = new ComboBox
                    {
                        Height = 32, Margin = new Thickness(0, 5, 0, 5), IsEnabled = choice.Enabled,
                        VerticalContentAlignment = VertAlign.Center
                    };
                    // Items are added through ChoiceField.Display in their original order, so
                    // box.SelectedIndex stays an index into choice.Items.
                    foreach (var it in choice.Items) box.Items.Add(ChoiceField.Display(it));
                    box.SelectedIndex = choice.SelectedIndex;
                    AutomationProperties(box, choice.Label);
                    AddRow(Label(choice.Label), box);
                    // The lambda captures this iteration's choice and box, so each apply action
                    // writes back into its own field.
                    apply.Add(() => choice.SelectedIndex = box.SelectedIndex);
                    // Changing the selection re-evaluates every EnabledIf rule, so dependent
                    // controls enable or disable at once.
                    box.SelectionChanged += (a, b) => Reapply(apply, rules);
                    Rule(choice, box, rules);
                }
                else if (item is TextField text)
                {
                    var box = new TextBox
                    {
                        Text = text.Text, Height = 32, Margin = new Thickness(0, 5, 0, 5), IsEnabled = text.Enabled,
                        VerticalContentAlignment = VertAlign.Center, Padding = new Thickness(6, 0, 6, 0)
                    };
                    AutomationProperties(box, text.Label);
                    // Select all on focus.
                    box.GotKeyboardFocus += (a, b) => box.SelectAll();
                    AddRow(Label(text.Label), box);
                    // Text boxes have no change handler, so typing does not re-run the rules; the
                    // typed text reaches the field when a choice or check box fires Reapply, or on
                    // Create.
                    apply.Add(() => text.Text = box.Text);
                    Rule(text, box, rules);
                }
                else if (item is CheckField check)
                {
                    var box = new CheckBox
                    {
                        Content = check.Label, IsChecked = check.Checked, IsEnabled = check.Enabled,
                        Margin = new Thickness(0, 8, 0, 6), VerticalContentAlignment = VertAlign.Center
                    };
                    // The check box carries its own label as content, so it spans both columns
                    // with no left label.
                    AddRow(null, box, span: true);
                    // Only true is stored as checked; a null IsChecked is stored as false.
                    apply.Add(() => check.Checked = box.IsChecked == true);
                    box.Checked += (a, b) => Reapply(apply, rules);
                    box.Unchecked += (a, b) => Reapply(apply, rules);
                    Rule(check, box, rules);
                }
                else if (item is MultiChoiceField multi)
                {
                    var list = new StackPanel();
                    // ToArray runs the selector immediately, so every check box is added to list
                    // here and boxes keeps them in item order for the apply action below.
                    var boxes = multi.Items.Select((objectItem, i) =>
                    {
                        var box = new CheckBox
                        {
                            Content = ChoiceField.Display(objectItem),
                            IsChecked = multi.Checked[i],
                            Margin = new Thickness(6, 3, 6, 3)
                        };
                        list.Children.Add(box);
                        return box;
                    }).ToArray();
                    var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                    // Select all sets every box to true and Clear sets every box to false; these
                    // clicks change only the boxes and do not run Reapply.
                    foreach (var entry in new[] { ("Select all", true), ("Clear", false) })
                    {
                        var value = entry.Item2;
                        var button = new Button
                        {
                            Content = entry.Item1, Padding = new Thickness(8, 2, 8, 2),
                            Margin = new Thickness(0, 0, 6, 0), FontSize = 11.5
                        };
                        if (window.TryFindResource("BaseButton") is Style smallButton) button.Style = smallButton;
                        button.Click += (a, b) =>
                        {
                            foreach (var box in boxes) box.IsChecked = value;
                        };
                        tools.Children.Add(button);
                    }
                    // Enabled on the outer panel disables the shortcut buttons and the list
                    // together, and any rule toggles this panel as a whole.
                    var panel = new StackPanel { Margin = new Thickness(0, 5, 0, 5), IsEnabled = multi.Enabled };
                    panel.Children.Add(tools);
                    panel.Children.Add(new Border
                    {
                        BorderBrush = Brush("B.Border", "#E1E4EA"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Child = new ScrollViewer
                        {
                            MaxHeight = 210, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list
                        }
                    });
                    AutomationProperties(panel, multi.Label);
                    AddRow(Label(multi.Label), panel);
                    apply.Add(() =>
                    {
                        // Checked is written in place by index, so it needs one entry per box,
                        // which MultiChoice sets up.
                        for (int b = 0; b < boxes.Length; b++) multi.Checked[b] = boxes[b].IsChecked == true;
                    });
                    Rule(multi, panel, rules);
                }
                else if (item is SectionField section)
                {
                    // The heading in the first row gets a 2-pixel top margin; later headings get
                    // 16 to separate groups.
                    AddRow(null, new TextBlock
                    {
                        Text = section.Label.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold,
                        Foreground = Brush("B.Accent", "#1D5FD1"),
                        Margin = new Thickness(0, row == 0 ? 2 : 16, 0, 4)
                    }, span: true);
                }
                else if (item is NoteField note)
                {
                    AddRow(null, new Border
                    {
                        Background = Brush("B.AccentSoft", "#EEF3FD"), CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 8, 0, 4),
                        Child = new TextBlock
                        {
                            Text = note.Label, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                            Foreground = Brush("B.Muted", "#5B6270")
                        }
                    }, span: true);
                }
            }
            card.Child = grid;
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            scroller.Content = card;
            chrome.Children.Add(scroller);
            window.Content = chrome;

            // The Create click reads the values back, validates them and closes the window.
            create.Click += (a, b) =>
            {
                // Values are copied back before Validate runs, so Validate reads current input
                // from the fields. When it returns a message, the handler returns and the window
                // stays open with the fields already updated; otherwise setting DialogResult
                // closes the modal window with a true result.
                foreach (var act in apply) act();
                string problem = Validate == null ? null : Validate();
                if (problem != null)
                {
                    System.Windows.MessageBox.Show(window, problem, "Check the input",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                window.DialogResult = true;
            };
            window.Loaded += (a, b) =>
            {
                // Reapply runs before focus is chosen, so rule-disabled controls are already
                // disabled. Labels are TextBlocks rather than Controls and check boxes are
                // excluded, so focus goes to the first enabled text box or combo box in row order;
                // with none, nothing is focused.
                Reapply(apply, rules);
                // Focus the first enabled text box or combo box.
                var first = grid.Children.OfType<Control>()
                    .FirstOrDefault(c => c.IsEnabled && (c is System.Windows.Controls.TextBox || c is ComboBox));
                first?.Focus();
            };

            // The local functions below capture window, grid and row from this method.
            return WpfHost.ShowDialog(window, owner, DisplayTitle);

            MBrush Brush(string key, string fallback)
            {
                // A missing key, or a resource that is not a brush, falls back to the given hex
                // color.
                return window.TryFindResource(key) as MBrush ?? (MBrush)new BrushConverter().ConvertFromString(fallback);
            }

            void AddRow(UIElement label, UIElement control, bool span = false)
            {
                // Each call adds one auto-height row; with span set the control covers both
                // columns and the label column is not used.
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (label != null)
                {
                    Grid.SetRow(label, row);
                    grid.Children.Add(label);
                }
                Grid.SetRow(control, row);
                if (span) Grid.SetColumnSpan(control, 2);
                else Grid.SetColumn(control, 1);
                grid.Children.Add(control);
                row++;
            }

            TextBlock Label(string text)
            {
                return new TextBlock
                {
                    Text = text, VerticalAlignment = VertAlign.Center, Margin = new Thickness(0, 6, 12, 6),
                    Foreground = Brush("B.Muted", "#5B6270"), TextWrapping = TextWrapping.Wrap
                };
            }
        }

        // Accessible name for screen readers.
        static void AutomationProperties(System.Windows.DependencyObject element, string name)
        {
            System.Windows.Automation.AutomationProperties.SetName(element, name);
        }

        /// <summary>
        /// Order matters: the apply actions run first so each EnabledIf reads the fields' current
        /// values. A control ends up enabled only when its field's Enabled is true and its
        /// condition holds; Enabled true with EnabledIf false gives a disabled control.
        /// </summary>
        static void Reapply(List<Action> apply, List<KeyValuePair<SetupField, UIElement>> rules)
        {
            foreach (var act in apply) act();
            foreach (var pair in rules) pair.Value.IsEnabled = pair.Key.Enabled && pair.Key.EnabledIf();
        }

        static void Rule(SetupField field, UIElement control, List<KeyValuePair<SetupField, UIElement>> rules)
        {
            // Fields without a condition are not registered, so Reapply never touches their
            // controls and they keep the IsEnabled value taken from Enabled at build time.
            if (field.EnabledIf != null) rules.Add(new KeyValuePair<SetupField, UIElement>(field, control));
        }

        // ---------------- WinForms fallback (only used if WPF can't start) ----------

        bool? ShowWinForms(IWin32Window owner)
        {
            // The height of 140 is only a starting size; the client size is set again from the
            // final row position below.
            var form = new Form
            {
                Text = "TalvoLix | " + title, Font = ToolStyle.Font(10.5f),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ClientSize = new System.Drawing.Size(width, 140),
                BackColor = System.Drawing.Color.White
            };
            try
            {
            // General tools get a header with DisplayTitle and a fixed subtitle; others get
            // ToolStyle.Header with the raw title.
            if (generalTool) ToolStyle.GeneralHeader(form, DisplayTitle, "BrateRix · General Tools");
            else ToolStyle.Header(form, title);
            // row is a running y position starting at 55, below the header, and each field adds
            // its own height. Input controls sit at x 175 and are width - 194 wide, leaving 19
            // pixels on the right.
            int row = 55; var apply = new List<Action>(); var rules = new List<KeyValuePair<SetupField,WinForms.Control>>();
            foreach (var item in fields)
            {
                if (item is ChoiceField choice)
                {
                    Label(form, choice.Label, ref row);
                    // DropDownList limits the selection to listed items, so SelectedIndex maps
                    // back to choice.Items.
                    var box = new WinForms.ComboBox { Left = 175, Top = row, Width = width - 194, DropDownStyle = ComboBoxStyle.DropDownList, Font = ToolStyle.Font(10.5f), Enabled = choice.Enabled };
                    box.Items.AddRange(choice.Items.Select(ChoiceField.Display).Cast<object>().ToArray());
                    box.SelectedIndex = choice.SelectedIndex;
                    form.Controls.Add(box); row += 40; apply.Add(() => choice.SelectedIndex = box.SelectedIndex);
                    box.SelectedIndexChanged += delegate { ReapplyForm(apply, rules); }; Rule(choice, box, rules);
                }
                else if (item is TextField text)
                {
                    Label(form, text.Label, ref row);
                    var box = new WinForms.TextBox { Left = 175, Top = row, Width = width - 194, Text = text.Text, Font = ToolStyle.Font(10.5f), Enabled = text.Enabled };
                    form.Controls.Add(box); row += 40; apply.Add(() => text.Text = box.Text); Rule(text, box, rules);
                }
                else if (item is CheckField check)
                {
                    var box = new WinForms.CheckBox { Left = 20, Top = row, Width = width - 40, Text = check.Label, Checked = check.Checked, Font = ToolStyle.Font(10.5f), Enabled = check.Enabled };
                    form.Controls.Add(box); row += 34;
                    // Only combo boxes and check boxes re-run the rules on change; text boxes and
                    // the checked list do not.
                    apply.Add(() => check.Checked = box.Checked); box.CheckedChanged += delegate { ReapplyForm(apply, rules); }; Rule(check, box, rules);
                }
                else if (item is MultiChoiceField multi)
                {
                    Label(form, multi.Label, ref row);
                    // Height fits at least three 22-pixel rows plus 6 and is capped at 200: 2
                    // items give 72, 5 give 116, 9 or more give 200.
                    var list = new CheckedListBox { Left = 175, Top = row, Width = width - 194, Height = Math.Min(200, 22 * Math.Max(3, multi.Items.Length) + 6), CheckOnClick = true, Enabled = multi.Enabled };
                    for (int i = 0; i < multi.Items.Length; i++) list.Items.Add(ChoiceField.Display(multi.Items[i]), multi.Checked[i]);
                    form.Controls.Add(list); row += list.Height + 8;
                    apply.Add(() => { for (int i = 0; i < multi.Items.Length; i++) multi.Checked[i] = list.GetItemChecked(i); });
                    Rule(multi, list, rules);
                }
                else if (item is SectionField section)
                {
                    form.Controls.Add(new WinForms.Label { Left = 20, Top = row + 6, Width = width - 40, Height = 22, Text = section.Label.ToUpperInvariant(), ForeColor = ToolStyle.Accent, Font = ToolStyle.Font(9.5f) });
                    row += 30;
                }
                else if (item is NoteField note)
                {
                    var label = new WinForms.Label { Left = 20, Top = row, Width = width - 40, Text = note.Label, ForeColor = System.Drawing.Color.DimGray, AutoSize = false };
                    // Height is the word-wrapped text height at the label's width plus 6, but
                    // never less than 50.
                    label.Height = Math.Max(50, TextRenderer.MeasureText(note.Label, label.Font, new System.Drawing.Size(label.Width, 0), TextFormatFlags.WordBreak).Height + 6);
                    form.Controls.Add(label);
                    row += label.Height + 6;
                }
            }
            // The 75-pixel buttons sit at width - 180 and width - 95, so Cancel's right edge is 20
            // pixels from the form edge.
            var ok = new WinForms.Button { Text = action, DialogResult = DialogResult.OK, Left = width - 180, Top = row, Width = 75, Height = 32, BackColor = ToolStyle.Orange };
            var cancel = new WinForms.Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = width - 95, Top = row, Width = 75, Height = 32 };
            form.Controls.Add(ok); form.Controls.Add(cancel); form.AcceptButton = ok; form.CancelButton = cancel;
            // Final client height is the button row's top plus 48, leaving room for the 32-pixel
            // buttons and a margin.
            form.ClientSize = new System.Drawing.Size(width, row + 48);
            // Shown runs the rules once so the initial enabled states follow EnabledIf.
            form.Shown += delegate { ReapplyForm(apply, rules); };
            form.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Only a close with DialogResult OK is validated; any other close passes through.
                // On a validation message, e.Cancel keeps the form open after the warning.
                if (form.DialogResult != DialogResult.OK) return;
                foreach (var act in apply) act();
                string problem = Validate == null ? null : Validate();
                if (problem == null) return;
                System.Windows.Forms.MessageBox.Show(form, problem, "Check the input",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                e.Cancel = true;
            };
            if (form.ShowDialog(owner) != DialogResult.OK) return false;
            // After an OK close, the control values are copied into the fields once more before
            // returning true.
            foreach (var act in apply) act();
            return true;
            }
            finally { form.Dispose(); }
        }
        /// <summary>
        /// Same steps as Reapply for WinForms controls: apply actions first, then each registered
        /// control is enabled only when its field's Enabled is true and its condition holds.
        /// </summary>
        void ReapplyForm(List<Action> apply, List<KeyValuePair<SetupField, WinForms.Control>> rules)
        {
            foreach (var act in apply) act();
            foreach (var pair in rules) pair.Value.Enabled = pair.Key.Enabled && pair.Key.EnabledIf();
        }
        /// <summary>
        /// WinForms overload of Rule; only fields with an EnabledIf condition are registered.
        /// </summary>
        static void Rule(SetupField field, WinForms.Control control, List<KeyValuePair<SetupField, WinForms.Control>> rules)
        {
            if (field.EnabledIf != null) rules.Add(new KeyValuePair<SetupField, WinForms.Control>(field, control));
        }
        void Label(Form form, string text, ref int row)
        {
            // Labels are right-aligned in a 150-pixel box starting at x 20, ending next to the
            // controls at x 175; the 3-pixel top offset and 27-pixel height line them up with the
            // control in the same row.
            form.Controls.Add(new WinForms.Label { Text = text, Left = 20, Top = row + 3, Width = 150, Height = 27, TextAlign = System.Drawing.ContentAlignment.MiddleRight });
        }
    }
}
