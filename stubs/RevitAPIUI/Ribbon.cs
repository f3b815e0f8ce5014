// Stand-in for Revit's API: the ribbon an application builds at start-up, recorded for the host to print.
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public class UIControlledApplication
{
    /// <summary>For the host: an application to start an add-in in.</summary>
    public UIControlledApplication() { }
    /// <summary>
    /// Always zero here, whereas Revit gives the handle of its main window.
    /// </summary>
    public IntPtr MainWindowHandle => IntPtr.Zero;
    public List<string> Tabs { get; } = new();
    public List<RibbonPanel> Panels { get; } = new();
    public void CreateRibbonTab(string tabName)
    {
        if (Tabs.Contains(tabName)) throw new Exceptions.ArgumentException($"The tab '{tabName}' already exists.");
        Tabs.Add(tabName);
    }
    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!Tabs.Contains(tabName)) throw new Exceptions.ArgumentException($"The tab '{tabName}' does not exist.");
        var panel = new RibbonPanel(tabName, panelName);
        Panels.Add(panel);
        return panel;
    }
}

public class RibbonPanel
{
    internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
    public string Tab { get; }
    public string Name { get; }
    /// <summary>The panel's items in order; a separator is recorded as null.</summary>
    public List<RibbonItem?> Items { get; } = new();
    public RibbonItem AddItem(RibbonItemData itemData) { var item = itemData.Make(); Items.Add(item); return item; }
    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) => Stack(item1, item2);
    public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3) => Stack(item1, item2, item3);
    private IList<RibbonItem> Stack(params RibbonItemData[] data)
    {
        var items = data.Select(d => d.Make()).ToList();
        Items.AddRange(items);
        return items;
    }
    public void AddSeparator() => Items.Add(null);
}

public abstract class RibbonItemData
{
    protected RibbonItemData(string name, string text) { Name = name; Text = text; }
    public string Name { get; }
    public string Text { get; set; }
    public string ToolTip { get; set; } = "";
    internal abstract RibbonItem Make();
}

public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
    {
        AssemblyName = assemblyName; ClassName = className;
    }
    public string AssemblyName { get; }
    public string ClassName { get; }
    public string? AvailabilityClassName { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
    internal override RibbonItem Make() => new PushButton(this);
}

public abstract class RibbonItem
{
    protected RibbonItem(string name, string text) { Name = name; ItemText = text; }
    public string Name { get; }
    public string ItemText { get; set; }
    public string ToolTip { get; set; } = "";
}

public class PushButton : RibbonItem
{
    internal PushButton(PushButtonData d) : base(d.Name, d.Text)
    {
        AssemblyName = d.AssemblyName; ClassName = d.ClassName; AvailabilityClassName = d.AvailabilityClassName;
        ToolTip = d.ToolTip; Image = d.Image; LargeImage = d.LargeImage;
    }
    public string AssemblyName { get; }
    public string ClassName { get; }
    public string? AvailabilityClassName { get; set; }
    public ImageSource? Image { get; set; }
    public ImageSource? LargeImage { get; set; }
}
