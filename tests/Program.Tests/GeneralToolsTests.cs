using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TalvoLix;
using TalvoLix.GridGenerator;

namespace Program.Tests;

/// <summary>General Tools (J12 to J18): each command runs on a stand-in model, its dialogs answered.</summary>
[Collection("Console")]
public class GeneralToolsTests
{
    /// <summary>
    /// Converts millimetres to feet, Revit's internal length unit.
    /// </summary>
    private static double Mm(double v) => v / 304.8;

    /// <summary>Levels 1 to 3 at 0, 3000 and 6000 mm; grids at x = 0, 6000, 12000 and y = 0, 5000, 10000 mm,
    /// turned about the origin by the given angle, plus any extra grids.</summary>
    private static Document Model(double degrees = 0, params Line[] extra)
    {
        // The new document already has Level 1 at 0, so only Levels 2 and 3 are created.
        var doc = new Document();
        Level.Create(doc, Mm(3000)); Level.Create(doc, Mm(6000));
        // P rotates a plan point about the origin and converts it to feet. At 30°, (6000, 0) mm
        // becomes about (5196, 3000) mm.
        double c = Math.Cos(degrees * Math.PI / 180), s = Math.Sin(degrees * Math.PI / 180);
        XYZ P(double x, double y) => new(Mm(x * c - y * s), Mm(x * s + y * c), 0);
        // Each grid runs 1000 mm past the outer lines of the other set, which J12 reads back as
        // the overhang.
        foreach (var x in new[] { 0, 6000, 12000 }) Grid.Create(doc, Line.CreateBound(P(x, -1000), P(x, 11000)));
        foreach (var y in new[] { 0, 5000, 10000 }) Grid.Create(doc, Line.CreateBound(P(-1000, y), P(13000, y)));
        foreach (var line in extra) Grid.Create(doc, line);
        return doc;
    }

    /// <summary>Runs a command: WinForms dialogs answered in turn, TaskDialogs and picks read from the console text,
    /// per-user files (error log, map browser data) in the test profile.</summary>
    private static (Result Result, string Output) Run(IExternalCommand command, Document doc, string console, params Action<Form>[] forms)
    {
        TextReader oldIn = Console.In; TextWriter oldOut = Console.Out; var output = new StringWriter();
        Console.SetIn(new StringReader(console)); Console.SetOut(output);
        try
        {
            // The driver is disposed before the console is restored, so no tick answers a form
            // afterwards.
            using var driver = new FormDriver(forms);
            string message = "";
            var result = command.Execute(new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet());
            // The message is appended to the console text, so assertions search both.
            return (result, output + message);
        }
        finally
        {
            Console.SetIn(oldIn); Console.SetOut(oldOut);
        }
    }

