using System.Collections.Generic;

namespace BrateRix.Revit.Core
{
    /// <summary>The ปร.4 report: one row per item code and the totals.</summary>
    public sealed class BoqReport
    {
        public List<ReportRow> Rows { get; } = new List<ReportRow>();
        public double GrandTotal { get; set; }
        /// <summary>Rows whose code has no price in the active price source.</summary>
        public int UnpricedCount { get; set; }
        /// <summary>Rows where some element lacked the quantity parameter its unit needs.</summary>
        public int NeedsReviewCount { get; set; }
    }

    /// <summary>One report line: an item code with its summed quantity, rates and amounts.</summary>
    public sealed class ReportRow
    {
        public int No { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>"[code] name", as printed.</summary>
        public string Description { get; set; }
        public double Quantity { get; set; }
        public string Unit { get; set; }
        public bool NeedsReview { get; set; }
        public double MaterialUnitPrice { get; set; }
        public double MaterialAmount { get; set; }
        public double LaborUnitPrice { get; set; }
        public double LaborAmount { get; set; }
        public double TotalAmount { get; set; }
        public bool IsUnpriced { get; set; }
        public string Note { get; set; }
    }
}
