/*
 * Draws a WPF preview of the grid lines held by a GridGeneratorViewModel and closes itself when
 * that view model asks. The constructor subscribes to the view model's GeometryChanged and
 * RequestClose events and removes both handlers on Closed. Redraw runs on load, on canvas resize
 * and on every geometry change, and each time it rebuilds the canvas from scratch out of
 * _vm.Lines. It fits the lines into the padded canvas, draws each line dashed with a labelled
 * bubble past its end, then adds an origin marker. Pressing F1 or the Help button shows a message
 * box describing the input syntax.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalvoLix.GridGenerator
{
public partial class GridGeneratorWindow : Window
    {
        /// <summary>
        /// The brushes are frozen so they are read-only and can be shared by every redraw. Each
        /// grid set gets a stroke brush and a separate text brush.
        /// </summary>
        static readonly System.Windows.Media.Brush LetteredBrush = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1d, 0x5f, 0xd1)));
        static readonly System.Windows.Media.Brush LetteredText = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x4a, 0xa6)));
        static readonly System.Windows.Media.Brush NumberedBrush = Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xb4, 0x53, 0x0f)));
        static readonly System.Windows.Media.Brush NumberedText = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8a, 0x3f, 0x0b)));
        static readonly System.Windows.Media.Brush InkBrush = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16, 0x1a, 0x1f)));
        /// <summary>
        /// The dash pattern is measured in stroke widths: long dash, gap, short dash, gap.
        /// </summary>
        static readonly System.Windows.Media.DoubleCollection CenterDash = new System.Windows.Media.DoubleCollection { 12, 3, 2, 3 };
        /// <summary>
        /// BubbleRadius is the label circle radius in pixels. Pad is the minimum margin kept on
        /// every side when the lines are fitted to the canvas.
        /// </summary>
        const double BubbleRadius = 11, Pad = 34;

        readonly GridGeneratorViewModel _vm;
        /// <summary>
        /// Set on the first close request so that DialogResult is assigned only once; later
        /// requests are ignored.
        /// </summary>
        bool _closing;

        public GridGeneratorWindow(GridGeneratorViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            vm.GeometryChanged += OnGeometryChanged;
            vm.RequestClose += OnRequestClose;
            // Removing the handlers here stops the view model from keeping the closed window alive
            // through its events.
            Closed += (_, _) => { vm.GeometryChanged -= OnGeometryChanged; vm.RequestClose -= OnRequestClose; };
            PreviewKeyDown += (_, e) => { if (e.Key == Key.F1) { ShowHelp(); e.Handled = true; } };
            Loaded += (_, _) => Redraw();
        }

        /// <summary>
        /// Assigning DialogResult ends a window that was opened with ShowDialog and passes ok back
        /// as the result.
        /// </summary>
        void OnRequestClose(bool ok)
        {
            if (_closing) return;
            _closing = true;
            DialogResult = ok;
        }

        void OnGeometryChanged(object sender, EventArgs e) => Redraw();
        void PreviewCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => Redraw();
        void Help_Click(object sender, System.Windows.RoutedEventArgs e) => ShowHelp();

        void ShowHelp()
        {
            System.Windows.MessageBox.Show(this,
                "Bay spacing\n" +
                "  6000*5               five bays of 6000\n" +
                "  4500, 6000*3, 4500   mixed bays (comma, space or ; separated)\n" +
                "\n" +
                "Labels\n" +
                "  A → A, B, C …  (I and O skipped when ticked)\n" +
                "  1 → 1, 2, 3 …   01 → 01, 02 …   G1 → G1, G2 …\n" +
                "  Increment 2 → A, C, E …\n" +
                "\n" +
                "Overhang\n" +
                "  How far each grid extends past the outermost grids of the other set.\n" +
                "\n" +
                "Pick point\n" +
                "  Hides the dialog so you can click the origin in the active plan view.",
                "Grid Generator · Help", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        void Redraw()
        {
            // Redraw can be reached before the canvas exists or before _vm is assigned, so both
            // are checked first.
            if (PreviewCanvas == null || _vm == null) return;
            PreviewCanvas.Children.Clear();
            double w = PreviewCanvas.ActualWidth, h = PreviewCanvas.ActualHeight;
            var lines = _vm.Lines;
            EmptyHint.Visibility = lines.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The hint is shown only when there are no lines. Nothing is drawn if the canvas is no
            // wider or taller than twice Pad.
            if (lines.Count == 0 || w <= Pad * 2 || h <= Pad * 2) return;

            // The bounds start at zero rather than at the first line, so the model origin always
            // falls inside the fitted area.
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            foreach (var l in lines)
            {
                minX = Math.Min(minX, Math.Min(l.X0, l.X1));
                maxX = Math.Max(maxX, Math.Max(l.X0, l.X1));
                minY = Math.Min(minY, Math.Min(l.Y0, l.Y1));
                maxY = Math.Max(maxY, Math.Max(l.Y0, l.Y1));
            }
            // Each span is at least 1, so lines that all share one x or one y still produce a
            // finite scale.
            double spanX = Math.Max(maxX - minX, 1), spanY = Math.Max(maxY - minY, 1);
            // One uniform scale keeps the proportions. Example: on a 400×300 canvas with spans
            // 30000×20000, 332/30000 ≈ 0.0111 beats 232/20000 = 0.0116, so the width decides.
            double scale = Math.Min((w - Pad * 2) / spanX, (h - Pad * 2) / spanY);
            // The offsets centre the scaled extent inside the whole canvas.
            double offX = (w - spanX * scale) / 2, offY = (h - spanY * scale) / 2;
            // Y is flipped because canvas Y grows downward while model Y grows upward.
            Func<double, double, System.Windows.Point> map = (x, y) =>
                new System.Windows.Point(offX + (x - minX) * scale, h - offY - (y - minY) * scale);

            // false sorts before true, so numbered lines are drawn first and lettered lines and
            // bubbles paint over them.
            foreach (var l in lines.OrderBy(l => l.IsLettered))
            {
                var p = map(l.X0, l.Y0); var q = map(l.X1, l.Y1);
                System.Windows.Media.Brush brush = l.IsLettered ? LetteredBrush : NumberedBrush;
                PreviewCanvas.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = p.X, Y1 = p.Y, X2 = q.X, Y2 = q.Y,
                    Stroke = brush, StrokeThickness = 1.3, StrokeDashArray = CenterDash
                });
                // The unit direction from p to q puts the bubble centre one radius past q, so the
                // circle touches the end of the line. A zero-length line falls back to mag 1,
                // which places the bubble on q.
                double dx = q.X - p.X, dy = q.Y - p.Y;
                double mag = Math.Sqrt(dx * dx + dy * dy); if (mag < 1e-6) mag = 1;
                var c = new System.Windows.Point(q.X + dx / mag * BubbleRadius, q.Y + dy / mag * BubbleRadius);
                var e = new System.Windows.Shapes.Ellipse
                {
                    Width = BubbleRadius * 2, Height = BubbleRadius * 2,
                    Fill = System.Windows.Media.Brushes.White, Stroke = brush, StrokeThickness = 1.5
                };
                Canvas.SetLeft(e, c.X - BubbleRadius); Canvas.SetTop(e, c.Y - BubbleRadius);
                PreviewCanvas.Children.Add(e);
                var t = new System.Windows.Controls.TextBlock
                {
                    Text = l.Name, FontSize = 10.5, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = l.IsLettered ? LetteredText : NumberedText,
                    Width = BubbleRadius * 2, TextAlignment = TextAlignment.Center
                };
                // Measuring gives DesiredSize so the text can be centred vertically on the bubble.
                // The fixed width and centre alignment handle the horizontal centring.
                t.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(t, c.X - BubbleRadius);
                Canvas.SetTop(t, c.Y - t.DesiredSize.Height / 2);
                PreviewCanvas.Children.Add(t);
            }

            // The origin marker sits at model (0,0). It is a 20 px cross, a 10 px circle and a
            // label offset down and to the right.
            var o = map(0, 0);
            PreviewCanvas.Children.Add(new System.Windows.Shapes.Line
                { X1 = o.X - 10, Y1 = o.Y, X2 = o.X + 10, Y2 = o.Y, Stroke = InkBrush, StrokeThickness = 1.4 });
            PreviewCanvas.Children.Add(new System.Windows.Shapes.Line
                { X1 = o.X, Y1 = o.Y - 10, X2 = o.X, Y2 = o.Y + 10, Stroke = InkBrush, StrokeThickness = 1.4 });
            var oc = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Stroke = InkBrush, StrokeThickness = 1.4 };
            Canvas.SetLeft(oc, o.X - 5); Canvas.SetTop(oc, o.Y - 5);
            PreviewCanvas.Children.Add(oc);
            var ol = new System.Windows.Controls.TextBlock
                { Text = "Origin", FontSize = 10, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x52, 0x5c)) };
            Canvas.SetLeft(ol, o.X + 9); Canvas.SetTop(ol, o.Y + 6);
            PreviewCanvas.Children.Add(ol);
        }

        static System.Windows.Media.Brush Freeze(System.Windows.Media.SolidColorBrush b) { b.Freeze(); return b; }
    }
}
