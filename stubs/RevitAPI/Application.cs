// Stand-in for Revit's API: the application object a document belongs to.
namespace Autodesk.Revit.ApplicationServices;

public class Application
{
    public string VersionNumber => "2025";
    /// <summary>Curves shorter than this (in feet, about 0.8 mm) are too short to make.</summary>
    public double ShortCurveTolerance => 0.0026;
}
