using System.IO;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using TalvoLix;

namespace Program.Tests;

/// <summary>J37 to J39: drawing setup, structural calculation and the BOQ buttons of 002.</summary>
[Collection("Console")]
public class DocumentationTests
{
    /// <summary>
    /// Converts millimetres to Revit's internal feet, at 304.8 mm per foot.
    /// </summary>
    private static double Mm(double mm) => mm / 304.8;

    /// <summary>
    /// Takes the first symbol with this type name, whatever its family.
    /// </summary>
    private static FamilySymbol Symbol(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.Name == name);

    /// <summary>Level 1 and Level 2 (3 m); per span two 300 x 300 columns on Level 1 and a 250 x 500 beam on Level 2, 5 m apart.</summary>
    private static (Document Doc, FamilyInstance[] Beams) Frame(params double[] spansMm)
    {
        // A unique title keeps J38's report file pattern from matching files left by other
        // documents.
        var doc = new Document { Title = "Frame " + Guid.NewGuid().ToString("N") };
        using var t = new Transaction(doc, "Model");
        t.Start();
        // A new document holds exactly one level, so Single holds. Level 2 is placed 3000 mm above
        // it.
        Level l1 = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Single(), l2 = Level.Create(doc, Mm(3000));
        FamilySymbol column = Symbol(doc, "300 x 300mm"), beam = Symbol(doc, "250 x 500mm");
        column.Activate(); beam.Activate();
        // Span i sits at y = 5000 mm × i. Frame(6000, 12000) gives a 6 m bay at y = 0 and a 12 m
        // bay at y = 5000 mm.
        var beams = spansMm.Select((span, i) =>
        {
            XYZ a = new(0, Mm(5000 * i), 0), b = new(Mm(span), Mm(5000 * i), 0), up = new(0, 0, Mm(3000));
            doc.Create.NewFamilyInstance(a, column, l1, StructuralType.Column);
            doc.Create.NewFamilyInstance(b, column, l1, StructuralType.Column);
            // The beam joins the column tops, 3000 mm up, on Level 2.
            return doc.Create.NewFamilyInstance(Line.CreateBound(a + up, b + up), beam, l2, StructuralType.Beam);
        }).ToArray();
        t.Commit();
        return (doc, beams);
    }

    private static (Result Result, string Message, string Output) Run(IExternalCommand command, Document doc, string input = "")
    {
        TextReader oldIn = Console.In; TextWriter oldOut = Console.Out; var output = new StringWriter();
        Console.SetIn(new StringReader(input)); Console.SetOut(output);
        try
        {
            string message = "";
            // The command receives an empty element set and no preselection.
            Result result = command.Execute(new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet());
            return (result, message, output.ToString());
        }
        finally { Console.SetIn(oldIn); Console.SetOut(oldOut); }
    }

    /// <summary>
    /// Collects every element of exactly type T in the document.
    /// </summary>
    private static T[] Of<T>(Document doc) where T : Element => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToArray();

