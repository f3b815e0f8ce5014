using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using BrateRix.RebarStudio.UI.ColumnRebar;
using TalvoLix;
using UiSettings = BrateRix.RebarStudio.UI.ColumnRebar.ColumnRebarSettings;

namespace Program.Tests;

/// <summary>J29-J31: the workflows that the Column, Beam and Foundation rebar windows (WPF) feed, on a stand-in model.</summary>
[Collection("Console")]
public class MemberRebarTests
{
    private static double Mm(double mm) => mm / 304.8;

    /// <summary>A project with Level 2 at 3000 mm and Level 3 at 6000 mm, and the template's 400 x 400 column, 250 x 500 beam and 1500 x 1500 x 500 footing types.</summary>
    private sealed class Model
    {
        public readonly Document Doc = new();
        public readonly Level L1, L2;
        private readonly FamilySymbol column, beam, footing;
        public Model()
        {
            L1 = new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().First();
            L2 = Level.Create(Doc, Mm(3000));
            Level.Create(Doc, Mm(6000));
            FamilySymbol Symbol(string name) => new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == name);
            (column, beam, footing) = (Symbol("400 x 400mm"), Symbol("250 x 500mm"), Symbol("1500 x 1500 x 500mm"));
            column.Activate(); beam.Activate(); footing.Activate();
        }
        public FamilyInstance Column(double x, Level level) => Doc.Create.NewFamilyInstance(new XYZ(Mm(x), 0, level.Elevation), column, level, StructuralType.Column);
        public FamilyInstance Beam(double x0, double x1) =>
            Doc.Create.NewFamilyInstance(Line.CreateBound(new XYZ(Mm(x0), 0, L2.Elevation), new XYZ(Mm(x1), 0, L2.Elevation)), beam, L2, StructuralType.Beam);
        public FamilyInstance Footing() => Doc.Create.NewFamilyInstance(XYZ.Zero, footing, L1, StructuralType.Footing);
        public RebarBarType Bar(string name) => RebarWorkflow.Types(Doc).First(t => t.Name == name);
        public Dictionary<string, ElementId> Tags(string prefix) => SyncTags.Find(Doc, prefix);
        public int Count(string prefix, string role) => Tags(prefix).Keys.Count(k => k.Contains(role));
        public Rebar Made(KeyValuePair<string, ElementId> tag) => (Rebar)Doc.GetElement(tag.Value)!;
        public void InTransaction(Action action)
        {
            using var t = new Transaction(Doc, "test");
            t.Start();
            action();
            t.Commit();
        }
    }

    /// <summary>
    /// The settings ShowColumnRebarCommand.ApplyToColumns builds from the window's settings. That command class
    /// holds a field of its WPF window and cannot load here, so its mapping is repeated.
    /// </summary>
    private static TalvoLix.ColumnRebarSettings AsCommand(Document doc, UiSettings s)
    {
        RebarBarType Bar(BarTypeItem item) => (RebarBarType)doc.GetElement((ElementId)item.Tag)!;
        RebarHookType? Hook(string v) => v is "" or "None" ? null : new FilteredElementCollector(doc).OfClass(typeof(RebarHookType)).Cast<RebarHookType>()
            .FirstOrDefault(h => h.Name.Contains(v.StartsWith("135") ? "135" : v.StartsWith("90") ? "90" : v));
        return new(Mm(s.CoverMm), (int)s.StirrupShape, 10, 2, Bar(s.StirrupBar), Hook(s.StirrupHookStart), Hook(s.StirrupHookEnd), s.Zones.Count, false,
            s.Zones.Select(z => Mm(z.LengthMm)).ToArray(), s.Zones.Select(z => Mm(z.SpacingMm)).ToArray(), Bar(s.MainBar), Hook(s.TopHook), Hook(s.BottomHook),
            s.BarsOnXFaces, s.BarsOnYFaces, s.CreateDowels, s.DowelShape == DowelShape.LBend ? 1 : 0, Bar(s.DowelBar), (int)s.LapFactor, (int)s.Standard,
            s.MemberModeIndex == 1 ? RebarMemberMode.Continuous : RebarMemberMode.Simple);
    }

    /// <summary>The window's default settings (its view model's defaults), as the command sends them.</summary>
    private static TalvoLix.ColumnRebarSettings ColumnDefaults(Model m) => AsCommand(m.Doc, new ColumnRebarViewModel(
        RebarWorkflow.Types(m.Doc).Select(t => new BarTypeItem(t.Name, t.BarNominalDiameter * 304.8, t.Id)).OrderBy(t => t.DiameterMm)).ToSettings());

    [Fact]
    public void J29_ColumnRebar_Apply_makes_bars_ties_by_zone_and_dowels_keeps_them_and_deletes_them()
    {
        var m = new Model();
        var columns = new[] { m.Column(0, m.L1), m.Column(6000, m.L1) };
        var settings = ColumnDefaults(m);
        m.InTransaction(() => ColumnRebarWorkflow.Apply(m.Doc, columns, settings));

        // Per column: 4 x 2 + 2 x 2 main bars, two middle bars, two half-loop tie sets in each of three zones, a dowel per main bar.
        Assert.Equal(new[] { 24, 4, 12, 24 }, new[] { ":MAIN:", ":MID:", ":ST:", ":DOWEL:" }.Select(r => m.Count("CR:", r)));
        // Zones of 600 / 1800 / 600 mm scaled to the 2911 mm tie height, at 100 / 200 / 100 mm, end to end (each zone
        // starts at the top of the one below). Zones above the first leave out their first tie, so no height has two ties.
        var ties = m.Tags("CR:").Select(t => (Key: Regex.Match(t.Key, @":ST:(\d):\d:\d+:\d+:([\d.]+):([\d.]+):"), m.Made(t).Quantity)).Where(t => t.Key.Success)
            .Select(t => (Zone: t.Key.Groups[1].Value, Z: Feet(t.Key.Groups[2].Value), Height: Feet(t.Key.Groups[3].Value), t.Quantity)).ToList();
        static double Feet(string text) => double.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(new[] { 7, 9, 6 }, ties.GroupBy(t => t.Zone).OrderBy(g => g.Key).Select(g => g.Select(t => t.Quantity).Distinct().Single()));
        Assert.Equal(ties.Where(t => t.Zone != "0").Select(t => Math.Round(t.Z, 4)).Distinct().OrderBy(z => z),
            ties.Where(t => t.Zone != "2").Select(t => Math.Round(t.Z + t.Height, 4)).Distinct().OrderBy(z => z));

        var made = m.Tags("CR:").Values.OrderBy(i => i.Value).ToList();
        m.InTransaction(() => ColumnRebarWorkflow.Apply(m.Doc, columns, settings));
        Assert.Equal(made, m.Tags("CR:").Values.OrderBy(i => i.Value));
        m.InTransaction(() => ColumnRebarWorkflow.DeleteManaged(m.Doc, columns));
        Assert.Empty(new FilteredElementCollector(m.Doc).OfClass(typeof(Rebar)).ToElements());
    }

    /// <summary>The Beam Rebar window's defaults: 40 mm cover, RB9 stirrups at 100 mm over one zone, four DB16 top and bottom bars.</summary>
    private static BeamRebarSettings BeamDefaults(Model m) => new(
        Mm(40), true, false, m.Bar("RB9"), null, null, 1, false, new double[] { 100, 0, 0 }, new[] { Mm(100), Mm(200), Mm(100) },
        true, m.Bar("DB16"), null, null, 4, true, m.Bar("DB16"), null, null, 4, false, m.Bar("DB16"), null, null, 2);

    private static Result Delete(Type workflow, string name, params object[] args)
    {
        TextReader oldIn = Console.In; TextWriter oldOut = Console.Out;
        Console.SetIn(new StringReader("Yes\n")); Console.SetOut(new StringWriter());
        try { return (Result)workflow.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!; }
        finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
    }

    [Fact]
    public void J30_BeamRebar_Apply_makes_main_support_midspan_bars_and_stirrups_and_deletes_them()
    {
        var m = new Model();
        m.Column(0, m.L1); m.Column(5000, m.L1);
        var beam = m.Beam(0, 5000);
        m.InTransaction(() => BeamRebarWorkflow.Apply(m.Doc, new[] { beam }, BeamDefaults(m)));

        Assert.Equal(new[] { 4, 4, 4, 2, 1 }, new[] { ":TOP:", ":BOTTOM:", ":SUPPORT:", ":MIDSPAN:", ":ST:" }.Select(r => m.Count("BR:", r)));
        // The clear span between the column faces (20 mm off each) is 4560 mm: midspan bars cover half of it, stirrups at 100 mm fill it.
        Assert.All(m.Tags("BR:").Where(t => t.Key.Contains(":MIDSPAN:")), t => Assert.Equal(Mm(2280), m.Made(t).TotalLength, 6));
        Assert.Equal(47, m.Made(m.Tags("BR:").Single(t => t.Key.Contains(":ST:"))).Quantity);

        Assert.Equal(Result.Succeeded, Delete(typeof(BeamRebarWorkflow), "DeleteManaged", m.Doc, new[] { beam }, ""));
        Assert.Empty(m.Tags("BR:"));
    }

    [Fact]
    public void J31_FoundationRebar_makes_bottom_and_top_mats_and_the_cage_and_deletes_them()
    {
        var m = new Model();
        var footing = m.Footing();
        var plans = new List<RebarPlan>();
        FoundationRebarWorkflow.Build(plans, footing, new FoundationSettings(true, true, m.Bar("DB16"), m.Bar("DB16"), Mm(200), Mm(200), Mm(75), Mm(75), Mm(75), 0, true, Mm(200)));
        // What FoundationRebarWorkflow.Run does with the plans after its window.
        m.InTransaction(() =>
        {
            foreach (var p in plans)
            {
                var bar = Rebar.CreateFromCurves(m.Doc, p.Style, p.Type, p.Host, p.Normal, p.Curves, new BarTerminationsData(m.Doc), true, true)!;
                if (p.SetLength > m.Doc.Application.ShortCurveTolerance) bar.GetShapeDrivenAccessor().SetLayoutAsMaximumSpacing(p.Spacing, p.SetLength, true, true, true);
                SyncTags.Set(bar, p.Key);
            }
        });

        Assert.Equal(new[] { 2, 2, 4, 1 }, new[] { ":FD2:0:", ":FD2:1:", ":FD2:CG:V:", ":FD2:CG:T" }.Select(r => m.Count("RB:", r)));
        // 1302 mm between the outer bars inside the cage at 200 mm at most: eight bars a layer; three ties over 334 mm.
        Assert.All(m.Tags("RB:").Where(t => Regex.IsMatch(t.Key, ":FD2:[01]:")), t => Assert.Equal(8, m.Made(t).Quantity));
        Assert.Equal(3, m.Made(m.Tags("RB:").Single(t => t.Key.Contains(":CG:T"))).Quantity);

        Assert.Equal(Result.Succeeded, Delete(typeof(FoundationRebarWorkflow), "Delete", m.Doc, new[] { footing }));
        Assert.Empty(m.Tags("RB:"));
    }

    [Theory]
    [InlineData(1, 300, 500, 12, new double[] { 72, 200, 72 })]
    [InlineData(2, 400, 600, 20, new double[] { 100, 200, 100 })]
    [InlineData(2, 800, 800, 32, new double[] { 150, 300, 150 })]
    [InlineData(3, 400, 400, 20, null)]
    public void Column_tie_limits_follow_the_standard(int standard, double width, double depth, double bar, double[]? limits) =>
        Assert.Equal(limits?.Select(Mm).Select(x => Math.Round(x, 9)), RebarSpacing.ColumnTieLimits(standard, Mm(width), Mm(depth), Mm(bar))?.Select(x => Math.Round(x, 9)));

    [Theory]
    [InlineData(150, 1, 500, 16, 192)]
    [InlineData(150, 0, 500, 16, 150)]
    public void Foundation_spacing_is_the_standard_cap_or_the_request(double requested, int standard, double thickness, double bar, double spacing) =>
        Assert.Equal(Mm(spacing), RebarSpacing.FoundationLimit(Mm(requested), standard, Mm(thickness), Mm(bar)), 9);

    [Theory]
    [InlineData(false, 2900)]
    [InlineData(true, 3700)]
    public void Stacked_columns_in_one_member_lap_their_main_bars_by_40_diameters(bool member, double mainBarMm)
    {
        var mode = member ? RebarMemberMode.Continuous : RebarMemberMode.Simple;
        var m = new Model();
        var columns = new[] { m.Column(0, m.L1), m.Column(0, m.L2) };
        // A member run is synced over the bars of a first run in single mode.
        if (member) m.InTransaction(() => ColumnRebarWorkflow.Apply(m.Doc, columns, ColumnDefaults(m)));
        m.InTransaction(() => ColumnRebarWorkflow.Apply(m.Doc, columns, ColumnDefaults(m) with { MemberMode = mode }));
        // 3000 mm less 50 mm at each end, and 800 mm (40 x 20 mm) into the column above or below.
        Assert.All(m.Tags("CR:").Where(t => t.Key.Contains(":MAIN:")), t => Assert.Equal(Mm(mainBarMm), m.Made(t).TotalLength, 6));
        Assert.Equal(member ? 12 : 24, m.Count("CR:", "BASETrue"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Main_bars_lapping_in_a_shared_column_are_bent_or_refused(bool autoBend)
    {
        var m = new Model();
        m.Column(0, m.L1); m.Column(5000, m.L1); m.Column(10000, m.L1);
        var beams = new[] { m.Beam(0, 5000), m.Beam(5000, 10000) };
        var settings = BeamDefaults(m) with { Side = true, AutoBendOverlaps = autoBend };
        if (!autoBend)
        {
            Assert.Contains("clearance conflict", Assert.Throws<InvalidOperationException>(() => BeamRebarWorkflow.Apply(m.Doc, beams, settings)).Message);
            return;
        }
        m.InTransaction(() => BeamRebarWorkflow.Apply(m.Doc, beams, settings));
        // The second beam's top, bottom, side and support top bars step aside over the lap; the first beam's stay straight.
        var bent = m.Tags("BR:").Keys.Where(k => k.Contains(":DOGLEG:")).ToList();
        Assert.Equal(14, bent.Count);
        Assert.All(bent, k => Assert.StartsWith($"BR:{beams[1].Id.Value}:", k));
    }

    [Theory]
    [InlineData(2911, true)]
    [InlineData(3000, false)]
    public void Column_zone_lengths_must_fill_the_tie_height(double totalMm, bool accepted)
    {
        var m = new Model();
        var column = new[] { m.Column(0, m.L1) };
        var settings = ColumnDefaults(m) with { ZoneLengths = true, Zones = new[] { Mm(600), Mm(totalMm - 1200), Mm(600) } };
        var error = Record.Exception(() => m.InTransaction(() => ColumnRebarWorkflow.Apply(m.Doc, column, settings)));
        Assert.Equal(accepted, error == null);
        if (!accepted) Assert.Contains("must add up", error!.Message);
    }
}