    /// <summary>
    /// SyncTags.Find maps tags to element ids. The elements under the given prefixes are fetched
    /// and cast to T.
    /// </summary>
    private static List<T> Tagged<T>(Document doc, params string[] prefixes) => SyncTags.Find(doc, prefixes).Values.Select(doc.GetElement).Cast<T>().ToList();
    private static Level[] Levels(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToArray();
    /// <summary>
    /// Counts model elements only, leaving types out.
    /// </summary>
    private static int Count(Document doc) => new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount();
    /// <summary>The grids at x = 0, 6000, 12000 drawn again the other way, so the first grid collected runs horizontally.</summary>
    private static void RedrawXGridsReversed(Document doc)
    {
        // The first three grids collected are Model's x grids. Deleting and recreating them puts
        // them after the y grids.
        foreach (var grid in new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Take(3).ToList())
        { var curve = (Line)grid.Curve; doc.Delete(grid.Id); Grid.Create(doc, Line.CreateBound(curve.GetEndPoint(1), curve.GetEndPoint(0))); }
    }

    [Theory]
    [InlineData(" 4500, 6000*2;4500 ", "4500,6000,6000,4500", null)]
    [InlineData("", "", null)]
    [InlineData("0", "", "Spacing must be greater than 0")]
    [InlineData("6000*150 3000*51", "", "Too many bays (max 200)")]
    [InlineData("6m", "", "“6m” isn’t valid — use 6000 or 6000*5")]
    public void J12_J13_SpacingParser_ReadsBayAndStoreyStrings(string text, string bays, string? error)
    {
        // Commas, spaces and semicolons all separate values, and n*k repeats n k times. 6000*150
        // plus 3000*51 gives 201 bays, over the 200 limit. An error leaves the list empty.
        Assert.Equal(bays, string.Join(",", SpacingParser.Parse(text, out var problem)));
        Assert.Equal(error, problem);
    }

    [Theory]
    [InlineData("A", "1", 10, true, "A,B,C,D,E,F,G,H,J,K", null)]
    [InlineData("Y", "1", 4, true, "Y,Z,AA,AB", null)]
    [InlineData("a", "2", 3, false, "a,c,e", null)]
    [InlineData("G09", "1", 2, false, "G09,G10", null)]
    [InlineData("O", "1", 2, true, "", "First label contains I or O")]
    [InlineData("1", "0", 2, false, "", "Increment must be a whole number ≥ 1")]
    public void J12_LabelSequence_NamesGrids(string start, string step, int count, bool skipIO, string labels, string? error)
    {
        Assert.Equal(labels, string.Join(",", LabelSequence.Build(start, step, count, skipIO, out var problem, out _)));
        Assert.Equal(error, problem);
    }

    [Fact]
    public void J12_ExistingGrids_LoadAsSpacingNamesAndAngle_SkewedSetRefused()
    {
        var doc = Model(30);
        var grids = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().ToList();
        // The first three grids are the x grids, named A to C.
        grids[0].Name = "A"; grids[1].Name = "B"; grids[2].Name = "C";
        // The turned grid is read back in millimetres: 30°, origin at 0,0, and a 1000 mm overhang
        // each way.
        var layout = ExistingGridReader.Read(grids, UnitTypeId.Millimeters);
        Assert.Equal(new[] { "A", "B", "C" }, layout.XNames);
        // Spacings come back as text joined by ", ".
        Assert.Equal(new[] { "6000, 6000", "5000, 5000" }, new[] { layout.XSpacing, layout.YSpacing });
        Assert.Equal(new[] { 30.0, 0, 0, 1000, 1000 }, new[] { layout.Angle, layout.OriginX, layout.OriginY, layout.XOverhang, layout.YOverhang }.Select(v => Math.Round(v, 6)));

        // A grid at neither direction breaks the two-set layout, and the reader throws.
        grids.Add(Grid.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 3, 0))));
        Assert.Contains("not two perpendicular sets", Assert.Throws<InvalidOperationException>(() => ExistingGridReader.Read(grids, UnitTypeId.Millimeters)).Message);
    }

    [Fact]
    public void BayGeometry_BaysBetweenNeighbourLines_InsetInwardEitherWinding()
    {
        static Line L(double x0, double y0, double x1, double y1) => Line.CreateBound(new XYZ(x0, y0, 5), new XYZ(x1, y1, 5));
        // Lines come unsorted and drawn either way.
        var bays = BayGeometry.BuildBayPolygons(new[] { L(10, 0, 10, 8), L(0, 8, 0, 0), L(4, 0, 4, 8) }, new[] { L(0, 8, 10, 8), L(10, 0, 0, 0) });
        Assert.Equal(new[] { 32.0, 48 }, bays.Select(b => Math.Abs(BayGeometry.PolygonArea(b))).OrderBy(a => a));
        // Edges 0-1 and 3-2 lie on lines of the first set, all corners in plan.
        Assert.All(bays, b => Assert.True(b[0].X == b[1].X && b[3].X == b[2].X && b.All(p => p.Z == 0)));
        // This is the left bay, spanning x 0 to 4 and y 0 to 8.
        var bay = bays.First(b => b.Min(p => p.X) == 0);
        foreach (var corners in new[] { bay, Enumerable.Reverse(bay).ToList() })
        {
            // An inset of 0.5 gives x 0.5 to 3.5 and y 0.5 to 7.5, whichever way the corners wind.
            var inset = BayGeometry.OffsetConvexBoundary(corners, 0.5);
            Assert.Equal(new[] { 0.5, 3.5, 0.5, 7.5 }, new[] { inset.Min(p => p.X), inset.Max(p => p.X), inset.Min(p => p.Y), inset.Max(p => p.Y) });
        }
    }

    [Fact]
    public void J14_AutoFrame_ColumnsBeamsFootingsPerLevel_SecondRunRetypesAndAddsNothing()
    {
        var doc = Model(); var levels = Levels(doc);
        // The console "Yes" answers the confirmation, and the form is accepted with its defaults.
        var first = Run(new CreateStructuralFrame(), doc, "Yes\n", FormDriver.Answer("Create"));
        Assert.Equal(Result.Succeeded, first.Result);
        var columns = Tagged<FamilyInstance>(doc, "CL:"); var beams = Tagged<FamilyInstance>(doc, "BX:", "BY:"); var footings = Tagged<FamilyInstance>(doc, "FD:");
        // There are 9 grid crossings × 2 storeys = 18 columns. Each level has 6 segments on the x
        // lines and 6 on the y lines, so 12 × 2 levels = 24 beams. There is one footing per
        // crossing.
        Assert.Equal((18, 24, 9), (columns.Count, beams.Count, footings.Count));
        // Every column runs from one level to the next.
        Assert.Equal(new[] { (levels[0].Id, levels[1].Id), (levels[1].Id, levels[2].Id) },
            columns.Select(c => (c.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM)!.AsElementId(), c.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)!.AsElementId())).Distinct());
        Assert.Equal(new[] { levels[1].Id, levels[2].Id }, beams.Select(b => b.LevelId).Distinct());
        // Footing tops meet the column base level.
        Assert.All(footings, f => Assert.Equal(0, f.get_BoundingBox(null)!.Max.Z, 9));
        // The first run uses the default 300 × 300 mm column type.
        Assert.All(columns, c => Assert.Equal("300 x 300mm", c.Symbol.Name));

        int before = Count(doc);
        // The second run picks another column type and no new geometry.
        var second = Run(new CreateStructuralFrame(), doc, "Yes\n", FormDriver.Answer("Create", ("Column Type", "Concrete-Rectangular-Column : 400 x 400mm")));
        Assert.Equal(Result.Succeeded, second.Result);
        // Replace removes the report's two-space indent so the lines can be matched. All 18
        // columns are retyped.
        Assert.Contains("Columns added: 0\nBeams added: 0\nFoundations added: 0\nMembers changed to the selected type: 18", second.Output.Replace("\n  ", "\n"));
        Assert.Equal(before, Count(doc));
        // The same ids show the columns were retyped in place, not replaced.
        Assert.Equal(columns.Select(c => c.Id).OrderBy(i => i.Value), Tagged<FamilyInstance>(doc, "CL:").Select(c => c.Id).OrderBy(i => i.Value));
        Assert.All(columns, c => Assert.Equal("400 x 400mm", c.Symbol.Name));

        // The x grids redrawn the other way: the beams stay.
        RedrawXGridsReversed(doc);
        // After the grids are redrawn, a second "Yes" is supplied for a further task dialog.
        var third = Run(new CreateStructuralFrame(), doc, "Yes\nYes\n", FormDriver.Answer("Create", ("Column Type", "Concrete-Rectangular-Column : 400 x 400mm")));
        Assert.Contains("Beams added: 0", third.Output);
        // Beams are matched by id, so reversing the grid lines does not duplicate them.
        Assert.Equal(beams.Select(b => b.Id).OrderBy(i => i.Value), Tagged<FamilyInstance>(doc, "BX:", "BY:").Select(b => b.Id).OrderBy(i => i.Value));
    }

    [Fact]
    public void J14_AutoFrame_NonOrthogonalGridsRefused()
    {
        // The extra grid runs at neither of the two directions.
        var doc = Model(0, Line.CreateBound(XYZ.Zero, new XYZ(10, 3, 0)));
        // No form answers are given. The command cancels with its message and tags nothing.
        var run = Run(new CreateStructuralFrame(), doc, "");
        Assert.Equal(Result.Cancelled, run.Result);
        Assert.Contains("Use two orthogonal straight Grid directions", run.Output);
        Assert.Empty(Tagged<Element>(doc));
    }

    [Fact]
    public void J15_RcFloors_OneStructuralFloorPerBayAndLevel_InsetInBeam_SecondRunAddsNothing()
    {
        var doc = Model(); var levels = Levels(doc);
        // A 300 mm column at the first grid crossing, from Level 1 to Level 2.
        var symbol = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsElementType().Cast<FamilySymbol>().First(); symbol.Activate();
        doc.Create.NewFamilyInstance(XYZ.Zero, symbol, levels[0], Autodesk.Revit.DB.Structure.StructuralType.Column);
        // The same answer is reused for all three runs, placing the slab in the beam and joining
        // it with columns.
        var answer = FormDriver.Answer("Create", ("Slab Placement", "Slab in Beam"), ("Join Geometry with Structural Columns", true));
        var first = Run(new CreateRcFloors(), doc, "Yes\n", answer);
        Assert.Equal(Result.Succeeded, first.Result);
        var floors = Tagged<Floor>(doc, "FL:");
        // Four bays × three levels give 12 floors.
        Assert.Equal(12, floors.Count);
        Assert.Equal(levels.Select(l => l.Id), floors.Select(f => f.LevelId).Distinct().OrderBy(id => id.Value));
        Assert.All(floors, f => Assert.Equal(1, f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)!.AsInteger()));
        // The median beam width (300 mm) insets every bay edge by 150 mm.
        var box = floors.Select(f => f.get_BoundingBox(null)!).First(b => b.Min.X < Mm(1000) && b.Min.Y < Mm(1000));
        // Feet are converted back to millimetres. The bay from 0 to 6000 by 0 to 5000 shrinks to
        // 150–5850 by 150–4850.
        Assert.Equal(new[] { 150.0, 5850, 150, 4850 }, new[] { box.Min.X, box.Max.X, box.Min.Y, box.Max.Y }.Select(v => Math.Round(v * 304.8, 6)));

        // The column touches the corner bay's floors on Level 1 and Level 2.
        Assert.Contains("Column joins added: 2", first.Output);

        var second = Run(new CreateRcFloors(), doc, "Yes\n", answer);
        Assert.Contains("Floors created: 0", second.Output);
        // The existing joins are counted as already joined, not added again.
        Assert.Contains("Column joins added: 0\n  Already joined: 2", second.Output);
        Assert.Equal(floors.Select(f => f.Id), Tagged<Floor>(doc, "FL:").Select(f => f.Id));

        // The x grids redrawn the other way: the floors stay.
        RedrawXGridsReversed(doc);
        // The floors are matched regardless of grid direction, so none are recreated.
        Assert.Contains("Floors created: 0", Run(new CreateRcFloors(), doc, "Yes\n", answer).Output);
        Assert.Equal(floors.Select(f => f.Id), Tagged<Floor>(doc, "FL:").Select(f => f.Id));
    }

    [Fact]
    public void J16_GroundBeams_OnBayEdgesOfOneLevel_SecondRunAddsNothing()
    {
        var doc = Model(); var level = Levels(doc)[1];
        // The form's Level field selects Level 2, and Sync is pressed.
        var first = Run(new GroundBeamGenerator(), doc, "Yes\n", FormDriver.Answer("Sync", ("Level", "Level 2")));
        Assert.Equal(Result.Succeeded, first.Result);
        var beams = Tagged<FamilyInstance>(doc, "GB:");
        // Level 2 has 12 bay edges, one beam each.
        Assert.Equal(12, beams.Count);
        // Each beam sits on Level 2, with its start at that level's elevation.
        Assert.All(beams, b => Assert.True(b.LevelId == level.Id && b.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Beam
            && ((LocationCurve)b.Location!).Curve.GetEndPoint(0).Z == level.Elevation));

        var second = Run(new GroundBeamGenerator(), doc, "Yes\n", FormDriver.Answer("Sync", ("Level", "Level 2")));
        // A second sync finds all 12 beams in place.
        Assert.Contains("Created: 0\n  Removed: 0\n  Unchanged: 12", second.Output);
        Assert.Equal(beams.Select(b => b.Id), Tagged<FamilyInstance>(doc, "GB:").Select(b => b.Id));
    }

    [Fact]
    public void J17_StructureRoof_RaftersAndPurlinsInTheRoofPlanes_RegeneratedThenDeleted()
    {
        var doc = Model(); var level = Levels(doc)[1];
        // A gable 8000 mm wide rising 3000 mm from eaves at 3000 mm, 9000 mm long: slopes of 3 in 4.
        var roof = RoofBase.Create(doc, level.Id, new[] { new XYZ(0, 0, Mm(3000)), new XYZ(Mm(8000), 0, Mm(3000)), new XYZ(Mm(4000), 0, Mm(6000)) }, new XYZ(0, Mm(9000), 0));
        // The console supplies the roof pick as its element id.
        string pick = roof.Id + "\n";
        var first = Run(new AutoStructureRoof(), doc, pick, FormDriver.Answer("Create"));
        Assert.Equal(Result.Succeeded, first.Result);
        // Members are tagged with the roof's id in the prefix.
        var members = Tagged<FamilyInstance>(doc, $"RF:{roof.Id}:");
        Assert.Contains("21 member(s) (11 rafters, 10 purlins)", first.Output);
        Assert.Equal(21, members.Count);
        // Every end lies on one of the two roof planes.
        foreach (var p in members.Select(m => ((LocationCurve)m.Location!).Curve).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }))
            Assert.Equal(3000 + 0.75 * Math.Min(p.X, Mm(8000) - p.X) * 304.8, p.Z * 304.8, 6);

        // The second run regenerates all 21 members with new ids.
        var second = Run(new AutoStructureRoof(), doc, pick, FormDriver.Answer("Create"));
        Assert.Equal(Result.Succeeded, second.Result);
        Assert.Equal(21, Tagged<FamilyInstance>(doc, "RF:").Count);
        Assert.DoesNotContain(Tagged<FamilyInstance>(doc, "RF:"), m => members.Any(old => old.Id == m.Id));

        // The delete operation is confirmed with a second console "Yes".
        var delete = Run(new AutoStructureRoof(), doc, pick + "Yes\n", FormDriver.Answer("Create", ("Operation", "Delete generated roof framing")));
        Assert.Equal(Result.Succeeded, delete.Result);
        Assert.Empty(Tagged<FamilyInstance>(doc, "RF:"));
    }

    /// <summary>Answers the map form (and the notice that the embedded map cannot start here).</summary>
    private static Action<Form> Location(string link, string latitude, string longitude) => form =>
    {
        // Any other form is the notice and is simply accepted.
        if (form is not ProjectLocationMapForm) { form.DialogResult = DialogResult.OK; return; }
        FormDriver.Answer("Apply", ("Survey Easting", "1000"), ("Survey Northing", "2000"), ("Survey Elevation", "5"), ("True North rotation (degrees)", "30"),
            ("Google Maps link", link), ("Latitude (degrees)", latitude), ("Longitude (degrees)", longitude), ("Apply Shared Coordinates and Site Location", true))(form);
    };

    [Theory]
    [InlineData("https://www.google.com/maps/@13.75,100.5,17z", "", "", 13.75, 100.5)]
    [InlineData("https://maps.google.com/?q=-33.8688,151.2093", "", "", -33.8688, 151.2093)]
    [InlineData("https://www.google.com/maps/place/x/data=!3d18.79!4d98.98", "", "", 18.79, 98.98)]
    [InlineData(" 13.7 , 100.6 ", "1", "1", 13.7, 100.6)]
    [InlineData("", "14.25", "101.5", 14.25, 101.5)]
    [InlineData("", "95", "100", null, null)]
    [InlineData("@13.75,190", "", "", null, null)]
    [InlineData("Bangkok", "13", "100", null, null)]
    public void J18_ProjectLocation_SetsSharedCoordinatesAndLatitudeLongitude_ModelNotMoved(string link, string latitude, string longitude, double? expectedLatitude, double? expectedLongitude)
    {
        var doc = Model(); var grid = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().First(); var start = grid.Curve.GetEndPoint(0).ToString();
        // Each modal form takes one answer, so the same handler is supplied twice to cover both
        // the notice and the map form.
        var run = Run(new ProjectLocationManager(), doc, "Yes\n", Location(link, latitude, longitude), Location(link, latitude, longitude));
        // Out-of-range or unreadable coordinates are refused and change nothing.
        bool accepted = expectedLatitude is not null;
        Assert.Equal(accepted ? Result.Succeeded : Result.Cancelled, run.Result);
        var position = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        // Position values in feet and radians are converted to mm and degrees. A refused run
        // leaves all four at zero.
        Assert.Equal(accepted ? new[] { 1000.0, 2000, 5, 30 } : new double[4], new[] { position.EastWest * 304.8, position.NorthSouth * 304.8, position.Elevation * 304.8, position.Angle * 180 / Math.PI }.Select(v => Math.Round(v, 6)));
        // Readable links win over the fields, as in the "1","1" case. Latitude 95 and longitude
        // 190 are out of range. A place name is refused even with valid fields.
        Assert.Equal(new[] { expectedLatitude ?? 0, expectedLongitude ?? 0 }, new[] { doc.SiteLocation.Latitude, doc.SiteLocation.Longitude }.Select(v => Math.Round(v * 180 / Math.PI, 6)));
        // The grid's start point is unchanged, so the model itself did not move.
        Assert.Equal(start, grid.Curve.GetEndPoint(0).ToString());
    }
}