    [Fact]
    public void J37_DrawingSetup_MakesPlansSectionSheetsAndTags_AndASecondRunAddsNothing()
    {
        // Three 6 m spans give six columns and three beams.
        var (doc, _) = Frame(6000, 6000, 6000);
        int count = 0;
        // The command runs twice. Equal element counts after the first and second runs prove the
        // second run creates nothing.
        for (int run = 0; run < 2; run++)
        {
            // Each run's dialog gets the tag option ticked before Create is pressed.
            using (new FormDriver(f => { FormDriver.Set(f, "Tag structural members in the plans", true); FormDriver.Press(f, "Create"); }))
                Assert.Equal(Result.Succeeded, Run(new StructuralDrawingSetup(), doc).Result);
            if (run == 0) count = new FilteredElementCollector(doc).GetElementCount();
        }
        Assert.Equal(count, new FilteredElementCollector(doc).GetElementCount());

        Assert.Equal(new[] { "Structural Plan - Level 1", "Structural Plan - Level 2" }, Of<ViewPlan>(doc).Select(v => v.Name).Where(n => n.StartsWith("Structural")).OrderBy(n => n));
        // Six columns on Level 1 and three beams on Level 2 are tagged once each.
        Assert.Equal(9, Of<IndependentTag>(doc).Length);

        // The section stands upright and its box holds every member.
        ViewSection section = Assert.Single(Of<ViewSection>(doc));
        // The crop box is in the section's own coordinates. BasisY.Z of 1 means the view's up
        // direction is world up.
        Transform tr = section.CropBox.Transform;
        Assert.Equal(1, tr.BasisY.Z);
        // p and q are the box's min and max corners carried into model coordinates. Every member's
        // bounding box must fall strictly between them.
        XYZ p = tr.Origin + tr.BasisX * section.CropBox.Min.X + tr.BasisY * section.CropBox.Min.Y + tr.BasisZ * section.CropBox.Min.Z;
        XYZ q = tr.Origin + tr.BasisX * section.CropBox.Max.X + tr.BasisY * section.CropBox.Max.Y + tr.BasisZ * section.CropBox.Max.Z;
        // Title blocks are skipped because they sit on sheets, not in the section.
        foreach (FamilyInstance member in Of<FamilyInstance>(doc).Where(m => m.Category.BuiltInCategory != BuiltInCategory.OST_TitleBlocks))
        {
            BoundingBoxXYZ box = member.get_BoundingBox(null)!;
            Assert.True(Math.Min(p.X, q.X) < box.Min.X && box.Max.X < Math.Max(p.X, q.X) && Math.Min(p.Y, q.Y) < box.Min.Y && box.Max.Y < Math.Max(p.Y, q.Y) && p.Z < box.Min.Z && box.Max.Z < q.Z);
        }

        // Three sheets, each with the title block and one of the three views.
        ViewSheet[] sheets = Of<ViewSheet>(doc);
        Assert.Equal(3, sheets.Length);
        foreach (ViewSheet sheet in sheets)
        {
            // GetDependentElements(null) returns every element owned by the sheet. Each sheet must
            // own one viewport and one title block.
            var on = sheet.GetDependentElements(null).Select(doc.GetElement).ToList();
            Assert.Single(on.OfType<Viewport>());
            Assert.Single(on, e => e.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
        }
        // Revit allows a plan or section on only one sheet, so a refusal proves every view is
        // already placed.
        Assert.All(Of<ViewPlan>(doc).Where(v => v.Name.StartsWith("Structural")).Append<View>(section), v => Assert.False(Viewport.CanAddViewToSheet(doc, sheets[0].Id, v.Id)));
    }

    [Fact]
    public void J38_Calculation_WritesMembersAndPileChecks_PassesADeepBeam_AndResizesAShallowOne()
    {
        // L/20: a 6 m span needs 300 mm (500 passes), a 12 m span needs 600 mm.
        var (doc, beams) = Frame(6000, 12000);
        using (var t = new Transaction(doc, "Cap and piles"))
        {
            t.Start();
            // The marks let the report's rows be found by regex below.
            beams[0].get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("B-DEEP");
            beams[1].get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("B-SHALLOW");
            // The cap sits at the origin, with four piles at ±450 mm around it and their tops 500
            // mm down.
            FamilySymbol cap = Symbol(doc, "1500 x 1500 x 500mm"), pile = Symbol(doc, "300 x 300 x 12000mm");
            cap.Activate(); pile.Activate();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            doc.Create.NewFamilyInstance(XYZ.Zero, cap, level, StructuralType.Footing);
            foreach (var (x, y) in new[] { (-450, -450), (450, -450), (450, 450), (-450, 450) })
                doc.Create.NewFamilyInstance(new XYZ(Mm(x), Mm(y), Mm(-500)), pile, level, StructuralType.Footing);
            t.Commit();
        }

        // Mono fixes the documents folder at start-up, so the report goes to the real one: the test removes what it made.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrateRix"), dir = Path.Combine(root, "Structural Calculations");
        // The whole BrateRix folder is removed afterwards only if this test created it. Otherwise
        // only this document's files are deleted.
        bool existed = Directory.Exists(root);
        try
        {
            // The dialog sets a 300 kN default column load and ticks applying the suggested beam
            // types.
            using (new FormDriver(f =>
            {
                FormDriver.Set(f, "Default column load (kN)", "300");
                FormDriver.Set(f, "Apply preliminary suggested beam types after review", true);
                FormDriver.Press(f, "Run");
            }))
                Assert.Equal(Result.Succeeded, Run(new StructuralCalculationReport(), doc, "Yes\n").Result);

            // Single holds because the title is unique to this document.
            string html = File.ReadAllText(Assert.Single(Directory.GetFiles(dir, $"Structural Calculation - {doc.Title} - *.html")));
            // Row takes the first table row whose first cell is the mark, matched lazily up to its
            // end tag.
            string Row(string mark) => Regex.Match(html, $"<tr><td>{mark}</td>.*?</tr>").Value;
            Assert.Contains("class=\"pass\">ผ่านเกณฑ์คัดกรอง", Row("B-DEEP"));
            // The 12 m span needs 12000 / 20 = 600 mm, so the 500 mm beam is flagged with 600
            // proposed.
            Assert.Contains("<td>600</td><td class=\"warn\">เสนอปรับขนาด", Row("B-SHALLOW"));
            // Two spans with two columns each give four column rows.
            Assert.Equal(2 * 2, Regex.Matches(html, "<tr><td>\\d+</td><td>300 x 300mm</td>").Count);
            // 4 piles x 8 t x 9.80665 = 313.8 kN carry the 300 kN default load.
            Assert.Contains("<td>4</td><td>0.900</td><td>300.0</td><td>313.8</td><td class=\"pass\">ผ่าน</td>", html);

            // Only the shallow beam was retyped, because the apply option was ticked and the
            // console answered Yes.
            Assert.Equal("250 x 500mm", beams[0].Symbol.Name);
            Assert.Equal("300 x 600mm", beams[1].Symbol.Name);
        }
        finally
        {
            // The cleanup runs even when an assertion fails.
            if (!existed && Directory.Exists(root)) Directory.Delete(root, true);
            else if (Directory.Exists(dir)) foreach (string file in Directory.GetFiles(dir, $"*{doc.Title}*")) File.Delete(file);
        }
    }

    /// <summary>Runs Check BOQ API's proxy in the AppDomain it is made in.</summary>
    public sealed class ProxyRun : MarshalByRefObject
    {
        /// <summary>
        /// Being MarshalByRefObject, a proxy made in another AppDomain runs there. The call returns
        /// the result along with the locations of every BrateRix.Revit assembly loaded in that
        /// domain, joined by "|", or an empty string when none is loaded.
        /// </summary>
        public (Result Result, string Message, string Output, string Module) Run()
        {
            var (result, message, output) = DocumentationTests.Run(new CheckBoqApiProxy(), new Document());
            return (result, message, output, string.Join("|", AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "BrateRix.Revit").Select(a => a.Location)));
        }
    }

