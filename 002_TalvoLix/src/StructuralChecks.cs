/*
 * Checks a Revit model's structural columns, beams and foundations against the grid and against
 * each other, then repairs one reported issue at a time. Run gathers straight grid lines, computes
 * their plan intersections, collects columns, framing and foundations, and fills a list of
 * CheckIssue records, each carrying the CheckFix that Fix later applies. Fix reads the issue's
 * element id and target point back from the model and makes the change, returning false when the
 * element is gone or the repair cannot be done. Because Fix edits the document, Revit only allows
 * it inside an open transaction.
 */
using System;
using System.Globalization;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace TalvoLix
{
	internal static class StructuralChecks
	{
        /// <summary>
        /// Plan-distance tolerance of 10 mm, converted by Creation.Millimeters, shared by the
        /// column-to-intersection, beam-end-to-column and column-to-footing tests.
        /// </summary>
        static readonly double PositionTolerance = Creation.Millimeters(10);

		/// <summary>
		/// Builds every issue in one pass over the model, then returns them sorted; it reads the
		/// document and does not modify it.
		/// </summary>
		public static System.Collections.Generic.List<CheckIssue> Run(Autodesk.Revit.DB.Document doc)
		{
var issues = new System.Collections.Generic.List<CheckIssue>();
// Tagged grids are used only when at least one carries a GX: tag and at least one a GY: tag; if
// either prefix is absent, every grid in the document is used instead, so a model tagged on one
// axis only falls back to all grids.
var gridElements = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.OfType<Autodesk.Revit.DB.Grid>(global::System.Linq.Enumerable.Select(global::TalvoLix.SyncTags.Find(doc, new[] { "GX:", "GY:" }).Values, id => doc.GetElement(id)))); if (!global::System.Linq.Enumerable.Any(gridElements, grid => global::TalvoLix.SyncTags.Read(grid)?.StartsWith("GX:") == true) || !global::System.Linq.Enumerable.Any(gridElements, grid => global::TalvoLix.SyncTags.Read(grid)?.StartsWith("GY:") == true))
                gridElements = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Grid>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Grid))));
            // Curved grids are dropped because their Curve is not a Line, so they yield no
            // intersections.
            var grids = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Line>(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(gridElements, g => g.Curve as Autodesk.Revit.DB.Line), x => x != null)));
            var intersections = Intersections(grids);

            var columns = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.FamilyInstance>(new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralColumns)
                .WhereElementIsNotElementType()));
            var beams = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.FamilyInstance>(new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFraming)
                .WhereElementIsNotElementType()));
            var foundations = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.FamilyInstance>(new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation)
                .WhereElementIsNotElementType()));

            foreach (var column in columns)
            {
                var point = (column.Location as Autodesk.Revit.DB.LocationPoint)?.Point;
                if (point == null)
                    continue;
                // The dash stands in for the level name when the column's level cannot be
                // resolved.
                var level = (doc.GetElement(column.LevelId) as Autodesk.Revit.DB.Level)?.Name ?? "—";

                // Picks the intersection closest in plan; it is null when there are no two
                // non-parallel grids, and then no off-grid warning is raised.
                var nearest = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OrderBy(intersections, p => Horizontal(p, point)));
                if (nearest != null && Horizontal(nearest, point) > PositionTolerance)
                {
                    // Intersections are computed at Z = 0, so the snap target keeps the column's
                    // own elevation and the later move is horizontal.
                    var target = new Autodesk.Revit.DB.XYZ(nearest.X, nearest.Y, point.Z);
                    issues.Add(new CheckIssue("Warning", "Column", column.Id, level, "Column is not located at a grid intersection.", CheckFix.SnapColumn, target));
                }

                var baseOffset = column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                var topOffset = column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                var upper = column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId();
                // A column counts as level-to-level only when its top-level parameter exists and
                // holds a real level id.
                bool levelToLevel = upper != null && upper != Autodesk.Revit.DB.ElementId.InvalidElementId;
                // Offsets within 0.1 mm count as zero, and a missing offset parameter is treated
                // as zero.
                bool zeroOffsets = Math.Abs(baseOffset?.AsDouble() ?? 0) <= Creation.Millimeters(0.1)
                    && Math.Abs(topOffset?.AsDouble() ?? 0) <= Creation.Millimeters(0.1);
                if (!levelToLevel || !zeroOffsets)
                    issues.Add(new CheckIssue("Warning", "Column", column.Id, level, "Column does not finish level-to-level with zero offsets.", CheckFix.ResetColumnOffsets, null));
            }

            // Columns match when X and Y round to the same 4 decimals and base and top level ids
            // agree; Z is not part of the key, so 10.00001 and 10.00002 both give 10 and collide.
            AddDuplicates(issues, columns, "Column", f =>
            {
                var p = (f.Location as Autodesk.Revit.DB.LocationPoint)?.Point;
                if (p == null)
                    return null;
                return $"{R(p.X)}:{R(p.Y)}:{f.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId().Value}:{f.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId().Value}";
            });
            // Beams match on both 3D endpoints regardless of drawing direction, through BeamKey.
            AddDuplicates(issues, beams, "Beam", f =>
            {
                var l = (f.Location as Autodesk.Revit.DB.LocationCurve)?.Curve as Autodesk.Revit.DB.Line;
                return l == null ? null : BeamKey(l);
            });

            // Only point-located columns can support a beam end.
            var columnPoints = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.XYZ>(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(columns, c => (c.Location as Autodesk.Revit.DB.LocationPoint)?.Point), p => p != null)));

            foreach (var beam in beams)
            {
                var line = (beam.Location as Autodesk.Revit.DB.LocationCurve)?.Curve as Autodesk.Revit.DB.Line;
                if (line == null)
                    continue;
                var level = (doc.GetElement(beam.LevelId) as Autodesk.Revit.DB.Level)?.Name ?? "—";
                // Support is judged in plan only, so a column at any height under a beam end
                // counts.
                bool start = global::System.Linq.Enumerable.Any(columnPoints, p =>
                    Horizontal(p, line.GetEndPoint(0)) <= PositionTolerance);
                bool end = global::System.Linq.Enumerable.Any(columnPoints, p =>
                    Horizontal(p, line.GetEndPoint(1)) <= PositionTolerance);
                if (!start || !end)
                    issues.Add(new CheckIssue("Warning", "Beam", beam.Id, level, "One or both beam ends have no column support.", CheckFix.None, null));
            }

            // With no columns the loop below has nothing to test, so foundations alone raise no
            // issue.
            if (foundations.Length > 0 || columns.Length > 0)
            {
                var supports = global::System.Linq.Enumerable.ToArray(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.XYZ>(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(foundations, c => (c.Location as Autodesk.Revit.DB.LocationPoint)?.Point), p => p != null)));
                // Lowest base-level elevation among all columns; a column without a resolvable
                // base level contributes double.MaxValue, and DefaultIfEmpty keeps Min from
                // throwing on an empty sequence.
                var baseElevation = global::System.Linq.Enumerable.Min(global::System.Linq.Enumerable.DefaultIfEmpty(global::System.Linq.Enumerable.Select(columns, c => (doc.GetElement(c.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()) as Autodesk.Revit.DB.Level)?.ProjectElevation ?? double.MaxValue), double.MaxValue));
                foreach (var column in columns)
                {
                    var level = doc.GetElement(column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()) as Autodesk.Revit.DB.Level;
                    // Only columns based on the lowest level, within 0.1 mm, are checked; with
                    // levels at 0 and 3.5 m, columns based at 3.5 m are skipped.
                    if (level == null || Math.Abs(level.ProjectElevation - baseElevation) > Creation.Millimeters(0.1))
                        continue;
                    var point = (column.Location as Autodesk.Revit.DB.LocationPoint)?.Point;
                    // A foundation within 10 mm in plan counts as support; foundations whose
                    // location is not a point are ignored.
                    if (point == null || global::System.Linq.Enumerable.Any(supports, p => Horizontal(p, point) <= PositionTolerance))
                        continue;
                    issues.Add(new CheckIssue("Error", "Foundation", column.Id, level.Name, "No structural foundation was found below this base column.",
                        CheckFix.AddFoundation, point));
                }
            }
            // Errors come before warnings, then issues are grouped by category; OrderBy is stable,
            // so ties keep the order they were added in.
            return global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.ThenBy(global::System.Linq.Enumerable.OrderBy(issues, i => i.Severity == "Error" ? 0 : 1), i => i.Category));
        }

        /// <summary>
        /// Returns true only when a model change was made; every case that cannot act falls through
        /// to false.
        /// </summary>
        public static bool Fix(Autodesk.Revit.DB.Document doc, CheckIssue issue)
        {
            var element = doc.GetElement(issue.ElementId);
            if (element == null)
                return false;
            switch (issue.Fix)
            {
                case CheckFix.SnapColumn:
                    if (issue.Target != null && element.Location is Autodesk.Revit.DB.LocationPoint point)
                    {
                        // Moves by the vector from the current location to the stored target, so a
                        // column moved after Run still lands on the target.
                        Autodesk.Revit.DB.ElementTransformUtils.MoveElement(doc, element.Id, issue.Target - point.Point);
                        return true;
                    }
                    break;
                case CheckFix.ResetColumnOffsets:
                    if (element is Autodesk.Revit.DB.FamilyInstance column)
                    {
                        var baseLevel = doc.GetElement(column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()) as Autodesk.Revit.DB.Level;
                        if (baseLevel == null) return false;

                        var topLevelParameter = column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                        // An unset top level is replaced by the nearest level more than 1 mm above
                        // the base; if none exists the method returns before touching offsets.
                        if (topLevelParameter != null && topLevelParameter.AsElementId() == Autodesk.Revit.DB.ElementId.InvalidElementId)
                        {
                            var nextLevel = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OrderBy(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Cast<Autodesk.Revit.DB.Level>(new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Level))),
                                level => level.ProjectElevation > baseLevel.ProjectElevation + Creation.Millimeters(1)), level => level.ProjectElevation));
                            if (nextLevel == null) return false;
                            topLevelParameter.Set(nextLevel.Id);
                        }

                        // Offset parameters that are missing are skipped instead of failing.
                        column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM)?.Set(0.0);
                        column.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.Set(0.0);
                        return true;
                    }
                    break;
                case CheckFix.DeleteDuplicate:
                    // The issue's element is one of the later members of a duplicate group, so the
                    // first member stays in the model.
                    doc.Delete(element.Id);
                    return true;
                case CheckFix.AddFoundation:
                    if (issue.Target != null)
                    {
                        // Uses the first foundation type the collector returns, with no preference
                        // among types.
                        var symbol = global::System.Linq.Enumerable.FirstOrDefault(global::System.Linq.Enumerable.OfType<Autodesk.Revit.DB.FamilySymbol>(new Autodesk.Revit.DB.FilteredElementCollector(doc)
                            .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_StructuralFoundation).WhereElementIsElementType()));
                        var instance = element as Autodesk.Revit.DB.FamilyInstance;
                        var level = doc.GetElement(instance?.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()) as Autodesk.Revit.DB.Level;
                        if (symbol == null || level == null) return false;
                        // Revit requires a family type to be active before placing an instance of
                        // it; the regenerate follows the activation.
                        if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
                        // The footing sits at the column's plan position and at the elevation of
                        // the column's base level, not at the column's own Z.
                        doc.Create.NewFamilyInstance(new Autodesk.Revit.DB.XYZ(issue.Target.X, issue.Target.Y, level.ProjectElevation),
                            symbol, level, Autodesk.Revit.DB.Structure.StructuralType.Footing);
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Groups elements by their key, ignores elements whose key is null, keeps the first of
        /// each group and reports every other member as a duplicate error with no level name.
        /// </summary>
        static void AddDuplicates(System.Collections.Generic.List<CheckIssue> issues, System.Collections.Generic.IEnumerable<Autodesk.Revit.DB.FamilyInstance> elements,
            string category, System.Func<Autodesk.Revit.DB.FamilyInstance, string> key)
        {
            foreach (var group in global::System.Linq.Enumerable.GroupBy(global::System.Linq.Enumerable.Where(global::System.Linq.Enumerable.Select(elements, x => (x, k: key(x))), x => x.k != null), x => x.k))
                foreach (var duplicate in global::System.Linq.Enumerable.Skip(group, 1))
                    issues.Add(new CheckIssue("Error", category, duplicate.x.Id, "—",
                        "Duplicate " + category.ToLowerInvariant() + " overlaps another element.", CheckFix.DeleteDuplicate, null));
        }

        /// <summary>
        /// Treats each grid as an infinite plan line and solves each pair with a 2D cross product,
        /// so points may lie beyond the drawn grid ends; three grids meeting at one point yield
        /// repeated points.
        /// </summary>
        static System.Collections.Generic.List<Autodesk.Revit.DB.XYZ> Intersections(Autodesk.Revit.DB.Line[] lines)
        {
            var result = new System.Collections.Generic.List<Autodesk.Revit.DB.XYZ>();
            for (int i = 0; i < lines.Length; i++)
                for (int j = i + 1; j < lines.Length; j++)
                {
                    var a1 = lines[i].Origin; var a2 = lines[i].Direction;
                    var b1 = lines[j].Origin; var b2 = lines[j].Direction;
                    double denominator = a2.X * b2.Y - a2.Y * b2.X;
                    // A near-zero cross product means the lines are parallel and have no single
                    // crossing.
                    if (Math.Abs(denominator) < 1e-9) continue;
                    // Example: origin (0,0) direction (1,0) against origin (5,-3) direction (0,1)
                    // gives denominator 1 and t = 5, so the point is (5,0).
                    double t = ((b1.X - a1.X) * b2.Y - (b1.Y - a1.Y) * b2.X) / denominator;
                    result.Add(new Autodesk.Revit.DB.XYZ(a1.X + t * a2.X, a1.Y + t * a2.Y, 0));
                }
            return result;
        }

        /// <summary>
        /// Distance in the XY plane only; elevation differences are ignored.
        /// </summary>
        static double Horizontal(Autodesk.Revit.DB.XYZ a, Autodesk.Revit.DB.XYZ b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// Invariant culture keeps the decimal separator fixed, so duplicate keys do not depend on
        /// the user's locale.
        /// </summary>
        static string R(double value)
        {
            return Math.Round(value, 4).ToString(CultureInfo.InvariantCulture);
        }

        static string BeamKey(Autodesk.Revit.DB.Line line)
        {
            var a = $"{R(line.GetEndPoint(0).X)}:{R(line.GetEndPoint(0).Y)}:{R(line.GetEndPoint(0).Z)}";
            var b = $"{R(line.GetEndPoint(1).X)}:{R(line.GetEndPoint(1).Y)}:{R(line.GetEndPoint(1).Z)}";
            // Ordering the two endpoint strings ordinally makes a beam drawn from A to B and one
            // drawn from B to A produce the same key.
            return string.CompareOrdinal(a, b) <= 0 ? a + "|" + b : b + "|" + a;
        }
	}
}
