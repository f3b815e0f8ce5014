/*
 * Builds a structural screening report from the open Revit model and writes it as an HTML file.
 * Build gathers framing, columns and foundations into row records, converting Revit's internal
 * feet to millimetres or metres. Beams get a span/20 depth check, and pile caps get a pile-group
 * capacity check. BuildTypeChanges uses Build's beam rows and the list from FindBeamTypes to
 * propose replacement types. WriteReport renders the rows.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace TalvoLix;
internal static class StructuralCalculation {
    internal sealed record ReportData(List<BeamRow> Beams, List<ColumnRow> Columns, List<FoundationRow> Foundations);
    /// <summary>
    /// Keeps the beam instance itself so that BuildTypeChanges can compare its current type and
    /// BeamChange can point back at it.
    /// </summary>
    internal sealed record BeamRow(
        FamilyInstance Beam, string Mark, string Type, double SpanM, double WidthMm, double DepthMm, double RequiredDepthMm, string Status);
    internal sealed record ColumnRow(string Mark, string Type, double HeightM, double WidthMm, double DepthMm);
    /// <summary>
    /// Lengths are in metres and loads in kN. PileCount and MinPileSpacingM are 0 when no pile
    /// point lies under the cap.
    /// </summary>
    internal sealed record FoundationRow(
        string Mark, string Type, double LengthM, double WidthM, double ThicknessM,
        int PileCount, double MinPileSpacingM, double ServiceLoadKn, double CapacityKn, string PileResult);
    internal sealed record BeamChange(FamilyInstance Beam, FamilySymbol Type);
    /// <summary>
    /// Foundation instances are split by the IsPile shape test: piles are not reported as rows and
    /// are only matched against each cap. pileAllowableTons is per pile, and defaultColumnLoadKn is
    /// used when no column or load value is found.
    /// </summary>
    internal static ReportData Build(Document doc, double pileAllowableTons = 8, double defaultColumnLoadKn = 0) {
        List<BeamRow> beams = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFraming)
            .WhereElementIsNotElementType().OfType<FamilyInstance>().Select(b => {
                // Beams without a location curve get span 0, which makes the required depth 0.
                double span = (b.Location as LocationCurve)?.Curve.Length ?? 0;
                double w = Size(b, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH), h = Size(b, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT);
                // Required depth is span in mm divided by 20. For example, a 6 m span gives 6000 /
                // 20 = 300 mm.
                double required = span > 0 ? UnitUtils.ConvertFromInternalUnits(span, UnitTypeId.Millimeters) / 20 : 0;
                // A missing depth gives the first status. Otherwise the 0.1 mm tolerance lets a
                // 300 mm beam pass a 300 mm requirement, while 250 mm falls to the third status.
                string status = h <= 0 ? "ตรวจด้วยข้อมูลชนิดชิ้นส่วน" : MM(h) + .1 >= required ? "ผ่านเกณฑ์คัดกรอง" : "เสนอปรับขนาด";
                return new BeamRow(b, Mark(b), b.Symbol?.Name ?? "-", M(span), MM(w), MM(h), required, status);
            }).OrderBy(x => x.Mark).ToList();
        List<ColumnRow> columns = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
            .WhereElementIsNotElementType().OfType<FamilyInstance>().Select(c => {
                // Column height comes from the vertical extent of the bounding box, not from level
                // parameters, and is 0 when there is no box.
                BoundingBoxXYZ? box = c.get_BoundingBox(null);
                return new ColumnRow(Mark(c), c.Symbol?.Name ?? "-", box == null ? 0 : M(box.Max.Z - box.Min.Z),
                    MM(Size(c, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH)), MM(Size(c, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT)));
            }).OrderBy(x => x.Mark).ToList();
        List<FamilyInstance> caps = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation)
            .WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();
        List<FamilyInstance> piles = caps.Where(IsPile).ToList();
        List<FoundationRow> foundations = caps.Where(f => !IsPile(f))
            .Select(f => PileCapRow(f, piles, doc, pileAllowableTons, defaultColumnLoadKn))
            .OrderBy(x => x.Mark).ToList();
        return new ReportData(beams, columns, foundations);
    }
    internal static List<FamilySymbol> FindBeamTypes(Document doc) => new FilteredElementCollector(doc)
        .OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsElementType().OfType<FamilySymbol>().ToList();
    /// <summary>
    /// Only beams carrying the third status are considered. The chosen type must be at least the
    /// beam's width and the required depth, each with 0.1 mm tolerance, and the shallowest such
    /// type wins. Beams with no fitting type, or whose best fit is already their type, produce no
    /// change.
    /// </summary>
    internal static List<BeamChange> BuildTypeChanges(Document doc, IEnumerable<BeamRow> beams, IEnumerable<FamilySymbol> types) =>
        beams.Where(b => b.Status == "เสนอปรับขนาด")
            .Select(b => new { b, Type = types.Where(t => MM(Size(t, BuiltInParameter.STRUCTURAL_SECTION_COMMON_WIDTH)) + .1 >= b.WidthMm && MM(Size(t, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT)) + .1 >= b.RequiredDepthMm).OrderBy(t => MM(Size(t, BuiltInParameter.STRUCTURAL_SECTION_COMMON_HEIGHT))).FirstOrDefault() })
            .Where(x => x.Type != null && x.Type.Id != x.b.Beam.Symbol.Id).Select(x => new BeamChange(x.b.Beam, x.Type!)).ToList();
    /// <summary>
    /// Reads the instance parameter first and falls back to the type's parameter. It returns 0 when
    /// neither exists.
    /// </summary>
    private static double Size(Element e, BuiltInParameter parameter) => (e.get_Parameter(parameter) ?? (e as FamilyInstance)?.Symbol?.get_Parameter(parameter))?.AsDouble() ?? 0;
    /// <summary>
    /// Non-positive lengths map to 0 so missing sizes stay 0 after conversion.
    /// </summary>
    private static double MM(double feet) => feet <= 0 ? 0 : UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
    private static double M(double feet) => feet <= 0 ? 0 : UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
    /// <summary>
    /// A blank or missing Mark falls back to the element id, formatted invariantly so sorting and
    /// display do not depend on locale.
    /// </summary>
    private static string Mark(Element e) => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() is { } mark && !string.IsNullOrWhiteSpace(mark) ? mark : e.Id.Value.ToString(CultureInfo.InvariantCulture);
    internal static void WriteReport(ReportData data, Document doc, string projectName, string designer) {
        // The folder is created on each call, which is harmless when it already exists.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "BrateRix", "Structural Calculations");
        Directory.CreateDirectory(dir);
        // The title is passed through Safe, and the minute-level timestamp keeps reports from
        // separate runs apart. Two runs in the same minute would overwrite each other.
        string path = Path.Combine(dir, $"Structural Calculation - {Safe(doc.Title)} - {DateTime.Now:yyyyMMdd-HHmm}.html");
        // Marks and type names are HTML-encoded. Status text comes only from the fixed strings in
        // Build, and its prefix picks the pass or warn colour class.
        string beam = JoinLines(data.Beams, b => $"<tr><td>{Encode(b.Mark)}</td><td>{Encode(b.Type)}</td><td>{b.SpanM:F3}</td><td>{b.WidthMm:F0} × {b.DepthMm:F0}</td><td>{b.RequiredDepthMm:F0}</td><td class=\"{(b.Status.StartsWith("ผ่าน") ? "pass" : "warn")}\">{b.Status}</td></tr>");
        string col = JoinLines(data.Columns, c => $"<tr><td>{Encode(c.Mark)}</td><td>{Encode(c.Type)}</td><td>{c.HeightM:F3}</td><td>{c.WidthMm:F0} × {c.DepthMm:F0}</td></tr>");
        string fnd = JoinLines(data.Foundations, f => $"<tr><td>{Encode(f.Mark)}</td><td>{Encode(f.Type)}</td><td>{f.LengthM:F3} × {f.WidthM:F3} × {f.ThicknessM:F3}</td><td>{f.PileCount}</td><td>{f.MinPileSpacingM:F3}</td><td>{f.ServiceLoadKn:F1}</td><td>{f.CapacityKn:F1}</td><td class=\"{(f.PileResult=="ผ่าน"?"pass":"warn")}\">{f.PileResult}</td></tr>");
        // Braces in the CSS are doubled because this is an interpolated string.
        string html = $@"<!doctype html><html><head><meta charset=""utf-8""><style>body{{font-family:Tahoma,Arial,sans-serif;margin:22mm;color:#151515}}h1{{font-size:22px}}h2{{margin-top:24px;color:#174ea6;font-size:17px}}table{{width:100%;border-collapse:collapse;font-size:12px}}th,td{{border:1px solid #777;padding:6px;text-align:left}}th{{background:#eaf1fb}}.pass{{color:#137333}}.warn{{color:#b06000}}.note{{background:#fff8e1;padding:12px;border-left:4px solid #f9ab00}}</style></head><body><h1>รายการคำนวณโครงสร้าง (Structural Calculation)</h1><p><b>โครงการ:</b> {Encode(projectName)}<br><b>โมเดล:</b> {Encode(doc.Title)}<br><b>ผู้จัดทำ:</b> {Encode(designer)}<br><b>วันที่:</b> {DateTime.Now:dd/MM/yyyy HH:mm}</p><h2>1. ขอบเขตและข้อกำหนดก่อนออกแบบ</h2><div class=""note"">เอกสารนี้สร้างจากโมเดล Revit เพื่อคัดกรองขนาดเบื้องต้นและเสนอชนิดชิ้นส่วน ไม่ใช่ผลวิเคราะห์โครงสร้างสำเร็จรูปหรือแบบก่อสร้างที่ออกโดยวิศวกร. ก่อนใช้งานต้องยืนยันระบบรับแรง, น้ำหนักบรรทุก, ชุดแรงรวม, แรงลม/แผ่นดินไหว, ค่าดิน-ฐานราก, รายละเอียดรอยต่อ และมาตรฐานฉบับที่มีผลบังคับใช้โดยวิศวกรผู้ออกแบบ.</div><h2>2. คานโครงสร้าง — ตรวจคัดกรองความลึก</h2><p>เกณฑ์คัดกรอง: ความลึกที่เสนอ ≥ L/20. ไม่ใช่การตรวจแรงดัด แรงเฉือน การโก่งตัว หรือการโก่งเดาะ.</p><table><tr><th>Mark</th><th>Type</th><th>Span (m)</th><th>b × h (mm)</th><th>h เสนอ (mm)</th><th>ผล</th></tr>{beam}</table><h2>3. เสา</h2><table><tr><th>Mark</th><th>Type</th><th>สูง (m)</th><th>b × h (mm)</th></tr>{col}</table><h2>4. ฐานรากบนเสาเข็ม</h2><p>ตรวจแรงกดใช้งานต่อกลุ่มเสาเข็มจากค่า BIM_ColumnServiceLoad_kN ที่กำหนดกับเสา หรือค่าเริ่มต้นจากหน้าต่างคำสั่ง. ระยะห่างคือระยะศูนย์กลางถึงศูนย์กลางต่ำสุดจากตำแหน่งเสาเข็มในโมเดล. ต้องตรวจแรงดัด, แรงเฉือนทางเดียว, แรงเฉือนทะลุ, โมเมนต์จากเยื้องศูนย์ และกำลังดิน/เสาเข็มโดยวิศวกรก่อนออกแบบ.</p><table><tr><th>Mark</th><th>Type</th><th>ยาว × กว้าง × หนา (m)</th><th>เข็ม (ต้น)</th><th>ระยะต่ำสุด (m)</th><th>แรงใช้งาน (kN)</th><th>Qa รวม (kN)</th><th>ผล</th></tr>{fnd}</table><h2>5. อ้างอิงการจัดทำรายงาน</h2><p>รูปแบบอ้างอิงจากรายการคำนวณโครงสร้างอาคารสำนักงาน Riverside Tower Rev.1 ที่ผู้ใช้ส่งมา: ลำดับข้อกำหนดการออกแบบ ระบบโครงสร้าง การตรวจสมาชิก และสรุปขนาดชิ้นส่วน.</p></body></html>";
        // The UTF-8 encoding writes a byte-order mark so that browsers read the Thai text
        // correctly.
        File.WriteAllText(path, html, new UTF8Encoding(true));
        TaskDialog.Show("Structural Calculation", $"Calculation report created:\n{path}\n\nOpen the HTML file in a browser and Print to PDF when the engineer has completed the design inputs.");
    }
    internal static string JoinLines<T>(IEnumerable<T> source, Func<T, string> format) => string.Join("\n", source.Select(format));
    internal static string Encode(string text) => WebUtility.HtmlEncode(text ?? "");
    /// <summary>
    /// Each character that is invalid in a file name becomes an underscore.
    /// </summary>
    private static string Safe(string text) => string.Concat(text.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    /// <summary>
    /// A foundation counts as a pile when its height exceeds 1.5 times its larger plan dimension.
    /// For example, 0.3 × 0.3 × 12 m is a pile, but a 2 × 2 × 0.8 m cap is not. Elements with no
    /// bounding box are never piles.
    /// </summary>
    private static bool IsPile(FamilyInstance foundation) {
        BoundingBoxXYZ? box = foundation.get_BoundingBox(null);
        if (box == null) return false;
        double x = box.Max.X - box.Min.X, y = box.Max.Y - box.Min.Y;
        return (box.Max.Z - box.Min.Z) > Math.Max(x, y) * 1.5;
    }
    /// <summary>
    /// Pile membership, column lookup and cap dimensions all use the cap's axis-aligned bounding
    /// box, so rotated caps are measured by their enclosing box.
    /// </summary>
    private static FoundationRow PileCapRow(FamilyInstance cap, IEnumerable<FamilyInstance> piles, Document doc, double pileQaTons, double defaultLoadKn) {
        BoundingBoxXYZ? box = cap.get_BoundingBox(null);
        if (box == null) return new FoundationRow(Mark(cap), cap.Symbol?.Name ?? "-", 0, 0, 0, 0, 0, 0, 0, "ตรวจข้อมูลโมเดล");
        // A pile belongs to the cap when its location point lies inside the cap's plan box and not
        // above the cap top plus a 50 mm allowance. A pile under two overlapping caps counts for
        // both.
        List<FamilyInstance> inside = piles.Where(p => p.Location is LocationPoint lp && lp.Point is { } q && q.X >= box.Min.X && q.X <= box.Max.X && q.Y >= box.Min.Y && q.Y <= box.Max.Y && q.Z <= box.Max.Z + Creation.Millimeters(50)).ToList();
        double spacing = 0;
        // Checks every pair of piles to find the smallest centre-to-centre distance in plan. Fewer
        // than two piles leaves it at 0.
        for (int i = 0; i < inside.Count; i++) for (int j = i + 1; j < inside.Count; j++) {
            XYZ a = ((LocationPoint)inside[i].Location).Point, b = ((LocationPoint)inside[j].Location).Point;
            double d = Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
            if (spacing == 0 || d < spacing) spacing = d;
        }
        // Takes the first column whose point lies within the cap's plan box, with no elevation
        // check.
        FamilyInstance? column = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().OfType<FamilyInstance>()
            .FirstOrDefault(c => c.Location is LocationPoint lp && lp.Point is { } q && q.X >= box.Min.X && q.X <= box.Max.X && q.Y >= box.Min.Y && q.Y <= box.Max.Y);
        double load = column == null ? defaultLoadKn : Number(column, "BIM_ColumnServiceLoad_kN", defaultLoadKn);
        // For example, 4 piles × 8 t × 9.80665 gives about 313.8 kN.
        double capacity = inside.Count * pileQaTons * 9.80665; // tonne-force to kN
        // Missing piles take precedence over a missing load. A load of 0 or less is reported as
        // awaiting input rather than being compared.
        string result = inside.Count == 0 ? "ไม่พบเสาเข็มใต้ฐาน" : load <= 0 ? "รอค่าแรงลงเสา" : capacity >= load ? "ผ่าน" : "ไม่ผ่าน";
        return new FoundationRow(Mark(cap), cap.Symbol?.Name ?? "-", M(box.Max.X - box.Min.X), M(box.Max.Y - box.Min.Y), M(box.Max.Z - box.Min.Z), inside.Count, M(spacing), load, capacity, result);
    }
    private static double Number(Element element, string name, double fallback) {
        Parameter? p = element.LookupParameter(name);
        if (p == null) return fallback;
        // Double-storage values are returned as stored. Other storage types are parsed from the
        // string or value string with the invariant culture, and the fallback is used if parsing
        // fails.
        return p.StorageType == StorageType.Double ? p.AsDouble() : double.TryParse(p.AsString() ?? p.AsValueString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : fallback;
    }
}
