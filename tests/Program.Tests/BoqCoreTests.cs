/*
 * Tests the BOQ core without Revit or a server. It covers the remembered work mode, the report
 * builder and its CSV export, scope filtering, settings loading from file and environment, and the
 * JSON parser's failure. TestFolder points AppPaths into a temporary directory, so the mode and
 * settings files written here land in dir.Dir. Environment variables are process-wide, so the
 * settings test removes all three in finally.
 */
using System.IO;
using System.Text;
using BrateRix.Revit.Core;

namespace Program.Tests;

[Collection("Console")]
public class BoqCoreTests
{
    /// <summary>
    /// Builds one model sample. Area and length default to null, so a sample can carry no measure
    /// at all.
    /// </summary>
    private static ElementSample S(string code, string scope, string name = "E", double? area = null, double? length = null) =>
        new() { Code = code, WorkScope = scope, Name = name, AreaSqm = area, LengthM = length };

    [Fact]
    public void J5_SetWorkMode_IsRememberedInBoqModeFile()
    {
        using var dir = new TestFolder();
        WorkMode.SetCurrent(WorkMode.General);
        // The mode is stored as its key in plain text, with no line break.
        Assert.Equal("GENERAL", File.ReadAllText(Path.Combine(dir.Dir, "boq_mode.txt")));
        Assert.Same(WorkMode.General, WorkMode.Current);

        // A legacy integer flag (or any unknown text) falls back to the default mode.
        File.WriteAllText(AppPaths.WorkModeFile, "1");
        Assert.Same(WorkMode.Project, WorkMode.Current);
    }

    [Fact]
    public void J7_ExportExcel_WritesBannerHeaderRowsAndGrandTotal()
    {
        using var dir = new TestFolder();
        // Only the two PROJECT-scope rows survive: the empty scope counts as PROJECT, and Beam Y
        // is GENERAL, so it is dropped.
        var samples = new[]
        {
            S("A-01", "PROJECT", area: 12.5), S("A-01", "", area: null),   // one wall lacks its area
            S("B-02", "PROJECT", "Beam X", length: 3), S("B-02", "GENERAL", "Beam Y", length: 9),
        };
        // The price item's unit m2 wins over the catalog's unit for A-01. B-02 has no price, so
        // its unit comes from the catalog.
        var prices = new[] { new PriceItem { ItemCode = "A-01", Unit = "m2", Description = "Wall, \"plaster\"", MaterialUnitCost = 100, LaborUnitCost = 50 } };
        var catalog = new[] { new BoqTemplateItem { Code = "A-01", Unit = "ชิ้น" }, new BoqTemplateItem { Code = "B-02", Unit = "m" } };

        // A-01 measures only 12.5 m2, yet its row shows 13.50 and a review note, so the area-less
        // sample still adds to the quantity. Amounts: 13.5 × 100 = 1350, 13.5 × 50 = 675, total
        // 2025.
        BoqReport report = ReportBuilder.Build(samples, prices, catalog, WorkMode.Project.Key);
        // The file name is derived from the mode's price source.
        string path = Path.Combine(dir.Dir, BoqCsvExporter.DefaultFileName(WorkMode.Project.PriceSource));
        BoqCsvExporter.Save(path, report, WorkMode.Project);

        // The file starts with the UTF-8 byte-order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
        // The banner line comes first, then the header. Fields with commas or quotes are wrapped
        // in quotes, with inner quotes doubled. Unpriced rows show zero prices. A blank line
        // separates the grand total row.
        Assert.Equal(
            "Work Mode: " + WorkMode.Project.Label + " | Price Source: CONTRACT\n" +
            "No,Code,Name,Quantity,Unit,Material Unit Price,Material Amount,Labor Unit Price,Labor Amount,Total Amount,Note\n" +
            "1,A-01,\"Wall, \"\"plaster\"\"\",13.50,m2,100.00,1350.00,50.00,675.00,2025.00," + ReportBuilder.NoteNeedsReview + "\n" +
            "2,B-02,Beam X,3.00,m,0.00,0.00,0.00,0.00,0.00," + ReportBuilder.NoteUnpriced + "\n" +
            "\n,,,,,,,,Grand Total,2025.00,\n",
            File.ReadAllText(path, Encoding.UTF8));
        Assert.Equal((1, 1), (report.UnpricedCount, report.NeedsReviewCount));
    }

