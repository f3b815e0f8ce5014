/*
 * Drives the structure, architecture and MEP commands against a fresh Revit document built by the
 * nested Model class. Each test lays out columns, beams, floors, walls, grids and routes in
 * millimetres, which are converted to feet. It then runs a command through Execute, which answers
 * task dialogs and picks from console lines and answers WinForms dialogs through FormDriver
 * actions. Finally it checks the result, console output, selection, SyncTags keys and geometry.
 * Console streams and the XDG_CONFIG_HOME variable are process-wide, so both are swapped and then
 * restored.
 */
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TalvoLix;

namespace Program.Tests;

/// <summary>Structure, architecture and MEP tools (J19 to J28), run behind the licence gate on stand-in models.</summary>
[Collection("Console")]
public sealed class StructureMepTests
{
    /// <summary>
    /// Revit works in feet, and a foot is 304.8 mm, so 3000 mm gives about 9.843 ft.
    /// </summary>
    static double Mm(double v) => v / 304.8;
    /// <summary>
    /// Every coordinate a test writes is in millimetres; z defaults to 0, which is Level 1's
    /// elevation.
    /// </summary>
    static XYZ P(double x, double y, double z = 0) => new(Mm(x), Mm(y), Mm(z));

    /// <summary>A stand-in project with Level 1 at 0 and Level 2 at 3000 mm, and builders for its members.</summary>
    sealed class Model
    {
        public readonly Document Doc = new();
        public readonly Level L1, L2;
        /// <summary>
        /// Single() throws unless the new document already holds exactly one level, which becomes
        /// L1.
        /// </summary>
        public Model() { L1 = All<Level>().Single(); L2 = Level.Create(Doc, Mm(3000)); }
        public IEnumerable<T> All<T>() => new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>();
        /// <summary>
        /// First() throws when no type has that exact name, so a misspelt type name fails the test
        /// at once.
        /// </summary>
        public T Type<T>(string name) where T : ElementType => All<T>().First(t => t.Name == name);
        /// <summary>
        /// The Revit API needs a family symbol activated before NewFamilyInstance can place it.
        /// </summary>
        FamilySymbol Symbol(string name) { var s = Type<FamilySymbol>(name); s.Activate(); return s; }
        /// <summary>
        /// The level elevation is in feet and P expects millimetres, hence the * 304.8: on L2 the
        /// point's z becomes Mm(3000) again.
        /// </summary>
        public FamilyInstance Column(double x, double y, Level? level = null, string type = "300 x 300mm") =>
            Doc.Create.NewFamilyInstance(P(x, y, (level ?? L1).Elevation * 304.8), Symbol(type), level ?? L1, StructuralType.Column);
        /// <summary>
        /// Beams are always placed on L2 along the given line, whatever heights its ends have.
        /// </summary>
        public FamilyInstance Beam(XYZ a, XYZ b, string type = "300 x 600mm") =>
            Doc.Create.NewFamilyInstance(Line.CreateBound(a, b), Symbol(type), L2, StructuralType.Beam);
        public FamilyInstance Footing(double x, double y) => Doc.Create.NewFamilyInstance(P(x, y), Symbol("1500 x 1500 x 500mm"), L1, StructuralType.Footing);
        public Grid Grid(XYZ a, XYZ b) => Autodesk.Revit.DB.Grid.Create(Doc, Line.CreateBound(a, b));
        /// <summary>
        /// Builds a rectangular slab whose corners are (x0,y0) and (x1,y1) in millimetres.
        /// </summary>
        public Floor Floor(double x0, double y0, double x1, double y1, Level level, bool structural = true, string type = "Generic 150mm")
        {
            var loop = new CurveLoop();
            var c = new[] { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) };
            // The modulo closes the loop: at i = 3 the edge runs from c[3] back to c[0].
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
            var floor = Autodesk.Revit.DB.Floor.Create(Doc, new[] { loop }, Type<FloorType>(type).Id, level.Id);
            // The structural flag is set after creation, so J24 can start from a non-structural
            // floor.
            floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)!.Set(structural ? 1 : 0);
            return floor;
        }
        /// <summary>
        /// size is the route's diameter or width in millimetres; every route is placed on L1.
        /// </summary>
        public MEPCurve Route(BuiltInCategory category, XYZ a, XYZ b, double size = 100) => MEPCurve.Create(Doc, category, Line.CreateBound(a, b), Mm(size), L1.Id);
        /// <summary>
        /// Find maps each tag to an element id; only the elements are returned here, for tests that
        /// need the tagged objects themselves.
        /// </summary>
        public IEnumerable<Element> Tagged(string prefix) => SyncTags.Find(Doc, prefix).Values.Select(Doc.GetElement);
    }

    [Fact]
    public void J19_StructuralChecks_FindOneFaultOfEachKind_AndFixMendsThem()
    {
        var m = new Model();
        var l3 = Level.Create(m.Doc, Mm(6000));
        // These four grids bound a 6000 mm square bay with column lines at x and y = 0 and 6000.
        m.Grid(P(-1000, 0), P(7000, 0)); m.Grid(P(-1000, 6000), P(7000, 6000));
        m.Grid(P(0, -1000), P(0, 7000)); m.Grid(P(6000, -1000), P(6000, 7000));
        var c1 = m.Column(0, 0); m.Footing(0, 0);
        // A second column on c1's spot, which the check must flag for deletion.
        var duplicate = m.Column(0, 0);
        var unfounded = m.Column(6000, 0);
        // This column has a footing, so its only fault is the 300 mm top offset set next.
        var offset = m.Column(0, 6000); m.Footing(0, 6000);
        offset.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)!.Set(Mm(300));
        // 100 mm off the x = 6000 grid and on L2; its only listed fault is the grid snap, not a
        // missing foundation.
        var offGrid = m.Column(6100, 6000, m.L2);
        var beam = m.Beam(P(0, 0, 3000), P(6000, 0, 3000));
        // The same span with its ends swapped still counts as a duplicate of beam, and the later
        // one is the one flagged.
        var twin = m.Beam(P(6000, 0, 3000), P(0, 0, 3000));
        // It ends at x = 3000 mid-bay with no column there; it gets a warning with no automatic
        // fix.
        var unsupported = m.Beam(P(0, 6000, 3000), P(3000, 6000, 3000));

        // The expected list runs errors before warnings, and within each severity by category.
        var issues = StructuralChecks.Run(m.Doc);
        Assert.Equal(new[]
        {
            ("Error", "Beam", twin.Id, CheckFix.DeleteDuplicate), ("Error", "Column", duplicate.Id, CheckFix.DeleteDuplicate),
            ("Error", "Foundation", unfounded.Id, CheckFix.AddFoundation),
            ("Warning", "Beam", unsupported.Id, CheckFix.None),
            ("Warning", "Column", offset.Id, CheckFix.ResetColumnOffsets), ("Warning", "Column", offGrid.Id, CheckFix.SnapColumn),
        }, issues.Select(i => (i.Severity, i.Category, i.ElementId, i.Fix)));

        // Five of the six issues carry a fix; the unsupported beam has CheckFix.None, so Fix
        // returns false for it.
        using (var t = new Transaction(m.Doc, "fix")) { t.Start(); Assert.Equal(5, issues.Count(i => StructuralChecks.Fix(m.Doc, i))); t.Commit(); }
        Assert.Equal(new[] { unsupported.Id }, StructuralChecks.Run(m.Doc).Select(i => i.ElementId));
        Assert.Null(m.Doc.GetElement(duplicate.Id)); Assert.Null(m.Doc.GetElement(twin.Id)); Assert.NotNull(m.Doc.GetElement(beam.Id));
        Near(6000, ((LocationPoint)offGrid.Location!).Point.X);
        Assert.Equal(0, offset.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)!.AsDouble());
        // The two footings placed above plus the one added under the unfounded column.
        Assert.Equal(3, new FilteredElementCollector(m.Doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().GetElementCount());
    }

    [Fact]
    public void J20_ConcreteFormwork_WritesVolumesAndFormworkPerLevelAndMember()
    {
        var m = new Model();
        m.Column(0, 0);
        m.Beam(P(0, 0, 3000), P(6000, 0, 3000), "250 x 500mm");
        m.Floor(0, 0, 6000, 6000, m.L2);
        using var folder = new UserFolder();
        var csv = Path.Combine(folder.Dir, "report.csv");
        // The console line answers the task dialog; the two form actions press Calculate and then
        // choose the save path.
        var run = Execute(new ConcreteFormworkReport(), m, "CommandLink1\n", forms: new[] { FormDriver.Answer("Calculate"), FormDriver.SaveAs(csv) });
        Assert.Equal(Result.Succeeded, run.Result);
        // Column 0.3 x 0.3 x 3 m gives 0.27 m3 and four sides of 0.9 m2 = 3.6 m2. The beam's 0.25
        // x 0.5 x 6 m gives 0.75 m3, with a 1.5 m2 soffit, 6 m2 of sides and 0.25 m2 of ends for
        // 7.75 m2. The slab's 6 x 6 x 0.15 m gives 5.4 m3, with a 36 m2 soffit and 3.6 m2 of
        // edges.
        Assert.Equal(new[]
        {
            "Level,Member,Count,Concrete (m3),Formwork (m2)",
            "\"Level 1\",\"Column\",1,0.270,3.600",
            "\"Level 2\",\"Beam\",1,0.750,7.750",
            "\"Level 2\",\"Slab\",1,5.400,39.600",
            "\"Total\",,3,6.420,50.950",
        }, File.ReadAllLines(csv).Skip(1));
    }

    [Fact]
    public void J21_CostEstimate_FirstWritesTheRateTable_ThenPricesConcreteFormworkAndRebar()
    {
        using var folder = new UserFolder();
        PriceWithRates(folder.Dir);
    }

    // Kept apart so that CostEstimate's per-user path is first read after the test has set the folder.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void PriceWithRates(string dir)
    {
        var m = new Model();
        var column = m.Column(0, 0);
        // A single straight DB16 bar 3000 mm long, hosted by the column, gives the rebar weight
        // priced below.
        Rebar.CreateFromCurves(m.Doc, RebarStyle.Standard, m.Type<RebarBarType>("DB16"), column, XYZ.BasisX,
            new Curve[] { Line.CreateBound(P(0, 0, 50), P(0, 0, 3050)) }, new BarTerminationsData(m.Doc), true, true);
        // The rates path must resolve under the temporary folder, proving it was read after
        // XDG_CONFIG_HOME was set.
        Assert.StartsWith(dir, CostEstimate.RatesPath);

        // The first run writes the template and tries to open it; no program opens .csv files here, and that is only logged.
        Assert.Equal(Result.Cancelled, Execute(new CostEstimate(), m).Result);
        Assert.Equal(UnitRates.Template(), File.ReadAllText(CostEstimate.RatesPath));
        // The failed open is recorded under TalvoLix/Logs in the per-user folder rather than
        // ending the run with an error.
        Assert.Contains("[Open unit rates]", File.ReadAllText(Path.Combine(dir, "TalvoLix", "Logs", "errors.log")));

        // There is no REBAR-DB16 row, so the expected output shows the bar priced from REBAR-ANY.
        File.WriteAllText(CostEstimate.RatesPath, "Code,Description,Unit,Material rate,Labour rate\nCONC-COLUMN,Column concrete,m3,2000,500\nFORM-COLUMN,Column forms,m2,300,100\nREBAR-ANY,Bars,kg,25,5\n");
        var csv = Path.Combine(dir, "estimate.csv");
        Assert.Equal(Result.Succeeded, Execute(new CostEstimate(), m, "CommandLink1\n", forms: FormDriver.SaveAs(csv)).Result);
        // Amounts come from unrounded quantities: 118.35 / 25 gives 4.734 kg, not the printed
        // 4.73. Totals are 540 + 1080 + 118.35 = 1738.35 and 135 + 360 + 23.67 = 518.67, for
        // 2257.02 in all.
        Assert.Equal(new[]
        {
            "Code,Description,Unit,Quantity,Material rate,Labour rate,Material,Labour,Amount",
            "\"CONC-COLUMN\",\"Column concrete\",m3,0.27,2000.00,500.00,540.00,135.00,675.00",
            "\"FORM-COLUMN\",\"Column forms\",m2,3.60,300.00,100.00,1080.00,360.00,1440.00",
            "\"REBAR-DB16\",\"Bars\",kg,4.73,25.00,5.00,118.35,23.67,142.02",
            "\"Total\",,,,,,1738.35,518.67,2257.02",
        }, File.ReadAllLines(csv).Skip(1));
    }

    [Fact]
    public void J22_AutoDropPanel_PutsATaggedPanelUnderTheSlabAtTheColumnHead()
    {
        var m = new Model();
        var column = m.Column(0, 0, type: "400 x 400mm");
        var slab = m.Floor(-3000, -3000, 3000, 3000, m.L2);
        // The column is preselected, "Yes" answers the task dialog, and the form sets the panel's
        // floor type and a 2400 mm width.
        var run = Execute(new AutoDropPanelCmd(), m, "Yes\n", new[] { column }, FormDriver.Answer("Create", ("Drop Panel Floor Type", "Generic 300mm"), ("Panel Width", "2400")));
        Assert.Equal(Result.Succeeded, run.Result);
        var panel = (Floor)Assert.Single(m.Tagged("DP:"));
        // The tag holds the column, slab, panel type, width and depth; the depth 2000 comes from
        // the command, since the form leaves it unset.
        Assert.Equal($"DP:{column.Id}:{slab.Id}:{m.Type<FloorType>("Generic 300mm").Id}:{SyncTags.Number(Mm(2400))}:{SyncTags.Number(Mm(2000))}", SyncTags.Read(panel));
        Assert.Equal(1, panel.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)!.AsInteger());
        // The panel's top is at the L2 elevation of 3000 mm and it is 300 mm deep, matching the
        // Generic 300mm type.
        Near(3000, Box(panel).Max.Z); Near(2700, Box(panel).Min.Z);
        Near(2400, Box(panel).Max.X - Box(panel).Min.X); Near(2000, Box(panel).Max.Y - Box(panel).Min.Y);
        // The column must cut the panel, not the reverse.
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(m.Doc, column, panel));
    }


    /// <summary>One 6000 x 4800 mm grid bay: grids along X first, then along Y.</summary>
    static void Bay(Model m)
    {
        // Each grid runs 1000 mm past the bay, so the bay corners are where the grids cross.
        m.Grid(P(-1000, 0), P(7000, 0)); m.Grid(P(-1000, 4800), P(7000, 4800));
        m.Grid(P(0, -1000), P(0, 5800)); m.Grid(P(6000, -1000), P(6000, 5800));
    }

    [Theory]
    [InlineData("Floor Opening", "FLOOR")]
    [InlineData("Vertical Shaft", "SHAFT")]
    public void J23_OpeningManager_CutsATaggedFloorOpeningOrShaftInTheBay(string operation, string kind)
    {
        var m = new Model(); Bay(m);
        var floor = m.Floor(0, 0, 6000, 4800, m.L1);
        SyncTags.Set(floor, "FL:bay");
        // The first form picks the operation and moves on; the second confirms creation with its
        // default values.
        var run = Execute(new OpeningManager(), m, "Yes\n", forms: new[] { FormDriver.Answer("Next", ("Operation", operation)), FormDriver.Answer("Create") });
        Assert.Equal(Result.Succeeded, run.Result);
        var key = Assert.Single(SyncTags.Find(m.Doc, "OP:").Keys);
        // The expected outline is a 1200 mm square centred on the bay centre (3000, 2400). A floor
        // opening's tag holds the floor id; a shaft's holds L2's id.
        Assert.Equal($"OP:{kind}:{m.L1.Id}:{(kind == "FLOOR" ? floor.Id : m.L2.Id)}:" + ModelSetup.Shape(new[] { P(3600, 1800), P(2400, 1800), P(2400, 3000), P(3600, 3000) }), key);
    }

    [Fact]
    public void J23_OpeningManager_CutsABeamOpeningWithTrimmerBarsAndTies()
    {
        var m = new Model();
        var beam = m.Beam(P(0, 0, 3000), P(6000, 0, 3000));
        // A beam rising 600 mm over its length: its hole sits 300 mm above the beam's bottom where
        // it is cut, and its bars keep to the beam there, so they are as long as the level beam's.
        var sloped = m.Beam(P(0, 2000, 3000), P(6000, 2000, 3600));
        var run = Execute(new OpeningManager(), m, "Yes\n", new[] { beam, sloped }, FormDriver.Answer("Next", ("Operation", "Beam Sleeve / Opening")), FormDriver.Answer("Create", ("From Beam Bottom", "300")));
        // 28 bars across two openings is 14 per beam.
        Assert.Contains("Openings created: 2\n  Openings unchanged: 0\n  Reinforcement added: 28", run.Output);
        // Collects each beam's tagged bars, checks that each is a Rebar hosted by that beam, and
        // joins their rounded lengths in millimetres in ascending order, so two beams can be
        // compared as one string.
        string Bars(FamilyInstance b) => string.Join(" ", m.Tagged($"OBR:{b.Id}:").Select(bar => Assert.IsType<Rebar>(bar)).Select(bar => { Assert.Equal(b.Id, bar.GetHostId()); return Math.Round(bar.TotalLength * 304.8); }).OrderBy(x => x));
        foreach (var b in new[] { beam, sloped })
            Assert.StartsWith($"OP:BEAM:{b.Id}:OPENING:C:0.5:", SyncTags.Read(Assert.Single(m.Tagged($"OP:BEAM:{b.Id}:"))));
        Assert.Equal(14, Bars(beam).Split(' ').Length);
        Assert.Equal(Bars(beam), Bars(sloped));
    }

    [Fact]
    public void J24_PrecastLayout_SetsSpanDirectionAndEstimatesPanels()
    {
        var m = new Model(); Bay(m);
        var floor = m.Floor(0, 0, 6000, 4800, m.L2, structural: false);
        SyncTags.Set(floor, "FL:bay");
        // The form picks the second bay edge as the span direction.
        var run = Execute(new PrecastLayout(), m, "Yes\n", forms: FormDriver.Answer("Prepare", ("Span Direction", "Bay edge 2")));
        Assert.Equal(Result.Succeeded, run.Result);
        Assert.Equal(new[] { floor.Id }, run.Selected);
        // Bay edge 2 yields a span angle of pi/2, to nine decimal places.
        Assert.Equal(Math.PI / 2, floor.SpanDirectionAngle, 9);
        // The command switches the non-structural floor to structural.
        Assert.Equal(1, floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)!.AsInteger());
        Assert.Contains("Estimated panels: 5", run.Output);
    }

    [Fact]
    public void J25_JointElements_JoinsByRule_AndCorrectsTheCuttingOrder()
    {
        var m = new Model();
        var column = m.Column(0, 0);
        var beam = m.Beam(P(0, 0, 3000), P(6000, 0, 3000));
        var floor = m.Floor(0, 0, 6000, 3000, m.L2);
        var wall = Wall.Create(m.Doc, Line.CreateBound(P(0, 3000), P(6000, 3000)), m.L1.Id, Mm(3000), false);
        // This join starts with the beam cutting the column, which the command is expected to
        // reverse.
        JoinGeometryUtils.JoinGeometry(m.Doc, beam, column);
        var run = Execute(new JointElementsCmd(), m, "Yes\n");
        Assert.Equal(Result.Succeeded, run.Result);
        // The three new joins are column-floor, beam-floor and floor-wall; the existing
        // beam-column join only has its order corrected.
        Assert.Contains("Joined: 3\n  Corrected cutting order: 1\n  Skipped: 0", run.Output);
        // The asserted cutting order is column, then beam, then floor, then wall.
        foreach (var (cutting, cut) in new (Element, Element)[] { (column, beam), (column, floor), (beam, floor), (floor, wall) })
            Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(m.Doc, cutting, cut));
    }

    [Theory]
    [InlineData("Yes", "BrateRix - Lintel", "0,-100,2800,3000,100,3000")]
    [InlineData("No", "BrateRix - Jamb", "0,-100,0,200,100,3000|2800,-100,0,3000,100,3000")]
    public void J26_WallSupport_MakesALintelOrTwoJambsOnThePickedWall(string answer, string name, string boxes)
    {
        var m = new Model();
        var wall = Wall.Create(m.Doc, Line.CreateBound(P(0, 0), P(3000, 0)), m.L1.Id, Mm(3000), false);
        // The console first supplies the wall's id for the pick, then the answer choosing between
        // lintel and jambs.
        Assert.Equal(Result.Succeeded, Execute(new ArchitecturalWallSupportCmd(), m, $"{wall.Id}\n{answer}\n").Result);
        var shapes = m.All<DirectShape>().ToList();
        Assert.All(shapes, s => Assert.Equal(name, s.ApplicationDataId));
        // Each box is written as min x, y, z then max x, y, z in millimetres. The 200 mm thick
        // wall spans y = -100 to 100, so the lintel is the top 200 mm along all 3000 mm, and each
        // jamb is 200 mm wide at one end for the full height.
        Assert.Equal(boxes, string.Join("|", shapes.Select(s => string.Join(",", new[] { Box(s).Min, Box(s).Max }.SelectMany(p => new[] { p.X, p.Y, p.Z }).Select(v => Math.Round(v * 304.8))))));
    }

    [Fact]
    public void J27_MepClashCheck_SelectsHardAndSoftClashes_AndOpensBeamsAndFloors()
    {
        var m = new Model();
        var column = m.Column(0, 0);
        var beam = m.Beam(P(0, 0, 3000), P(6000, 0, 3000));
        var floor = m.Floor(500, 500, 5500, 5500, m.L2);
        // This pipe crosses under the beam at mid-span and gets a beam opening.
        var pipe = m.Route(BuiltInCategory.OST_PipeCurves, P(3000, -1000, 2700), P(3000, 1000, 2700));
        // The conduit and the riser below it pass vertically through the floor, which spans 500 to
        // 5500 mm, so both get floor openings.
        var conduit = m.Route(BuiltInCategory.OST_Conduit, P(4000, 4000, 2000), P(4000, 4000, 4000), 50);
        var riser = m.Route(BuiltInCategory.OST_DuctCurves, P(2000, 4000, 2000), P(2000, 4000, 4000));
        // The tray crosses the beam 20 mm from its x = 6000 end; it counts as a hard clash, but
        // its opening is skipped.
        var tray = m.Route(BuiltInCategory.OST_CableTray, P(5980, -1000, 2700), P(5980, 1000, 2700));
        // 30 mm clear of the column's face: inside the 50 mm clearance but not touching, so only a warning.
        var duct = m.Route(BuiltInCategory.OST_DuctCurves, P(230, -1000, 1000), P(230, 1000, 1000));
        var run = Execute(new MepClashCheckCmd(), m, "CommandLink1\nYes\n", forms: FormDriver.Answer("Check"));
        Assert.Equal(Result.Succeeded, run.Result);
        Assert.Equal(new[] { pipe.Id, conduit.Id, riser.Id, tray.Id, duct.Id }.OrderBy(i => i.Value), run.Selected.OrderBy(i => i.Value));
        Assert.Contains("4 hard clash(es), 1 clearance warning(s)", run.Output);
        Assert.Contains($"Clearance warnings:\n  {MepClashCheckCmd.Describe(duct)} → {MepClashCheckCmd.Describe(column)}", run.Output);
        Assert.Contains("Openings created: 3\n  Already created earlier: 0\n  Skipped: 1", run.Output);
        Assert.Contains(MepClashCheckCmd.Describe(tray) + " → " + MepClashCheckCmd.Describe(beam) + ": the opening does not fit", run.Output);
        Assert.Equal(new[] { $"OP:MEP:{pipe.Id}:{beam.Id}", $"OP:MEP:{conduit.Id}:{floor.Id}", $"OP:MEP:{riser.Id}:{floor.Id}" }, SyncTags.Find(m.Doc, "OP:MEP:").Keys.OrderBy(k => k));
        // The floor loses a round sleeve (50 mm conduit) and a square opening (100 mm duct), each with 50 mm around.
        var volume = ((Solid)floor.get_Geometry(new Options())!.First()).Volume * Math.Pow(0.3048, 3);
        // The floor is 5 x 5 x 0.15 m. The 50 mm conduit plus 50 mm all round gives a 150 mm
        // sleeve of radius 0.075 m. The 100 mm duct plus 50 mm all round gives a 0.2 m square.
        Assert.Equal(25 * 0.15 - 0.15 * (Math.PI * 0.075 * 0.075 + 0.2 * 0.2), volume, 1e-4);
    }

    [Fact]
    public void J28_MepEndpointCheck_SelectsAndListsRoutesWithOpenEnds()
    {
        var m = new Model();
        var a = m.Route(BuiltInCategory.OST_PipeCurves, P(0, 0, 2000), P(3000, 0, 2000));
        // The middle pipe shares both its endpoints with its neighbours, so it is not listed.
        m.Route(BuiltInCategory.OST_PipeCurves, P(3000, 0, 2000), P(6000, 0, 2000));
        var c = m.Route(BuiltInCategory.OST_PipeCurves, P(6000, 0, 2000), P(9000, 0, 2000));
        var lone = m.Route(BuiltInCategory.OST_DuctCurves, P(0, 3000, 2000), P(3000, 3000, 2000));
        var run = Execute(new MepEndpointCheckCmd(), m);
        // a is open at its start, c at its end, and the lone duct at both ends.
        Assert.Equal(new[] { a.Id, c.Id, lone.Id }, run.Selected);
        Assert.Contains("Routes with open endpoints: 3", run.Output);
        Assert.Contains(MepClashCheckCmd.Describe(lone) + ": 2 open endpoint(s)", run.Output);
    }

    /// <summary>
    /// normalZ is the vertical component of a face's normal: 0 is a side face, -1 faces down, 1
    /// faces up. A tiny 0.0005 still counts as vertical, while a 0.5 slope on a beam does not.
    /// </summary>
    [Theory]
    [InlineData("Column", 0, true)]
    [InlineData("Wall", 0.0005, true)]
    [InlineData("Beam", -1, true)]
    [InlineData("Column", -1, false)]
    [InlineData("Foundation", -1, false)]
    [InlineData("Slab", 1, false)]
    [InlineData("Beam", 0.5, false)]
    public void Formwork_VerticalFacesAlways_SoffitsOfBeamsAndSlabsOnly_NeverTopsOrBearings(string member, double normalZ, bool needed) =>
        Assert.Equal(needed, Formwork.NeedsFormwork((Formwork.Member)Enum.Parse(typeof(Formwork.Member), member), normalZ));

    [Fact]
    public void UnitRates_ReadAUsersFile()
    {
        // A leading byte-order mark is dropped and ';' works as a separator. A '#' line is skipped
        // but still counted, so the bad rows are numbered 5 and 6 with the header as row 1.
        var rates = UnitRates.Parse("\uFEFFCode;Description;Unit;Material rate;Labour rate\r\n# my rates\r\nconc-slab;Slab concrete;m3;2100.5;450\r\n"
            + "FORM-BEAM,\"Beam forms, plywood\",m2,320,110\r\nREBAR-DB12,Bars,kg,abc,5\r\nREBAR-ANY,Bars\r\n", out var problems);
        Assert.Equal(2, rates.Count);
        // Codes are kept as written but looked up ignoring case.
        Assert.Equal(new UnitRates.Rate("conc-slab", "Slab concrete", "m3", 2100.5, 450), rates["CONC-SLAB"]);
        Assert.Equal("Beam forms, plywood", rates["form-beam"].Description);
        // Bad rows are reported in problems and left out of the dictionary.
        Assert.Equal(new[] { "Row 5: rates must be numbers (use . as decimal point)", "Row 6: expected 5 columns" }, problems);
    }

    sealed record Run(Result Result, string Output, ICollection<ElementId> Selected);

    /// <summary>Runs a command's Execute with the console lines answering its task dialogs and picks, and the forms answering its WinForms dialogs.</summary>
    static Run Execute(IExternalCommand command, Model model, string input = "", IEnumerable<Element>? selected = null, params Action<Form>[] forms)
    {
        var app = new UIApplication(model.Doc);
        // The command sees these elements as the current selection; tests without preselection
        // start with it empty.
        app.ActiveUIDocument!.Selection.SetElementIds((selected ?? Array.Empty<Element>()).Select(e => e.Id).ToList());
        TextReader oldIn = Console.In; TextWriter oldOut = Console.Out; var output = new StringWriter();
        // Console.In answers dialogs and picks in order, and everything printed is captured as the
        // run's output.
        Console.SetIn(new StringReader(input)); Console.SetOut(output);
        try
        {
            using var driver = new FormDriver(forms);
            string message = "";
            // The command may change the selection, and the selection read back afterwards is what
            // tests compare.
            var result = command.Execute(new ExternalCommandData(app), ref message, new ElementSet());
            return new Run(result, output.ToString(), app.ActiveUIDocument.Selection.GetElementIds());
        }
        finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
    }

    /// <summary>A temporary folder, also set as the per-user folder (Mono reads it from XDG_CONFIG_HOME), removed at the end.</summary>
    sealed class UserFolder : IDisposable
    {
        /// <summary>
        /// The previous value is captured when the object is created, before the constructor
        /// overrides it.
        /// </summary>
        readonly string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "s6-" + Guid.NewGuid().ToString("N"));
        public UserFolder() { Directory.CreateDirectory(Dir); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir); }
        /// <summary>
        /// The variable is restored before the recursive delete, so later tests do not see a folder
        /// that no longer exists.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old); Directory.Delete(Dir, true); }
    }

    /// <summary>
    /// With a null view this is the element's model bounding box in feet.
    /// </summary>
    static BoundingBoxXYZ Box(Element e) => e.get_BoundingBox(null)!;
    /// <summary>
    /// Converts feet to millimetres and compares to three decimal places.
    /// </summary>
    static void Near(double expectedMm, double feet) => Assert.Equal(expectedMm, feet * 304.8, 3);
}
