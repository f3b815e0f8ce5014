/*
 * Loads an embedded TrueType font into a private font collection once, then styles Windows Forms
 * windows with a fixed palette. Header and GeneralHeader add a docked banner and call
 * ApplyModernTheme, which colours the form and walks its control tree. Every visited control gets
 * a ControlAdded handler, so controls added later are styled as they arrive. Controls under
 * anything tagged "ToolStyleHeader" keep their own look, and controls under a form tagged
 * "GeneralToolWindow" get the alternate panel and accent colours. OrbitPreviewPanel is a separate
 * double-buffered panel that turns mouse drags into yaw and pitch angles and repaints on each
 * move.
 */
using System.Drawing.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TalvoLix;
internal static class ToolStyle
{
    /// <summary>
    /// Holds the one memory font; it is static so the family stays valid for every Font later built
    /// from it.
    /// </summary>
    private static readonly PrivateFontCollection fonts=new();
    /// <summary>
    /// Unmanaged copy of the font bytes; AddMemoryFont needs this memory to stay allocated while
    /// the collection uses it, which is why the pointer lives in a static field.
    /// </summary>
    private static readonly IntPtr data;
    public static readonly Color Orange=Color.FromArgb(255,102,0);
    public static readonly Color Blue=Color.FromArgb(29,94,224);
    public static readonly Color Navy=Color.FromArgb(14,31,59);
    public static readonly Color Ink=Color.FromArgb(24,36,64);
    public static readonly Color Muted=Color.FromArgb(105,127,166);
    public static readonly Color Ground=Color.FromArgb(244,245,247);
    public static readonly Color Panel=Color.White;
    public static readonly Color Border=Color.FromArgb(225,228,234);
    public static readonly Color Text=Color.FromArgb(23,26,33);
    public static readonly Color Accent=Color.FromArgb(29,95,209);
    /// <summary>
    /// Runs before the first use of any member, so the first call to Font, Header or a colour field
    /// loads the font; the resource name must match the embedded resource's logical name exactly.
    /// </summary>
    static ToolStyle()
    {
        using var stream=typeof(ToolStyle).Assembly.GetManifestResourceStream("TalvoLix.Fonts.Athiti-Regular.ttf")!;
        // ReadExactly fills the whole buffer or throws, so the length handed to AddMemoryFont is
        // the full file size.
        var bytes=new byte[stream.Length];stream.ReadExactly(bytes);
        data=Marshal.AllocCoTaskMem(bytes.Length);Marshal.Copy(bytes,0,data,bytes.Length);
        fonts.AddMemoryFont(data,bytes.Length);
    }
    /// <summary>
    /// Families[0] is the only family because exactly one font is added; each call returns a new
    /// Font that the caller owns.
    /// </summary>
    public static Font Font(float size=10.5f)=>new(fonts.Families[0],size);
    /// <summary>
    /// Themes the form first, then adds the tagged navy strip; the tags make the
    /// ControlAdded-triggered StyleTree pass leave the strip and its label untouched.
    /// </summary>
    public static Panel Header(Form form,string title)
    {
        ApplyModernTheme(form);
        var p=new Panel{Dock=DockStyle.Top,Height=46,BackColor=Navy,Tag="ToolStyleHeader"};
        p.Controls.Add(new Label{Text="◆  "+title,ForeColor=Color.White,Font=Font(13),AutoSize=false,Dock=DockStyle.Fill,Padding=new Padding(16,9,0,0),Tag="ToolStyleHeader"});
        form.Controls.Add(p);return p;
    }
    public static Panel GeneralHeader(Form form,string title,string note="BrateRix · General Tools")
    {
        // Tagging the form before theming lets IsGeneral already hold during the first tree walk.
        form.Tag="GeneralToolWindow";
        ApplyModernTheme(form);
        // These come after ApplyModernTheme, so they override the light blue form colours it just
        // set.
        form.BackColor=Ground;form.ForeColor=Text;form.Padding=new Padding(0);
        var top=new Panel{Dock=DockStyle.Top,Height=60,BackColor=Panel,Tag="ToolStyleHeader"};
        var mark=new Label{Text="◆",Left=20,Top=14,Width=32,Height=32,TextAlign=ContentAlignment.MiddleCenter,BackColor=Text,ForeColor=Color.FromArgb(77,171,247),Font=new Font("Segoe UI",12,FontStyle.Bold),Tag="ToolStyleHeader"};
        var label=new Label{Text=title,Left=66,Top=10,Width=430,Height=24,ForeColor=Text,Font=new Font("Segoe UI",12,FontStyle.Bold),Tag="ToolStyleHeader"};
        var sub=new Label{Text=note,Left=66,Top=34,Width=430,Height=18,ForeColor=Color.FromArgb(91,98,112),Font=new Font("Segoe UI",8.5f),Tag="ToolStyleHeader"};
        // A 1-px panel docked at the bottom of the header acts as a separator line.
        var bottom=new Panel{Dock=DockStyle.Bottom,Height=1,BackColor=Border,Tag="ToolStyleHeader"};
        top.Controls.Add(mark);top.Controls.Add(label);top.Controls.Add(sub);top.Controls.Add(bottom);
        form.Controls.Add(top);return top;
    }
    public static void ApplyModernTheme(Form form)
    {
        form.BackColor=Color.FromArgb(248,251,255);
        form.ForeColor=Ink;
        // Removing before adding keeps a single subscription even when the theme is applied more
        // than once, as Header and GeneralHeader both do.
        form.ControlAdded-=OnControlAdded;
        form.ControlAdded+=OnControlAdded;
        StyleTree(form);
    }
    private static void OnControlAdded(object? sender,ControlEventArgs e)
    {
        // During ControlAdded the new control is already parented, so the ancestor checks in
        // StyleTree see the whole chain.
        if(e.Control is not null)StyleTree(e.Control);
    }
    /// <summary>
    /// Hooks ControlAdded on every control, including header parts, so nested controls added later
    /// are styled; only the colouring is skipped for header descendants.
    /// </summary>
    private static void StyleTree(Control control)
    {
        control.ControlAdded-=OnControlAdded;
        control.ControlAdded+=OnControlAdded;
        if(!IsHeaderPart(control))
        {
            switch(control)
            {
                case Button button:
                    button.FlatStyle=FlatStyle.Flat;
                    button.FlatAppearance.BorderColor=Color.FromArgb(205,220,244);
                    button.FlatAppearance.BorderSize=1;
                    // Never shrinks below 9pt: an 8.25pt button becomes 9pt, a 12pt one stays
                    // 12pt.
                    button.Font=Font(Math.Max(9,button.Font.Size));
                    if(IsPrimary(button.Text))
                    {
                        button.BackColor=IsGeneral(control)?Accent:Blue;
                        button.ForeColor=Color.White;
                        button.FlatAppearance.BorderSize=0;
                    }
                    else
                    {
                        button.BackColor=Color.White;
                        button.ForeColor=Ink;
                    }
                    break;
                case TextBox text:
                    text.BackColor=Color.White;
                    text.ForeColor=Ink;
                    break;
                case ComboBox combo:
                    combo.BackColor=Color.White;
                    combo.ForeColor=Ink;
                    break;
                case NumericUpDown number:
                    number.BackColor=Color.White;
                    number.ForeColor=Ink;
                    break;
                case GroupBox group:
                    group.BackColor=IsGeneral(control)?Panel:Color.FromArgb(244,248,255);
                    group.ForeColor=IsGeneral(control)?Text:Blue;
                    break;
                // Top-docked panels and transparent panels match no case and keep their colours.
                case Panel panel when panel.Dock!=DockStyle.Top && panel.BackColor!=Color.Transparent:
                    panel.BackColor=IsGeneral(control)?Panel:Color.FromArgb(244,248,255);
                    break;
                case Label label:
                    label.ForeColor=Muted;
                    break;
                case DataGridView grid:
                    grid.BackgroundColor=Color.White;
                    grid.GridColor=Color.FromArgb(220,230,246);
                    grid.EnableHeadersVisualStyles=false;
                    grid.ColumnHeadersDefaultCellStyle.BackColor=Navy;
                    grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
                    grid.DefaultCellStyle.BackColor=Color.White;
                    grid.DefaultCellStyle.ForeColor=Ink;
                    grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(247,250,255);
                    break;
            }
        }
        // Recursion reaches every descendant, so one call styles a whole subtree.
        foreach(Control child in control.Controls)StyleTree(child);
    }
    /// <summary>
    /// Trimmed, case-insensitive keyword match: "Export CSV" or "save" count as primary; "OK" must
    /// match whole, so "Look" does not.
    /// </summary>
    private static bool IsPrimary(string text)
    {
        text=text.Trim();
        return text.Contains("Create",StringComparison.OrdinalIgnoreCase)
            ||text.Equals("OK",StringComparison.OrdinalIgnoreCase)
            ||text.Contains("Generate",StringComparison.OrdinalIgnoreCase)
            ||text.Contains("Apply",StringComparison.OrdinalIgnoreCase)
            ||text.Contains("Export",StringComparison.OrdinalIgnoreCase)
            ||text.Contains("Save",StringComparison.OrdinalIgnoreCase)
            ||text.Contains("Login",StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// True if the control or any ancestor carries the header tag; Equals(object, object) compares
    /// the string tag by value.
    /// </summary>
    private static bool IsHeaderPart(Control control)
    {
        for(Control? current=control;current is not null;current=current.Parent)
            if(Equals(current.Tag,"ToolStyleHeader"))return true;
        return false;
    }
    /// <summary>
    /// True only when the control sits under a form tagged as a general tool window.
    /// </summary>
    private static bool IsGeneral(Control control)
    {
        for(Control? current=control;current is not null;current=current.Parent)
            if(Equals(current.Tag,"GeneralToolWindow"))return true;
        return false;
    }
}
internal sealed class OrbitPreviewPanel : Panel
{
    /// <summary>
    /// dragStart is reset on every move, so each move applies only the delta since the previous
    /// event.
    /// </summary>
    private Point dragStart;private bool dragging;
    public float Yaw {get;private set;}=.65f;
    public float Pitch {get;private set;}=.35f;
    public OrbitPreviewPanel(){DoubleBuffered=true;Cursor=Cursors.Hand;AccessibleDescription="Drag to rotate the 3D reinforcement preview.";}
    /// <summary>
    /// Capture keeps move events coming while the pointer is outside the panel during a drag.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);dragging=true;dragStart=e.Location;Capture=true;}
    /// <summary>
    /// Yaw gains 0.025 rad per pixel with no bound (40 px right adds 1.0); pitch gains 0.01 per
    /// pixel, clamped to ±0.7.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(!dragging)return;Yaw+=(e.X-dragStart.X)*.025f;Pitch=Math.Clamp(Pitch+(e.Y-dragStart.Y)*.01f,-.7f,.7f);dragStart=e.Location;Invalidate();}
    protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragging=false;Capture=false;}
}
