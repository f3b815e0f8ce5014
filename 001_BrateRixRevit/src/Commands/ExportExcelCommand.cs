/*
 * Exports the BOQ report for the current work mode as a CSV file. It resolves a data source and
 * builds the report through ReportData.Load, where null means the user declined to continue
 * without prices. It then asks for a save path, writes the file with BoqCsvExporter and opens it
 * through the shell.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.Core;

namespace BrateRix.Revit.Commands
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class ExportExcelCommand : CommandBase
    {
        protected override Result Run(UIApplication app)
        {
            Document doc = ActiveDocument(app);
            WorkMode mode = WorkMode.Current;
            IBoqDataSource api = RequireDataSource();

            BoqReport report = ReportData.Load(doc, mode, api);
            if (report == null) return Result.Cancelled;
            if (report.Rows.Count == 0) { Info("แจ้งเตือน", "ไม่มีข้อมูลให้ Export"); return Result.Cancelled; }

            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv",
                Title = "Save Excel (CSV)",
                FileName = BoqCsvExporter.DefaultFileName(mode.PriceSource),
            };
            if (dlg.ShowDialog() != true) return Result.Cancelled;

            BoqCsvExporter.Save(dlg.FileName, report, mode);

            try
            {
                // The file is already saved here, so if opening it fails, only its path is shown.
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
            catch
            {
                Info("สำเร็จ", "บันทึกไฟล์แล้ว:\n" + dlg.FileName);
            }
            return Result.Succeeded;
        }
    }
}
