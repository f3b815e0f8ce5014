using System.Text;

namespace TalvoLix;

/// <summary>
/// Unit rates for the project — material + labour per cost code, read from a user-editable
/// CSV table.
///
/// Code pattern:
///   CONC-{ELEMENT}, FORM-{ELEMENT}, REBAR-RB{Ø}, REBAR-DB{Ø}, REBAR-ANY
///   ELEMENT ∈ {COLUMN,BEAM,SLAB,FOUNDATION,WALL}
/// </summary>
internal static class UnitRates
{
    public sealed record Rate(string Code, string Description, string Unit, double Material, double Labour)
    {
        public double Total => Material + Labour;
    }

    /// <summary>
    /// Accepts CR, LF or CRLF line endings and a leading UTF-8 BOM, uses ';' as separator
    /// when a row has ';' but no ',', and otherwise ','. Fields are trimmed and code
    /// matching ignores case. Rates use '.' as decimal point.
    /// </summary>
    public static Dictionary<string, Rate> Parse(string csv, out List<string> problems)
    {
        problems = [];
        var map = new Dictionary<string, Rate>(StringComparer.OrdinalIgnoreCase);
        var lineNo = 0;
        // Rows are numbered from 1, counting blank and comment lines, so problem messages match
        // the line a user sees in an editor.
        foreach (var raw in csv.Split('\n'))   // split on LF; the trim strips any CR left behind
        {
            lineNo++;
            // The BOM is stripped on every line, not just the first. Trim runs first, so a CR left
            // by a CRLF ending is already gone.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The separator is chosen per row, so one file can mix ';' rows and ',' rows.
            var parts = Split(line, line.Contains(';') && !line.Contains(',') ? ';' : ',');
            // Only the first physical line is checked for a header.
            if (lineNo == 1 && parts.Length > 0 && parts[0].Equals("Code", StringComparison.OrdinalIgnoreCase))
                continue;                                              // header row
            // Rows with more than five columns are accepted, and the extra columns are ignored.
            if (parts.Length < 5) { problems.Add($"Row {lineNo}: expected 5 columns"); continue; }
            if (!double.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var m)
                || !double.TryParse(parts[4], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var l))
            { problems.Add($"Row {lineNo}: rates must be numbers (use . as decimal point)"); continue; }
            // A code that repeats is replaced by its last row, whatever its case, with no problem
            // reported.
            map[parts[0]] = new Rate(parts[0], parts[1], parts[2], m, l);
        }
        return map;
    }

    private static string[] Split(string line, char separator)
    {
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Inside quotes, a doubled quote gives one literal quote. For example, "a""b"
                // gives a"b.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else                                                      quoted = !quoted;
                continue;
            }
            // A separator inside quotes stays part of the field. Quote characters are never kept,
            // and unbalanced quotes just run to the end of the line.
            if (ch == separator && !quoted) { parts.Add(cur.ToString().Trim()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        parts.Add(cur.ToString().Trim());
        return [.. parts];
    }

    /// <summary>Blank comma-separated template: a header row and one zero-rate row per code,
    /// with CRLF line endings.</summary>
    public static string Template()
    {
        var text = new System.Text.StringBuilder();
        text.Append("Code,Description,Unit,Material rate,Labour rate\r\n");
        foreach (var e in new[] { "COLUMN", "BEAM", "SLAB", "FOUNDATION", "WALL" })
        { text.Append($"CONC-{e},Concrete {e.ToLowerInvariant()},m3,0,0\r\n"); text.Append($"FORM-{e},Formwork {e.ToLowerInvariant()},m2,0,0\r\n"); }
        // Ø6 and Ø9 give REBAR-RB6 and REBAR-RB9. The other sizes give REBAR-DB codes.
        foreach (var d in new[] { 6, 9, 10, 12, 16, 20, 25, 28, 32 }) text.Append($"{RebarCode(d)},Rebar Ø{d},kg,0,0\r\n");
        text.Append("REBAR-ANY,Rebar (any size without its own rate),kg,0,0\r\n");
        return text.ToString();
    }

    // Ø6 and Ø9 -> REBAR-RB (round bar), any other diameter -> REBAR-DB (deformed bar); the rounded diameter follows.
    public static string RebarCode(double diameterMm) =>
        (Math.Round(diameterMm) is 6 or 9 ? "REBAR-RB" : "REBAR-DB") + Math.Round(diameterMm).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
