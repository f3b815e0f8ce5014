/*
 * Removes BOQ_ItemCode values from the selected elements or, when nothing is selected, from every
 * non-type element in the model. Elements are grouped by their current code in first-seen order.
 * The user then ticks codes in a checklist window and confirms a per-code summary. The matching
 * parameters are set to an empty string inside one transaction. All counts in the dialogs come
 * from the same grouping dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.RevitIntegration;
using BrateRix.Revit.UI;

namespace BrateRix.Revit.Commands
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ClearBoqCodesCommand : CommandBase
    {
        protected override Result Run(UIApplication app)
        {
            UIDocument uiDoc = app.ActiveUIDocument;
            Document doc = ActiveDocument(app);
            ICollection<ElementId> selIds = uiDoc.Selection.GetElementIds();
            // A null selection and an empty selection both fall back to the whole model.
            bool useSelection = selIds != null && selIds.Count > 0;
            string scopeLabel = useSelection ? "เฉพาะที่เลือกไว้ (Selected only)" : "ทั้งโมเดล (Entire model)";
            ICollection<ElementId> ids = useSelection ? selIds : new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds();

            // Group by existing BOQ_ItemCode value (each distinct code gets one checkbox)
            var byCode = new Dictionary<string, List<Parameter>>(System.StringComparer.Ordinal);
            // Keeps first-seen order for the checklist rows, because the dictionary does not
            // preserve order. The ordinal comparer keeps codes that differ only in case in
            // separate groups.
            var order = new List<string>();
            foreach (ElementId id in ids)
            {
                Element e = doc.GetElement(id);
                if (e == null) continue;
                Parameter p = BoqParameters.Find(e, doc, "BOQ_ItemCode");
                // Elements with no parameter, no value or an empty string are skipped, so they
                // never appear in any count.
                if (p == null || !p.HasValue) continue;
                string code = p.AsString();
                if (string.IsNullOrEmpty(code)) continue;
                List<Parameter> list;
                if (!byCode.TryGetValue(code, out list))
                {
                    list = new List<Parameter>();
                    byCode[code] = list;
                    order.Add(code);
                }
                list.Add(p);
            }
            // Returns before any dialog or transaction when there is nothing to clear.
            if (byCode.Count == 0) { Info("แจ้งเตือน", "ไม่พบ Element ที่มีรหัส BOQ ให้ล้าง (" + scopeLabel + ")"); return Result.Cancelled; }

            // Counts parameters across all codes; for example, code A with 3 and code B with 2
            // gives a title total of 5.
            int total = byCode.Values.Sum(l => l.Count);
            var pickRows = order.Select(c => new KeyValuePair<string, int>(c, byCode[c].Count));
            var pick = new CodeChecklistWindow("เลือกรหัส BOQ ที่ต้องการล้าง (ขอบเขต: " + scopeLabel + ", พบทั้งหมด " + total + " ชิ้น)", pickRows,
                "ล้างรายการที่เลือก (Clear Selected)");
            if (pick.ShowDialog() != true) return Result.Cancelled;
            if (pick.SelectedCodes.Count == 0) { Info("แจ้งเตือน", "ไม่ได้เลือกรหัสใดๆ"); return Result.Cancelled; }

            // Flattens the chosen groups into the single list that the transaction will clear.
            List<Parameter> targets = pick.SelectedCodes.SelectMany(c => byCode[c]).ToList();
            string breakdown = string.Join("\n", pick.SelectedCodes.Select(c => "  • " + c + ": " + byCode[c].Count + " ชิ้น"));
            string msg = "จะล้างรหัส BOQ ออกจาก " + targets.Count + " องค์ประกอบ (" + pick.SelectedCodes.Count + " รหัส):\n\n" + breakdown +
                "\n\nการกระทำนี้ Undo ได้ (Ctrl+Z) หากล้างผิด";
            // Declining here aborts before the model is touched.
            if (!Confirm("ยืนยันการล้างรหัส BOQ", msg, "ยืนยันล้าง (Confirm Clear)", "ยกเลิก (Cancel)", true)) return Result.Cancelled;

            int n = 0;
            using (Transaction tx = new Transaction(doc, "Clear BOQ Item Codes"))
            {
                tx.Start();
                foreach (Parameter p in targets)
                {
                    // Only Set calls that return true are counted. A parameter whose Set throws is
                    // skipped, so the rest are still cleared.
                    try { if (p.Set("")) n++; } catch { }
                }
                // A single transaction means one Undo restores every cleared code.
                tx.Commit();
            }
            // The reported n can be lower than targets.Count when some Set calls failed or threw.
            Info("สำเร็จ", "ล้างรหัส BOQ สำเร็จ " + n + " องค์ประกอบ (" + pick.SelectedCodes.Count + " รหัส, " + scopeLabel + ")");
            return Result.Succeeded;
        }
    }
}
