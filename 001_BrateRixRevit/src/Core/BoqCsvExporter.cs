using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrateRix.Revit.Core
{
    /// <summary>
    /// BOQ CSV export: a one-line "Work Mode / Price Source" banner, the column header,
    /// one row per report row with rates and amounts as plain "0.00", then a "Grand Total" row.
    /// Nodata rows carry their Note in the last column. Numbers use two decimals, invariant culture.
    /// </summary>
    public static class BoqCsvExporter
    {
        /// <summary>Column header.</summary>
        public static readonly string[] Header =
        {
            "No", "Code", "Name", "Quantity", "Unit",
            "Material Unit Price", "Material Amount",
            "Labor Unit Price", "Labor Amount",
            "Total Amount", "Note"
        };

        /// <summary>The saved file name: <c>BOQ_Export_&lt;source&gt;.csv</c>.</summary>
        public static string DefaultFileName(string priceSource)
        {
            // The price source goes into the name unchanged, so any character invalid in file
            // names is kept.
            return "BOQ_Export_" + priceSource + ".csv";
        }

        /// <summary>Render the report as CSV text.</summary>
        public static string ToCsv(BoqReport report, WorkMode mode)
        {
            var sb = new StringBuilder();

            // The banner is a single quoted field whenever the mode label or source contains a
            // comma.
            WriteRow(sb, new[] { "Work Mode: " + mode.Label + " | Price Source: " + mode.PriceSource });
            WriteRow(sb, Header);

            foreach (ReportRow row in report.Rows)
            {
                WriteRow(sb, new[]
                {
                    row.No.ToString(CultureInfo.InvariantCulture),
                    row.Code,
                    row.Name,
                    F(row.Quantity),
                    row.Unit,
                    F(row.MaterialUnitPrice),
                    F(row.MaterialAmount),
                    F(row.LaborUnitPrice),
                    F(row.LaborAmount),
                    F(row.TotalAmount),
                    row.Note ?? ""
                });
            }

            // An empty field list writes only a newline, giving a blank line before the total.
            WriteRow(sb, new string[0]);
            // Eleven fields line up with Header, putting the label under Labor Amount and the
            // value under Total Amount.
            WriteRow(sb, new[] { "", "", "", "", "", "", "", "", "Grand Total", F(report.GrandTotal), "" });
            return sb.ToString();
        }

        /// <summary>Write the CSV (UTF-8 with BOM) at <paramref name="path"/>, overwriting.</summary>
        public static void Save(string path, BoqReport report, WorkMode mode)
        {
            // The BOM lets Excel detect UTF-8 so Thai text opens correctly.
            File.WriteAllText(path, ToCsv(report, mode), new UTF8Encoding(true));
        }

        private static string F(double v)
        {
            // Invariant culture always uses a dot, so 1234.5 becomes 1234.50 with no thousands
            // separator that would add a comma.
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static void WriteRow(StringBuilder sb, System.Collections.Generic.IList<string> fields)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (i > 0)
                    sb.Append(',');
                sb.Append(Quote(fields[i] ?? ""));
            }
            // Rows end with LF only, not the CRLF RFC 4180 names.
            sb.Append('\n');
        }

        /// <summary>RFC 4180: quote when a field contains a comma, quote or line break.</summary>
        private static string Quote(string s)
        {
            if (s.IndexOf(',') < 0 && s.IndexOf('"') < 0 && s.IndexOf('\n') < 0 && s.IndexOf('\r') < 0)
                return s;
            // Inner quotes are doubled, so a"b becomes "a""b".
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
