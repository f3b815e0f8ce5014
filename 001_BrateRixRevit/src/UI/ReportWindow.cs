/*
 * Shows an HTML report in a WebBrowser under a dark header that holds print and close buttons. The
 * print button passes this window to the caller's savePdf callback, and the caller decides what
 * happens next. PrintReport is a separate entry point that asks the loaded document to open its
 * print dialog. The HTML string is sent to the browser only once the control has loaded.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.UI
{
    /// <summary>หน้าจอแสดงรายงาน (แสดง HTML แบบ ปร.4 + พิมพ์/บันทึกเป็น PDF)</summary>
    public sealed class ReportWindow : Window
    {
        private readonly Action<Window> _savePdf;
        private WebBrowser _browser;

        public ReportWindow(string subtitle, string html, Action<Window> savePdf)
        {
            _savePdf = savePdf;
            Ui.Prepare(this, "รายงาน BOQ (ปร.4)", 1080, 720);
            MinWidth = 760;
            MinHeight = 480;
            ResizeMode = ResizeMode.CanResizeWithGrip;
            ShowInTaskbar = true;
            Background = Ui.Surface;

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 0 sizes to the header, and row 1 takes all of the remaining height for the
            // report.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // header: ชื่อเรื่อง + ปุ่ม
            Border header = new Border { Background = Ui.Ink, Padding = new Thickness(18, 12, 18, 12) };
            Grid hg = new Grid();
            // The star column gives the title all spare width, which pushes both auto-sized
            // buttons to the right edge; the subtitle wraps inside that column.
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock { Text = "รายงาน BOQ (แบบ ปร.4)", Foreground = System.Windows.Media.Brushes.White, FontSize = 17, FontWeight = FontWeights.Bold });
            titleStack.Children.Add(new TextBlock { Text = subtitle, Foreground = Ui.Hex("#95A5A6"), FontSize = 11, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(titleStack, 0);
            Button printBtn = Ui.Button("พิมพ์ / บันทึกเป็น PDF", Ui.Accent);
            printBtn.Margin = new Thickness(0, 0, 10, 0);
            printBtn.Click += delegate { _savePdf(this); };
            Grid.SetColumn(printBtn, 1);
            Button closeBtn = Ui.Button("ปิด", Ui.Hex("#34495E"));
            closeBtn.Click += delegate { Close(); };
            Grid.SetColumn(closeBtn, 2);
            hg.Children.Add(titleStack);
            hg.Children.Add(printBtn);
            hg.Children.Add(closeBtn);
            header.Child = hg;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // ตัวแสดงรายงาน (WebBrowser IE control เบา ๆ ใน WPF)
            _browser = new WebBrowser { Margin = new Thickness(1) };
            // NavigateToString runs in the Loaded handler, after the control is part of the
            // window. Loaded can fire again if the control is reloaded, and each time it
            // renavigates to the same HTML.
            _browser.Loaded += delegate { _browser.NavigateToString(html); };
            Border host = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                Margin = new Thickness(12),
                CornerRadius = new CornerRadius(6),
                BorderBrush = Ui.Border,
                BorderThickness = new Thickness(1),
                Child = _browser
            };
            Grid.SetRow(host, 1);
            root.Children.Add(host);

            Content = root;
        }

        /// <summary>สั่งพิมพ์รายงานที่แสดงอยู่</summary>
        public bool PrintReport()
        {
            try
            {
                // Document stays null until a page has loaded, so an early call returns false
                // without printing.
                object doc = _browser == null ? null : _browser.Document;
                if (doc == null) return false;
                // The document is a late-bound COM object, so execCommand is called through
                // reflection with the Print command and its dialog shown. A true result means only
                // that the call returned without an exception, not that anything was printed.
                doc.GetType().InvokeMember("execCommand", BindingFlags.InvokeMethod, null, doc, new object[] { "Print", true, null });
                return true;
            }
            catch { return false; }
        }
    }
}
