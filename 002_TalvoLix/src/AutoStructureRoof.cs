/*
 * Builds steel roof framing on a picked sloped roof, or deletes the framing it built earlier.
 * Execute reads sizes and spacings from a dialog, then keeps each upward, sloped planar face of
 * the roof and turns it into a RoofPlane. A RoofPlane holds a 2D outline in downslope/across
 * coordinates. From each plane, BoundaryLines and ClippedLines make the rafter center lines, and
 * ClippedLines plus Trim make the purlin lines. Every created beam is tagged through SyncTags with
 * a prefix built from the roof id. Regenerating deletes the earlier members inside the same
 * transaction, so rerunning replaces them.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class AutoStructureRoof : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // ShortCurveTolerance is the smallest length Revit accepts for a curve; the geometry
        // helpers use it as the tolerance for comparisons and for lengths.
        var ui = data.Application.ActiveUIDocument; var doc = ui.Document; var shortCurveTolerance = data.Application.Application.ShortCurveTolerance;
        try
        {
            // Family and type name ordering fixes the item order of both size lists in the dialog.
            var types = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsElementType()
                .OfType<FamilySymbol>().OrderBy(x => x.FamilyName).ThenBy(x => x.Name).ToArray();
            if (types.Length == 0) throw new InvalidOperationException("Load Structural Framing steel sizes into this project first.");

            var projectLength = new ProjectLength(doc.GetUnits());
            using var setup = new SetupForm("Auto Structure Roof", 560, true);
            var operation = setup.Choice("Operation", new object[] { "Regenerate roof framing", "Delete generated roof framing" });
            var rafter = setup.Choice("Rafter steel size", types.Cast<object>());
            var purlin = setup.Choice("Purlin steel size", types.Cast<object>());
            // Defaults are given in millimetres and formatted in the project's length units, so
            // the user edits values in familiar units.
            var firstSpacing = setup.Input("Main rafter / frame spacing", projectLength.Format(projectLength.DefaultMillimeters(3000)));
            var secondSpacing = setup.Input("Purlin spacing", projectLength.Format(projectLength.DefaultMillimeters(1000)));
            var inset = setup.Input("Purlin clearance at eave / ridge", projectLength.Format(projectLength.DefaultMillimeters(150)));
            setup.Note("The command builds primary framing, secondary rafters, and purlins. Member center lines are projected directly onto each roof face.");
            setup.Finish("Create");
            if (setup.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;

            // Parse returns internal length units, which every later geometric comparison uses.
            var rafterSpacing = projectLength.Parse(firstSpacing.Text, "Rafter spacing");
            var purlinSpacing = projectLength.Parse(secondSpacing.Text, "Purlin spacing");
            var purlinInset = projectLength.Parse(inset.Text, "Purlin clearance at eave / ridge");
            if (rafterSpacing <= 0 || purlinSpacing <= 0 || purlinInset < 0) throw new ArgumentException("Spacing must be positive and clearance cannot be negative.");
            // Depth throws when the chosen rafter type has no positive section height. Half of
            // that depth is later cut from each end of a purlin.
            var rafterType = (FamilySymbol)rafter.SelectedItem; var purlinType = (FamilySymbol)purlin.SelectedItem; var rafterHalfDepth = Depth(rafterType) / 2.0;
            // PickObject throws OperationCanceledException when the user presses Esc, and the
            // first catch below turns that into Result.Cancelled.
            var reference = ui.Selection.PickObject(ObjectType.Element, "Select a two-plane gable roof.");
            if (doc.GetElement(reference) is not RoofBase roof) throw new InvalidOperationException("Select a roof element.");
            // The tag prefix depends only on the roof id, so regenerate and delete find the same
            // members for the same roof.
            var prefix = $"RF:{roof.Id.Value}:";
            // Delete needs only the prefix, so it returns before any face analysis.
            if (operation.SelectedIndex == 1) return DeleteGenerated(doc, prefix, ref message);

            // Faces come largest area first, so planes are built and framed in that order.
            var faces = Faces(roof).OrderByDescending(x => x.Area).ToArray();
            if (faces.Length < 2) throw new InvalidOperationException("No usable sloped roof faces were found on the selected roof.");
            var planes = faces.Select(CreatePlane).Where(x => x != null).Cast<RoofPlane>().ToArray();
            if (planes.Length < 2) throw new InvalidOperationException("The selected roof does not contain enough usable planar faces.");
            // Members are hosted on the level whose elevation is closest to the bottom of the
            // roof's bounding box.
            var level = NearestLevel(doc, roof.get_BoundingBox(null).Min.Z);
            using var transaction = new Transaction(doc, "TalvoLix - Auto Structure Roof"); transaction.Start();
            // Previously generated members for this roof are removed inside the new transaction,
            // so a failure rolls back both the delete and the rebuild.
            var old = new List<ElementId>(SyncTags.Find(doc, prefix).Values.Distinct());
            if (old.Count > 0) doc.Delete(old);
            // The keys in createdLineKeys stop a rafter from being placed twice where two planes
            // share an edge, such as the ridge. They also stop a repeat where an interior grid
            // line lands on a boundary edge.
            var memberCount = 0; var rafterCount = 0; var purlinCount = 0; var createdLineKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var plane in planes)
            {
                // Every edge of the face outline becomes a rafter-sized member.
                foreach (var line in BoundaryLines(plane, shortCurveTolerance))
                    if (createdLineKeys.Add(LineKey(line)))
                    {
                        Tag(Beam(doc, line, rafterType, level), prefix, "R", memberCount++);
                        rafterCount++;
                    }

                // Interior rafters run downslope: Across is held fixed, stepping by the rafter
                // spacing, and inset 0 starts them one spacing in from the edge.
                foreach (var line in ClippedLines(plane, GridAxis.Across, rafterSpacing, 0, shortCurveTolerance))
                    if (createdLineKeys.Add(LineKey(line)))
                    {
                        Tag(Beam(doc, line, rafterType, level), prefix, "R", memberCount++);
                        rafterCount++;
                    }

                var coords = plane.Points.Select(x => x.Down).ToArray();
                // Purlins are skipped on a face whose downslope depth cannot hold both clearances.
                // For example, a depth of 0.9 with a clearance of 0.5 leaves no room.
                if (coords.Max() - coords.Min() <= purlinInset * 2 + shortCurveTolerance) continue;
                foreach (var raw in ClippedLines(plane, GridAxis.Down, purlinSpacing, purlinInset, shortCurveTolerance))
                {
                    // Each purlin is shortened by half the rafter depth at both ends so that it
                    // stops short of the rafters; lines too short to trim are dropped.
                    var line = Trim(raw, rafterHalfDepth, shortCurveTolerance); if (line == null) continue;
                    // Purlins alone are re-projected onto the face; their ids are not added to
                    // createdLineKeys.
                    var onPlane = ProjectToFace(plane.Face, line); Tag(Beam(doc, onPlane, purlinType, level), prefix, "P", memberCount++); purlinCount++;
                }
            }
            transaction.Commit();
            TaskDialog.Show("Structure Roof", $"Roof framing regenerated: {memberCount} member(s) ({rafterCount} rafters, {purlinCount} purlins) across {planes.Length} roof face(s).\nAll member center lines follow their roof-face plane.");
            return Result.Succeeded;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
        catch (Exception ex) { message = ErrorLog.Write(ex, nameof(AutoStructureRoof)); TaskDialog.Show("Structure Roof", ex.Message); return Result.Failed; }
    }
    /// <summary>
    /// The depth comes from the built-in section height first, then the first of the Depth, Height
    /// or h parameters found.
    /// </summary>
    private static double Depth(FamilySymbol symbol)
    {
        var parameter = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT) ?? symbol.LookupParameter("Depth") ?? symbol.LookupParameter("Height") ?? symbol.LookupParameter("h");
        if (parameter == null || parameter.StorageType != StorageType.Double || parameter.AsDouble() <= 0) throw new InvalidOperationException($"The selected steel size '{symbol.Name}' has no usable section depth. Set its Height/Depth parameter first.");
        return parameter.AsDouble();
    }
    /// <summary>
    /// Produces tags such as "RF:&lt;roof id&gt;:P:12"; the number is a running count shared by
    /// rafters and purlins.
    /// </summary>
    private static void Tag(Element element, string prefix, string role, int number) { SyncTags.Set(element, $"{prefix}{role}:{number}"); }
    /// <summary>
    /// Collects all ids tagged with this roof's prefix and asks for confirmation. It then deletes
    /// them in their own transaction; an empty result or a No answer returns Cancelled.
    /// </summary>
    private static Result DeleteGenerated(Document doc, string prefix, ref string message)
    {
        var ids = new List<ElementId>(SyncTags.Find(doc, prefix).Values.Distinct());
        if (ids.Count == 0) { TaskDialog.Show("Structure Roof", "No tagged roof framing was found for this roof."); return Result.Cancelled; }
        if (TaskDialog.Show("Structure Roof", $"Delete {ids.Count} generated roof-framing member(s) for this roof?", TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No) != TaskDialogResult.Yes) return Result.Cancelled;
        try { using var transaction = new Transaction(doc, "TalvoLix - Delete Roof Framing"); transaction.Start(); doc.Delete(ids); transaction.Commit(); return Result.Succeeded; }
        catch (Exception ex) { message = ErrorLog.Write(ex, nameof(AutoStructureRoof)); return Result.Failed; }
    }
    /// <summary>
    /// Keeps planar faces whose normal points upward but is not nearly vertical. A Z component of
    /// 0.98 or more counts as a flat top, and zero or below covers walls and soffits.
    /// </summary>
    private static IEnumerable<PlanarFace> Faces(RoofBase roof) => Solids(roof.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })).SelectMany(x => x.Faces.OfType<PlanarFace>()).Where(x => Math.Abs(x.FaceNormal.Z) < 0.98 && x.FaceNormal.Z > 0);
    /// <summary>
    /// Recurses into geometry instances so that roofs whose solids are nested inside instances
    /// still yield faces; zero-volume solids are skipped.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement geometry)
    {
        foreach (var item in geometry)
            if (item is Solid solid && solid.Volume > 0) yield return solid;
            else if (item is GeometryInstance instance) foreach (var child in Solids(instance.GetInstanceGeometry())) yield return child;
    }
    /// <summary>
    /// The loop with the greatest total edge length is taken as the outer boundary. Its tessellated
    /// points become the polygon, and adjacent curves can repeat a joint point, which yields
    /// zero-length edges that later steps skip.
    /// </summary>
    private static RoofPlane? CreatePlane(PlanarFace face)
    {
        var loop = face.GetEdgesAsCurveLoops().OrderByDescending(x => x.Sum(c => c.Length)).FirstOrDefault(); if (loop == null) return null;
        var vertices = loop.SelectMany(c => c.Tessellate()).ToList();
        if (vertices.Count > 1 && vertices[0].DistanceTo(vertices[^1]) < 0.000001) vertices.RemoveAt(vertices.Count - 1);
        if (vertices.Count < 3) return null;
        // A face with no horizontal normal component is flat, and no slope direction can be found
        // for it.
        var normal = face.FaceNormal.Normalize(); var horizontal = new XYZ(normal.X, normal.Y, 0); if (horizontal.GetLength() < 0.000001) return null;
        // down = ĥ·nz − Z·|h| lies in the plane because n·down = |h|nz − nz|h| = 0. Its negative Z
        // makes it point downhill, and across = n × down is horizontal.
        var down = ((horizontal.Normalize() * normal.Z) - (XYZ.BasisZ * horizontal.GetLength())).Normalize(); var across = normal.CrossProduct(down).Normalize(); var origin = vertices[0];
        // Each vertex becomes (down, across) coordinates measured from the first vertex.
        var points = vertices.Select(p => new PlanePoint((p - origin).DotProduct(down), (p - origin).DotProduct(across))).ToArray();
        return new RoofPlane(face, origin, down, across, points);
    }
    private enum GridAxis { Down, Across }
    private sealed record PlanePoint(double Down, double Across);
    private sealed record RoofPlane(PlanarFace Face, XYZ Origin, XYZ DownDirection, XYZ AcrossDirection, IReadOnlyList<PlanePoint> Points);
    /// <summary>
    /// Draws parallel lines across the outline, holding fixedAxis at evenly spaced values. At each
    /// value it collects where polygon edges cross. Sorted crossings are paired even-odd, entry and
    /// exit, into segments inside the outline, which handles concave shapes too.
    /// </summary>
    private static IEnumerable<Line> ClippedLines(RoofPlane plane, GridAxis fixedAxis, double spacing, double inset, double tolerance)
    {
        var values = plane.Points.Select(p => fixedAxis == GridAxis.Down ? p.Down : p.Across).ToArray();
        // min and max are pulled in by the inset. A range or spacing within tolerance yields
        // nothing.
        var min = values.Min() + inset; var max = values.Max() - inset; if (max - min <= tolerance || spacing <= tolerance) yield break;
        // With an inset, the first line sits on the clearance. Without one, it starts one spacing
        // in; for example, a range of 0–10 with spacing 3 gives lines at 3, 6 and 9.
        var fixedValue = inset > 0 ? min : min + spacing;
        while (fixedValue < max - tolerance)
        {
            var marks = new List<double>();
            for (var i = 0; i < plane.Points.Count; i++)
            {
                var a = plane.Points[i]; var b = plane.Points[(i + 1) % plane.Points.Count];
                var fixedA = fixedAxis == GridAxis.Down ? a.Down : a.Across; var fixedB = fixedAxis == GridAxis.Down ? b.Down : b.Across;
                // Edges parallel to the grid line are skipped. The half-open range [min−tol,
                // max−tol) counts a shared vertex only once, keeping the crossings paired.
                if (Math.Abs(fixedA - fixedB) <= tolerance || fixedValue < Math.Min(fixedA, fixedB) - tolerance || fixedValue >= Math.Max(fixedA, fixedB) - tolerance) continue;
                var ratio = (fixedValue - fixedA) / (fixedB - fixedA);
                var varyingA = fixedAxis == GridAxis.Down ? a.Across : a.Down; var varyingB = fixedAxis == GridAxis.Down ? b.Across : b.Down;
                marks.Add(varyingA + ((varyingB - varyingA) * ratio));
            }
            // Crossings closer than tolerance are merged so that near-duplicate hits do not shift
            // the even-odd pairing.
            var sorted = marks.OrderBy(x => x).Aggregate(new List<double>(), (items, item) => { if (items.Count == 0 || Math.Abs(items[^1] - item) > tolerance) items.Add(item); return items; });
            for (var i = 0; i + 1 < sorted.Count; i += 2)
            {
                var start = fixedAxis == GridAxis.Down ? plane.Origin + (plane.DownDirection * fixedValue) + (plane.AcrossDirection * sorted[i]) : plane.Origin + (plane.DownDirection * sorted[i]) + (plane.AcrossDirection * fixedValue);
                var end = fixedAxis == GridAxis.Down ? plane.Origin + (plane.DownDirection * fixedValue) + (plane.AcrossDirection * sorted[i + 1]) : plane.Origin + (plane.DownDirection * sorted[i + 1]) + (plane.AcrossDirection * fixedValue);
                if (TryLine(start, end, tolerance) is { } line) yield return line;
            }
            fixedValue += spacing;
        }
    }
    /// <summary>
    /// Maps each consecutive vertex pair, wrapping from last to first, back to model space;
    /// segments below tolerance are skipped.
    /// </summary>
    private static IEnumerable<Line> BoundaryLines(RoofPlane plane, double tolerance)
    {
        for (var i = 0; i < plane.Points.Count; i++)
        {
            var a = plane.Points[i]; var b = plane.Points[(i + 1) % plane.Points.Count];
            var start = plane.Origin + (plane.DownDirection * a.Down) + (plane.AcrossDirection * a.Across);
            var end = plane.Origin + (plane.DownDirection * b.Down) + (plane.AcrossDirection * b.Across);
            if (TryLine(start, end, tolerance) is { } line) yield return line;
        }
    }
    /// <summary>
    /// Returns the line unchanged when the trim amount is within tolerance, and null when trimming
    /// both ends would leave nothing. For example, a length of 5 trimmed by 0.5 becomes 4.
    /// </summary>
    private static Line? Trim(Line line, double amount, double tolerance)
    {
        if (amount <= tolerance) return line; if (line.Length <= (amount * 2) + tolerance) return null;
        var direction = (line.GetEndPoint(1) - line.GetEndPoint(0)).Normalize();
        return Line.CreateBound(line.GetEndPoint(0) + (direction * amount), line.GetEndPoint(1) - (direction * amount));
    }
    private static Line ProjectToFace(PlanarFace face, Line line)
    {
        // An endpoint whose projection fails keeps its original position.
        var start = face.Project(line.GetEndPoint(0))?.XYZPoint ?? line.GetEndPoint(0); var end = face.Project(line.GetEndPoint(1))?.XYZPoint ?? line.GetEndPoint(1);
        return Line.CreateBound(start, end);
    }
    /// <summary>
    /// Finds or creates a 3D view, a structural plan and a sheet for the roof, each tagged under an
    /// "RFV:" prefix so reruns reuse them. The 3D section box and the plan crop are set to the roof
    /// bounds grown by 1500 mm on every side. Errors are reported in a dialog without committing.
    /// </summary>
    private static void CreateDocumentation(Document doc, RoofBase roof, Level level, string framingPrefix)
    {
        try
        {
            var prefix = $"RFV:{roof.Id.Value}:"; var existing = SyncTags.Find(doc, prefix); var bounds = roof.get_BoundingBox(null); if (bounds == null) return;
            var extent = UnitUtils.ConvertToInternalUnits(1500, UnitTypeId.Millimeters);
            var boundsPlus = new BoundingBoxXYZ { Min = new XYZ(bounds.Min.X - extent, bounds.Min.Y - extent, bounds.Min.Z - extent), Max = new XYZ(bounds.Max.X + extent, bounds.Max.Y + extent, bounds.Max.Z + extent) };
            using var view = new Transaction(doc, "TalvoLix - Roof Documentation"); view.Start();
            View3D? view3d = existing.TryGetValue(prefix + "3D", out var id3d) ? doc.GetElement(id3d) as View3D : null;
            if (view3d == null)
            {
                var family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                if (family != null) { view3d = View3D.CreateIsometric(doc, family.Id); view3d.Name = UniqueViewName(doc, $"Roof Framing 3D - {roof.Id.Value}"); SyncTags.Set(view3d, prefix + "3D"); }
            }
            if (view3d != null) { view3d.SetSectionBox(boundsPlus); view3d.IsSectionBoxActive = true; }

            ViewPlan? plan = existing.TryGetValue(prefix + "PLAN", out var idPlan) ? doc.GetElement(idPlan) as ViewPlan : null;
            if (plan == null)
            {
                var family = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.StructuralPlan);
                if (family != null) { plan = ViewPlan.Create(doc, family.Id, level.Id); plan.Name = UniqueViewName(doc, $"Roof Framing Plan - {roof.Id.Value}"); plan.CropBoxActive = true; plan.CropBoxVisible = false; plan.CropBox = boundsPlus; SyncTags.Set(plan, prefix + "PLAN"); }
            }
            if (plan != null)
            {
                plan.CropBoxActive = true;
                plan.CropBoxVisible = false;
                plan.CropBox = boundsPlus;
            }

            if (plan != null)
            {
                var titleBlock = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsElementType().FirstElement();
                ViewSheet? sheet = existing.TryGetValue(prefix + "SHEET", out var idSheet) ? doc.GetElement(idSheet) as ViewSheet : null;
                if (sheet == null && titleBlock != null) { sheet = ViewSheet.Create(doc, titleBlock.Id); sheet.Name = $"Roof Framing - {roof.Id.Value}"; sheet.SheetNumber = UniqueSheetNumber(doc, $"RF-{roof.Id.Value}"); SyncTags.Set(sheet, prefix + "SHEET"); }
                // The plan is placed at the sheet center only when Revit allows it, which is not
                // the case for a plan already placed on a sheet.
                if (sheet != null && Viewport.CanAddViewToSheet(doc, sheet.Id, plan.Id)) Viewport.Create(doc, sheet.Id, plan.Id, new XYZ((sheet.Outline.Min.U + sheet.Outline.Max.U) / 2, (sheet.Outline.Min.V + sheet.Outline.Max.V) / 2, 0));
            }
            view.Commit();
        }
        catch (Exception ex) { TaskDialog.Show("Structure Roof", "Roof framing was created, but drawing views could not be completed:\n" + ex.Message); }
    }
    /// <summary>
    /// Appends " (2)", " (3)" and so on until the name differs, case-insensitively, from every
    /// existing view name.
    /// </summary>
    private static string UniqueViewName(Document doc, string baseName)
    {
        var names = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = baseName; var index = 2; while (names.Contains(result)) result = $"{baseName} ({index++})"; return result;
    }
    /// <summary>
    /// Same scheme for sheet numbers, with "-2", "-3" suffixes, for example RF-123-2.
    /// </summary>
    private static string UniqueSheetNumber(Document doc, string baseNumber)
    {
        var numbers = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(x => x.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = baseNumber; var index = 2; while (numbers.Contains(result)) result = $"{baseNumber}-{index++}"; return result;
    }
    /// <summary>
    /// Builds a direction-independent key from the formatted endpoint coordinates by putting the
    /// smaller string first. A ridge edge traced in opposite directions by two planes therefore
    /// gets one key.
    /// </summary>
    private static string LineKey(Line line)
    {
        var a = line.GetEndPoint(0); var b = line.GetEndPoint(1);
        var first = $"{SyncTags.Number(a.X)}:{SyncTags.Number(a.Y)}:{SyncTags.Number(a.Z)}"; var second = $"{SyncTags.Number(b.X)}:{SyncTags.Number(b.Y)}:{SyncTags.Number(b.Z)}";
        return string.CompareOrdinal(first, second) <= 0 ? first + "|" + second : second + "|" + first;
    }
    /// <summary>
    /// Returns null instead of letting Line.CreateBound fail on a segment shorter than Revit's
    /// curve tolerance.
    /// </summary>
    private static Line? TryLine(XYZ a, XYZ b, double shortCurveTolerance)
    {
        if (a.DistanceTo(b) <= shortCurveTolerance) return null;
        return Line.CreateBound(a, b);
    }
    /// <summary>
    /// Moves both endpoints by the same vector.
    /// </summary>
    private static Line Offset(Line line, XYZ offset) => Line.CreateBound(line.GetEndPoint(0) + offset, line.GetEndPoint(1) + offset);
    /// <summary>
    /// A family symbol has to be active before instances of it can be placed, so it is activated on
    /// first use.
    /// </summary>
    private static FamilyInstance Beam(Document doc, Line line, FamilySymbol type, Level level) { if (!type.IsActive) type.Activate(); return doc.Create.NewFamilyInstance(line, type, level, StructuralType.Beam); }
    /// <summary>
    /// First throws if the document has no levels.
    /// </summary>
    private static Level NearestLevel(Document doc, double elevation) => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(x => Math.Abs(x.Elevation - elevation)).First();
}
