/*
 * Turns a finished BoqReport into one self-contained HTML page in the ปร.4 layout. The page has a
 * styled head, a title naming the work mode's label and price source, a two-level column header,
 * one table row per report row in list order, and a footer with the grand total. Every number
 * passes through N, so it prints the same under any culture. Every piece of text from the rows or
 * the mode passes through E before it enters the markup. Nothing is kept between calls.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace BrateRix.Revit.Core
{
    /// <summary>The ปร.4 bill of quantities as one HTML page (UTF-8, for the report window and printing).</summary>
    public static class Por4Html
    {
        /// <summary>Money and quantities: two decimals with thousands separators, whatever the user's culture.</summary>
        public static string N(double value)
        {
            // For example, 1234.5 prints as "1,234.50" and 0 as "0.00". The invariant culture
            // keeps the comma as the group separator and the dot as the decimal mark, even where
            // the Windows locale swaps them.
            return value.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Build reads report.Rows, report.GrandTotal, mode.Label and mode.PriceSource directly, so
        /// both arguments must be non-null. An empty Rows list still gives a valid page with only
        /// the header and the total line.
        /// </summary>
        public static string Build(BoqReport report, WorkMode mode)
        {
            var sb = new StringBuilder();
            // The X-UA-Compatible tag only matters to an Internet Explorer based renderer, where
            // it selects the newest document mode. The @page rule asks the printer for A4
            // landscape, and tr.warn shades flagged rows.
            sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">")
              .Append("<title>รายงาน BOQ (แบบ ปร.4)</title><style>")
              .Append("body{font-family:Tahoma,'Segoe UI',sans-serif;font-size:13px;color:#2C3E50;margin:16px}")
              .Append("h1{font-size:18px;margin:0 0 4px}p{margin:0 0 12px;color:#7F8C8D}")
              .Append("table{border-collapse:collapse;width:100%}th,td{border:1px solid #BDC3C7;padding:4px 6px}")
              .Append("th{background:#ECF0F1}td.n{text-align:right;white-space:nowrap}tr.warn td{background:#FDF2E9}")
              .Append("tfoot td{font-weight:bold;background:#ECF0F1}@page{size:A4 landscape}")
              .Append("</style></head><body>\n");
            sb.Append("<h1>รายงาน BOQ (แบบ ปร.4)</h1><p>ฐานราคา: ").Append(E(mode.Label))
              .Append(" (").Append(E(mode.PriceSource)).Append(")</p>\n");
            // The header spans two rows. The material and labour headings each cover two
            // second-row columns, unit price and amount, so every body row must have exactly ten
            // cells.
            sb.Append("<table><thead><tr><th rowspan=\"2\">ลำดับ</th><th rowspan=\"2\">รายการ</th><th rowspan=\"2\">จำนวน</th>")
              .Append("<th rowspan=\"2\">หน่วย</th><th colspan=\"2\">ค่าวัสดุ</th><th colspan=\"2\">ค่าแรงงาน</th>")
              .Append("<th rowspan=\"2\">รวมค่าวัสดุและค่าแรงงาน</th><th rowspan=\"2\">หมายเหตุ</th></tr>")
              .Append("<tr><th>ราคาต่อหน่วย</th><th>จำนวนเงิน</th><th>ราคาต่อหน่วย</th><th>จำนวนเงิน</th></tr></thead><tbody>\n");
            foreach (ReportRow r in report.Rows)
            {
                // A row is shaded when it is unpriced or needs review, so both kinds of gap stand
                // out on paper. The first cell prints r.No as stored, not the loop position.
                sb.Append(r.IsUnpriced || r.NeedsReview ? "<tr class=\"warn\">" : "<tr>")
                  .Append("<td class=\"n\">").Append(r.No).Append("</td>")
                  .Append("<td>").Append(E(r.Description)).Append("</td>")
                  .Append("<td class=\"n\">").Append(N(r.Quantity)).Append("</td>")
                  .Append("<td>").Append(E(r.Unit)).Append("</td>")
                  .Append("<td class=\"n\">").Append(N(r.MaterialUnitPrice)).Append("</td>")
                  .Append("<td class=\"n\">").Append(N(r.MaterialAmount)).Append("</td>")
                  .Append("<td class=\"n\">").Append(N(r.LaborUnitPrice)).Append("</td>")
                  .Append("<td class=\"n\">").Append(N(r.LaborAmount)).Append("</td>")
                  .Append("<td class=\"n\">").Append(N(r.TotalAmount)).Append("</td>")
                  .Append("<td>").Append(E(r.Note)).Append("</td></tr>\n");
            }
            // colspan 8 spreads the label across the first eight columns, so the grand total lands
            // under the combined-amount column and an empty note cell closes the ten. GrandTotal
            // is printed as given; it is not re-summed from the rows.
            sb.Append("</tbody><tfoot><tr><td colspan=\"8\">รวมทั้งสิ้น</td><td class=\"n\">").Append(N(report.GrandTotal))
              .Append("</td><td></td></tr></tfoot></table>\n</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Null text becomes an empty cell. HtmlEncode escapes characters such as &lt;, &gt; and
        /// &amp;, so a description or note cannot change the markup.
        /// </summary>
        private static string E(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }
    }
}
