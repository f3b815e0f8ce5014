/*
 * Shows the BOQ report for the current work mode in a report window and lets the user save it as a
 * PDF. Run loads the report through ReportData and builds a subtitle from the row count, grand
 * total and unpriced count. It passes the Por4Html markup and a save callback to ReportWindow.
 * When the data source has no server PDF, the callback prints from the window. Otherwise it asks
 * the server to render the PDF and writes the returned bytes to disk.
 */
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.Core;
using BrateRix.Revit.RevitIntegration;
using BrateRix.Revit.UI;

namespace BrateRix.Revit.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class ReportPor4Command : CommandBase
    {
        protected override Result Run(UIApplication app)
        {
            Document doc = ActiveDocument(app);
            WorkMode mode = WorkMode.Current;
            IBoqDataSource api = RequireDataSource();

            BoqReport report = ReportData.Load(doc, mode, api);
            if (report == null) return Result.Cancelled;
            if (report.Rows.Count == 0)
            {
                Info("แจ้งเตือน", "ไม่พบ Element ที่มีรหัส BOQ ในโหมด '" + mode.Label + "'\n\nถ้าคาดว่าควรมีข้อมูล ลองเช็คว่าตั้งโหมดถูกต้องหรือเปล่า (ปุ่ม Set Work Mode)");
                return Result.Cancelled;
            }

            string subtitle = "ฐานราคา: " + mode.Label + " | " + report.Rows.Count + " รายการ | ยอดรวมทั้งสิ้น " + Por4Html.N(report.GrandTotal) + " บาท";
            // The unpriced warning is added only when at least one row has no price.
            if (report.UnpricedCount > 0) subtitle += "  ⚠ " + report.UnpricedCount + " รายการยังไม่ตั้งราคา";

            // The lambda captures api, report and mode, and receives its owner window from
            // ReportWindow.
            ReportWindow win = new ReportWindow(subtitle, Por4Html.Build(report, mode), owner => SavePdf(owner, api, report, mode));
            win.ShowDialog();
            return Result.Succeeded;
        }

        private static void SavePdf(Window owner, IBoqDataSource api, BoqReport report, WorkMode mode)
        {
            if (!api.SupportsServerPdf)
            {
                // If the owner is not a ReportWindow, the print path does nothing and shows no
                // message.
                ReportWindow win = owner as ReportWindow;
                if (win != null && !win.PrintReport()) Warn("แจ้งเตือน", "เปิดหน้าต่างพิมพ์ไม่สำเร็จ — ลองกดปุ่มพิมพ์อีกครั้ง");
                return;
            }
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                Title = "Save BOQ Report as PDF",
                FileName = "BOQ_Report_Por4_" + mode.PriceSource + ".pdf",
            };
            if (dlg.ShowDialog(owner) != true) return;
            try
            {
                byte[] pdf = api.GeneratePor4Pdf(
                    "รายงาน BOQ (แบบ ปร.4) - ฐานราคา: " + mode.Label,
                    report.Rows.Count + " รายการ | ยอดรวมทั้งสิ้น " + Por4Html.N(report.GrandTotal) + " บาท",
                    report.Rows, report.GrandTotal);
                // Failures in rendering or writing both land in the warning below, and no file is
                // kept on failure.
                System.IO.File.WriteAllBytes(dlg.FileName, pdf);
                Info("สำเร็จ", "บันทึก PDF สำเร็จ:\n" + dlg.FileName);
            }
            catch (System.Exception ex)
            {
                Warn("แจ้งเตือน", "สร้าง PDF ไม่สำเร็จ: " + ex.Message + "\n\nตรวจสอบว่า API เชื่อมต่อได้ (ปุ่ม Check BOQ API)");
            }
        }
    }
}
