/*
 * Produces a money estimate from the model's concrete, formwork and rebar quantities, priced with
 * rates read from a user-edited CSV file. On the first run the rate file is only created and
 * opened, and no estimate is made. On later runs, concrete and formwork are grouped by member and
 * rebar by diameter into coded lines. Each code is looked up in the parsed rates, and a missing
 * rate counts as zero. The lines are shown in a dialog, which can also save them as a CSV or
 * reopen the rate file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace TalvoLix
{
    /// <summary>
    /// Turns the existing quantity take-off (rebar + concrete / formwork), which is already computed
    /// for reporting, into a money figure using the firm's unit prices. A unit-rate file is created
    /// on first use; nothing else is required.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class CostEstimate : IExternalCommand
    {
        /// <summary>User-editable unit rates (%APPDATA%\BrateRix\unit-rates.csv).</summary>
        public static string RatesPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrateRix", "unit-rates.csv");

        /// <summary>
        /// Every path returns Succeeded or Cancelled unless an exception reaches the catch, which
        /// logs it and returns Failed with the logged text in message.
        /// </summary>
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            Document doc = Creation.Project(data);
            if (doc == null) { return Result.Cancelled; }
            try
            {
                // The template is written with a UTF-8 byte order mark. The method then returns
                // Cancelled, so the user fills in rates before anything is priced.
                if (!File.Exists(RatesPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(RatesPath));
                    File.WriteAllText(RatesPath, UnitRates.Template(), new System.Text.UTF8Encoding(true));
                    TaskDialog.Show("Cost Estimate", "A unit-rate table was created:\n" + RatesPath
                        + "\n\nFill in the material and labour rates (per m³, m² or kg), save it, and run "
                        + "Cost Estimate again. The file opens now.");
                    OpenFile(RatesPath);
                    return Result.Cancelled;
                }

                // Parse problems do not stop the run; they are collected in warnings and shown
                // under the estimate.
                Dictionary<string, UnitRates.Rate> rates = UnitRates.Parse(File.ReadAllText(RatesPath), out List<string> warnings);

                int concretePieces;
                List<ConcreteFormworkReport.Item> concreteItems = ConcreteFormworkReport.Collect(doc, null, out concretePieces);
                List<RebarQuantityReport.Measured> rebar = RebarQuantityReport.Measure(doc, 0, new List<ElementId>());

                var lines = new List<(string Code, string Description, string Unit, double Quantity, UnitRates.Rate Rate)>();
                // The keys are uppercased so that rate codes match regardless of how the member
                // names are cased. Each member gets two lines, for example CONC-<member> in m3 and
                // FORM-<member> in m2.
                foreach (var g in concreteItems.GroupBy(i => i.Member).OrderBy(g => g.Key))
                {
                    string key = g.Key.ToString().ToUpperInvariant();
                    lines.Add(("CONC-" + key, $"Concrete {g.Key}", "m3", g.Sum(i => i.VolumeM3), rates.GetValueOrDefault("CONC-" + key)));
                    lines.Add(("FORM-" + key, $"Formwork {g.Key}", "m2", g.Sum(i => i.FormworkM2), rates.GetValueOrDefault("FORM-" + key)));
                }
                foreach (var g in rebar.GroupBy(r => r.DiameterMm).OrderBy(g => g.Key))
                {
                    // Length in mm is converted to metres and then to kg. For example, 10 bars of
                    // 6000 mm give 60 m, and at 0.5 kg/m that is 30 kg.
                    double kg = g.Sum(r => r.Quantity * r.BarLengthMm / 1000.0) * RebarCutting.KgPerMetre(g.Key);
                    string code = UnitRates.RebarCode(g.Key);
                    // A rate for the specific diameter wins; REBAR-ANY is used only when that code
                    // is absent.
                    lines.Add((code, $"Rebar Ø{g.Key:0}", "kg", kg, rates.GetValueOrDefault(code) ?? rates.GetValueOrDefault("REBAR-ANY")));
                }

                if (lines.Count == 0)
                {
                    TaskDialog.Show("Cost Estimate", "No concrete members or rebar were found."); return Result.Cancelled;
                }

                // Lines with no rate add 0, so the total leaves them out rather than failing. The
                // missing list then names them, including rates whose total is 0.
                double total = lines.Sum(l => l.Quantity * (l.Rate?.Total ?? 0));
                List<string> missing = lines.Where(l => l.Rate == null || l.Rate.Total == 0).Select(l => l.Code).ToList();

                var body = new System.Text.StringBuilder();
                foreach (var l in lines)
                {
                    // The fixed-width alignment keeps the code, quantity, rate and amount in
                    // columns.
                    body.AppendLine($"{l.Code,-18} {l.Quantity,12:N2} {l.Unit,-3} × {l.Rate?.Total ?? 0,10:N2} = {l.Quantity * (l.Rate?.Total ?? 0),14:N2}");
                }
                if (missing.Count > 0) { body.AppendLine().AppendLine("Rate missing or 0: " + string.Join(", ", missing)); }
                // Only the first five warnings are shown, which keeps the dialog short.
                if (warnings.Count > 0) { body.AppendLine().AppendLine("unit-rates.csv: " + string.Join("; ", warnings.Take(5))); }

                var dialog = new TaskDialog("Cost Estimate")
                {
                    MainInstruction = $"Estimated total: {total:N2}",
                    MainContent = body.ToString(),
                    CommonButtons = TaskDialogCommonButtons.Close
                };
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save estimate as CSV (opens in Excel)");
                dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Edit unit rates", RatesPath);
                TaskDialogResult chosen = dialog.Show();
                // Edit unit rates opens the file and ends the command. The user has to run it
                // again to see the new prices.
                if (chosen == TaskDialogResult.CommandLink2) { OpenFile(RatesPath); return Result.Succeeded; }
                // Close, or dismissing the dialog, ends without saving.
                if (chosen != TaskDialogResult.CommandLink1) { return Result.Succeeded; }

                using (var dialogSave = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = Path.GetFileNameWithoutExtension(doc.Title) + "-estimate.csv" })
                {
                    if (dialogSave.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != DialogResult.OK) { return Result.Succeeded; }
                    // The first row holds the title and a timestamp, and the column header follows
                    // it.
                    var csv = new System.Text.StringBuilder($"{Q("Cost estimate")},{Q(doc.Title)},{Q(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))}\r\n");
                    csv.AppendLine("Code,Description,Unit,Quantity,Material rate,Labour rate,Material,Labour,Amount");
                    foreach (var l in lines)
                    {
                        double material = l.Rate?.Material ?? 0, labour = l.Rate?.Labour ?? 0;
                        // The amount here is material plus labour, each priced separately. A
                        // description from the rate file replaces the generated one when a rate
                        // exists.
                        csv.AppendLine($"{Q(l.Code)},{Q(l.Rate?.Description ?? l.Description)},{l.Unit},{N(l.Quantity)},{N(material)},{N(labour)},{N(l.Quantity * material)},{N(l.Quantity * labour)},{N(l.Quantity * (material + labour))}");
                    }
                    // The empty fields keep the totals aligned under the Material, Labour and
                    // Amount columns.
                    csv.AppendLine($"{Q("Total")},,,,,,{N(lines.Sum(l => l.Quantity * (l.Rate?.Material ?? 0)))},{N(lines.Sum(l => l.Quantity * (l.Rate?.Labour ?? 0)))},{N(total)}");
                    File.WriteAllText(dialogSave.FileName, csv.ToString(), new System.Text.UTF8Encoding(true));
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ErrorLog.Write(ex, "CostEstimate"); return Result.Failed;
            }

            // Q wraps a field in quotes and doubles any inner quotes. For example, ab"c becomes
            // "ab""c", so commas or quotes in names cannot split columns.
            static string Q(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
            // Invariant culture with 0.00 always writes a period decimal, so 1234.5 becomes
            // 1234.50 on any system locale.
            static string N(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static void OpenFile(string path)
        {
            // Shell execution opens the file in whatever program is associated with .csv. Failures
            // are logged and not rethrown, so the command's own result stands.
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { ErrorLog.Write(ex, "Open unit rates"); }
        }
    }
}
