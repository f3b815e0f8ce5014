using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using BoqServer;
using BrateRix.Revit;
using BrateRix.Revit.Commands;
using BrateRix.Revit.Core;
using BrateRix.Revit.RevitIntegration;
using BrateRix.Revit.UI;

namespace Program.Tests;

/// <summary>001's BOQ commands on a stand-in model. Their windows need WPF, so each test starts at the code the
/// window's result feeds (private or internal there, reached by reflection).</summary>
[Collection("Console")]
public class BoqJobsTests
{
    /// <summary>
    /// This is the family-and-type name used both to find the beam symbol and as the tree's group
    /// key.
    /// </summary>
    private const string Beam = "Concrete-Rectangular Beam: 250 x 500mm";
    /// <summary>
    /// This line is 10 feet long along X, since Revit's internal length unit is the foot.
    /// </summary>
    private static readonly Line X10 = Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0));

    /// <summary>
    /// Only static methods are searched, which is why Invoke can be given a null target. The type
    /// is looked up in the commands namespace of CommandBase's assembly.
    /// </summary>
    private static object Call(string type, string method, params object[] args) =>
        typeof(CommandBase).Assembly.GetType("BrateRix.Revit.Commands." + type)
            .GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    /// <summary>A new project with a wall, a beam and a pipe, each 10 ft long.</summary>
    private static (Document, Wall, FamilyInstance, MEPCurve) Model()
    {
        var doc = new Document();
        Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        FamilySymbol beamType = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .First(s => s.FamilyName + ": " + s.Name == Beam);
        // Revit requires a family symbol to be activated before instances of it are placed.
        beamType.Activate();
        // The wall is 10 feet high and non-structural. The pipe has diameter 0.5 and follows the
        // same line.
        return (doc, Wall.Create(doc, X10, level.Id, 10, false), doc.Create.NewFamilyInstance(X10, beamType, level, StructuralType.Beam),
            MEPCurve.Create(doc, BuiltInCategory.OST_PipeCurves, X10, 0.5, level.Id));
    }

    [Fact]
    public void J1_BoqRibbon_ManifestNamesTheApplicationInTheAddinsBrateRixFolder()
    {
        // The manifest is read from the test output folder, where it is copied beside the
        // binaries.
        XElement addIn = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrateRix.Revit.addin")).Root.Element("AddIn");
        Assert.Equal(("Application", @"BrateRix\BrateRix.Revit.dll"), ((string)addIn.Attribute("Type"), (string)addIn.Element("Assembly")));
        // The true argument makes a wrong FullClassName throw here instead of returning null.
        Type app = typeof(App).Assembly.GetType((string)addIn.Element("FullClassName"), true);
        Assert.True(typeof(Autodesk.Revit.UI.IExternalApplication).IsAssignableFrom(app));
    }

    [Fact]
    public void J2_ApplyBoqCode_TreeIsFamilyTypeByCategory_WritesGoToWritableInstanceElseTypeParameters()
    {
        var (doc, wall, beam, pipe) = Model();
        // The three flags choose which elements are loaded. This combination yields only the beam,
        // all three flags set yield all three elements, and a false first flag yields no groups.
        var tree = (ElementTree)Call("ApplyBoqCodeCommand", "LoadTree", doc, true, false, false);
        // Groups are keyed "Family: Type", with category names beneath, as Get shows.
        Assert.Equal(new[] { Beam }, tree.Groups.Keys);
        Assert.Equal(new[] { beam.Id }, tree.Get(Beam, "Structural Framing"));
        tree = (ElementTree)Call("ApplyBoqCodeCommand", "LoadTree", doc, true, true, true);
        Assert.Equal(3, tree.ElementCount);
        Assert.Equal(new[] { wall.Id }, tree.Get("Walls: Generic 200mm", "Walls"));
        Assert.Empty(((ElementTree)Call("ApplyBoqCodeCommand", "LoadTree", doc, false, false, false)).Groups);

        // The wall gets a writable instance parameter. The beam's instance parameter is read-only
        // with "S-01", and its type carries a writable one.
        wall.AddParameter("BOQ_ItemCode", StorageType.String);
        beam.AddParameter("BOQ_ItemCode", StorageType.String, "S-01", readOnly: true);
        beam.Symbol.AddParameter("BOQ_ItemCode", StorageType.String);
        // FindWritable returns the instance parameter when it can be written, otherwise the
        // type's. The pipe has neither, so it returns null.
        Assert.True(BoqParameters.FindWritable(wall, doc, "BOQ_ItemCode").Set("A-01"));
        Assert.True(BoqParameters.FindWritable(beam, doc, "BOQ_ItemCode").Set("S-02"));
        // The read-only instance value is untouched and the write went to the type.
        Assert.Equal(("A-01", "S-01", "S-02"), (wall.LookupParameter("BOQ_ItemCode").AsString(),
            beam.LookupParameter("BOQ_ItemCode").AsString(), beam.Symbol.LookupParameter("BOQ_ItemCode").AsString()));
        Assert.Null(BoqParameters.FindWritable(pipe, doc, "BOQ_ItemCode"));
    }

    [Fact]
    public void J4_ClearBoqCodes_FindsCodesOnInstanceElseType_ClearedOnesLeaveTheModelScan()
    {
        var (doc, wall, beam, pipe) = Model();
        // The wall's code lives on the instance and the beam's on its type. Find reads either.
        wall.AddParameter("BOQ_ItemCode", StorageType.String, "A-01");
        beam.Symbol.AddParameter("BOQ_ItemCode", StorageType.String, "S-01");
        Assert.Equal(("A-01", "S-01"), (BoqParameters.Find(wall, doc, "BOQ_ItemCode").AsString(), BoqParameters.Find(beam, doc, "BOQ_ItemCode").AsString()));
        Assert.Null(BoqParameters.Find(pipe, doc, "BOQ_ItemCode"));

        // The value is cleared inside a transaction named as the command's own.
        using (var t = new Transaction(doc, "Clear BOQ Item Codes"))
        {
            t.Start();
            Assert.True(BoqParameters.Find(wall, doc, "BOQ_ItemCode").Set(""));
            t.Commit();
        }
        // An emptied code drops the wall from the scan, while the beam still appears through its
        // type parameter.
        Assert.Equal(new[] { "S-01" }, ModelScanner.CollectBoqSamples(doc).Select(s => s.Code));
    }

    [Fact]
    public void J6_ReportBoq_OfficeRefusal_ContinuesWithoutPricesOnlyWhenAsked_Por4PageHoldsTheRows()
    {
        var (doc, wall, beam, pipe) = Model();
        // The ampersand in the wall type name checks HTML escaping in the page below.
        new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Name = "Brick & Block";
        // The wall is PROJECT, the beam has an empty scope (counted as PROJECT), and the pipe is
        // GENERAL.
        foreach (var (e, code, scope) in new (Element, string, string)[] { (wall, "A-01", "PROJECT"), (beam, "A-01", ""), (pipe, "M-02", "GENERAL") })
        {
            e.AddParameter("BOQ_ItemCode", StorageType.String, code);
            e.AddParameter("BOQ_WorkScope", StorageType.String, scope);
        }
        // Area and length are stored in internal units (square feet and feet). The scan converts
        // them to metric.
        wall.AddParameter("Area", StorageType.Double, 100.0);
        pipe.AddParameter("Length", StorageType.Double, 10.0);
        ElementSample[] samples = ModelScanner.CollectBoqSamples(doc).ToArray();
        // Samples come back in model order: wall, beam, pipe. The wall has an area but no length.
        Assert.Equal((100 * ReportBuilder.SqftToSqm, (double?)null), (samples[0].AreaSqm, samples[0].LengthM));
        Assert.Equal(("M-02", "GENERAL", 10 * ReportBuilder.FtToM), (samples[2].Code, samples[2].WorkScope, samples[2].LengthM));

        using var server = StandInServer.Start();
        var api = new BoqApiClient(new BoqSettings { DataSource = BoqSettings.SourceLegacy, ApiBaseUrl = server.BaseUrl, LicenseKey = "K" });
        (TextWriter oldOut, TextReader oldIn) = (Console.Out, Console.In);
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // "CommandLink2" answers the refusal dialog by not continuing, so Load returns null.
            Console.SetIn(new StringReader("CommandLink2\n"));
            Assert.Null(Call("ReportData", "Load", doc, WorkMode.Project, api));
            // "CommandLink1" chooses to continue without prices.
            Console.SetIn(new StringReader("CommandLink1\n"));
            var report = (BoqReport)Call("ReportData", "Load", doc, WorkMode.Project, api);

            Assert.Contains("HTTP 401", output.ToString());
            ReportRow row = Assert.Single(report.Rows);   // the GENERAL pipe is not in the PROJECT report
            // The quantity 2 counts the wall and beam under the default unit. With no prices, the
            // row is unpriced and the total is 0.
            Assert.Equal(("A-01", 2.0, ReportBuilder.DefaultUnit, true, 0.0), (row.Code, row.Quantity, row.Unit, row.IsUnpriced, report.GrandTotal));
            string html = Por4Html.Build(report, WorkMode.Project);
            Assert.Contains("<meta charset=\"utf-8\">", html);
            // The page lists the code in brackets, then the type names of the row's elements
            // joined by ", ", with & escaped.
            Assert.Contains("[A-01] " + Beam + ", Walls: Brick &amp; Block", html);
            Assert.Contains(">2.00<", html);
            // N rounds to two decimals and adds thousands separators.
            Assert.Equal("1,234,567.89", Por4Html.N(1234567.891));
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
        }
    }

    [Fact]
    public void HandleCloudError_SignInRefusedOnADataCall_IsWarnedAndHandled_OtherErrorsAreNot()
    {
        using var server = StandInServer.Start();
        var cloud = new CloudBoqClient(new CloudConfig { SupabaseUrl = server.BaseUrl, SupabaseKey = "anon" }, () => "signed-out");
        // Record.Exception captures the exception without failing the test, so it can be handed
        // on.
        var refusal = Record.Exception(() => cloud.GetBoqItems("PROJECT"));
        TextWriter oldOut = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // A sign-in refusal is reported as handled, after a console warning. A server error is
            // left for the caller.
            Assert.True(CommandBase.HandleCloudError(refusal));
            Assert.False(CommandBase.HandleCloudError(new BoqApiException("HTTP 500", 500)));
        }
        finally { Console.SetOut(oldOut); }
        Assert.Contains("กดปุ่มอีกครั้งเพื่อเข้าสู่ระบบ", output.ToString());
    }
}
