/*
 * Holds the shared palette and the small factories the BOQ dialogs use: brushes, text blocks,
 * buttons and the window setup that attaches a dialog to Revit. RevitMainWindow must be set before
 * Prepare runs for a dialog to get Revit as its owner. While it is still zero, dialogs centre on
 * the screen instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrateRix.Revit.UI
{
    /// <summary>Shared look of the BOQ windows: colours, text, buttons and the Revit owner.</summary>
    public static class Ui
    {
        /// <summary>Revit's main window, the owner of every dialog; zero leaves them on the desktop.</summary>
        public static IntPtr RevitMainWindow { get; set; }

        /// <summary>
        /// These brushes are built once, on first use of the class, through Hex. They are therefore
        /// frozen and can be shared by every window.
        /// </summary>
        public static readonly Brush Surface = Hex("#F5F6FA");
        public static readonly Brush Ink = Hex("#2C3E50");
        public static readonly Brush Muted = Hex("#7F8C8D");
        public static readonly Brush Brand = Hex("#2980B9");
        public static readonly Brush Accent = Hex("#16A085");
        public static readonly Brush Border = Hex("#D5DBDB");
        public static readonly Brush DarkBg = Hex("#2B2B2B");
        public static readonly Brush DarkPanel = Hex("#3C3F41");
        public static readonly Brush Success = Hex("#27AE60");

        /// <summary>"#RRGGBB" as a frozen brush.</summary>
        public static Brush Hex(string hex)
        {
            // ConvertFromString accepts any WPF colour string and throws on one it cannot read.
            // Freezing makes the brush read-only, so it can be reused across windows and threads.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        /// <summary>Title, size and owner of a dialog; it opens centred and stays off the taskbar.</summary>
        public static void Prepare(Window w, string title, double width, double height)
        {
            w.Title = title;
            w.Width = width;
            w.Height = height;
            w.ShowInTaskbar = false;
            w.FontFamily = new FontFamily("Segoe UI, Tahoma");
            if (RevitMainWindow != IntPtr.Zero)
            {
                // Revit's main window is a Win32 handle, not a WPF Window, so the owner is set
                // through WindowInteropHelper. The dialog then stays above Revit, and CenterOwner
                // centres it on Revit.
                new WindowInteropHelper(w).Owner = RevitMainWindow;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// The foreground defaults to Muted, and the text wraps, so long messages such as the
        /// status line grow downward instead of being clipped.
        /// </summary>
        public static TextBlock Text(string text, double size, Brush fg = null, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = fg ?? Muted,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
            };
        }

        /// <summary>
        /// A width of NaN is WPF's Auto, so a button sizes to its text unless a width is given. The
        /// foreground defaults to white to suit the coloured backgrounds.
        /// </summary>
        public static Button Button(string text, Brush background, Brush foreground = null, double width = double.NaN)
        {
            return new Button
            {
                Content = text,
                Background = background,
                Foreground = foreground ?? Brushes.White,
                Width = width,
                Padding = new Thickness(14, 6, 14, 6),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
        }
    }
}
