/*
 * Sets up the add-in's ribbon when Revit starts: it stores the main window handle on `Ui`, makes
 * the tab and one panel, and adds one large button and two stacked groups of buttons. Each button
 * points at a command class inside this same assembly. Each button also carries an availability
 * class name, which Revit uses to decide when the button is enabled. Icons are read from embedded
 * PNG resources, and a missing icon just leaves that button without an image.
 */
using System.IO;
using Autodesk.Revit.UI;
using BrateRix.Revit.Commands;
using BrateRix.Revit.UI;
using System.Windows;

namespace BrateRix.Revit;

/// <summary>Ribbon for the BrateRix tool (loaded by the add-in manifest).</summary>
public sealed class App : IExternalApplication
{
    /// <summary>Ribbon tab for all BrateRix tools.</summary>
    public const string TabName = "BrateRix";

    /// <summary>All commands live in one panel.</summary>
    public const string PanelName = "BOQ Tools";

    public Result OnStartup(UIControlledApplication application)
    {
        // The handle is put on `Ui` before any command can run; if reading it throws, startup goes
        // on without it.
        try { Ui.RevitMainWindow = application.MainWindowHandle; } catch { /* use desktop owner */ }
        try { application.CreateRibbonTab(TabName); } catch (Exception) { /* tab already exists */ }
        RibbonPanel panel = application.CreateRibbonPanel(TabName, PanelName);
        // `PushButtonData` needs the assembly path so Revit can load each command class from this
        // same DLL.
        string asm = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // Revit receives availability classes by full type name: `hasDoc` buttons use
        // `RequiresDocument`, and `always` buttons use `AlwaysAvailable`.
        var hasDoc = typeof(RequiresDocument).FullName!;
        var always = typeof(AlwaysAvailable).FullName!;

        AddLarge(panel, asm, "ApplyBoqCode", "Apply BOQ\nCode", typeof(ApplyBoqCodeCommand), "ApplyBOQCode.png", hasDoc,
            "Opens the BOQ Material Manager: filter by discipline (Structure / Architecture / MEP), " +
            "search, and pick a BOQ Item Code per Family/Type + Category row, then apply everything in a single transaction.");

        panel.AddSeparator();
        // `AddStackedItems` places these three buttons one above another in a single column, where
        // they show their small `Image`.
        panel.AddStackedItems(
            Data(asm, "CheckBoqApi", "Check BOQ API", typeof(CheckBoqApiCommand), "CheckBOQAPI.png", always,
                "Check the connection to the Revit-BOQ API and show the available MEP item count. Also opens the connection settings."),
            Data(asm, "ClearBoqCodes", "Clear BOQ Codes", typeof(ClearBoqCodesCommand), "ClearBOQCodes.png", hasDoc,
                "Shows every BOQ_ItemCode in use (whole model, or just the selection) with element counts; clear the ones you pick. Undo with Ctrl+Z."),
            Data(asm, "SetWorkMode", "Set Work Mode", typeof(SetWorkModeCommand), "SetWorkMode.png", always,
                "Choose PROJECT (the project's own codes and contract rates) or GENERAL (general catalog, ราคากลาง). " +
                "Remembered until you switch again."));

        panel.AddSeparator();
        panel.AddStackedItems(
            Data(asm, "ReportPor4", "Report BOQ", typeof(ReportPor4Command), "ReportPor4.png", hasDoc,
                "Report BOQ: build a ปร.4 bill-of-quantities report (material + labour cost per item) for the current " +
                "work mode; save it as PDF."),
            Data(asm, "ExportExcel", "Export Excel", typeof(ExportExcelCommand), "ExportExcel.png", hasDoc,
                "Export every element with a BOQ_ItemCode (current work mode) to a CSV file that opens directly in Excel."));

        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    /// <summary>Builds a ribbon item with PNG icons embedded as resources.</summary>
    private static PushButtonData Data(
        string asm, string name, string text, Type command, string icon, string availability, string tooltip)
    {
        // The command's full type name must resolve inside `asm`, or the button cannot load its
        // command.
        return new PushButtonData(name, text, asm, command.FullName!)
        {
            ToolTip = tooltip,
            Image = Icon(icon.Replace(".png", "_16.png"), 16) ?? Icon(icon, 16),
            LargeImage = Icon(icon, 32),
            AvailabilityClassName = availability,
        };
    }

    /// <summary>
    /// A single `AddItem` shows the button full height with its 32-pixel `LargeImage`.
    /// </summary>
    private static void AddLarge(
        RibbonPanel panel, string asm, string name, string text, Type command, string icon, string availability, string tooltip)
    {
        panel.AddItem(Data(asm, name, text, command, icon, availability, tooltip));
    }

    /// <summary>PNG resource decoded to a frozen ImageSource (null when missing or unreadable).</summary>
    private static System.Windows.Media.ImageSource? Icon(string file, int size)
    {
        try
        {
            // The resource name is the fixed prefix plus the file, e.g.
            // "BrateRix.Revit.Resources.ApplyBOQCode.png"; null means that file is not embedded.
            Stream? s = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BrateRix.Revit.Resources." + file);
            if (s == null) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = s;
            bmp.DecodePixelWidth = size;
            // `OnLoad` reads the whole stream during `EndInit`, so the bitmap no longer needs the
            // stream afterwards.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap read-only, so it can be shared by the ribbon without
            // change notifications.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
