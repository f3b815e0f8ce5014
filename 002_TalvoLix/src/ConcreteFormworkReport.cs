/*
 * Builds a concrete volume and formwork area takeoff from model geometry. Execute asks for the
 * scope in a setup dialog, then Collect takes the elements from Candidates, each tagged with a
 * member kind, and measures each one with Measure. Measure sums solid volumes and the areas of
 * faces that Formwork.NeedsFormwork accepts. The results are grouped by level and member, summed,
 * shown in a task dialog and can be saved as a CSV file.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

#nullable enable

namespace TalvoLix;

/// <summary>
/// Roll-up (takeoff) of the concrete in the model and of the formwork (shuttering) each member
/// needs around it, per level and per member type. Quantities come straight out of the solid
/// geometry: volume of each concrete solid and the area of the faces that need formwork.
///
/// Overlaps between intersecting members are not deducted - joining the elements first
/// ("Auto Joint Elements") removes the overlap so it is not counted twice.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public sealed class ConcreteFormworkReport : IExternalCommand
{
    /// <summary>
    /// One measured element, with its quantities already converted from Revit internal units to
    /// cubic and square metres.
    /// </summary>
    internal sealed record Item(string Level, Formwork.Member Member, double VolumeM3, double FormworkM2);

    /// <summary>
    /// When only is non-null, elements whose id is not in it are left out, so an empty set yields
    /// no items. skipped counts candidates whose solid volume is zero or less; they never reach the
    /// list.
    /// </summary>
    internal static List<Item> Collect(Document doc, ICollection<ElementId>? only, out int skipped)
    {
        var items = new List<Item>();
        skipped = 0;

        foreach (var (element, member) in Candidates(doc))
        {
            if (only is not null && !only.Contains(element.Id))
                continue;

            var (volume, area) = Measure(element, member);
            if (volume <= 0)
            {
                skipped++;
                continue;
            }

            items.Add(new Item(
                LevelName(doc, element), member,
                UnitUtils.ConvertFromInternalUnits(volume, UnitTypeId.CubicMeters),
                UnitUtils.ConvertFromInternalUnits(area, UnitTypeId.SquareMeters)));
        }

        return items;
    }

    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data);
        if (doc is null) return Result.Cancelled;
        var uidoc = data.Application.ActiveUIDocument!;

        try
        {
            var picked = uidoc.Selection.GetElementIds();

            using var setup = new SetupForm("Concrete & Formwork Report", 520, false);
            var scope = setup.Choice("Elements", new[] { "Whole project", "Selected elements only" });
            // Preselects the selection scope when elements were already selected, and the user can
            // still change it.
            if (picked.Count > 0)
                scope.SelectedIndex = 1;

            setup.Note(
                "Volume and formwork come from the element geometry. Join intersecting elements first " +
                "(Auto Joint Elements) so overlaps are not counted twice. Formwork = vertical faces of " +
                "all members + soffits of beams and slabs; top faces and bearing faces are excluded.");
            setup.Finish("Calculate");
            if (setup.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK)
                return Result.Cancelled;

            // Index 1 is the selected-elements choice. With nothing picked it passes an empty set,
            // which ends at the no-members message.
            var items = Collect(doc, scope.SelectedIndex == 1 ? picked : null, out var skipped);
            if (items.Count == 0)
            {
                TaskDialog.Show("Concrete & Formwork Report", "No concrete members were found.");
                return Result.Cancelled;
            }

            // One row per level and member pair, ordered by level name in the current culture and
            // then by member enum order. Example: two beams on one level of 1.2 and 0.8 m³ become
            // one row with Count 2 and Volume 2.0.
            var rows = items
                .GroupBy(i => (i.Level, i.Member))
                .OrderBy(g => g.Key.Level, StringComparer.CurrentCulture)
                .ThenBy(g => g.Key.Member)
                .Select(g => (Level: g.Key.Level, Member: g.Key.Member,
                              Count: g.Count(),
                              Volume: g.Sum(i => i.VolumeM3),
                              Area: g.Sum(i => i.FormworkM2)))
                .ToList();

            var summary = new StringBuilder();
            // The summary totals the rows again per member across all levels, padded into
            // fixed-width columns.
            foreach (var g in rows.GroupBy(r => r.Member).OrderBy(g => g.Key))
                summary.AppendLine($"{g.Key,-11} {g.Sum(r => r.Count),5} pcs   {g.Sum(r => r.Volume),9:N2} m³   {g.Sum(r => r.Area),9:N2} m²");
            if (skipped > 0)
                summary.AppendLine().AppendLine($"{skipped} element(s) without solid geometry were skipped.");

            var dialog = new TaskDialog("Concrete & Formwork Report")
            {
                MainInstruction = $"Concrete {rows.Sum(r => r.Volume):N2} m³ · Formwork {rows.Sum(r => r.Area):N2} m²",
                MainContent = summary.ToString(),
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save as CSV (opens in Excel)", "Per level and member type.");
            // Any result other than the CSV link, including Close, ends the command as succeeded.
            if (dialog.Show() != TaskDialogResult.CommandLink1)
                return Result.Succeeded;

            using var save = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = Path.GetFileNameWithoutExtension(doc.Title) + "-concrete-formwork.csv",
            };
            if (save.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK)
                return Result.Succeeded;

            var csv = new StringBuilder();
            // Fields pass through Q, so commas or quotes in the project title stay inside their
            // column.
            csv.AppendLine($"{Q("Concrete & Formwork")},{Q(doc.Title)},{Q(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))}");
            csv.AppendLine("Level,Member,Count,Concrete (m3),Formwork (m2)");

            foreach (var r in rows)
                csv.AppendLine($"{Q(r.Level)},{Q(r.Member.ToString())},{r.Count},{N(r.Volume)},{N(r.Area)}");

            // The Total row leaves the Member column empty.
            csv.AppendLine($"{Q("Total")},,{rows.Sum(r => r.Count)},{N(rows.Sum(r => r.Volume))},{N(rows.Sum(r => r.Area))}");

            // The byte order mark lets Excel recognise UTF-8 for non-ASCII level names.
            File.WriteAllText(save.FileName, csv.ToString(), new UTF8Encoding(true));
            return Result.Succeeded;

            // Doubles inner quotes and wraps the field in quotes, so A"B becomes "A""B".
            string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
            // Always writes a dot decimal separator, so 2.5 becomes 2.500 whatever the user's
            // culture and does not clash with the comma separator.
            string N(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
        }
        catch (Exception ex)
        {
            // A failure in the dialogs, the collection or the file write reports Failed with the
            // text ErrorLog.Write returns.
            message = ErrorLog.Write(ex, "ConcreteFormworkReport");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Columns and framing must be concrete family instances. Floors and walls are filtered only by
    /// their structural flag, not by material.
    /// </summary>
    private static IEnumerable<(Element element, Formwork.Member member)> Candidates(Document doc)
    {
        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                                                            .WhereElementIsNotElementType().OfType<FamilyInstance>()
                                                            .Where(IsConcrete))
            yield return (e, Formwork.Member.Column);

        foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
                                                            .WhereElementIsNotElementType().OfType<FamilyInstance>()
                                                            .Where(IsConcrete))
            yield return (e, Formwork.Member.Beam);

        // Foundations that are not family instances have no StructuralMaterialType to test, so
        // they are kept. Instances with an undefined material are kept as well.
        foreach (var e in from Element e2 in new FilteredElementCollector(doc)
                                                      .OfCategory(BuiltInCategory.OST_StructuralFoundation)
                                                      .WhereElementIsNotElementType()
                          let fi = e2 as FamilyInstance
                          where fi is null || IsConcrete(fi) || fi.StructuralMaterialType == StructuralMaterialType.Undefined
                          select e2)
            yield return (e, Formwork.Member.Foundation);

        // A floor without the parameter compares null to 1, which is false, so it is left out.
        foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>()
                                                            .Where(f => f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)?.AsInteger() == 1))
            yield return (f, Formwork.Member.Slab);

        foreach (var w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
                                                            .Where(w => w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1))
            yield return (w, Formwork.Member.Wall);
    }

    private static bool IsConcrete(FamilyInstance f)
    {
        var material = f.StructuralMaterialType;
        return material is StructuralMaterialType.Concrete or StructuralMaterialType.PrecastConcrete;
    }

    /// <summary>
    /// Uses fine detail and descends into nested instance geometry. An element with no
    /// positive-volume solid returns (0, 0), which Collect counts as skipped.
    /// </summary>
    private static (double volume, double area) Measure(Element element, Formwork.Member member)
    {
        double volume = 0, area = 0;

        void Walk(GeometryElement geometry)
        {
            foreach (var obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    // GetInstanceGeometry returns the symbol geometry already placed in model
                    // coordinates.
                    Walk(instance.GetInstanceGeometry());
                    continue;
                }

                // Zero-volume solids are skipped before either total grows, so their faces add no
                // formwork area.
                if (obj is not Solid solid || solid.Volume <= 0)
                    continue;

                volume += solid.Volume;

                foreach (Face face in solid.Faces)
                {
                    // Vertical component of the face normal decides whether the face needs formwork.
                    double nz = face is PlanarFace pf ? pf.FaceNormal.Z
                                                      : ((Func<double>)(() => { var b = face.GetBoundingBox(); return face.ComputeNormal((b.Min + b.Max) / 2).Z; }))();
                    if (Formwork.NeedsFormwork(member, nz))
                        area += face.Area;
                }
            }
        }

        var geometry = element.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
        if (geometry is not null)
            Walk(geometry);

        return (volume, area);
    }

    private static string LevelName(Document doc, Element e)
    {
        var id = e.LevelId;
        // The family base level is tried only when the element has no direct level. The wall base
        // constraint is tried only when the family parameter is missing. With none of these the
        // element is grouped under (no level).
        if (id == ElementId.InvalidElementId)
            id = e.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)?.AsElementId()
              ?? e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId()
              ?? ElementId.InvalidElementId;
        return doc.GetElement(id)?.Name ?? "(no level)";
    }
}
