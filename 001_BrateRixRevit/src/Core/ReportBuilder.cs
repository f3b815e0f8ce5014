/*
 * Turns per-element samples into numbered BOQ report rows. Each sample that has a code and matches
 * the work scope is bucketed by code. Its quantity is the area, length or volume value that the
 * item's unit calls for, or one piece for count units. A code's unit comes from its price item
 * first, then from the catalog, then from the default count unit. Buckets are priced from the
 * price list in ordinal code order. The report keeps the grand total and the counts of unpriced
 * and review-flagged rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// Pure aggregation of per-element quantities into an ปร.4-style report. No Revit API and no
    /// UI, so it is unit-testable.
    /// </summary>
    public static class ReportBuilder
    {
        public const string DefaultUnit = "ชิ้น";
        public const string NoteUnpriced = "ยังไม่ตั้งราคา";
        public const string NoteNeedsReview = "ไม่พบพารามิเตอร์ปริมาณ - ตรวจสอบ";

        // ตัวคูณ Revit (ภายใน) -> หน่วย SI ของ BOQ
        public const double FtToM = 0.3048;
        /// <summary>
        /// 0.3048 squared, the square-foot to square-metre factor.
        /// </summary>
        public const double SqftToSqm = 0.09290304;
        public const double CuftToCum = 0.0283168;

        /// <summary>
        /// NormalizeUnit lowercases and trims units before they are matched, so entries here must
        /// be lowercase; a price unit of "M2 " still matches "m2".
        /// </summary>
        private static readonly HashSet<string> AreaUnits = new HashSet<string>(StringComparer.Ordinal)
        { "sq.m", "ตร.ม.", "sqm", "m2", "m²" };
        private static readonly HashSet<string> LengthUnits = new HashSet<string>(StringComparer.Ordinal)
        { "m", "ม.", "lm" };
        private static readonly HashSet<string> VolumeUnits = new HashSet<string>(StringComparer.Ordinal)
        { "cu.m", "ลบ.ม.", "cum", "m3", "m³" };

        /// <summary>
        /// Null becomes the empty string, which is in no set and so counts as Count.
        /// </summary>
        public static string NormalizeUnit(string unit) => (unit ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// Any unit outside the three sets, including DefaultUnit, is a Count unit.
        /// </summary>
        public static QuantityKind KindOf(string unit)
        {
            string u = NormalizeUnit(unit);
            if (AreaUnits.Contains(u)) return QuantityKind.Area;
            if (LengthUnits.Contains(u)) return QuantityKind.Length;
            if (VolumeUnits.Contains(u)) return QuantityKind.Volume;
            return QuantityKind.Count;
        }

        /// <summary>
        /// Contribution `e` makes to a bucket with the given unit, plus whether it was missing
        /// the parameter that unit needs (-> caller should flag ตรวจสอบ).
        /// </summary>
        public static (double qty, bool missing) QuantityOf(ElementSample e, string unit)
        {
            // Example: unit "m3" with VolumeCum 2.5 gives (2.5, false), while the same unit with
            // no volume gives (1.0, true), so the element still adds one and flags its row.
            switch (KindOf(unit))
            {
                case QuantityKind.Area:   return e.AreaSqm.HasValue    ? (e.AreaSqm.Value,    false) : (1.0, true);
                case QuantityKind.Length: return e.LengthM.HasValue    ? (e.LengthM.Value,    false) : (1.0, true);
                case QuantityKind.Volume: return e.VolumeCum.HasValue  ? (e.VolumeCum.Value,  false) : (1.0, true);
                default:                  return (1.0, false); // Count
            }
        }

        /// <summary>
        /// When <paramref name="workScope"/> is non-null, only count elements tagged with that
        /// scope -- an element with an empty/missing <c>BOQ_WorkScope</c> is treated as PROJECT.
        /// Null = no scope filter.
        /// </summary>
        public static bool MatchesScope(ElementSample e, string workScope)
        {
            if (workScope == null) return true;
            // Example: with workScope "PROJECT", an element with an empty WorkScope matches and
            // one tagged "GENERAL" does not; the comparison is case-sensitive.
            return (string.IsNullOrEmpty(e.WorkScope) ? "PROJECT" : e.WorkScope) == workScope;
        }

        /// <param name="samples">elements already collected from the model</param>
        /// <param name="prices">active price list</param>
        /// <param name="catalog">full BOQ master, used only to find the unit of items that have no price</param>
        public static BoqReport Build(IEnumerable<ElementSample> samples, IEnumerable<PriceItem> prices,
                                      IEnumerable<BoqTemplateItem> catalog, string workScope)
        {
            // Entries without a code are ignored, and a repeated code keeps the last entry seen;
            // the price dictionary below works the same way.
            var unitByCode = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in catalog ?? Enumerable.Empty<BoqTemplateItem>())
                if (!string.IsNullOrEmpty(c.Code)) unitByCode[c.Code] = c.Unit;

            var priceByCode = new Dictionary<string, PriceItem>(StringComparer.Ordinal);
            foreach (var p in prices ?? Enumerable.Empty<PriceItem>())
                if (!string.IsNullOrEmpty(p.ItemCode)) priceByCode[p.ItemCode] = p;

            var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
            foreach (var e in samples)
            {
                // Samples without a code never reach the report, and out-of-scope samples are
                // dropped before any unit lookup.
                if (string.IsNullOrEmpty(e.Code)) continue;
                if (!MatchesScope(e, workScope)) continue;

                PriceItem price = priceByCode.TryGetValue(e.Code, out var pr) ? pr : null;
                string unit;
                // A price item's unit is used even when it is null or empty; KindOf then treats it
                // as Count, and the row later shows DefaultUnit.
                if (price != null) unit = price.Unit;
                else if (!unitByCode.TryGetValue(e.Code, out unit)) unit = DefaultUnit;

                var (qty, missing) = QuantityOf(e, unit);
                if (!groups.TryGetValue(e.Code, out Group g))
                {
                    // A bucket's unit is fixed by its first sample, and every sample of a code
                    // resolves to the same unit because the lookup depends only on the code.
                    g = new Group { Unit = unit };
                    groups[e.Code] = g;
                }
                g.Quantity += qty;
                // SampleNames is a set, so a repeated element name appears once in the fallback
                // row name.
                if (!string.IsNullOrEmpty(e.Name)) g.SampleNames.Add(e.Name);
                if (missing) g.NeedsReview = true;
            }

            var report = new BoqReport();
            int i = 0;
            // Ordinal ordering keeps row numbers the same whatever order the samples arrived in.
            foreach (var kv in groups.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string code = kv.Key;
                var g = kv.Value;
                priceByCode.TryGetValue(code, out var price);

                string unit = string.IsNullOrEmpty(g.Unit) ? DefaultUnit : g.Unit;
                bool unpriced = price == null;
                // Unpriced rows keep their quantity but get zero prices and amounts, so they add
                // nothing to GrandTotal.
                double matUnit = unpriced ? 0 : price.MaterialUnitCost;
                double labUnit = unpriced ? 0 : price.LaborUnitCost;
                // Example: quantity 12.5 with material 100 and labor 40 per unit gives 1250 plus
                // 500, a total of 1750.
                double materialTotal = g.Quantity * matUnit;
                double laborTotal = g.Quantity * labUnit;
                double total = materialTotal + laborTotal;
                report.GrandTotal += total;

                // The unpriced note wins. A row that is both unpriced and flagged shows only that
                // note, yet it is still counted in NeedsReviewCount.
                string note = unpriced ? NoteUnpriced : (g.NeedsReview ? NoteNeedsReview : "");

                string name;
                if (price != null && !string.IsNullOrEmpty(price.Description))
                    name = price.Description;
                else
                {
                    // The fallback name takes the first two distinct names in ordinal order and
                    // appends ", ..." when there are more; names {C, A, B} give "A, B, ...", and
                    // no names give an empty name.
                    var names = g.SampleNames.OrderBy(n => n, StringComparer.Ordinal).ToList();
                    name = string.Join(", ", names.Take(2));
                    if (names.Count > 2) name += ", ...";
                }

                i++;
                report.Rows.Add(new ReportRow
                {
                    No = i,
                    Code = code,
                    Name = name,
                    Description = $"[{code}] {name}",
                    Quantity = g.Quantity,
                    Unit = unit,
                    NeedsReview = g.NeedsReview,
                    MaterialUnitPrice = matUnit,
                    MaterialAmount = materialTotal,
                    LaborUnitPrice = labUnit,
                    LaborAmount = laborTotal,
                    TotalAmount = total,
                    IsUnpriced = unpriced,
                    Note = note
                });

                if (unpriced) report.UnpricedCount++;
                if (g.NeedsReview) report.NeedsReviewCount++;
            }
            return report;
        }

        /// <summary>
        /// Mutable accumulator for one code: summed quantity, review flag, unit from the first
        /// sample, and the distinct element names seen.
        /// </summary>
        private sealed class Group
        {
            public double Quantity;
            public bool NeedsReview;
            public string Unit;
            public readonly HashSet<string> SampleNames = new HashSet<string>(StringComparer.Ordinal);
        }
    }
}
