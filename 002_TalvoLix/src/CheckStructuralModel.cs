/*
 * Opens the structural check window for the active UI document, and cancels without opening it
 * when Creation.Project yields null; CheckIssue holds one finding with its element, level,
 * message, fix and an optional target point.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class CheckStructuralModel:IExternalCommand
{
 public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)
 {
  if(Creation.Project(data)==null)return Result.Cancelled;
  StructuralCheckWindow.Show(data.Application.ActiveUIDocument,data.Application.MainWindowHandle);
  return Result.Succeeded;
 }
}
sealed record CheckIssue(string Severity,string Category,ElementId ElementId,string Level,string Message,CheckFix Fix,XYZ? Target=null);
