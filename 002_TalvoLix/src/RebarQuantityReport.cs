/*
 * Builds a read-only rebar take-off: Execute asks for a scope, a stock bar length and a lap
 * factor, and Measure reduces each Rebar or RebarInSystem set to a count and an average bar
 * length. The sets are grouped twice. The grouping by host and diameter feeds only the CSV. The
 * grouping by diameter expands every set into single bar lengths for RebarCutting.Cut, whose plan
 * supplies the net, ordered, lap and waste figures, with masses from RebarCutting.KgPerMetre. A
 * summary dialog shows the totals and can save both tables as CSV, and any exception, including a
 * bad lap entry, is logged and ends the command as failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Globalization;

namespace TalvoLix {
    /// <summary>
    /// Measures every rebar in the model: length and TIS 24 mass per bar, totalled by host category and
    /// by bar diameter, plus the usual fabrication question - how many 10 m and 12 m stock bars to order
    /// to cut the net quantity with laps at splices. The lengths are bar (cut) lengths, so hooks are
    /// included, as the order must supply them.
    /// </summary>
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class RebarQuantityReport : IExternalCommand {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements) {
            Document doc = Creation.Project(data);
            if (doc == null) {
                return Result.Cancelled;
            }
            UIDocument uidoc = data.Application.ActiveUIDocument;

            try {
                double stockMm;
                double factor;
                using (SetupForm setup = new SetupForm("Rebar Quantity Report", 520, false)) {
                    setup.Section("Scope");
                    ChoiceField scope = setup.Choice("Rebar to include", new[] { "All rebar in the project", "Rebar in / of the selected elements", "Only rebar created by BrateRix" });
                    // An existing selection preselects the selection scope, but the user can still
                    // change it before pressing Calculate.
                    if (uidoc.Selection.GetElementIds().Count > 0) {
                        scope.SelectedIndex = 1;
                    }
                    setup.Section("Cutting");
                    ChoiceField bar = setup.Choice("Stock bar length", new[] { "10 m", "12 m" });
                    TextField lapField = setup.Input("Lap length (× bar diameter)", "40");
                    setup.Note("Lengths are bar (cut) lengths from Revit, including hooks. Bars longer than the stock length are split with laps. Weights use TIS 24 nominal kg/m.");
                    setup.Finish("Calculate");

                    if (setup.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK) {
                        return Result.Cancelled;
                    }
                    // The factor is parsed in the current culture, so "40,5" is accepted where the
                    // comma is the decimal sign. The thrown ArgumentException reaches the outer
                    // catch, so a bad entry is logged and the command fails rather than asking
                    // again.
                    if (!double.TryParse(lapField.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out factor) || factor < 0 || factor > 200) {
                        throw new ArgumentException("Lap length must be a number of bar diameters from 0 to 200.");
                    }
                    // Any index other than 1 falls back to 10 m, so the stock length is always
                    // 10000 or 12000 mm.
                    stockMm = bar.SelectedIndex == 1 ? 12000.0 : 10000.0;
                    List<BarSet> sets = Collect(doc, scope.SelectedIndex, uidoc.Selection.GetElementIds());
                    if (sets.Count == 0) {
                        TaskDialog.Show("Rebar Quantity Report", "No rebar was found for the selected scope.");
                        return Result.Cancelled;
                    }

                    // Host here is the host's category name or "(no host)", so for example all Ø12
                    // bars in walls become one row with summed bar count and length in metres.
                    var byHost = sets.GroupBy(s => (s.Host, s.DiameterMm))
                        .OrderBy(g => g.Key.Host).ThenBy(g => g.Key.DiameterMm)
                        .Select(g => (Host: g.Key.Host, DiameterMm: g.Key.DiameterMm, Bars: g.Sum(s => s.Quantity), LengthM: g.Sum(s => s.Quantity * s.BarLengthMm) / 1000.0))
                        .ToList();
                    var byDiameter = sets.GroupBy(s => s.DiameterMm).OrderBy(g => g.Key)
                        .Select(g => {
                            // Every set is expanded into Quantity copies of its average bar
                            // length: a set of 5 bars at 3000 mm adds five 3000 mm entries.
                            List<double> lengths = g.SelectMany(s => Enumerable.Repeat(s.BarLengthMm, s.Quantity)).ToList();
                            // The lap is the factor times the diameter, 40 × 16 = 640 mm for Ø16,
                            // but is capped one millimetre below the stock length. With a factor
                            // of 200 and Ø60 the 12000 mm lap becomes 9999 mm on 10 m stock, so a
                            // lap can never consume a whole stock bar.
                            RebarCutting.Plan plan = RebarCutting.Cut(lengths, stockMm, Math.Min(factor * g.Key, stockMm - 1));
                            double kgPerM = RebarCutting.KgPerMetre(g.Key);
                            return (DiameterMm: g.Key, Bars: g.Sum(s => s.Quantity), Plan: plan, KgPerM: kgPerM);
                        }).ToList();
                    // Both totals are summed per diameter because each diameter has its own kg/m.
                    // The ordered figure prices every stock bar, offcuts included.
                    double netKg = byDiameter.Sum(d => d.Plan.NetMm / 1000.0 * d.KgPerM);
                    double orderedKg = byDiameter.Sum(d => d.Plan.OrderedMm / 1000.0 * d.KgPerM);

                    StringBuilder text = new StringBuilder();
                    text.AppendLine($"Rebar sets: {sets.Count}   Bars: {sets.Sum(s => s.Quantity):N0}");
                    text.AppendLine($"Net weight: {netKg:N1} kg   To order ({stockMm / 1000.0:0} m bars): {orderedKg:N1} kg");
                    text.AppendLine();
                    foreach (var d in byDiameter) {
                        text.AppendLine($"Ø{d.DiameterMm:0}  {d.Plan.NetMm / 1000.0:N1} m  {d.Plan.NetMm / 1000.0 * d.KgPerM:N1} kg  →  {d.Plan.StockBars} × {stockMm / 1000.0:0} m, laps {d.Plan.Laps}, waste {d.Plan.WastePercent:0.0}%");
                    }

                    TaskDialog report = new TaskDialog("Rebar Quantity Report") {
                        MainInstruction = $"{netKg:N0} kg of rebar ({byDiameter.Count} diameter(s))",
                        MainContent = text.ToString(),
                        CommonButtons = TaskDialogCommonButtons.Close
                    };
                    report.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save as CSV (opens in Excel)", "By host category and diameter, plus the stock-bar order.");
                    // Close, or any result other than the command link, ends the command
                    // successfully without writing a file.
                    if (report.Show() != TaskDialogResult.CommandLink1) {
                        return Result.Succeeded;
                    }
                    // The suggested file name is the document title without its extension plus a
                    // fixed suffix.
                    using (System.Windows.Forms.SaveFileDialog save = new System.Windows.Forms.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = System.IO.Path.GetFileNameWithoutExtension(doc.Title) + "-rebar-quantities.csv" }) {
                        if (save.ShowDialog(new RevitWindow(data.Application.MainWindowHandle)) != System.Windows.Forms.DialogResult.OK) {
                            return Result.Succeeded;
                        }
                        // The UTF-8 encoder is created with a byte order mark, which lets Excel
                        // detect the encoding of non-ASCII project titles.
                        System.IO.File.WriteAllText(save.FileName, Csv(doc.Title, stockMm, factor, byHost, byDiameter), new UTF8Encoding(true));
                        return Result.Succeeded;
                    }
                }
            } catch (Exception ex) {
                // ErrorLog.Write returns the text that Revit shows as the failure message.
                message = ErrorLog.Write(ex, nameof(RebarQuantityReport));
                return Result.Failed;
            }
        }

        /// <summary>
        /// Drops the element, shape and host kind from each measurement, keeping only what the
        /// grouping in Execute uses.
        /// </summary>
        private static List<BarSet> Collect(Document doc, int scope, ICollection<ElementId> selection) {
            return Measure(doc, scope, selection).Select(m => new BarSet(m.Host, m.BarType, m.DiameterMm, m.Quantity, m.BarLengthMm)).ToList();
        }

        /// <summary>Measures every rebar in the wanted scope: length, host category and bar diameter.</summary>
        internal static List<Measured> Measure(Document doc, int scope, ICollection<ElementId> selection) {
            // Rebar and RebarInSystem are collected separately and concatenated, so bars inside
            // area and path reinforcement systems are counted alongside standalone rebar.
            IEnumerable<Element> rebar = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).WhereElementIsNotElementType().ToElements()
                .Concat(new FilteredElementCollector(doc).OfClass(typeof(RebarInSystem)).WhereElementIsNotElementType().ToElements());
            // Scope 1 keeps rebar that is selected itself or whose host is selected. Scope 2 keeps
            // only rebar carrying a sync tag, and scope 0 keeps everything.
            if (scope == 1) {
                var ids = selection.ToHashSet();
                rebar = rebar.Where(r => ids.Contains(r.Id) || ids.Contains(HostId(r)));
            } else if (scope == 2) {
                rebar = rebar.Where(r => SyncTags.Read(r) != null);
            }

            var sets = new List<Measured>();
            foreach (Element element in rebar) {
                int quantity;
                double totalFt;
                if (element is Rebar bar) {
                    quantity = bar.Quantity;
                    totalFt = bar.TotalLength;
                } else if (element is RebarInSystem system) {
                    quantity = system.Quantity;
                    totalFt = system.TotalLength;
                } else {
                    continue;
                }
                // Empty or zero-length sets are skipped here, which also keeps the per-bar
                // division below from dividing by zero.
                if (quantity <= 0 || totalFt <= 0) {
                    continue;
                }
                if (!(doc.GetElement(element.GetTypeId()) is RebarBarType barType)) {
                    continue;
                }

                // Rounding the diameter to 0.1 mm keeps tiny unit-conversion differences from
                // splitting one bar size into several groups.
                double diameterMm = UnitUtils.ConvertFromInternalUnits(barType.BarNominalDiameter, UnitTypeId.Millimeters);
                // TotalLength covers the whole set, so dividing by the count gives an average: 10
                // bars totalling about 98.43 ft (30000 mm) give 3000 mm each. Sets with varying
                // lengths are therefore treated as equal bars.
                double barLengthMm = UnitUtils.ConvertFromInternalUnits(totalFt, UnitTypeId.Millimeters) / quantity;
                // An invalid host id finds no element, so the category is null and the set is
                // labelled "(no host)" and classed as "Other".
                Category host = doc.GetElement(HostId(element))?.Category;

                string hostKind;
                switch (host?.BuiltInCategory) {
                    case BuiltInCategory.OST_Walls: hostKind = "Wall"; break;
                    case BuiltInCategory.OST_Floors: hostKind = "Slab"; break;
                    case BuiltInCategory.OST_StructuralColumns: hostKind = "Column"; break;
                    case BuiltInCategory.OST_StructuralFraming: hostKind = "Beam"; break;
                    case BuiltInCategory.OST_StructuralFoundation: hostKind = "Foundation"; break;
                    default: hostKind = "Other"; break;
                }
                // A missing shape parameter or shape element gives the placeholder "—" instead of
                // failing.
                string shapeName = doc.GetElement(element.get_Parameter(BuiltInParameter.REBAR_ELEM_BAR_SHAPE)?.AsElementId() ?? ElementId.InvalidElementId)?.Name ?? "—";
                sets.Add(new Measured(element, host?.Name ?? "(no host)", barType.Name, Math.Round(diameterMm, 1), shapeName, quantity, barLengthMm, hostKind));
            }
            return sets;
        }

        /// <summary>
        /// Any element that is neither Rebar nor RebarInSystem has no host and yields
        /// InvalidElementId.
        /// </summary>
        internal static ElementId HostId(Element element) => element is Rebar bar ? bar.GetHostId() : (element is RebarInSystem system ? system.GetHostId() : ElementId.InvalidElementId);

        private static string Csv(string project, double stockMm, double lapFactor, IEnumerable<(string Host, double DiameterMm, int Bars, double LengthM)> byHost, IEnumerable<(double DiameterMm, int Bars, RebarCutting.Plan Plan, double KgPerM)> byDiameter) {
            // Numbers use the invariant culture so the decimal sign is always a dot and never
            // collides with the comma separator.
            string N(double value, string format) => value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
            // Every text field is quoted, and inner quotes are doubled: He said "x" becomes "He
            // said ""x""".
            string Q(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{Q("Project")},{Q(project)}");
            sb.AppendLine($"{Q("Created")},{Q(DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))}");
            sb.AppendLine($"{Q("Stock length (m)")},{N(stockMm / 1000.0, "0")},{Q("Lap (x d)")},{N(lapFactor, "0.##")}");
            sb.AppendLine();
            sb.AppendLine("Host category,Diameter (mm),Bars,Length (m),kg/m,Weight (kg)");
            // Weights in this table are net, length times kg/m with no laps or offcuts. Only the
            // diameter table below shows ordered quantities.
            foreach (var (host, diameter, bars, lengthM) in byHost) {
                double kgPerM = RebarCutting.KgPerMetre(diameter);
                sb.AppendLine($"{Q(host)},{N(diameter, "0.#")},{bars},{N(lengthM, "0.00")},{N(kgPerM, "0.000")},{N(lengthM * kgPerM, "0.0")}");
            }
            sb.AppendLine();
            sb.AppendLine("Diameter (mm),Bars,Net length (m),Lap length (m),Laps,Stock bars,Ordered length (m),Waste (%),Net weight (kg),Ordered weight (kg)");
            foreach (var (diameter, bars, plan, kgPerM) in byDiameter) {
                sb.AppendLine($"{N(diameter, "0.#")},{bars},{N(plan.NetMm / 1000.0, "0.00")},{N(plan.LapMm / 1000.0, "0.00")},{plan.Laps},{plan.StockBars},{N(plan.OrderedMm / 1000.0, "0.00")},{N(plan.WastePercent, "0.0")},{N(plan.NetMm / 1000.0 * kgPerM, "0.0")},{N(plan.OrderedMm / 1000.0 * kgPerM, "0.0")}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Quantity and BarLengthMm describe one set: Quantity bars, each with the average length
        /// measured in Measure.
        /// </summary>
        private sealed record BarSet(string Host, string BarType, double DiameterMm, int Quantity, double BarLengthMm);

        /// <summary>One counted rebar set measured for the Rebar Quantity Report.</summary>
        internal sealed record Measured(Element Element, string Host, string BarType, double DiameterMm, string Shape, int Quantity, double BarLengthMm, string HostKind);
    }
}
