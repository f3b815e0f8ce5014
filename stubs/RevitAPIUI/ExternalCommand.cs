// Stand-in for Revit's API: external commands and applications, and the objects Revit hands them.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        /// <summary>For tests and the host: the data a command receives when run in this application.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        /// <summary>For tests and the host: an application with the given document open and active (or none).</summary>
        public UIApplication(Document? document)
        {
            ActiveUIDocument = document == null ? null : new UIDocument(document);
            Application = document?.Application ?? new ApplicationServices.Application();
        }
        public UIDocument? ActiveUIDocument { get; }
        public ApplicationServices.Application Application { get; }
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public void ShowElements(ICollection<ElementId> elementIds) { }
    }
}
