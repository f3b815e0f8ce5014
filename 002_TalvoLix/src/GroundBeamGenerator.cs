/*
 * Synchronizes structural framing beams along the edges of grid bays at one chosen Level, so
 * repeated runs add and remove beams rather than duplicating them. The command first checks that
 * bays, levels and a framing type exist, then asks for a level, a type and the beam directions. It
 * builds a keyed plan of edge lines and compares those keys with beams already tagged through
 * SyncTags under the "GB:" prefix. A preview shows the add and remove counts. On confirmation, one
 * transaction deletes tagged beams at the selected level that are missing from the plan, creates
 * plan spans that have no tagged beam yet, and tags each new beam with its key.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Linq;

namespace TalvoLix;

[Transaction(TransactionMode.Manual)]
public sealed class GroundBeamGenerator : IExternalCommand {
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
        var doc = Creation.Project(data); if (doc is null) return Result.Cancelled;
        var bays = ModelSetup.Bays(doc); var levels = ModelSetup.Levels(doc);
        var symbols = new FilteredElementCollector(doc)
                          .OfCategory(BuiltInCategory.OST_StructuralFraming)
                          .WhereElementIsElementType().OfType<FamilySymbol>().ToArray();
        if (bays.Count == 0 || levels.Length == 0 || symbols.Length == 0) {
            TaskDialog.Show("Ground Beam Generator",
                "Create Grid bays and Levels, and load a Structural Framing type first.");
            return Result.Cancelled;
        }
        using var form = new SetupForm("Ground Beam Generator", 560, true);
        var level = form.Choice("Level", levels.Cast<object>());
        // Preselects a level named L0 in any letter case when one exists; otherwise the selection
        // stays as the form set it.
        var starter = Array.FindIndex(levels, l => l.Name.Equals("L0", StringComparison.OrdinalIgnoreCase));
        if (starter >= 0) level.SelectedIndex = starter;
        var symbol = form.Choice("Beam Type", symbols.Cast<object>());
        var direction1 = form.Check("Create beams along direction 1", true);
        var direction2 = form.Check("Create beams along direction 2", true);
        form.Note("The next run adds missing spans and removes obsolete beams created by this tool.");
        form.Finish("Sync");
        if (form.ShowDialog(new RevitWindow(data.Application.MainWindowHandle))
            != System.Windows.Forms.DialogResult.OK) return Result.Cancelled;
        try {
            // This check runs only after the dialog closes, and the exception reaches the general
            // catch, so it is logged and the command returns Failed.
            if (!direction1.Checked && !direction2.Checked)
                throw new ArgumentException("Select at least one beam direction.");
            var selectedLevel = (Level)level.SelectedItem; var selectedSymbol = (FamilySymbol)symbol.SelectedItem;
            var plans = new Dictionary<string, Line>();

            void Add(XYZ a, XYZ b) {
                var p1 = new XYZ(a.X, a.Y, selectedLevel.ProjectElevation);
                var p2 = new XYZ(b.X, b.Y, selectedLevel.ProjectElevation);
                // The corners are flattened to the level's elevation first, so two corners that
                // differ only in height, or that lie within the short-curve tolerance, produce no
                // beam.
                if (p1.DistanceTo(p2) <= doc.Application.ShortCurveTolerance) return;
                // The key embeds the level and type ids, so choosing another beam type on a later
                // run makes every old key at that level obsolete: those beams are removed and new
                // ones are created.
                var key = SyncTags.LineKey($"GB:{selectedLevel.Id.Value}:{selectedSymbol.Id.Value}", p1, p2);
                // TryAdd keeps the first line when two edges produce the same key, so a repeated
                // key yields only one beam.
                plans.TryAdd(key, Line.CreateBound(p1, p2));
            }

            foreach (var b in bays) {
                // Corners are read by index 0 to 3: direction 1 uses edges 0-1 and 3-2, and
                // direction 2 uses edges 1-2 and 0-3.
                if (direction1.Checked) { Add(b[0], b[1]); Add(b[3], b[2]); }
                if (direction2.Checked) { Add(b[1], b[2]); Add(b[0], b[3]); }
            }
            var managed = SyncTags.Find(doc, "GB:");
            var create = plans.Keys.Count(key => !managed.ContainsKey(key));
            // Removal is limited to keys with this level's prefix, so managed beams on other
            // levels are never counted or deleted.
            var remove = managed.Keys.Count(key =>
                key.StartsWith($"GB:{selectedLevel.Id.Value}:") && !plans.ContainsKey(key));
            if (!ChangePreview.Confirm("Ground Beam Generator", $"Level: {selectedLevel.Name}\nBeam spans to add: {create}\nManaged spans to remove: {remove}\nUnchanged spans: {plans.Count - create}\n\nOnly beams created by this tool at the selected Level can be removed."))
                return Result.Cancelled;
            using var transaction = new Transaction(doc, "TalvoLix - Synchronize Ground Beams");
            transaction.Start();
            // An inactive family symbol must be activated, and the document regenerated, before
            // NewFamilyInstance can place it.
            if (!selectedSymbol.IsActive) { selectedSymbol.Activate(); doc.Regenerate(); }
            int removed = 0, added = 0;
            foreach (var old in managed.Where(p => p.Key.StartsWith($"GB:{selectedLevel.Id.Value}:")
                                                && !plans.ContainsKey(p.Key))) {
                doc.Delete(old.Value); removed++;
            }
            foreach (var plan in plans)
                if (!managed.ContainsKey(plan.Key)) {
                    var beam = doc.Create.NewFamilyInstance(plan.Value, selectedSymbol, selectedLevel,
                        StructuralType.Beam);
                    SyncTags.Set(beam, plan.Key); added++;
                }
            transaction.Commit();
            TaskDialog.Show("Ground Beam Generator",
                $"Created: {added}\nRemoved: {removed}\nUnchanged: {plans.Count - added}");
            return Result.Succeeded;
        } catch (Exception ex) { message = ErrorLog.Write(ex, "NewTools"); return Result.Failed; }
    }
}
