using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace TalvoLix;

/// <summary>
/// BrateRix → Bar Bending Schedule: the project's rebar grouped into cut-to-length MARKS, one
/// line per mark (member category, diameter, shape, cut length, number of bars, total length,
/// weight) — the rebar cutting list a fixer's "bar mark" sheet comes from.
///
/// Marks round the cut length to 10 mm, so nearly equal cut lengths still cut one bar. Optionally
/// the mark is also written to each rebar's <em>Schedule Mark</em> — then Revit rebar schedules and
/// tags show consistent marks; that write is one Undo step. The schedule can be saved as CSV.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class BarBendingSchedule : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        var doc = Creation.Project(data);
        // No project document means there is nothing to schedule, so the command cancels.
        if (doc == null) return Result.Cancelled;

        try
        {
            using var win = new SetupForm("Bar Bending Schedule", RevitWindow.Scale(520));
            var scope = win.Choice("Rebar to include", new[] { "All rebar in the project",
                                   "Rebar in / of the selected elements",
                                   "Only rebar created by BrateRix" });
            // With something selected the scope defaults to the selection, but the user can still
            // change it before confirming.
            if (data.Application.ActiveUIDocument.Selection.GetElementIds().Count > 0) scope.SelectedIndex = 1;
            var mark = win.Check("Write the bar marks to each rebar's Schedule Mark", true);
            win.Note("Bars with the same host category, diameter, shape and cut length (10 mm) share one "
                   + "mark: C = columns, B = beams, F = foundations, S = slabs, W = walls. Writing marks "
                   + "lets Revit rebar schedules and tags use the same marks (one Undo step).");
            win.Finish("Create BBS");
            if (win.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
                return Result.Cancelled;

            var bars = RebarQuantityReport.Measure(doc, scope.SelectedIndex,
                                                   data.Application.ActiveUIDocument.Selection.GetElementIds());
            // An empty scope cancels before any transaction starts, so nothing is marked.
            if (bars.Count == 0)
            {
                TaskDialog.Show("Bar Bending Schedule", "No rebar was found for the selected scope.");
                return Result.Cancelled;
            }

            var lines = BarSchedule.Build(bars.Select(m => new BarSchedule.Bar(
                m.Host, m.DiameterMm, m.Shape, m.BarLengthMm, m.Quantity, m.Element, m.HostKind)));

            // ---- write the marks (one Undo step), counting read-only bars -------------------- //
            int marked = 0, readOnly = 0;
            if (mark.Checked)
                using (var trans = new Transaction(doc, "TalvoLix - Bar Bending Schedule marks"))
                {
                    trans.Start();
                    // All marks go into this single transaction, so the whole write is one Undo
                    // step.
                    foreach (var line in lines)
                        foreach (Element rebar in line.Tags.OfType<Element>())
                        {
                            var p = rebar.get_Parameter(BuiltInParameter.REBAR_BAR_MARK);
                            // A missing or read-only Schedule Mark is counted and skipped rather
                            // than failing the whole write.
                            if (p == null || p.IsReadOnly) { readOnly++; continue; }
                            // Only changed marks are set and counted, so rerunning on unchanged
                            // rebar reports zero updates.
                            if (p.AsString() != line.Mark) { p.Set(line.Mark); marked++; }
                        }
                    // A commit that does not succeed becomes an exception, which the catch turns
                    // into a logged failure message.
                    if (trans.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit could not save the bar marks.");
                }

            // ---- summary: the first lines of the BBS + export -------------------------------- //
            double totalKg = lines.Sum(l => l.WeightKg);
            var text = new StringBuilder();
            // The dialog shows only the first 14 marks; the rest appear only in the CSV.
            foreach (var l in lines.Take(14))
                text.AppendLine($"{l.Mark}  Ø{l.DiameterMm:0}  {l.Shape}  {l.CutLengthMm:N0} mm × {l.Quantity}  = {l.WeightKg:N1} kg");
            if (lines.Count > 14) text.AppendLine($"… {lines.Count - 14} more mark(s) in the CSV");
            if (mark.Checked)
                text.AppendLine().AppendLine($"Schedule Marks updated: {marked}"
                                           + (readOnly > 0 ? $" (read-only, skipped: {readOnly})" : ""));

            var choice = new TaskDialog("Bar Bending Schedule")
            {
                MainInstruction = $"{lines.Count} bar mark(s) · {lines.Sum(l => l.Quantity):N0} bars · {totalKg:N0} kg",
                MainContent = text.ToString(),
                CommonButtons = TaskDialogCommonButtons.Close
            };
            choice.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save BBS as CSV (opens in Excel)");
            // Closing the dialog without choosing the command link still counts as success, since
            // any marks are already committed.
            if (choice.Show() != TaskDialogResult.CommandLink1) return Result.Succeeded;

            using var save = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                FileName = Path.GetFileNameWithoutExtension(doc.Title) + "-BBS.csv"
            };
            // Cancelling the save dialog also returns success; nothing is written.
            if (save.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK)
                return Result.Succeeded;
            // UTF8Encoding(true) writes a byte order mark so the Ø-free text and any non-ASCII
            // project title open correctly when the file is double-clicked.
            File.WriteAllText(save.FileName, Csv(doc.Title, lines), new UTF8Encoding(true));
        }
        catch (Exception ex) { message = ErrorLog.Write(ex, "BarBendingSchedule"); return Result.Failed; }
        return Result.Succeeded;
    }

    /// <summary>The mark list as CSV: header block, one row per mark and a total row.</summary>
    internal static string Csv(string project, IEnumerable<BarSchedule.Line> lines)
    {
        var sb = new StringBuilder();
        // The timestamp uses the invariant culture so the header date reads the same on every
        // machine; Q quotes it like the other header cells.
        sb.AppendLine($"{Q("Bar Bending Schedule")},{Q(project)},{Q(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))}");
        sb.AppendLine("Mark,Member,Diameter (mm),Shape,Cut length (mm),No. of bars,Total length (m),kg/m,Weight (kg)");
        foreach (var l in lines)
            sb.AppendLine($"{Q(l.Mark)},{Q(l.Category)},{N(l.DiameterMm, "0.#")},{Q(l.Shape)},{N(l.CutLengthMm, "0")},{l.Quantity},{N(l.TotalLengthM, "0.00")},{N(RebarCutting.KgPerMetre(l.DiameterMm), "0.000")},{N(l.WeightKg, "0.0")}");
        // Materialised once so the three totals enumerate the same lines; the empty cells keep
        // each total under its own column heading.
        var all = lines.ToList();
        sb.AppendLine($"{Q("Total")},,,,,{all.Sum(l => l.Quantity)},{N(all.Sum(l => l.TotalLengthM), "0.00")},,{N(all.Sum(l => l.WeightKg), "0.0")}");
        return sb.ToString();
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so a comma-decimal locale cannot split one
    /// number across two CSV columns.
    /// </summary>
    internal static string N(double v, string f) => v.ToString(f, CultureInfo.InvariantCulture);
    /// <summary>
    /// Quotes a text cell and doubles inner quotes, so a mark, category or project title holding a
    /// comma or quote stays in one column.
    /// </summary>
    internal static string Q(string t) => "\"" + t.Replace("\"", "\"\"") + "\"";
}
