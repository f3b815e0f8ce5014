/*
 * Revit external command that keeps one structural floor per grid bay on each chosen level,
 * creating, keeping or deleting floors so the model matches the requested layout. Execute gathers
 * floor types, levels and a default beam width for the dialog and confirms the counts. Inside one
 * transaction it computes a tag key for every wanted bay floor, deletes tagged floors whose keys
 * are no longer wanted, and creates floors for keys with no surviving floor. GridBays supplies the
 * bay corners from the grids. JoinFloorColumns can join kept and new floors to columns before
 * commit, and IsPrecastReady shapes the closing hint after commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

/// <summary>
/// Manual mode lets Execute open and commit its own Transaction; the class holds no state between
/// runs.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CreateRcFloors : IExternalCommand
{
    /// <summary>
    /// Returns Cancelled for a missing document, no floor type or level, a dismissed dialog or a
    /// declined confirmation; any exception after the dialog, including validation errors raised
    /// inside the transaction, is logged by ErrorLog and becomes Failed, with the log result as the
    /// message.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;

        // Only show the dialog when we actually have choices.
        var types = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().Select(type => new FloorTypeChoice(type.Id, type.Name)).OrderBy(x => x.Name).ToArray();
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToArray();
        if (types.Length == 0 || levels.Length == 0) { TaskDialog.Show("TalvoLix", "Load a Floor Type and create at least one Level first."); return Result.Cancelled; }
        // Framing types without the width parameter or with zero width are dropped, and the rest
        // are sorted ascending so the middle entry can serve as a typical beam width.
        var widths = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsElementType().OfType<FamilySymbol>().Select(symbol => symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMPOUND_WIDTH)?.AsDouble() ?? 0).Where(value => value > 0).OrderBy(value => value).ToArray();
        // For an even count the upper middle is taken: widths of 0.8, 1.0, 1.3 and 1.6 feet give
        // index 4 / 2 = 2, so 1.3.
        double beamDefault = widths.Length == 0 ? Creation.Millimeters(300) : widths[widths.Length / 2];
        using var dialog = new RcFloorDialog(new ProjectLength(doc.GetUnits()), types, levels, beamDefault);
        if (dialog.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
        var settings = dialog.Settings;
        try
        {
            // Preflight the confirmation count before the transaction.
            var bays = GridBays(doc); var expected = bays.Count * settings.Levels.Length; var managedCount = SyncTags.Find(doc, "FL:").Count;
            // The counts come from a grid scan and tag lookup made before any change, so with no
            // bays the user first sees a bay count of 0 here and only then gets the error below.
            if (!ChangePreview.Confirm("RC Floor Generator", $"Grid bays per selected Level: {bays.Count}\nSelected Levels: {settings.Levels.Length}\nRequested bay floors: {expected}\nCurrently managed bay floors: {managedCount}\n\nExisting floors with openings or Autodesk Parts are protected from replacement.")) return Result.Cancelled;
            if (bays.Count == 0) throw new InvalidOperationException("At least two Grid lines in each of two orthogonal directions are required to create bay-by-bay floors.");
            using var transaction = new Transaction(doc, "TalvoLix - Synchronize RC Floors"); transaction.Start();
            // existing maps each stored FL: key to its floor id; touched gathers kept and new
            // floors for joining and selection.
            var existing = SyncTags.Find(doc, "FL:"); var desired = new HashSet<string>(); var touched = new List<ElementId>(); var created = 0;
            var desiredBays = new List<(Level Level, List<XYZ> Boundary, string Key)>();
            foreach (var levelId in settings.Levels)
            {
                if (doc.GetElement(levelId) is not Level level) continue;
                foreach (var rawBoundary in bays)
                {
                    var rawArea = Math.Abs(BayGeometry.PolygonArea(rawBoundary));
                    // Area divided by a side length gives the extent across that side, and the
                    // smaller is the narrow dimension: a 6 by 8 bay has area 48, so 48 / 6 = 8 and
                    // 48 / 8 = 6, giving width 6.
                    var width = Math.Min(rawArea / rawBoundary[0].DistanceTo(rawBoundary[1]), rawArea / rawBoundary[1].DistanceTo(rawBoundary[2]));
                    // Insetting every side by half the beam width uses up the full beam width
                    // across the narrow dimension, so the bay must be wider than that, less
                    // tolerance.
                    if (settings.Placement == FloorBoundaryPlacement.InsideBeam && settings.BeamWidth >= width - doc.Application.ShortCurveTolerance) throw new InvalidOperationException($"Beam Width is too large for a Grid bay at Level '{level.Name}'.");
                    var boundary = settings.Placement == FloorBoundaryPlacement.InsideBeam ? BayGeometry.OffsetConvexBoundary(rawBoundary, settings.BeamWidth / 2) : rawBoundary;
                    // Comparing against the squared tolerance keeps area units consistent; an
                    // offset result that is not a quadrilateral is rejected too.
                    if (boundary.Count != 4 || Math.Abs(BayGeometry.PolygonArea(boundary)) <= doc.Application.ShortCurveTolerance * doc.Application.ShortCurveTolerance) throw new InvalidOperationException($"The selected Beam Width leaves no valid floor area in a Grid bay at Level '{level.Name}'.");
                    var signature = string.Join(";", boundary.Select(p => SyncTags.Number(p.X) + "," + SyncTags.Number(p.Y)));
                    // The key holds the level id, floor type id, offset and rounded corners, so
                    // changing any of them yields new keys and the old floors are replaced rather
                    // than edited.
                    var key = $"FL:{level.Id.Value}:{settings.Type.Id.Value}:{SyncTags.Number(settings.Offset)}:{signature}";
                    if (!desired.Add(key)) throw new InvalidOperationException("Two Grid bays have identical floor boundaries. Check for overlapping Grid lines.");
                    desiredBays.Add((level, boundary, key));
                }
            }
            // This also catches every tagged floor on a level left unselected in the dialog, since
            // existing covers all FL: tags.
            var obsolete = existing.Where(x => !desired.Contains(x.Key)).Select(x => x.Value).ToList();
            foreach (var id in obsolete)
                if (doc.GetElement(id) is Floor floor)
                {
                    // Both checks run for every obsolete floor before anything is deleted, so one
                    // protected floor aborts the whole run with the transaction uncommitted.
                    if (PartUtils.HasAssociatedParts(doc, floor.Id)) throw new InvalidOperationException($"Floor {floor.Id.Value} has Autodesk Parts. Edit or remove its split parts before changing the bay layout.");
                    if (floor.GetDependentElements(new ElementClassFilter(typeof(Opening))).Count > 0) throw new InvalidOperationException($"Floor {floor.Id.Value} has openings. Edit or remove those openings before replacing the floor with bay-by-bay slabs.");
                }
            if (obsolete.Count != 0) { doc.Delete(obsolete); doc.Regenerate(); }
            foreach (var item in desiredBays)
            {
                var level = item.Level;
                var boundary = item.Boundary;
                var key = item.Key;
                // A key still pointing at a live floor is kept as is; a key whose element is gone
                // or is not a floor is rebuilt.
                if (existing.TryGetValue(key, out var existingId) && doc.GetElement(existingId) is Floor) { touched.Add(existingId); continue; }
                var loop = new CurveLoop();
                for (var index = 0; index < boundary.Count; index++)
                {
                    // The modulo closes the loop: with four corners, index 3 pairs with corner 0.
                    var start = boundary[index]; var end = boundary[(index + 1) % boundary.Count];
                    if (start.DistanceTo(end) <= doc.Application.ShortCurveTolerance) throw new InvalidOperationException("A Grid bay boundary contains a segment shorter than Revit tolerance.");
                    loop.Append(Line.CreateBound(start, end));
                }
                var floor = Floor.Create(doc, new List<CurveLoop> { loop }, settings.Type.Id, level.Id);
                floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(settings.Offset);
                // The parameters are set only when present; 1 marks the floor as structural.
                floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.Set(1);
                // Tag with the Level element ID because level names are user-editable.
                SyncTags.Set(floor, key); touched.Add(floor.Id); created++;
            }
            // Joining covers kept floors as well as new ones, so on a rerun existing joins are
            // counted as already joined.
            var joinResult = settings.JoinColumns ? JoinFloorColumns(doc, touched) : (Joined: 0, AlreadyJoined: 0, Failed: 0);
            // Selection and the report below follow only a committed change.
            if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit could not commit the RC floor transaction.");
            var precast = string.Empty;
            if (settings.PrecastSplit)
            {
                // The command only selects and zooms to the floors; the Split itself is left to
                // the user.
                var ready = IsPrecastReady(doc, (FloorType)doc.GetElement(settings.Type.Id));
                data.Application.ActiveUIDocument.Selection.SetElementIds(touched);
                if (touched.Count > 0) data.Application.ActiveUIDocument.ShowElements(touched);
                precast = ready ? "\n\nThe floors are selected. Continue with Concrete > Precast Detailing > Split." : "\n\nThe floors are selected, but the Floor Type needs a structural layer with an assigned material before Autodesk Split can process it.";
            }
            var joinReport = settings.JoinColumns ? $"\nColumn joins added: {joinResult.Joined}\nAlready joined: {joinResult.AlreadyJoined}\nPairs Revit could not join: {joinResult.Failed}" : "";
            // Floors unchanged is wanted keys minus floors created, that is, keys matched by an
            // existing tagged floor.
            TaskDialog.Show("RC Floor Generator", $"Bay-by-bay synchronization completed.\n\nGrid bays per level: {bays.Count}\nFloors created: {created}\nFloors removed: {obsolete.Count}\nFloors unchanged: {desired.Count - created}{joinReport}{precast}");
            return Result.Succeeded;
        }
        catch (Exception exception) { message = ErrorLog.Write(exception, "Commands"); return Result.Failed; }
    }
    /// <summary>
    /// Prefers grids tagged GX: and GY: as the two families, falling back to classifying all
    /// straight grids by direction when either tagged family has fewer than two lines. An empty
    /// list, meaning no bays, comes back when a family still has fewer than two lines.
    /// </summary>
    private static List<List<XYZ>> GridBays(Document doc)
    {
        var tagged = SyncTags.Find(doc, "GX:", "GY:");
        var lines = tagged.Where(pair => pair.Key.StartsWith("GX:")).Select(pair => doc.GetElement(pair.Value) as Grid).Select(grid => grid?.Curve as Line).Where(line => line is not null).Cast<Line>().ToArray();
        var orthogonal = tagged.Where(pair => pair.Key.StartsWith("GY:")).Select(pair => doc.GetElement(pair.Value) as Grid).Select(grid => grid?.Curve as Line).Where(line => line is not null).Cast<Line>().ToArray();
        if (lines.Length < 2 || orthogonal.Length < 2)
        {
            // Arc grids drop out here, and four straight grids are the least a two-by-two layout
            // needs.
            var gridLines = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Select(grid => grid.Curve as Line).Where(line => line is not null).Cast<Line>().ToArray();
            if (gridLines.Length < 4) return new List<List<XYZ>>();
            // A dot product under 0.1 counts as orthogonal, roughly within 6 degrees of a right
            // angle. The first family is the one running nearest to Y, whichever grid was
            // collected first, so the bays keep their corner order.
            var firstDirection = gridLines.OrderBy(line => Math.Abs(line.Direction.X)).First().Direction; var secondDirection = gridLines.Select(line => line.Direction).FirstOrDefault(direction => Math.Abs(firstDirection.DotProduct(direction)) < .1);
            if (secondDirection is null) return new List<List<XYZ>>();
            // A dot product above 0.999 keeps grids within about 2.6 degrees of parallel in either
            // sense; grids at other angles join neither family.
            lines = gridLines.Where(line => Math.Abs(line.Direction.DotProduct(firstDirection)) > .999).ToArray();
            orthogonal = gridLines.Where(line => Math.Abs(line.Direction.DotProduct(secondDirection)) > .999).ToArray();
        }
        if (lines.Length < 2 || orthogonal.Length < 2) return new List<List<XYZ>>();
        return BayGeometry.BuildBayPolygons(lines, orthogonal);
    }
    /// <summary>
    /// Counts new joins, pairs already joined and pairs whose join threw; a failing pair is counted
    /// and the loop continues.
    /// </summary>
    private static (int Joined, int AlreadyJoined, int Failed) JoinFloorColumns(Document doc, IReadOnlyList<ElementId> floorIds)
    {
        // Regenerating first gives floors created in this transaction the geometry and bounding
        // box the search needs; the 2 mm margin catches columns that only touch a floor's box.
        doc.Regenerate(); int joined = 0, already = 0, failed = 0; var tolerance = Creation.Millimeters(2);
        foreach (var floorId in floorIds)
        {
            if (doc.GetElement(floorId) is not Floor floor) continue; var bounds = floor.get_BoundingBox(null); if (bounds is null) continue;
            var filter = new BoundingBoxIntersectsFilter(new Outline(new XYZ(bounds.Min.X - tolerance, bounds.Min.Y - tolerance, bounds.Min.Z - tolerance), new XYZ(bounds.Max.X + tolerance, bounds.Max.Y + tolerance, bounds.Max.Z + tolerance)));
            // A column inside the boxes of two floors is tried with each, so it can add to the
            // counts twice.
            var columns = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().WherePasses(filter).OfType<FamilyInstance>();
            foreach (var column in columns)
            {
                try
                {
                    // JoinFloorColumns is idempotent and reports already-joined, newly joined, and eligible pairs Revit could not join.
                    if (JoinGeometryUtils.AreElementsJoined(doc, floor, column)) { already++; continue; }
                    JoinGeometryUtils.JoinGeometry(doc, floor, column); joined++;
                }
                catch (Exception) { failed++; }
            }
        }
        return (joined, already, failed);
    }
    /// <summary>
    /// A type without a compound structure is not ready; otherwise some layer must have the
    /// Structure function and a material id that resolves to a Material element.
    /// </summary>
    private static bool IsPrecastReady(Document doc, FloorType type)
    {
        var compound = type.GetCompoundStructure(); if (compound is null) return false;
        return compound.GetLayers().Any(layer => layer.Function == MaterialFunctionAssignment.Structure && layer.MaterialId != ElementId.InvalidElementId && doc.GetElement(layer.MaterialId) is Material);
    }
}
