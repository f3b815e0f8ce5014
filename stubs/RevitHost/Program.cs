// Stand-in for Revit itself: loads an add-in, starts its application on a new project, runs the buttons asked for.
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        /// <summary><c>RevitHost.exe &lt;add-in.dll&gt; [button ...]</c>. Exit code 0 when the add-in started, 1 when it did not.</summary>
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: RevitHost <add-in.dll> [button name ...]");
                return 1;
            }
            string path = Path.GetFullPath(args[0]);
            Assembly addIn = Assembly.LoadFrom(path);
            string appClass = FromManifest(path);
            if (appClass == null)
            {
                Console.WriteLine("No .addin manifest beside " + path + " names its application");
                return 1;
            }

            // A new project is open before the add-in starts, whereas Revit starts add-ins before
            // any document is open.
            var doc = new Document();
            var uiApp = new UIApplication(doc);
            var controlled = new UIControlledApplication();
            Console.WriteLine("Project: " + doc.Title + "; starting " + appClass);
            try
            {
                var app = (IExternalApplication)Activator.CreateInstance(addIn.GetType(appClass, true));
                Console.WriteLine("OnStartup: " + app.OnStartup(controlled));
            }
            catch (Exception ex)
            {
                bool wpf = ex.ToString().Contains("PresentationCore") || ex.ToString().Contains("PresentationFramework");
                Console.WriteLine("OnStartup stopped: " + ex.GetType().Name + ": " + ex.Message);
                if (wpf) Console.WriteLine("The add-in needs WPF, which this machine does not have (Mono has no WPF): it cannot start here, so no button is run.");
                return 1;
            }
            PrintRibbon(controlled);

            foreach (string name in args.Skip(1))
            {
                PushButton button = controlled.Panels.SelectMany(p => p.Items).OfType<PushButton>().FirstOrDefault(b => b.Name == name);
                if (button == null)
                {
                    Console.WriteLine(name + ": no such button");
                    continue;
                }
                Assembly asm = Assembly.LoadFrom(button.AssemblyName);
                if (button.AvailabilityClassName != null)
                {
                    var availability = (IExternalCommandAvailability)Activator.CreateInstance(asm.GetType(button.AvailabilityClassName, true));
                    // The selected categories are always an empty set, whereas Revit passes those
                    // of the current selection.
                    if (!availability.IsCommandAvailable(uiApp, new CategorySet()))
                    {
                        Console.WriteLine(name + ": not available (" + button.AvailabilityClassName + ")");
                        continue;
                    }
                }
                Console.WriteLine(name + ": running " + button.ClassName);
                string message = "";
                try
                {
                    var command = (IExternalCommand)Activator.CreateInstance(asm.GetType(button.ClassName, true));
                    Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
                    Console.WriteLine(name + ": " + result + (message != "" ? " - " + message : ""));
                }
                catch (Exception ex)
                {
                    Console.WriteLine(name + ": the command threw " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // OnShutdown is never called, whereas Revit calls it on each application as it closes.
            return 0;
        }

        /// <summary>The application class that a <c>.addin</c> manifest beside the assembly names for it, or null.</summary>
        private static string FromManifest(string dll)
        {
            // Only manifests beside the assembly are read, whereas Revit reads them from its own
            // add-in folders.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(dll), "*.addin"))
                foreach (XElement addIn in XDocument.Load(file).Root.Elements("AddIn"))
                    if ((string)addIn.Attribute("Type") == "Application"
                        && string.Equals(Path.GetFileName(((string)addIn.Element("Assembly") ?? "").Replace('\\', '/')), Path.GetFileName(dll), StringComparison.OrdinalIgnoreCase))
                        return (string)addIn.Element("FullClassName");
            return null;
        }

        private static void PrintRibbon(UIControlledApplication app)
        {
            Console.WriteLine("Ribbon: " + (app.Panels.Count == 0 && app.Tabs.Count == 0 ? "nothing was added" : "tabs " + string.Join(", ", app.Tabs)));
            foreach (RibbonPanel panel in app.Panels)
            {
                Console.WriteLine("  Panel \"" + panel.Name + "\" on tab \"" + panel.Tab + "\"");
                foreach (RibbonItem item in panel.Items)
                {
                    if (item == null) { Console.WriteLine("    ---"); continue; }
                    var b = item as PushButton;
                    Console.WriteLine("    " + item.Name + " \"" + item.ItemText.Replace("\n", " ") + "\""
                        + (b != null ? " -> " + b.ClassName + (b.AvailabilityClassName != null ? " [" + b.AvailabilityClassName + "]" : "") : ""));
                }
            }
        }
    }
}
