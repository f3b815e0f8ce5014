using System.IO;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace Program.Tests;

[Collection("Console")]
public class RibbonTests
{
    /// <summary>J9: the manifest starts TalvoLix.App, whose OnStartup makes the tab and the Account panel; the buttons'
    /// icons are WPF images, so here it stops at the first button.</summary>
    [Fact]
    public void J9_Ribbon_ManifestStartsTheApp_WhichMakesTheTabAndAccountPanel_ThenNeedsWpfForIcons()
    {
        XElement addIn = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalvoLix.addin")).Root!
            .Elements("AddIn").Single(a => (string)a.Attribute("Type")! == "Application");
        var app = (IExternalApplication)Activator.CreateInstance(typeof(TalvoLix.App).Assembly.GetType((string)addIn.Element("FullClassName")!, true)!)!;
        var ui = new UIControlledApplication();

        Exception? stop = Record.Exception(() => app.OnStartup(ui));

        Assert.Equal(new[] { "BrateRix" }, ui.Tabs);
        Assert.Equal(new[] { "Account" }, ui.Panels.Select(p => p.Name));
        Assert.Contains("PresentationCore", stop?.ToString());
    }
}
