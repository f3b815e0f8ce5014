using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TalvoLix;
using Form = System.Windows.Forms.Form;

namespace Program.Tests;

/// <summary>Jobs J32 to J36 (slab and column reinforcement, rebar quantities, bar bending schedule) and their rules.</summary>
[Collection("Console")]
public sealed class SlabRebarTests : IDisposable
{
    private readonly Document doc = new();
    private readonly ExternalCommandData data;
    private readonly TextWriter oldOut = Console.Out;
    private readonly TextReader oldIn = Console.In;
    private readonly string dir = Path.Combine(Path.GetTempPath(), "slab8-" + Guid.NewGuid().ToString("N"));

    public SlabRebarTests()
    {
        data = new ExternalCommandData(new UIApplication(doc));
        Directory.CreateDirectory(dir);
        Console.SetOut(new StringWriter());
    }

    public void Dispose()
    {
        Console.SetOut(oldOut);
        Console.SetIn(oldIn);
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private static double Mm(double mm) => mm / 304.8;

    /// <summary>Runs the command with the console answers (TaskDialogs, picks) and the forms' answers; it must succeed.</summary>
    private void Run(IExternalCommand command, string answers, params Action<Form>[] forms)
    {
        Console.SetIn(new StringReader(answers));
        using var driver = new FormDriver(forms);
        string message = "";
        Result result = command.Execute(data, ref message, new ElementSet());
        Assert.True(result == Result.Succeeded, $"{result}: {message}\n{Console.Out}");
    }

    /// <summary>A structural floor of the 150 mm type on Level 1, corners in millimetres.</summary>
    private Floor Slab(double x0, double y0, double x1, double y1) => Slab(new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0));

