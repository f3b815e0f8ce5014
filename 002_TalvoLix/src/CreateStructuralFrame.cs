/*
 * Synchronizes a structural frame with the project's straight grids. The grids are split into two
 * parallel families and ordered across the plan, and a dialog picks the types and levels. One
 * transaction then places a column at every grid intersection between each pair of consecutive
 * levels, beams between neighbouring intersections on each level above the lowest, and optional
 * footings at the lowest. Each placed member gets a SyncTags text key built from its kind, type
 * id, rounded coordinates and level ids. Tagged members whose keys this run did not produce, and
 * that were not retyped, are deleted after a second confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace TalvoLix;
/// <summary>
/// Manual transaction mode lets Execute open its own TransactionGroup and Transaction, and every
/// model change below happens inside them.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class CreateStructuralFrame : IExternalCommand
{
    /// <summary>
    /// Returns Cancelled when there is no project document, when a category lacks loaded types,
    /// when the grids do not form two parallel families of at least two lines each, or when the
    /// user declines a dialog. Returns Failed with the logged message when an exception is raised
    /// inside the transaction work, and Succeeded after both the transaction and the group commit.
    /// </summary>
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data); if (doc is null) return Result.Cancelled;
        // Each list is sorted by family name and then type name; an empty list in any of the three
        // categories stops the command before any dialog opens.
        var columnTypes = Types(doc, BuiltInCategory.OST_StructuralColumns);
        var beamTypes = Types(doc, BuiltInCategory.OST_StructuralFraming);
        var foundationTypes = Types(doc, BuiltInCategory.OST_StructuralFoundation);
        if (columnTypes.Count == 0 || beamTypes.Count == 0 || foundationTypes.Count == 0)
        {
            TaskDialog.Show("TalvoLix", "Load at least one Structural Column, Structural Framing, and Structural Foundation family type before using this command."); return Result.Cancelled;
        }
        var existingLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(level => level.ProjectElevation).Select(level => new LevelRow(level.Name, level.Elevation, false, level.Id)).ToArray();
        // Only straight grids count, and arc grids are dropped, so the four-line minimum below
        // applies to straight lines alone.
        var existingGrids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>()
            .Select(grid => grid.Curve).OfType<Line>().Where(line => line is not null).ToArray();
        // Four is the smallest count that can hold two lines in each family.
        if (existingGrids.Length < 4)
        {
            TaskDialog.Show("Auto Frame Generator", "Create at least two straight Grid lines in each direction with GRID GENERATOR before creating a frame."); return Result.Cancelled;
        }
        var firstDirection = existingGrids[0].Direction;
        // Lines within about 0.8 degrees of the first grid (absolute cosine above 0.9999) join its
        // family; all others fall into the second family, which the next check then requires to be
        // parallel within itself.
        var currentX = existingGrids.Where(line => System.Math.Abs(line.Direction.DotProduct(firstDirection)) > 0.9999).ToArray();
        var currentY = existingGrids.Where(line => System.Math.Abs(line.Direction.DotProduct(firstDirection)) <= 0.9999).ToArray();
        if (currentX.Length < 2 || currentY.Length < 2 || currentY.Any(line => System.Math.Abs(line.Direction.DotProduct(currentY[0].Direction)) < 0.9999))
        {
            TaskDialog.Show("Auto Frame Generator", "Use two orthogonal straight Grid directions. GRID GENERATOR creates a compatible grid system."); return Result.Cancelled;
        }
        // The family running nearer to Y is the X family, whichever grid was collected first.
        if (System.Math.Abs(firstDirection.X) > System.Math.Abs(firstDirection.Y)) (currentX, currentY) = (currentY, currentX);
        // The normals across each family are flipped to point toward +X or +Y, so the sort key
        // does not depend on which way a grid was drawn. A line running (0,1,0) gives (0,1,0)×Z =
        // (1,0,0), and one running (0,-1,0) gives (-1,0,0), which is flipped back to (1,0,0).
        var xNormal = currentX[0].Direction.CrossProduct(XYZ.BasisZ).Normalize();
        if (xNormal.DotProduct(XYZ.BasisX) < 0) xNormal = -xNormal;
        var yNormal = XYZ.BasisZ.CrossProduct(currentY[0].Direction).Normalize();
        if (yNormal.DotProduct(XYZ.BasisY) < 0) yNormal = -yNormal;
        // Sorting by each origin projected on the normal orders X-family lines left to right and
        // Y-family lines bottom to top, so neighbouring indices x and y in the loops below refer
        // to neighbouring grids.
        currentX = currentX.OrderBy(line => line.Origin.DotProduct(xNormal)).ToArray();
        currentY = currentY.OrderBy(line => line.Origin.DotProduct(yNormal)).ToArray();
        bool useCurrentGrids = currentX.Length >= 2 && currentY.Length >= 2;
        // These grid tags are captured before the dialog opens and are put into the desired set
        // later, when the existing grids are used.
        var managedBeforeGridSync = SyncTags.Find(doc, "GX:", "GY:");
        using var dialog = new StructuralFrameDialog(new ProjectLength(doc.GetUnits()), columnTypes, beamTypes, foundationTypes, existingLevels, currentX.Length, currentY.Length);
        if (dialog.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK) return Result.Cancelled;
        var s = dialog.Settings;
        int xGridCount = currentX.Length;
        int yGridCount = currentY.Length;
        // This lookup is used only for the count shown in the confirmation below; synchronization
        // works from the lookup made inside the transaction.
        var managedBeforeRun = SyncTags.Find(doc, "GX:", "GY:", "CL:", "BX:", "BY:", "FD:");
        int requestedGridLines = xGridCount + yGridCount;
        int intersections = xGridCount * yGridCount;
        if (!ChangePreview.Confirm("Structural Frame Generator", $"Grid lines requested: {requestedGridLines}\nGrid intersections: {intersections}\nProject Levels available: {existingLevels.Length}\nCurrently managed frame and foundation elements: {managedBeforeRun.Count}\n\nThe exact add/remove count depends on the selected base Level, families and existing matching members. Only tagged elements are synchronized.")) return Result.Cancelled;
        try
        {
            int createdGrids = 0, createdLevels = 0, createdColumns = 0, createdBeams = 0, createdFoundations = 0, skipped = 0;
            int typesChanged = 0;
            // The group wraps the single transaction and is assimilated at the end, so the whole
            // run appears as one undo step.
            using var group = new TransactionGroup(doc, "TalvoLix - Structural Frame Generator"); group.Start();
            using (var tx = new Transaction(doc, "Create Structural Frame"))
            {
            tx.Start();
            // Maps each tag text to its element id; together with desired, it decides what is
            // skipped, reused or deleted.
            var managed = SyncTags.Find(doc, "GX:", "GY:", "LV:", "CL:", "BX:", "BY:", "FD:");
            var desired = new HashSet<string>(StringComparer.Ordinal);
            // Solves p1 + t·d1 = p2 + u·d2 in plan using 2D cross products. For example, an X grid
            // through (3,0) running (0,1) and a Y grid through (0,5) running (1,0) give a
            // denominator of 0·0 − 1·1 = −1 and t = ((0−3)·0 − (5−0)·1)/−1 = 5, so the point is
            // (3,5). Nearly parallel pairs throw, and the outer catch turns that into Failed.
            XYZ PlacementPoint(int x, int y, double z)
            {
                if (!useCurrentGrids) return new(s.OriginX + x * s.SpacingX, s.OriginY + y * s.SpacingY, z);
                var lx = currentX[x]; var ly = currentY[y];
                var p1 = lx.Origin; var d1 = lx.Direction; var p2 = ly.Origin; var d2 = ly.Direction;
                var denominator = d1.X * d2.Y - d1.Y * d2.X;
                if (System.Math.Abs(denominator) < 1e-9) throw new InvalidOperationException("The managed Grid directions are parallel and cannot form structural intersections.");
                var t = ((p2.X - p1.X) * d2.Y - (p2.Y - p1.Y) * d2.X) / denominator;
                return new(p1.X + t * d1.X, p1.Y + t * d1.Y, z);
            }
            // The names of every grid seed UniqueName, so generated letters and numbers skip names
            // already in the project.
            var existingGridLines = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToArray();
            var existingGridNames = existingGridLines.Select(g => g.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (useCurrentGrids)
            {
                foreach (var pair in managedBeforeGridSync) desired.Add(pair.Key);
            }
            else
            for (int i = 0; i < s.GridX; i++)
            {
                // Each generated grid runs 0.35 of the smaller spacing past the outermost crossing
                // lines; with spacings of 20 and 30 it overhangs by 7 at both ends. A grid is
                // skipped when its key is already tagged or when an existing grid lies on the same
                // line within 0.1 mm.
                var line = Line.CreateBound(new(s.OriginX + i * s.SpacingX, s.OriginY - System.Math.Min(s.SpacingX,s.SpacingY) * .35, 0), new(s.OriginX + i * s.SpacingX, s.OriginY + (s.GridY - 1) * s.SpacingY + System.Math.Min(s.SpacingX,s.SpacingY) * .35, 0));
                var key = Key("GX", line.GetEndPoint(0), line.GetEndPoint(1)); desired.Add(key);
                if (managed.ContainsKey(key)) { skipped++; continue; }
                if (HasGrid(existingGridLines, line)) { skipped++; continue; }
                var grid = Grid.Create(doc, line); grid.Name = UniqueName(Letters(i + 1), existingGridNames); SyncTags.Set(grid, key); createdGrids++;
            }
            if (!useCurrentGrids)
            for (int j = 0; j < s.GridY; j++)
            {
                var line = Line.CreateBound(new(s.OriginX - System.Math.Min(s.SpacingX,s.SpacingY) * .35, s.OriginY + j * s.SpacingY, 0), new(s.OriginX + (s.GridX - 1) * s.SpacingX + System.Math.Min(s.SpacingX,s.SpacingY) * .35, s.OriginY + j * s.SpacingY, 0));
                var key = Key("GY", line.GetEndPoint(0), line.GetEndPoint(1)); desired.Add(key);
                if (managed.ContainsKey(key)) { skipped++; continue; }
                if (HasGrid(existingGridLines, line)) { skipped++; continue; }
                var grid = Grid.Create(doc, line); grid.Name = UniqueName((j + 1).ToString(), existingGridNames); SyncTags.Set(grid, key); createdGrids++;
            }
            var allLevels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            var existingLevelNames = allLevels.Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var levels = new List<Level>();
            if (s.UseProjectLevels)
            {
                var selectedBaseLevel = doc.GetElement(s.FoundationLevelId) as Level
                    ?? throw new InvalidOperationException("Select a valid Column Base Level.");
                var selectedTopLevel = doc.GetElement(s.TopLevelId) as Level
                    ?? throw new InvalidOperationException("Select a valid Column Top Level.");
                // The 0.1 mm margin keeps the chosen base and top levels themselves in range, and
                // every level between them becomes a story boundary.
                levels.AddRange(allLevels
                    .Where(level => level.ProjectElevation >= selectedBaseLevel.ProjectElevation - Creation.Millimeters(0.1)
                        && level.ProjectElevation <= selectedTopLevel.ProjectElevation + Creation.Millimeters(0.1))
                    .OrderBy(level => level.ProjectElevation));
                if (levels.Count < 2)
                    throw new InvalidOperationException("At least two Project Levels are required to create a structural frame.");
                foreach (var level in levels)
                {
                    // Tagged levels keep their keys in desired, while untagged ones contribute
                    // nothing; deletion only considers member prefixes.
                    var levelKey = SyncTags.Read(level);
                    if (levelKey is not null) desired.Add(levelKey);
                }
            }
            else for (int k = 0; k < s.LevelCount; k++)
            {
                // Names are the prefix plus a 1-based index, so the prefix "L" gives L1, L2 and so
                // on. A level already at an elevation within 0.1 mm is reused untouched and
                // untagged, and is counted as skipped.
                double elevation = s.BaseElevation + k * s.FloorHeight; var name = s.LevelPrefix + (k + 1);
                var levelKey = SyncTags.LevelKey(name, elevation); desired.Add(levelKey);
                var level = allLevels.FirstOrDefault(l => System.Math.Abs(l.ProjectElevation - elevation) < Creation.Millimeters(0.1));
                if (level is null)
                {
                    level = Level.Create(doc, elevation);
                    level.Name = UniqueName(name, existingLevelNames);
                    // Set the tag while the Level is modified in the transaction.
                    SyncTags.Set(level, levelKey);
                    allLevels.Add(level); createdLevels++;
                }
                else skipped++;
                levels.Add(level);
            }
            var columnType = (FamilySymbol)doc.GetElement(s.ColumnType.Id);
            var beamType = (FamilySymbol)doc.GetElement(s.BeamType.Id);
            var foundationType = (FamilySymbol)doc.GetElement(s.FoundationType.Id);
            // Revit places instances only from active symbols, and the regenerate makes the
            // activation take effect before the first NewFamilyInstance call.
            if (!columnType.IsActive) columnType.Activate();
            if (!beamType.IsActive) beamType.Activate();
            if (!foundationType.IsActive) foundationType.Activate();
            doc.Regenerate();
            // Indexes tagged columns and beams by FrameKeys.WithoutType of their keys, keeping the
            // first element of any group, so a member placed earlier with a different type can be
            // found for the same slot.
            var managedByLocation = managed
                .Where(pair => pair.Key.StartsWith("CL:") || pair.Key.StartsWith("BX:") || pair.Key.StartsWith("BY:"))
                .GroupBy(pair => FrameKeys.WithoutType(pair.Key), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            var retainedIds = new HashSet<ElementId>();
            // Returns true when a tagged member occupies the slot: its type is switched if needed,
            // its tag is rewritten to the new key, and its id is recorded so the stale sweep keeps
            // it even though its old key is not in desired. A slot whose element no longer
            // resolves to a FamilyInstance returns false and gets a new member.
            bool ReuseOrRetype(string key, ElementId newTypeId)
            {
                if (!managedByLocation.TryGetValue(FrameKeys.WithoutType(key), out var existing)) return false;
                if (doc.GetElement(existing.Value) is not FamilyInstance fi) return false;
                if (fi.GetTypeId() != newTypeId) { fi.ChangeTypeId(newTypeId); typesChanged++; }
                SyncTags.Set(fi, key);
                retainedIds.Add(fi.Id);
                return true;
            }
            // Collect during the initial FilteredElementCollector pass, without
            // modifying elements while iterating the collector.
            var existingColumnExtents = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Select(ColumnExtent)
                .Where(x => x is not null)
                .Cast<ColumnRange>()
                .ToList();
            // Any straight framing, tagged or not, blocks a new beam that HasBeam finds lying on
            // it; curved framing is ignored.
            var existingBeams = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType().Cast<FamilyInstance>().Select(f=>(f.Location as LocationCurve)?.Curve as Line).Where(l=>l is not null).Cast<Line>().ToList();
            // There is one story per consecutive level pair, so three levels give two column
            // tiers, each with xGridCount × yGridCount columns.
            for (int li = 0; li < levels.Count - 1; li++)
            {
                var baseLevel = levels[li]; var topLevel = levels[li + 1];
                for (int x = 0; x < xGridCount; x++) for (int y = 0; y < yGridCount; y++)
                {
                    var point = PlacementPoint(x, y, baseLevel.ProjectElevation);
                    // An existing column blocks placement only when it lies within 1 mm in plan
                    // and spans at least this whole story, with 1 mm of slack at both ends; a
                    // shorter column at the same spot does not block it.
                    bool HasColumn(XYZ p, ColumnRange c) => CreateStructuralFrame.HorizontalDistance(c.Point, p) < Creation.Millimeters(1)
                                && c.Bottom <= baseLevel.ProjectElevation + Creation.Millimeters(1)
                                && c.Top >= topLevel.ProjectElevation - Creation.Millimeters(1);
                    // For type id 500 at (10.5, 0) between levels 30 and 31, the key is
                    // CL:500:10.5:0:30:31; an exact match means the member is current and is left
                    // alone.
                    var key = $"CL:{columnType.Id.Value}:{Number(point.X)}:{Number(point.Y)}:{baseLevel.Id.Value}:{topLevel.Id.Value}"; desired.Add(key);
                    if (managed.ContainsKey(key)) { skipped++; continue; }
                    if (ReuseOrRetype(key, columnType.Id)) continue;
                    if (existingColumnExtents.Any(c => HasColumn(point, c))) { skipped++; continue; }
                    var column = doc.Create.NewFamilyInstance(point, columnType, baseLevel, StructuralType.Column);
                    // The base and top constraints are pinned to the story's levels with zero
                    // offsets; a family without one of these parameters simply skips that setting.
                    column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.Set(baseLevel.Id);
                    column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.Set(topLevel.Id);
                    column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(0.0);
                    column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(0.0);
                    SyncTags.Set(column, key);
                    // Recording the new column lets the overlap check see it for the rest of the
                    // run.
                    existingColumnExtents.Add(new(point, baseLevel.ProjectElevation, topLevel.ProjectElevation));
                    createdColumns++;
                }
            }
            // Beams go on every level except the lowest. X beams join intersection i to i+1 along
            // each Y line, and Y beams join j to j+1 along each X line; with 4 X grids and 3 Y
            // grids, a level gets 3·3 = 9 X beams and 4·2 = 8 Y beams.
            for (int li = 1; li < levels.Count; li++)
            {
                var level = levels[li]; double z = level.ProjectElevation;
                if (s.BeamsX) for (int j = 0; j < yGridCount; j++) for (int i = 0; i < xGridCount - 1; i++)
                {
                    var line = Line.CreateBound(PlacementPoint(i, j, z), PlacementPoint(i + 1, j, z));
                    // Beam keys carry the type and level ids plus both rounded endpoints, so the
                    // same segment on another level or with another type yields a different key.
                    var key = Key($"BX:{beamType.Id.Value}:{level.Id.Value}", line.GetEndPoint(0), line.GetEndPoint(1)); desired.Add(key);
                    if (managed.ContainsKey(key)) { skipped++; continue; }
                    if (ReuseOrRetype(key, beamType.Id)) continue;
                    if (HasBeam(existingBeams, line)) { skipped++; continue; }
                    var b = doc.Create.NewFamilyInstance(line, beamType, level, StructuralType.Beam); SyncTags.Set(b, key); existingBeams.Add(line); createdBeams++;
                }
                if (s.BeamsY) for (int i = 0; i < xGridCount; i++) for (int j = 0; j < yGridCount - 1; j++)
                {
                    var line = Line.CreateBound(PlacementPoint(i, j, z), PlacementPoint(i, j + 1, z));
                    var key = Key($"BY:{beamType.Id.Value}:{level.Id.Value}", line.GetEndPoint(0), line.GetEndPoint(1)); desired.Add(key);
                    if (managed.ContainsKey(key)) { skipped++; continue; }
                    if (ReuseOrRetype(key, beamType.Id)) continue;
                    if (HasBeam(existingBeams, line)) { skipped++; continue; }
                    var b = doc.Create.NewFamilyInstance(line, beamType, level, StructuralType.Beam); SyncTags.Set(b, key); existingBeams.Add(line); createdBeams++;
                }
            }
            if (s.Foundations)
            {
                var baseLevel = levels[0];
                // Footings already tagged FD are left to the key path below, so only other
                // footings count as overlaps. Footings do not pass through ReuseOrRetype, so one
                // tagged under a previous type gets a new footing placed beside it, and its old
                // key becomes stale.
                var existingFoundations = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation)
                    .WhereElementIsNotElementType().Cast<FamilyInstance>().Where(f => SyncTags.Read(f) is null || !SyncTags.Read(f)!.StartsWith("FD:")).ToList();
                for (int x = 0; x < xGridCount; x++) for (int y = 0; y < yGridCount; y++)
                {
                    var point = PlacementPoint(x, y, baseLevel.ProjectElevation);
                    var key = $"FD:{foundationType.Id.Value}:{Number(point.X)}:{Number(point.Y)}:{baseLevel.Id.Value}"; desired.Add(key);
                    // A footing with a matching key is re-aligned before being skipped, so a
                    // changed level elevation moves it; if the id no longer resolves to a
                    // FamilyInstance, a new footing is placed.
                    if (managed.TryGetValue(key, out var existingFoundationId))
                    {
                        if (doc.GetElement(existingFoundationId) is FamilyInstance managedFoundation)
                        {
                            AlignFoundationTop(doc, managedFoundation, baseLevel.ProjectElevation);
                            skipped++; continue;
                        }
                    }
                    // An existing footing counts as an overlap when its insertion point lies
                    // within 1 mm in plan and its bounding-box top is within 1 mm of the column
                    // base elevation.
                    if (existingFoundations.Any(f => f.Location is LocationPoint existing
                        && existing.Point is not null
                        && CreateStructuralFrame.HorizontalDistance(existing.Point, point) < Creation.Millimeters(1)
                        && f.get_BoundingBox(null) is { } box
                        && System.Math.Abs(box.Max.Z - baseLevel.ProjectElevation) < Creation.Millimeters(1))) { skipped++; continue; }
                    var foundation = doc.Create.NewFamilyInstance(point, foundationType, baseLevel, StructuralType.Footing);
                    AlignFoundationTop(doc, foundation, baseLevel.ProjectElevation);
                    SyncTags.Set(foundation, key); createdFoundations++;
                }
            }

            // Only column, beam and foundation keys can be removed, so grid and level tags are
            // never candidates; Distinct guards against one element being listed under two keys.
            var staleManagedIds = managed
                .Where(pair => !desired.Contains(pair.Key)
                    && (pair.Key.StartsWith("CL:") || pair.Key.StartsWith("BX:")
                        || pair.Key.StartsWith("BY:") || pair.Key.StartsWith("FD:")))
                .Select(pair => pair.Value)
                .Where(id => !retainedIds.Contains(id))
                .Distinct()
                .ToList();
            if (staleManagedIds.Count > 0)
            {
                // Rebar hosted by these members is counted up front, because deleting a host also
                // deletes its dependents.
                int dependentRebar = staleManagedIds
                    .Select(doc.GetElement).OfType<FamilyInstance>()
                    .Sum(host => host.GetDependentElements(new ElementClassFilter(typeof(Autodesk.Revit.DB.Structure.Rebar))).Count);
                string rebarWarning = dependentRebar > 0
                    ? $"\n\nWARNING: {dependentRebar} rebar element(s) hosted in these members will also be deleted."
                    : "";
                // Declining rolls back the whole transaction, so no grid, level or member created
                // earlier in the run survives.
                if (!ChangePreview.Confirm("Structural Frame Generator",
                    $"Managed members no longer in the requested layout: {staleManagedIds.Count}\n(columns, beams or foundations from earlier runs, e.g. a cleared Beam direction or a changed Level range).{rebarWarning}\n\nDelete them?")) { tx.RollBack(); return Result.Cancelled; }
                doc.Delete(staleManagedIds);
            }
            // A transaction or group that fails to commit raises an exception here, and the catch
            // reports it as Failed.
            if (tx.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit could not commit the structural frame transaction.");
            }
            if (group.Assimilate() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit could not complete the structural frame operation.");
            // The skipped count covers every slot left as it was, whether by an exact key, an
            // overlapping element or a reused level.
            TaskDialog.Show("Structural Frame Generator", $"Synchronization completed.\n\nGrids added: {createdGrids}\nLevels added: {createdLevels}\nColumns added: {createdColumns}\nBeams added: {createdBeams}\nFoundations added: {createdFoundations}\nMembers changed to the selected type: {typesChanged}\nUnchanged/overlapping elements: {skipped}");
            return Result.Succeeded;
        }
        catch (System.Exception ex) { message = ErrorLog.Write(ex, "Commands"); return Result.Failed; }
    }
    /// <summary>
    /// Regenerates so the bounding box reflects the footing's current placement, then moves it
    /// vertically by the target elevation minus the box top; a top 0.5 ft above the column base
    /// gives a delta of −0.5 and a downward move. Shifts under 0.1 mm are ignored, and a family
    /// with no model box throws, which fails the command.
    /// </summary>
    private static void AlignFoundationTop(Document doc, FamilyInstance foundation, double columnBaseElevation)
    {
        doc.Regenerate();
        var box = foundation.get_BoundingBox(null)
            ?? throw new InvalidOperationException("The selected foundation family has no model bounding box for top alignment.");
        double delta = columnBaseElevation - box.Max.Z;
        if (System.Math.Abs(delta) > Creation.Millimeters(0.1))
        {
            ElementTransformUtils.MoveElement(doc, foundation.Id, new XYZ(0, 0, delta));
            doc.Regenerate();
        }
    }
    /// <summary>
    /// The display text is "Family : Type", sorted by family and then type name, and is paired with
    /// the type's element id.
    /// </summary>
    private static List<FamilyTypeChoice> Types(Document doc, BuiltInCategory cat) => new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsElementType().OfType<FamilySymbol>().OrderBy(x => x.FamilyName).ThenBy(x => x.Name).Select(x => new FamilyTypeChoice(x.Id, x.FamilyName + " : " + x.Name)).ToList();
    // Revit Curve.Direction is normalized. Use a robust distance-based
    // tolerance instead of strict XYZ equality for grids generated by other tools.
    private static bool HasGrid(IEnumerable<Grid> grids, Line line) => grids.Select(g => g.Curve).OfType<Line>().Any(old => System.Math.Abs(line.Direction.DotProduct(old.Direction)) > 0.999999 && (line.GetEndPoint(0) - old.GetEndPoint(0)).CrossProduct(old.Direction).GetLength() < Creation.Millimeters(0.1));
    /// <summary>
    /// True when the new segment lies on an existing beam: the directions are parallel within 1e-6,
    /// the new start lies within 1 mm of the old line, and both new endpoints project onto the old
    /// span within 1 mm. An old beam (0,0)–(10,0) and a new one (2,0)–(5,0) give projections of 2
    /// and 5, inside [0,10], so they match; a new (8,0)–(12,0) does not.
    /// </summary>
    private static bool HasBeam(IEnumerable<Line> beams, Line line) => beams.Any(old =>
    {
        double dirDot=System.Math.Abs(old.Direction.DotProduct(line.Direction));
        if (System.Math.Abs(dirDot-1.0)>1e-6) return false;
        if ((line.GetEndPoint(0)-old.GetEndPoint(0)).CrossProduct(old.Direction).GetLength()>Creation.Millimeters(1)) return false;
        double start=(line.GetEndPoint(0)-old.GetEndPoint(0)).DotProduct(old.Direction);
        double end=(line.GetEndPoint(1)-old.GetEndPoint(0)).DotProduct(old.Direction);
        double min=System.Math.Min(start,end), max=System.Math.Max(start,end), tol=Creation.Millimeters(1);
        return min>=-tol && max<=old.Length+tol;
    });
    private sealed record ColumnRange(XYZ Point, double Bottom, double Top);
    /// <summary>
    /// Returns null for columns not placed by a point. Bottom and top fall back to the point's Z
    /// and are replaced by the level elevation plus offset wherever the constraint resolves to a
    /// Level; an inverted pair is swapped so that Bottom ≤ Top.
    /// </summary>
    private static ColumnRange? ColumnExtent(FamilyInstance column)
    {
        if (column.Location is not LocationPoint location || location.Point is null) return null;
        double bottom = location.Point.Z, top = location.Point.Z;
        var baseLevel = column.Document.GetElement(column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()) as Level;
        var topLevel = column.Document.GetElement(column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId()) as Level;
        if (baseLevel is not null) bottom = baseLevel.ProjectElevation + (column.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
        if (topLevel is not null) top = topLevel.ProjectElevation + (column.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
        if (top < bottom) (bottom, top) = (top, bottom);
        return new(location.Point, bottom, top);
    }

    /// <summary>
    /// Measures plan distance only; Z is ignored, so columns match regardless of insertion height.
    /// </summary>
    private static double HorizontalDistance(XYZ a, XYZ b) =>
        System.Math.Sqrt(System.Math.Pow(a.X - b.X, 2) + System.Math.Pow(a.Y - b.Y, 2));
    /// <summary>
    /// Endpoint order is part of the key, so a segment matches only when it is built in the same
    /// direction each run.
    /// </summary>
    private static string Key(string kind, XYZ a, XYZ b) => $"{kind}:{Number(a.X)}:{Number(a.Y)}:{Number(a.Z)}:{Number(b.X)}:{Number(b.Y)}:{Number(b.Z)}";
    /// <summary>
    /// Rounds to six decimals and prints with the invariant culture and no trailing zeros, so
    /// 12.5000001 becomes "12.5" and 3.0 becomes "3" whatever the user's locale, keeping keys
    /// stable across runs.
    /// </summary>
    private static string Number(double value) => System.Math.Round(value, 6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Adds the chosen name to used, so later calls in the same run avoid it too. If "A" is taken,
    /// the result is "A-1" and then "A-2", with the suffix always appended to the preferred name.
    /// </summary>
    private static string UniqueName(string preferred, System.Collections.Generic.HashSet<string> used)
    {
        string candidate = preferred; int suffix = 1;
        while (!used.Add(candidate)) candidate = $"{preferred}-{suffix++}";
        return candidate;
    }
    /// <summary>
    /// Produces bijective base-26 lettering: 1 → A, 26 → Z, 27 → AA. Tracing 27, index 26 gives 'A'
    /// and leaves 1, which gives another 'A'.
    /// </summary>
    private static string Letters(int index) { string s = ""; while (index > 0) { index--; s = (char)('A' + index % 26) + s; index /= 26; } return s; }
}
