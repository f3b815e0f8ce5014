/*
 * Registers five Revit external commands. Four of them pass straight to workflow classes, and
 * AutoDropPanelCmd builds drop panel floors itself. For AutoDropPanelCmd, the selected structural
 * columns are each matched to the nearest structural floor by bounding box. The user chooses a
 * floor type and panel size in a setup form and confirms a preview. Then one transaction creates a
 * tagged rectangular floor at each column whose key is not yet in the model, and can join it to
 * the column. Any exception is logged, its text goes back through message, and the command returns
 * Failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace TalvoLix;

/// <summary>
/// Manual mode means Revit opens no transaction for the command, so any model change needs a
/// transaction started in code, as AutoDropPanelCmd does.
/// </summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class SlabReinforcementGenerator : IExternalCommand
{
    /// <summary>
    /// Passing message by ref lets the workflow's error text reach Revit's failure dialog.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => RebarWorkflow.RunSlab(data, ref message);
}

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class BeamColumnRebarGenerator : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => BeamRebarWorkflow.Run(data, ref message);
}


[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class ColumnRebarGenerator : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => ColumnRebarWorkflow.Run(data, ref message);
}

[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class FoundationRebarGenerator : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) => FoundationRebarWorkflow.Run(data, ref message);
}


[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public sealed class AutoDropPanelCmd : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // A null document ends the command as Cancelled before the selection is read.
        var doc = Creation.Project(data); if (doc == null) return Result.Cancelled;
        // Other selected elements, including non-column family instances, are dropped without
        // notice.
        var selected = data.Application.ActiveUIDocument.Selection.GetElementIds().Select(doc.GetElement).OfType<FamilyInstance>().Where(x => x.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns).ToArray();
        if (selected.Length == 0) { TaskDialog.Show("Auto Drop Panel", "Select one or more Structural Columns supporting a Flat Slab, then run Auto Drop Panel."); return Result.Cancelled; }
        // Each choice keeps only the type's Id and name, so the type is looked up again after the
        // dialog closes.
        var floorTypes = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().OrderBy(x => x.Name).Select(x => new FloorTypeChoice(x.Id, x.Name)).ToArray();
        if (floorTypes.Length == 0) { TaskDialog.Show("Auto Drop Panel", "No Floor Types are available in this project."); return Result.Cancelled; }
        var p = new ProjectLength(doc.GetUnits());
        using var form = new SetupForm("Auto Drop Panel", 500, false);
        var drop = form.Choice("Drop Panel Floor Type", floorTypes.Cast<object>());
        var width = form.Input("Panel Width", p.Format(p.DefaultMillimeters(2000)));
        var depth = form.Input("Panel Depth", p.Format(p.DefaultMillimeters(2000)));
        var join = form.Check("Join with column (column cuts panel)", true);
        form.Note("The panel top is aligned to the detected structural Flat Slab. A separate panel is created at every selected column with a supporting slab.");
        form.Finish("Create");
        if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
        try
        {
            var panelW = p.Parse(width.Text, "Panel Width"); var panelD = p.Parse(depth.Text, "Panel Depth");
            // Line.CreateBound rejects curves shorter than this tolerance, and the rectangle's
            // edges are exactly the width and depth long.
            if (panelW <= doc.Application.ShortCurveTolerance || panelD <= doc.Application.ShortCurveTolerance) throw new ArgumentException("Panel Width and Panel Depth must be greater than Revit's minimum curve tolerance.");
            var dropType = doc.GetElement(((FloorTypeChoice)drop.SelectedItem!).Id) as FloorType ?? throw new InvalidOperationException("The selected Drop Panel Floor Type is no longer available.");
            var structuralFloors = new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>().Where(IsStructural).ToArray();
            // Columns with no matching slab are left out here, so the preview's slab count can be
            // smaller than the selected column count.
            var candidates = selected.Select(column => new Candidate(column, FindSupportingSlab(column, structuralFloors))).Where(x => x.Slab != null).ToArray();
            if (candidates.Length == 0) throw new InvalidOperationException("No supporting Structural Floor was found at the selected column heads. Ensure each selected column reaches a Flat Slab.");
            var existing = SyncTags.Find(doc, "DP:");
            // The key holds the column, slab and type ids plus both sizes. Rerunning the same
            // column at 2500 instead of 2000 gives a new key, so a second panel is added and the
            // first is kept.
            var work = candidates.Where(x => !existing.ContainsKey(Key(x.Column, x.Slab!, dropType, panelW, panelD))).ToArray();
            if (work.Length == 0) { TaskDialog.Show("Auto Drop Panel", "Matching Drop Panels already exist for the selected columns."); return Result.Succeeded; }
            if (!ChangePreview.Confirm("Auto Drop Panel", $"Selected structural columns: {selected.Length}\nSupporting Flat Slabs found: {candidates.Length}\nDrop Panels to create: {work.Length}\nPanel size: {p.Format(panelW)} × {p.Format(panelD)}\n\nPanel top faces will align with their supporting Flat Slab. No existing floor will be changed or removed.")) return Result.Cancelled;
            using var t = new Transaction(doc, "TalvoLix - Auto Drop Panel"); t.Start();
            foreach (var item in work)
            {
                var slab = item.Slab!;
                var level = doc.GetElement(slab.LevelId) as Level ?? throw new InvalidOperationException("The supporting slab has no valid Level.");
                var columnBox = item.Column.get_BoundingBox(null);
                // The plan center is the midpoint of the column's bounding box, and Z is the slab
                // level's elevation. The rectangle's edges run along the model X and Y axes.
                var center = new XYZ((columnBox.Min.X + columnBox.Max.X) / 2, (columnBox.Min.Y + columnBox.Max.Y) / 2, level.ProjectElevation);
                var panel = Floor.Create(doc, [Rectangle(center, level.ProjectElevation, panelW, panelD)], dropType.Id, level.Id);
                panel.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(1);
                panel.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(AlignedOffset(doc, slab, dropType));
                // This tag is what SyncTags.Find picks up with the "DP:" prefix on a later run, so
                // that run skips this column.
                SyncTags.Set(panel, Key(item.Column, slab, dropType, panelW, panelD));
                if (join.Checked) JoinColumn(doc, item.Column, panel);
            }
            // Candidates that were skipped because of an existing key are reported as reused.
            t.Commit(); TaskDialog.Show("Auto Drop Panel", $"Created {work.Length} Drop Panel(s). {candidates.Length - work.Length} matching panel(s) were reused."); return Result.Succeeded;
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "AutoDropPanel"); return Result.Failed; }
    }
    /// <summary>
    /// A floor without the structural parameter gives null, which is not equal to 1, so it counts
    /// as non-structural.
    /// </summary>
    private static bool IsStructural(Floor floor) => floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1;
    /// <summary>
    /// A floor qualifies if the column's plan center lies inside its bounding box widened by 0.1 ft
    /// on each side, and its top is within 2 ft of the column top. The nearest top wins. For a
    /// column top at Z=10, slab tops at 10.5 and 11.8 both qualify, and 10.5 is returned. A column
    /// with no bounding box gives null.
    /// </summary>
    private static Floor? FindSupportingSlab(FamilyInstance column, IEnumerable<Floor> floors)
    {
        var columnBox = column.get_BoundingBox(null); if (columnBox == null) return null;
        double centerX = (columnBox.Min.X + columnBox.Max.X) / 2, centerY = (columnBox.Min.Y + columnBox.Max.Y) / 2;
        return floors.Select(floor => new { Floor = floor, Box = floor.get_BoundingBox(null) }).Where(item => item.Box != null)
            .Where(item => item.Box!.Min.X - 0.1 <= centerX && centerX <= item.Box.Max.X + 0.1 && item.Box.Min.Y - 0.1 <= centerY && centerY <= item.Box.Max.Y + 0.1
                && Math.Abs(item.Box.Max.Z - columnBox.Max.Z) <= 2)
            .OrderBy(item => Math.Abs(item.Box!.Max.Z - columnBox.Max.Z)).Select(item => item.Floor).FirstOrDefault();
    }
    /// <summary>
    /// Corners go counterclockwise from the minimum corner, and the fourth line returns to p1 to
    /// close the loop.
    /// </summary>
    private static CurveLoop Rectangle(XYZ center, double z, double width, double depth)
    {
        var p1 = new XYZ(center.X - width / 2, center.Y - depth / 2, z); var p2 = new XYZ(center.X + width / 2, center.Y - depth / 2, z);
        var p3 = new XYZ(center.X + width / 2, center.Y + depth / 2, z); var p4 = new XYZ(center.X - width / 2, center.Y + depth / 2, z);
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(p1, p2)); loop.Append(Line.CreateBound(p2, p3)); loop.Append(Line.CreateBound(p3, p4)); loop.Append(Line.CreateBound(p4, p1));
        return loop;
    }
    /// <summary>
    /// If the slab has no height offset parameter, the offset is 0, so the panel top sits at the
    /// level.
    /// </summary>
    private static double AlignedOffset(Document doc, Floor slab, FloorType dropType)
    {
        // Places the panel top flush with the slab top: a floor's height offset places its top,
        // so the panel takes the slab's offset and its extra thickness hangs below the slab.
        return slab.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.AsDouble() ?? 0;
    }
    private static string Key(FamilyInstance column, Floor slab, FloorType type, double width, double depth) => $"DP:{column.Id.Value}:{slab.Id.Value}:{type.Id.Value}:{SyncTags.Number(width)}:{SyncTags.Number(depth)}";
    /// <summary>
    /// Slab stays null when FindSupportingSlab finds nothing, and such candidates are filtered out
    /// before any work.
    /// </summary>
    private sealed record Candidate(FamilyInstance Column, Floor? Slab);
    /// <summary>
    /// A Revit ArgumentException from either call is swallowed, so the panel stays unjoined and the
    /// transaction still commits.
    /// </summary>
    private static void JoinColumn(Document doc, FamilyInstance column, Floor panel)
    {
        try
        {
            if (!JoinGeometryUtils.AreElementsJoined(doc, column, panel)) JoinGeometryUtils.JoinGeometry(doc, column, panel);
            // If the panel cuts the column after joining, the order is switched so the column cuts
            // the panel.
            if (!JoinGeometryUtils.IsCuttingElementInJoin(doc, column, panel)) JoinGeometryUtils.SwitchJoinOrder(doc, column, panel);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { }
    }
}