    [Fact]
    public void J39_BoqProxy_RunsTheModuleInTheAddinsFolder_OrSaysItIsMissing()
    {
        // A fresh temporary folder serves as the config home, so each run starts with no add-in
        // installed.
        string home = Path.Combine(Path.GetTempPath(), "talvolix-home-" + Guid.NewGuid().ToString("N"));
        // This is the path under that home where the proxy is expected to look.
        string dll = Path.Combine(home, "Autodesk", "Revit", "Addins", "2025", "BrateRix", "BrateRix.Revit.dll");
        string? old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // This AppDomain holds the module the tests reference; a new one, as Revit's, holds none.
        AppDomain revit = AppDomain.CreateDomain("Revit", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
        try
        {
            // The environment is process-wide, so the proxy in the other AppDomain sees this
            // value.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            // Only a remote handle crosses domains, so Run executes inside the new domain.
            var proxy = (ProxyRun)revit.CreateInstanceAndUnwrap(typeof(ProxyRun).Assembly.FullName, typeof(ProxyRun).FullName!);

            var missing = proxy.Run();
            // With no module file, the command fails, names the missing path, and has loaded no
            // module.
            Assert.Equal((Result.Failed, "BOQ module was not found: " + dll, ""), (missing.Result, missing.Message, missing.Module));

            Directory.CreateDirectory(Path.GetDirectoryName(dll)!);
            // The BrateRix.Revit assembly is copied to the expected place, so the next run can
            // load it.
            File.Copy(typeof(BrateRix.Revit.Core.BoqSettings).Assembly.Location, dll);
            var run = proxy.Run();
            // 001's Check BOQ API runs from that file, up to its windows, which need WPF: its own error dialog says so.
            Assert.Equal(dll, run.Module);
            Assert.Equal(Result.Failed, run.Result);
            // The output holds the command's own error dialog and the missing WPF assembly's name.
            Assert.Contains("[TaskDialog] เกิดข้อผิดพลาด", run.Output);
            Assert.Contains("PresentationFramework", run.Output);
        }
        finally
        {
            // Unloading the domain releases the copied DLL, so the folder can then be deleted. A
            // failed delete is ignored.
            AppDomain.Unload(revit);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            try { Directory.Delete(home, true); } catch (IOException) { }
        }
    }
}