    [Theory]
    [InlineData("PROJECT", 2)]
    [InlineData("GENERAL", 1)]
    [InlineData(null, 3)]
    public void ReportBuilder_FiltersByScope_EmptyScopeIsProject_UnknownUnitCounts(string? scope, double qty)
    {
        // Each sample has an area of 5 and a different scope: GENERAL, empty and null.
        var samples = new[] { S("C", "GENERAL", area: 5), S("C", "", area: 5), S("C", null, area: 5) };
        // With no prices or catalog, the unit falls back to DefaultUnit and the quantity counts
        // elements, ignoring the area. PROJECT takes the empty and null scopes (2), GENERAL takes
        // one, and a null filter takes all three.
        ReportRow row = Assert.Single(ReportBuilder.Build(samples, null, null, scope).Rows);
        Assert.Equal((qty, ReportBuilder.DefaultUnit, false), (row.Quantity, row.Unit, row.NeedsReview));
    }

    [Theory]
    [InlineData(null, null, null, null, "CLOUD", BoqSettings.DefaultApiBaseUrl, "")]
    [InlineData("{\"licenseKey\":\" K1 \",\"apiBaseUrl\":\"http://127.0.0.1:8000/\"}", null, null, null, "LEGACY", "http://127.0.0.1:8000", "K1")]
    [InlineData("{\"licenseKey\":\"K1\",\"dataSource\":\"CLOUD\"}", "http://127.0.0.1:9000", "K2", null, "CLOUD", "http://127.0.0.1:9000", "K2")]
    [InlineData("{\"dataSource\":\"LEGACY\"}", null, null, "cloudy", "CLOUD", BoqSettings.DefaultApiBaseUrl, "")]
    [InlineData("{not json", null, null, "legacy", "LEGACY", BoqSettings.DefaultApiBaseUrl, "")]
    public void BoqSettings_Load_FileThenEnvironment_DefaultsToCloud(string? file, string? envUrl, string? envKey, string? envSource,
        string source, string url, string key)
    {
        using var dir = new TestFolder();
        // In the null case no settings file exists, so only defaults and environment apply.
        if (file != null) File.WriteAllText(AppPaths.SettingsFile, file);
        try
        {
            // Setting null removes the variable, so the cases do not leak into each other.
            Environment.SetEnvironmentVariable("DALNEVEX_BOQ_API_URL", envUrl);
            Environment.SetEnvironmentVariable("DALNEVEX_BOQ_LICENSE_KEY", envKey);
            Environment.SetEnvironmentVariable("DALNEVEX_BOQ_SOURCE", envSource);
            // Traced by row. With no file, the settings are CLOUD with the default URL. A key with
            // no dataSource gives LEGACY, a trimmed key and the URL without its slash. Environment
            // URL and key override the file. An unrecognised source "cloudy" still yields CLOUD. A
            // broken file is ignored and "legacy" is read case-insensitively.
            BoqSettings s = BoqSettings.Load();
            Assert.Equal((source, url, key), (s.DataSource, s.ApiBaseUrl, s.LicenseKey));
        }
        finally
        {
            // The variables are process-wide, so they are cleared even when an assertion fails.
            foreach (string v in new[] { "DALNEVEX_BOQ_API_URL", "DALNEVEX_BOQ_LICENSE_KEY", "DALNEVEX_BOQ_SOURCE" })
                Environment.SetEnvironmentVariable(v, null);
        }
    }

    [Fact]
    public void MiniJson_BadDocument_ThrowsFormatException()
    {
        // The closing brace is missing, which must raise FormatException rather than return a
        // partial object.
        Assert.Throws<FormatException>(() => MiniJson.Parse("{\"a\":1"));
    }
}
