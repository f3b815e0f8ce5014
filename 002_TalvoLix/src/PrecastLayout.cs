/*
 * Prepares the floors on one level for precast panel splitting. A form collects the level, panel
 * system, span direction and target width, and a preview asks for confirmation. One transaction
 * then marks each floor on that level structural and turns its span direction toward an edge of
 * the grid bay that holds its centre, while it adds up an estimated panel count. All floors on the
 * level are then selected and shown. The panel system choice only appears in the messages, and
 * errors raised after the form closes are logged and return Failed.
 */
using System;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class PrecastLayout:IExternalCommand
{
 public Result Execute(ExternalCommandData data,ref string message,ElementSet elements)
 {
  var doc=Creation.Project(data);
  if(doc==null)return Result.Cancelled;
  var floors=ModelSetup.Floors(doc);
  if(floors.Length==0)
  {
   TaskDialog.Show("PC / Hollow Core Layout","Create bay-by-bay RC Floors first.");
   return Result.Cancelled;
  }
  // Only levels that host at least one managed floor are offered.
  var levels=ModelSetup.Levels(doc).Where(l=>floors.Any(f=>f.LevelId==l.Id)).ToArray();
  var units=new ProjectLength(doc.GetUnits());
  using(var f=new SetupForm("PC / Hollow Core Layout",440,false))
  {
   var level=f.Choice("Floor Level",levels.Cast<object>());
   var type=f.Choice("Panel System",new []{"PC Solid Slab","Hollow Core Slab"});
   var dir=f.Choice("Span Direction",new []{"Bay edge 1","Bay edge 2"});
   var w=f.Input("Target Panel Width",units.Format(units.DefaultMillimeters(1200)));
   f.Note("Sets structural span direction, estimates panels per bay, then selects floors for Autodesk Precast Split. Family profiles and real panels are made by Split.");
   f.Finish("Prepare");
   if(f.ShowDialog(new RevitWindow(data.Application.MainWindowHandle))!=System.Windows.Forms.DialogResult.OK)return Result.Cancelled;
   try
   {
    var selectedLevel=(Level)level.SelectedItem;var target=units.Parse(w.Text,"Target Panel Width");
    // Zero, negative or near-zero widths stop here, before anything in the model changes.
    if(target<=doc.Application.ShortCurveTolerance)throw new ArgumentException("Target Panel Width must be positive.");
    var matching=floors.Where(x=>x.LevelId==selectedLevel.Id).ToArray();
    // A missing bay layout fails before the preview and the transaction.
    var bayLayouts=ModelSetup.Bays(doc);if(bayLayouts.Count==0)throw new InvalidOperationException("No Grid bays found.");
    int estimated=0,prepared=0;
    if(!ChangePreview.Confirm("PC / Hollow Core Layout",$"Level: {selectedLevel.Name}\nManaged floors to update: {matching.Length}\nPanel intent: {type.SelectedItem}\nEstimated bay layouts will use target width {units.Format(target)}.\n\nAutodesk Precast Split creates the actual panels after this preparation."))return Result.Cancelled;
    using(var t=new Transaction(doc,"TalvoLix - Prepare Precast Layout"))
    {
     t.Start();
     foreach(var item in matching)
     {
      // The floor's bounding-box centre, flattened to z=0, picks the first bay that contains it.
      // Floors with no bounding box or outside every bay are skipped, but they are still selected
      // later.
      var bay=bayLayouts.FirstOrDefault(r=>{var bb=item.get_BoundingBox(null);return bb!=null&&ModelSetup.Contains(r,new XYZ((bb.Min.X+bb.Max.X)/2,(bb.Min.Y+bb.Max.Y)/2,0));});
      if(bay==null)continue;
      // Both vectors start at bay[0]. The span follows the chosen edge, while the panel count
      // divides the length of the other edge.
      XYZ span=dir.SelectedIndex==0?bay[1]-bay[0]:bay[3]-bay[0];
      double spanLength=dir.SelectedIndex==0?bay[3].DistanceTo(bay[0]):bay[1].DistanceTo(bay[0]);
      // Ceiling counts a partial panel as a whole one, so a 5000 mm span at a 1200 mm target gives
      // five panels, not 4.17; rounding noise in feet is ignored, so 6000 mm at 1200 mm stays five.
      // The sum covers only floors that found a bay.
      estimated+=(int)Math.Ceiling(spanLength/target-1e-9);
      // The null-conditional call lets a floor without this parameter still get its span
      // direction.
      item.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(1);
      // Atan2 gives the plan angle in radians from the X axis, so a span of (0,1) gives π/2.
      item.SpanDirectionAngle=Math.Atan2(span.Y,span.X);
      prepared++;
     }
     t.Commit();
    }
    // The selection covers every floor on the level, including those that found no bay.
    var selectedIds=matching.Select(f=>f.Id).ToList();
    data.Application.ActiveUIDocument.Selection.SetElementIds(selectedIds);if(selectedIds.Count>0)data.Application.ActiveUIDocument.ShowElements(selectedIds);
    TaskDialog.Show("PC / Hollow Core Layout",
     $"{type.SelectedItem}: {prepared} of {matching.Length} floors prepared in grid bays.\nEstimated panels: {estimated}\n\nSelected floors are ready for Concrete > Precast Detailing > Split. Verify that the Floor Type has a structural material layer and the required precast profile.");
    return Result.Succeeded;
   }catch(Exception ex){message=ErrorLog.Write(ex,"NewTools");return Result.Failed;}
  }
 }
}
