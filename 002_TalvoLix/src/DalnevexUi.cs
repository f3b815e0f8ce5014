/*
 * Builds themed WPF dialogs and their controls in code. Window creates the dialog, tries to merge
 * the theme dictionary from this assembly's pack URI, and takes its colours and font from it. The
 * other helpers resolve brushes and styles through that window's resources via B and
 * TryFindResource, falling back to fixed hex colours when a key is missing, so Window should be
 * created first and passed to them. Header and Footer return borders already docked top and bottom
 * for a DockPanel layout, while Card, Form, Chip and the input factories build the content between
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalvoLix;

internal static class DalnevexUi
{
    /// <summary>
    /// WPF treats the comma-separated names as a fallback list and uses the first font that is
    /// installed.
    /// </summary>
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    public static Window Window(string title, double width, double height, bool resizable = true)
    {
        // The minimum size is the requested size capped at 520 by 360. An 800 by 600 window can
        // shrink to 520 by 360, while a 400 by 300 window cannot shrink below its starting size.
        Window w = new Window
        {
            Title = "BrateRix | " + title,
            Width = width,
            Height = height,
            MinWidth = Math.Min(width, 520),
            MinHeight = Math.Min(height, 360),
            ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            UseLayoutRounding = true,
        };
        TextOptions.SetTextFormattingMode(w, TextFormattingMode.Display);
        // If the theme dictionary fails to load, the error is logged and the window is still
        // returned, using the hex fallbacks below.
        try
        {
            w.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri(
                    "pack://application:,,,/" + typeof(DalnevexUi).Assembly.GetName().Name + ";component/Themes/DalnevexTheme.xaml"),
            });
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex, "DalnevexTheme load");
        }

        // Brushes are resolved only after the merge, so theme keys win over the fallback colours.
        w.Background = B(w, "B.Ground", "#F4F5F7");
        w.Foreground = B(w, "B.Text", "#171A21");
        // The font is set only when the resource exists and is a FontFamily; otherwise the default
        // font is kept.
        if (w.TryFindResource("F.Ui") is FontFamily ui)
            w.FontFamily = ui;
        w.FontSize = 13;
        return w;
    }

    /// <summary>
    /// TryFindResource searches the element's resources, its ancestors and the application. A
    /// missing key, or a value that is not a Brush, yields a new brush parsed from the fallback.
    /// </summary>
    public static Brush B(FrameworkElement scope, string key, string fallback)
    {
        Brush? b = scope.TryFindResource(key) as Brush;
        if (b != null)
            return b;
        return Hex(fallback);
    }

    public static SolidColorBrush Hex(string hex)
    {
        // BrushConverter parses strings such as "#171A21" and throws on text it cannot read.
        // Freezing makes the brush read-only, and each call creates a separate brush.
        SolidColorBrush b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        b.Freeze();
        return b;
    }

    /// <summary>Window title strip: accent tile + title + help line, docked at the top.</summary>
    public static Border Header(Window w, string title, string subtitle, UIElement? right = null)
    {
        DockPanel row = new DockPanel { LastChildFill = true };
        // The tile follows the theme text brush, but its glyph colour is fixed and does not change
        // with the theme.
        Border mark = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(6),
            Background = B(w, "B.Text", "#171A21"),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text = "◆",
                Foreground = new SolidColorBrush(Color.FromRgb(77, 171, 247)),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        row.Children.Add(mark);
        // DockPanel docks children left by default, so the tile sits at the left. The optional
        // right element is added before the titles so that, with LastChildFill, the titles stack
        // takes the remaining space.
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
        }
        StackPanel titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        titles.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 11.5,
            Foreground = B(w, "B.Muted", "#5B6270"),
        });
        row.Children.Add(titles);
        Border h = new Border
        {
            Background = B(w, "B.Panel", "#FFFFFF"),
            BorderBrush = B(w, "B.Border", "#E1E4EA"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(20, 14, 20, 14),
            Child = row,
        };
        DockPanel.SetDock(h, Dock.Top);
        return h;
    }

    public static Border Footer(Window w, IEnumerable<UIElement> left, IEnumerable<UIElement> right)
    {
        DockPanel d = new DockPanel { LastChildFill = false };
        // Each Dock.Right child is placed to the left of the previous one, so adding them in
        // reverse keeps the caller's order. For example, [Cancel, OK] puts OK at the far right and
        // Cancel beside it. LastChildFill is false so the last left item is not stretched.
        foreach (UIElement u in right.Reverse())
        {
            DockPanel.SetDock(u, Dock.Right);
            d.Children.Add(u);
        }
        foreach (UIElement u in left)
        {
            DockPanel.SetDock(u, Dock.Left);
            d.Children.Add(u);
        }
        Border b = new Border
        {
            Background = B(w, "B.Panel", "#FFFFFF"),
            BorderBrush = B(w, "B.Border", "#E1E4EA"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 12, 20, 12),
            Child = d,
        };
        DockPanel.SetDock(b, Dock.Bottom);
        return b;
    }

    /// <summary>
    /// The style key is looked up through the window. If it is absent, the default button look
    /// remains. The left margin of 8 spaces adjacent buttons.
    /// </summary>
    public static Button Button(Window w, string text, string style = "BaseButton", double minWidth = 88)
    {
        Button b = new Button
        {
            Content = text,
            MinWidth = minWidth,
            Height = 34,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 0, 12, 0),
        };
        if (w.TryFindResource(style) is Style s)
            b.Style = s;
        return b;
    }

    /// <summary>
    /// A null or empty title omits the heading. The default bottom margin of 12 separates cards
    /// that are stacked vertically.
    /// </summary>
    public static Border Card(Window w, string? title, UIElement content, Thickness? margin = null)
    {
        StackPanel p = new StackPanel();
        if (!string.IsNullOrEmpty(title))
            p.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10),
            });
        p.Children.Add(content);
        return new Border
        {
            Background = B(w, "B.Panel", "#FFFFFF"),
            BorderBrush = B(w, "B.Border", "#E1E4EA"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 14),
            Margin = margin ?? new Thickness(0, 0, 0, 12),
            Child = p,
        };
    }

    public static TextBlock Label(Window w, string text) => new TextBlock
    {
        Text = text,
        Foreground = B(w, "B.Muted", "#5B6270"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 4, 10, 4),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Without mono, the field uses the system message font rather than Mono.
    /// </summary>
    public static TextBox Text(string value, bool mono = false)
    {
        return new TextBox
        {
            Text = value,
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 3, 0, 3),
            FontFamily = mono ? Mono : SystemFonts.MessageFontFamily,
        };
    }

    public static ComboBox Combo(IEnumerable<string> items, int selected = 0)
    {
        ComboBox c = new ComboBox { Height = 30, Margin = new Thickness(0, 3, 0, 3), VerticalContentAlignment = VerticalAlignment.Center };
        foreach (string it in items)
            c.Items.Add(it);
        // The selection is clamped into range, so with 3 items, 5 selects index 2 and -1 selects
        // index 0. An empty list leaves nothing selected.
        if (c.Items.Count > 0)
            c.SelectedIndex = Math.Clamp(selected, 0, c.Items.Count - 1);
        return c;
    }

    public static CheckBox Check(string text, bool value) => new CheckBox
    {
        Content = text,
        IsChecked = value,
        Margin = new Thickness(0, 6, 0, 4),
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// The grid has one auto-height row per tuple, with a fixed-width label column and a field
    /// column that takes the rest of the width.
    /// </summary>
    public static Grid Form(Window w, double labelWidth, params (string? Label, UIElement Field)[] rows)
    {
        Grid g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < rows.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            (string? lab, UIElement field) = rows[i];
            // A row with a null or empty label has no TextBlock, and its field spans both columns.
            if (string.IsNullOrEmpty(lab))
            {
                Grid.SetColumnSpan(field, 2);
            }
            else
            {
                TextBlock tb = Label(w, lab);
                Grid.SetRow(tb, i);
                g.Children.Add(tb);
                Grid.SetColumn(field, 1);
            }
            Grid.SetRow(field, i);
            g.Children.Add(field);
        }
        return g;
    }

    /// <summary>Rounded status chip.</summary>
    public static Border Chip(string text, string background, string foreground)
    {
        // Chip colours come straight from the given hex strings rather than the theme, so an
        // unparseable string throws from Hex.
        return new Border
        {
            Background = Hex(background),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 2, 9, 3),
            Margin = new Thickness(0, 0, 6, 0),
            Child = new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Hex(foreground),
            },
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
