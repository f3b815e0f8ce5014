/*
 * Shows the column rebar preview in a 3D view with an orbit camera whose state is a target point,
 * yaw, pitch and distance. The view presets, zoom buttons, wheel and mouse drags change those
 * fields and then call UpdateCamera, which recomputes the camera, the status text and the axis
 * gizmo. The scene is rebuilt from the view model whenever it raises PreviewInvalidated, and once
 * on Loaded after FitView. The Closed handler detaches that subscription so the view model stops
 * calling into a closed window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
namespace BrateRix.RebarStudio.UI.ColumnRebar;

public partial class ColumnRebarWindow : Window
{
    private readonly ColumnRebarViewModel _vm;
    /// <summary>
    /// Orbit centre in scene units, which are metres because FitView divides the millimetre values
    /// by 1000.
    /// </summary>
    private Vector3D _target;
    private double _yaw = 38;
    private double _pitch = 22;
    private double _dist = 9;
    private Point _last;
    /// <summary>
    /// Null while no drag is in progress; otherwise the button that started it, which picks orbit
    /// for left and pan for any other.
    /// </summary>
    private MouseButton? _dragButton;

    public ColumnRebarWindow(ColumnRebarViewModel vm)
    {
        // The theme is merged before InitializeComponent so the XAML's resource lookups can find
        // it.
        Resources.MergedDictionaries.Add(new ResourceDictionary 
{ Source = new System.Uri("pack://application:,,,/" 
+ typeof(ColumnRebarWindow).Assembly.GetName().Name 
+ ";component/Themes/DalnevexTheme.xaml") });
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.PreviewInvalidated += RebuildScene;
        GridVisual.Content = RebarPreviewBuilder.Grid(vm.FootingDepthMm);
        // FitView runs on Loaded because it needs the view's ActualWidth and ActualHeight, which
        // are zero before layout.
        Loaded += (_, _) => { FitView(); RebuildScene(); };
        Closed += (_, _) => vm.PreviewInvalidated -= RebuildScene;
    }

    private void RebuildScene() =>
        SceneVisual.Content = RebarPreviewBuilder.Build(_vm);

    private void UpdateCamera()
    {
        double yaw = _yaw * Math.PI / 180;
        double pitch = _pitch * Math.PI / 180;
        // Unit vector from the target to the camera with Z up; yaw 0 and pitch 0 give (0, -1, 0),
        // so the front preset looks along +Y.
        var forward = new Vector3D(
            Math.Sin(yaw) * Math.Cos(pitch),
            -Math.Cos(yaw) * Math.Cos(pitch),
            Math.Sin(pitch));
        Camera.Position = (Point3D)(_target + forward * _dist);
        Camera.LookDirection = -forward;
        // Steep/plan views need a different up-vector to avoid gimbal flip.
        Camera.UpDirection = _pitch > 89
            ? new Vector3D(-Math.Sin(yaw), Math.Cos(yaw), 0)
            : new Vector3D(0, 0, 1);
        // Wraps yaw into 0–359; for example, -30 becomes ((-30 % 360) + 360) % 360 = 330.
        CameraText.Text = $"yaw {((_yaw % 360) + 360) % 360:0}° · pitch {_pitch:0}°";
        UpdateGizmo(yaw, pitch);
    }

    /// <summary>
    /// Rotates each world axis by yaw about Z, tilts it by pitch, and draws it 24 px long from the
    /// point (35, 35) with screen Y pointing down; each label sits 1.35 times farther out.
    /// </summary>
    private void UpdateGizmo(double y, double p)
    {
        (double x, double yy) Map(Vector3D v)
        {
            double rx = v.X * Math.Cos(y) + v.Y * Math.Sin(y);
            double ry = -v.X * Math.Sin(y) + v.Y * Math.Cos(y);
            double rz = v.Z * Math.Cos(p) + ry * Math.Sin(p);
            return (35 + 24 * rx, 35 - 24 * rz);
        }
        void Set(Line l, TextBlock t, Vector3D v)
        {
            var (x2, y2) = Map(v);
            l.X2 = x2; l.Y2 = y2;
            Canvas.SetLeft(t, 35 + (x2 - 35) * 1.35 - 4);
            Canvas.SetTop(t, 35 + (y2 - 35) * 1.35 - 8);
        }
        Set(AxX, LbX, new Vector3D(1, 0, 0));
        Set(AxY, LbY, new Vector3D(0, 1, 0));
        Set(AxZ, LbZ, new Vector3D(0, 0, 1));
    }

    private void FitView()
    {
        double m = (_vm.ColumnHeightMm + _vm.FootingDepthMm) / 1000.0;
        // Midpoint between the footing bottom at -depth and the column top; with a height of 3000
        // and a depth of 1000 it is 1.0 m, and m is 4.
        _target = new Vector3D(0, 0, (_vm.ColumnHeightMm - _vm.FootingDepthMm) / 2000.0);
        // This distance makes the full height m fill the vertical field of view, plus a 25%
        // margin. For FOV 45 and m = 4, it gives 4 / (2·0.414) · 1.25 ≈ 6.04 in a square view.
        // WPF's FieldOfView is horizontal, so a wider than high view narrows the vertical one by
        // height/width and the distance grows by width/height.
        double aspect = View3D.ActualHeight > 0 ? Math.Max(1, View3D.ActualWidth / View3D.ActualHeight) : 1;
        _dist = m / (2 * Math.Tan(Camera.FieldOfView * Math.PI / 360)) * 1.25 * aspect;
        UpdateCamera();
    }

    private void OnViewPreset(object sender, RoutedEventArgs e)
    {
        string? tag = (sender as FrameworkElement)?.Tag as string;
        switch (tag)
        {
            case "iso": _yaw = 38; _pitch = 22; break;
            case "front": _yaw = 0; _pitch = 0; break;
            case "side": _yaw = 90; _pitch = 0; break;
            case "top": _yaw = 0; _pitch = 90; break;
            // Returns early because FitView already updates the camera; an unknown tag only
            // refreshes it.
            case "fit": FitView(); return;
        }
        UpdateCamera();
    }

    private void OnZoom(object sender, RoutedEventArgs e)
    {
        _dist *= (sender as FrameworkElement)?.Tag as string == "in" ? 1 / 1.2 : 1.2;
        _dist = Math.Clamp(_dist, 1, 60);
        UpdateCamera();
    }

    private void OnViewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragButton = e.ChangedButton;
        _last = e.GetPosition(ViewHost);
        ViewHost.CaptureMouse();
        e.Handled = true;
    }

    private void OnViewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragButton == null) return;
        Point p = e.GetPosition(ViewHost);
        Vector d = p - _last;
        _last = p;
        if (_dragButton == MouseButton.Left) // orbit
        {
            _yaw -= d.X * 0.5;
            // Pitch is limited to -5..90, and above 89 UpdateCamera switches the up-vector for
            // plan view.
            _pitch = Math.Clamp(_pitch + d.Y * 0.4, -5, 90);
        }
        else // pan
        {
            Vector3D look = Camera.LookDirection;
            look.Normalize();
            Vector3D rt = Vector3D.CrossProduct(look, new Vector3D(0, 0, 1));
            // In a straight-down view the look direction is parallel to Z, so the cross product is
            // zero and X is used instead.
            if (rt.Length < 1e-6) rt = new Vector3D(1, 0, 0);
            rt.Normalize();
            Vector3D up = Vector3D.CrossProduct(rt, look);
            // World units per pixel grow with distance, so a drag moves the content by about the
            // same screen amount at any zoom.
            double pan = _dist / Math.Max(ViewHost.ActualHeight, 1) * 0.9;
            _target += -rt * d.X * pan + up * d.Y * pan;
        }
        UpdateCamera();
    }

    private void OnViewMouseUp(object sender, MouseButtonEventArgs e)
    {
        _dragButton = null;
        ViewHost.ReleaseMouseCapture();
    }

    private void OnViewWheel(object sender, MouseWheelEventArgs e)
    {
        _dist *= e.Delta > 0 ? 1 / 1.12 : 1.12;
        _dist = Math.Clamp(_dist, 1, 60);
        UpdateCamera();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