    private Floor Slab(params XYZ[] cornersMm)
    {
        var c = cornersMm.Select(p => p / 304.8).ToArray();
        var loop = new CurveLoop();
        for (int i = 0; i < c.Length; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % c.Length]));
        var type = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).First(t => t.Name == "Generic 150mm");
        var floor = Floor.Create(doc, new[] { loop }, type.Id, new FilteredElementCollector(doc).OfClass(typeof(Level)).First().Id);
        floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)!.Set(1);
        return floor;
    }

    /// <summary>A 400 x 400 concrete column from the level up to the next level (or 10 ft).</summary>
    private FamilyInstance Column(Level level)
    {
        var symbol = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == "400 x 400mm");
        symbol.Activate();
        return doc.Create.NewFamilyInstance(new XYZ(0, 0, level.Elevation), symbol, level, StructuralType.Column);
    }

    private RebarBarType Bar(string name) => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>().First(t => t.Name == name);

    /// <summary>A single straight bar, or a set of bars spread over setMm, in the host.</summary>
    private Rebar Straight(Element host, string bar, double lengthMm, double setMm = 0, double spacingMm = 0)
    {
        var rebar = Rebar.CreateFromCurves(doc, RebarStyle.Standard, Bar(bar), host, XYZ.BasisY,
            new List<Curve> { Line.CreateBound(XYZ.Zero, new XYZ(Mm(lengthMm), 0, 0)) }, new BarTerminationsData(doc), true, true)!;
        if (setMm > 0) rebar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(Mm(spacingMm), Mm(setMm), true, true, true);
        return rebar;
    }

    [Fact]
    public void J33_RebarQuantityReport_WritesLengthWeightAndStockOrderCsv()
    {
        var slab = Slab(0, 0, 6000, 4000);
        Straight(slab, "DB16", 15000);             // one bar longer than a 12 m stock bar: one lap
        Straight(slab, "DB12", 4000, 800, 200);    // five bars of 4 m
        string csv = Path.Combine(dir, "q.csv");

        Run(new RebarQuantityReport(), "CommandLink1\n",
            FormDriver.Answer("Calculate", ("Stock bar length", "12 m"), ("Lap length (× bar diameter)", "40")), FormDriver.SaveAs(csv));

        var lines = File.ReadAllLines(csv, Encoding.UTF8);
        Assert.Contains("\"Floors\",12,5,20.00,0.888,17.8", lines);
        Assert.Contains("\"Floors\",16,1,15.00,1.578,23.7", lines);
        // 16 mm: 15 m net, a 640 mm lap, two stock bars; 12 mm: five 4 m bars, three to a 12 m bar.
        Assert.Contains("12,5,20.00,0.00,0,2,24.00,16.7,17.8,21.3", lines);
        Assert.Contains("16,1,15.00,0.64,1,2,24.00,34.8,23.7,37.9", lines);
    }

    [Theory]
    [InlineData(new[] { 18000.0, 18000 }, 12000, 4, 2)]    // 12000 + 6600 (6000 new length, 600 lap) twice
    [InlineData(new[] { 23400.0 }, 12000, 2, 1)]           // exactly two bars: no empty third piece
    [InlineData(new[] { 35000.0 }, 12000, 4, 3)]           // each further stock bar adds only 11400
    [InlineData(new[] { 3000.0, 3000, 7000, 7000 }, 10000, 2, 0)] // longest first: 7000 + 3000 twice
    public void RebarCutting_SplitsLongBarsWithLaps_PacksLongestFirst(double[] lengthsMm, double stockMm, int stockBars, int laps)
    {
        var plan = RebarCutting.Cut(lengthsMm, stockMm, 600);
        Assert.Equal((stockBars, laps, laps * 600.0, lengthsMm.Sum()), (plan.StockBars, plan.Laps, plan.LapMm, plan.NetMm));
    }

    [Fact]
    public void J34_BarBendingSchedule_WritesMarksAndCsv()
    {
        var slab = Slab(0, 0, 6000, 4000);
        var column = Column(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First());
        Rebar[] bars = { Straight(slab, "DB12", 4003), Straight(slab, "DB12", 3998), Straight(slab, "DB12", 5000), Straight(column, "DB20", 3000) };
        string csv = Path.Combine(dir, "bbs.csv");

        Run(new BarBendingSchedule(), "CommandLink1\n", FormDriver.Answer("Create BBS"), FormDriver.SaveAs(csv));

        // Cut lengths equal to 10 mm share a mark; the prefix follows the host kind.
        Assert.Equal(new[] { "S1", "S1", "S2", "C1" }, bars.Select(b => b.get_Parameter(BuiltInParameter.REBAR_BAR_MARK)!.AsString()));
        Assert.Equal(new[]
        {
            "Mark,Member,Diameter (mm),Shape,Cut length (mm),No. of bars,Total length (m),kg/m,Weight (kg)",
            "\"C1\",\"Structural Columns\",20,\"Straight\",3000,1,3.00,2.466,7.4",
            "\"S1\",\"Floors\",12,\"Straight\",4000,2,8.00,0.888,7.1",
            "\"S2\",\"Floors\",12,\"Straight\",5000,1,5.00,0.888,4.4",
            "\"Total\",,,,,4,16.00,,18.9",
        }, File.ReadAllLines(csv, Encoding.UTF8).Skip(1));
    }

    [Fact]
    public void BarSchedule_MarksSplitByDiameterShapeAndCutLength_PerHostKind()
    {
        BarSchedule.Bar B(string kind, double d, string shape, double mm, int n = 1) => new(kind + "s", d, shape, mm, n, null!, kind);
        var lines = BarSchedule.Build(new[]
        {
            B("Beam", 16, "Straight", 2996, 2), B("Beam", 16, "Straight", 3004), B("Beam", 16, "Straight", 3006),
            B("Beam", 16, "L-Bar", 3000), B("Beam", 20, "Straight", 3000), B("Other", 16, "Straight", 3000), B("Wall", 16, "Straight", 3000),
        });
        Assert.Equal(new[] { "B1 L-Bar 16 3000 x1", "B2 Straight 16 3000 x3", "B3 Straight 16 3010 x1", "B4 Straight 20 3000 x1", "W1 Straight 16 3000 x1", "O1 Straight 16 3000 x1" },
            lines.Select(l => $"{l.Mark} {l.Shape} {l.DiameterMm} {l.CutLengthMm} x{l.Quantity}"));
    }

    [Fact]
    public void J32_AreaSlabReinforcement_ReinforcesPickedAndJoinedFloors_OneWayAboveRatioTwo()
    {
        var oneWay = Slab(0, 0, 6000, 2500);        // L/S 2.4
        var twoWay = Slab(0, -8000, 4000, 0);       // L/S exactly 2, joined along y = 0
        var apart = Slab(20000, 0, 24000, 4000);

        Run(new AreaSlabReinforcementGenerator(), oneWay.Id.Value + "\n", FormDriver.Answer("Create"));

        // Bottom layers only; main bars (DB12 @ 150) span the short way, the one-way slab's second
        // layer carries the temperature bar (RB9 @ 200).
        string Layers(Floor f) => string.Join(" ", new FilteredElementCollector(doc).OfClass(typeof(RebarInSystem)).Cast<RebarInSystem>()
            .Where(r => r.GetHostId() == f.Id && r.Quantity > 0).Select(r => doc.GetElement(r.GetTypeId())!.Name + "x" + r.Quantity));
        Assert.Equal("DB12x41 RB9x13", Layers(oneWay));
        Assert.Equal("DB12x54 DB12x27", Layers(twoWay));
        Assert.Equal("", Layers(apart));
    }

    /// <summary>Managed rebar by tag: each tag with the bar's quantity and length in millimetres.</summary>
    private IEnumerable<string> Tagged(string prefix) => SyncTags.Find(doc, prefix).Select(p => (p.Key, Bar: (Rebar)doc.GetElement(p.Value)!))
        .Select(p => $"{p.Key} x{p.Bar.Quantity} {Math.Round(p.Bar.TotalLength / p.Bar.Quantity * 304.8)}");

    [Fact]
    public void J35_SlabReinforcementGenerator_MakesBayBarsFromFloorTag_TaggedRb()
    {
        // A parallelogram bay, as skewed grids give; the FL tag holds its corners in feet.
        var corners = new[] { new XYZ(0, 0, 0), new XYZ(6000, 0, 0), new XYZ(7000, 4000, 0), new XYZ(1000, 4000, 0) };
        var floor = Slab(corners);
        using (var t = new Transaction(doc, "tag")) { t.Start(); SyncTags.Set(floor, "FL:1:2:0:" + string.Join(";", corners.Select(p => SyncTags.Number(p.X / 304.8) + "," + SyncTags.Number(p.Y / 304.8)))); t.Commit(); }
        data.Application.ActiveUIDocument!.Selection.SetElementIds(new[] { floor.Id });

        Run(new SlabReinforcementGenerator(), "Yes\n", FormDriver.Answer("Preview", ("Top bars", true), ("Top Bar Type", "DB12"), ("Top Spacing", "150")));

        // Bars sit 25 mm cover + half a bar inside the bay: each direction spread over the other span.
        var tags = Tagged("RB:").Select(t => t.Substring(t.IndexOf(":SL2:", StringComparison.Ordinal))).OrderBy(t => t, StringComparer.Ordinal);
        Assert.Equal(new[] { ":SL2:0:0:HK:-1:-1 x22 5938", ":SL2:0:1:HK:-1:-1 x31 4061", ":SL2:1:0:HK:-1:-1 x29 5936", ":SL2:1:1:HK:-1:-1 x41 4059" }, tags);
        Assert.All(SyncTags.Find(doc, "RB:").Keys, k => Assert.StartsWith($"RB:{floor.Id.Value}:", k));

        // A 1-way Y slab keeps only the bars that run nearer to Y: on a second bay whose tag lists the corners from the
        // other side, those run from corner 0 to corner 1.
        var second = Slab(corners);
        using (var t = new Transaction(doc, "tag")) { t.Start(); SyncTags.Set(second, "FL:1:2:0:" + string.Join(";", new[] { 0, 3, 2, 1 }.Select(i => SyncTags.Number(corners[i].X / 304.8) + "," + SyncTags.Number(corners[i].Y / 304.8)))); t.Commit(); }
        data.Application.ActiveUIDocument!.Selection.SetElementIds(new[] { second.Id });
        Run(new SlabReinforcementGenerator(), "Yes\n", FormDriver.Answer("Preview", ("Slab System", "1-way Y"), ("Top bars", true), ("Top Bar Type", "DB12"), ("Top Spacing", "150")));
        Assert.Equal(new[] { ":SL2:0:0:HK:-1:-1 x31 4061", ":SL2:1:0:HK:-1:-1 x41 4059" }, Tagged($"RB:{second.Id.Value}:").Select(t => t.Substring(t.IndexOf(":SL2:", StringComparison.Ordinal))).OrderBy(t => t, StringComparer.Ordinal));
    }

    [Fact]
    public void J36_ColumnRebarGenerator_BarsContinuousRunWithLaps_ThenDeletesPickedColumnsBars()
    {
        var levels = new[] { 0.0, 3000, 6000 }.Select(z => Level.Create(doc, Mm(z))).ToArray();
        FamilyInstance lower = Column(levels[0]), upper = Column(levels[1]);
        data.Application.ActiveUIDocument!.Selection.SetElementIds(new[] { lower.Id });

        Run(new ColumnRebarGenerator(), "Yes\n", FormDriver.Answer("Preview", ("Columns", "Continuous stacked columns (40 d laps)")));

        // 3 + 3 corner-to-corner bars and 1 + 1 side bars, lapped 40 d (400 mm) into the other
        // column, and three tie zones, in both columns of the run.
        string[] Bars(FamilyInstance c) => Tagged($"CR:{c.Id.Value}:").Select(t => t.Contains(":MAIN:") ? "main " + t.Split(' ')[2] : "ties").OrderBy(x => x).ToArray();
        var expected = Enumerable.Repeat("main 3310", 8).Concat(Enumerable.Repeat("ties", 3));
        Assert.Equal(expected, Bars(lower));
        Assert.Equal(expected, Bars(upper));

        Run(new ColumnRebarGenerator(), lower.Id.Value + "\nYes\n", FormDriver.Answer("Preview", ("Action", "Delete TalvoLix column rebar")));
        Assert.Empty(Bars(lower));
        Assert.Equal(expected, Bars(upper));
    }

    [Fact]
    public void Manifest_RegistersJ35AndJ36BehindTheLicenceGate()
    {
        var commands = System.Xml.Linq.XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalvoLix.addin")).Root!.Elements("AddIn")
            .Where(a => (string)a.Attribute("Type")! == "Command").ToDictionary(a => (string)a.Element("FullClassName")!, a => (string)a.Element("AvailabilityClassName")!);
        var assembly = typeof(SlabReinforcementGenerator).Assembly;
        foreach (var name in new[] { "TalvoLix.SlabReinforcementGenerator", "TalvoLix.ColumnRebarGenerator" })
        {
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(assembly.GetType(name, true)));
            Assert.Equal("TalvoLix.LicenseAvailability", commands[name]);
        }
    }
}
