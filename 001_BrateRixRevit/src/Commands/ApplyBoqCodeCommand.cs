/*
 * Lets the user assign BOQ item codes to groups of model elements and writes each code into the
 * element's BOQ_ItemCode parameter, also stamping BOQ_WorkScope with the current work mode key.
 * Run fetches the mode's catalog and opens BoqManagerWindow with a loader callback that groups
 * element ids by family type, then by category. Only if the user applies does it write, all inside
 * one transaction. Per-code counts and per-problem counts then become a summary that is shown as a
 * warning only when the code parameter was missing or not text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BrateRix.Revit.Core;
using BrateRix.Revit.RevitIntegration;
using BrateRix.Revit.UI;

namespace BrateRix.Revit.Commands
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ApplyBoqCodeCommand : CommandBase
    {
        /// <summary>
        /// Returns Failed when the catalog fetch fails or is empty, Cancelled when the window
        /// closes without applying, and Succeeded otherwise, even when some elements were skipped.
        /// </summary>
        protected override Result Run(UIApplication app)
        {
            var doc = ActiveDocument(app);
            var mode = WorkMode.Current;

            var source = RequireDataSource(); // API is the only source (catalog per working mode)
            List<BoqTemplateItem> items;
            // License and sign-in exceptions are left out of the filter, so they leave Run instead
            // of becoming a warning.
            try { items = source.GetBoqItems(mode.Catalog); }
            catch (Exception ex) when (!(ex is LicenseRequiredException || ex is SignInRequiredException))
            {
                Warn(Title, "ดึง BOQ master ไม่สำเร็จ: " + ex.Message);
                return Result.Failed;
            }
            if (items.Count == 0)
            {
                Warn(Title, $"ไม่พบข้อมูล BOQ Master จาก API (Catalog: {mode.Catalog})");
                return Result.Failed;
            }

            var window = new BoqManagerWindow(items,
                loader: (structure, architecture, mep) => LoadTree(doc, structure, architecture, mep),
                modeLabel: mode.Label);
            window.ShowDialog();
            if (!window.Applied) return Result.Cancelled;

            // The ordinal dictionary counts elements per code, while orderedCodes keeps first-seen
            // order so the summary lists codes in the order they were written.
            var updatedByCode = new Dictionary<string, int>(StringComparer.Ordinal);
            var orderedCodes = new List<string>();
            int missingParameter = 0, wrongType = 0, missingScopeParam = 0;
            using (var t = new Transaction(doc, "Apply BOQ Item Codes"))
            {
                t.Start();
                foreach (var kv in window.Selection)
                {
                    var itemCode = window.CodeFor(kv.Value);
                    foreach (var id in window.Tree.Get(kv.Key.Item1, kv.Key.Item2))
                    {
                        var element = doc.GetElement(id);
                        // Ids that no longer resolve to an element are skipped without being
                        // counted anywhere.
                        if (element == null) continue;
                        var codeParam = BoqParameters.FindWritable(element, doc, "BOQ_ItemCode");
                        if (codeParam == null) { missingParameter++; continue; }
                        // Elements with a missing or non-text code parameter get neither a code
                        // nor a scope.
                        if (codeParam.StorageType != StorageType.String) { wrongType++; continue; }
                        codeParam.Set(itemCode);
                        if (!updatedByCode.TryGetValue(itemCode, out var cur)) { cur = 0; orderedCodes.Add(itemCode); }
                        updatedByCode[itemCode] = cur + 1;

                        // Tag the work scope too, so Report / Export Excel can filter per mode.
                        var scopeParam = BoqParameters.FindWritable(element, doc, "BOQ_WorkScope");
                        // A missing scope parameter never blocks the code write; the element keeps
                        // its code and is only counted here.
                        if (scopeParam != null && scopeParam.StorageType == StorageType.String)
                            scopeParam.Set(mode.Key);
                        else
                            missingScopeParam++;
                    }
                }
                t.Commit();
            }

            // Example: two codes written to 3 and 5 elements give updated 8 and 2 distinct codes.
            int updated = updatedByCode.Values.Sum();
            var msg = $"กำหนดรหัส BOQ ให้ {updated} องค์ประกอบ ({updatedByCode.Count} รหัสที่ต่างกัน)\n" +
                      $"โหมด: {mode.Label}";
            if (updatedByCode.Count > 0)
                msg += "\n\n" + string.Join("\n", orderedCodes.Select(c => "  • " + c + ": " + updatedByCode[c] + " ชิ้น"));
            if (missingParameter > 0) msg += $"\n\nไม่มี Shared Parameter 'BOQ_ItemCode': {missingParameter} ชิ้น";
            if (wrongType > 0) msg += $"\n\nParameter ต้องเป็น Text: {wrongType} ชิ้น";
            if (missingScopeParam > 0)
                msg += $"\n\n⚠ ไม่มี Shared Parameter 'BOQ_WorkScope' อยู่ {missingScopeParam} ชิ้น "
                     + "(ยังได้รหัส BOQ ตามปกติ แต่ Report/Export จะกรองตามโหมดให้ไม่ได้สำหรับชิ้นนี้ - ควรเพิ่ม Shared Parameter นี้ในโปรเจกต์)";
            msg += "\n\nดูรายงาน ปร.4 หรือ Export Excel ได้ที่ปุ่ม 'Report BOQ' / 'Export Excel' บน Ribbon";

            if (missingParameter > 0 || wrongType > 0) Warn(Title, msg); else Info(Title, msg);
            return Result.Succeeded;
        }

        /// <summary>
        /// Collects every non-type element in the chosen disciplines' categories into groups keyed
        /// by family type label, each holding a list of category buckets in first-seen order.
        /// Elements without a category go under "Other". With no discipline selected, the method
        /// returns an empty tree without querying the model.
        /// </summary>
        private static ElementTree LoadTree(Document doc, bool structure, bool architecture, bool mep)
        {
            var tree = new ElementTree();
            var cats = Disciplines.Select(structure, architecture, mep);
            if (cats.Count == 0) return tree;
            foreach (Element e in new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(cats)).WhereElementIsNotElementType())
            {
                string categoryName = e.Category != null ? e.Category.Name : "Other";
                string typeName = ElementNames.FamilyTypeLabel(e, doc);
                if (!tree.Groups.TryGetValue(typeName, out var byCategory))
                {
                    byCategory = new List<KeyValuePair<string, List<ElementId>>>();
                    tree.Groups[typeName] = byCategory;
                }
                // Linear scan of this type's category list; a new bucket is appended the first
                // time a category appears.
                int idx = byCategory.FindIndex(kv => kv.Key == categoryName);
                if (idx < 0) { byCategory.Add(new KeyValuePair<string, List<ElementId>>(categoryName, new List<ElementId>())); idx = byCategory.Count - 1; }
                byCategory[idx].Value.Add(e.Id);
                tree.ElementCount++;
            }
            return tree;
        }
    }
}
