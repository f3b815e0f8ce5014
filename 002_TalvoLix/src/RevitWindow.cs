using System.Windows.Forms;

namespace TalvoLix;

/// <summary>
/// A window handle (Revit's main window, or a WPF window's) as a WinForms owner, so dialogs stay
/// modal over it.
/// </summary>
internal sealed class RevitWindow : IWin32Window
{
    public RevitWindow(IntPtr handle) => Handle = handle;

    public IntPtr Handle { get; }

    /// <summary>
    /// Scales a size given for 96 dpi to the screen's scaling, e.g. 520 at 144 dpi gives 780.
    /// </summary>
    public static int Scale(int pixels)
    {
        using var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(pixels * graphics.DpiX / 96f);
    }
}
