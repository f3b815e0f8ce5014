using System.Collections.Generic;
using BrateRix.Revit.Core;
using BrateRix.Revit.RevitIntegration;

namespace BrateRix.Revit.Commands
{
    /// <summary>Shared data load for the BOQ report/export commands (template + prices → report rows).</summary>
    internal static class ReportData
    {
        /// <summary>Collect samples, fetch template + prices, build the grouped report. Null means the user declined to continue.</summary>
        public static BoqReport Load(Autodesk.Revit.DB.Document doc, WorkMode mode, IBoqDataSource api)
        {
            // Model samples are read first; a fetch failure then costs only the priced data, never
            // the scan.
            List<ElementSample> samples = ModelScanner.CollectBoqSamples(doc);
            List<BoqTemplateItem> template;
            List<PriceItem> prices;
            try
            {
                template = api.GetBoqItems(mode.Catalog, null);
                prices = api.GetAllPriceItems(mode.PriceSource, null);
            }
            catch (System.Exception ex) when (!(ex is LicenseRequiredException || ex is SignInRequiredException))
            {
                if (!CommandBase.Confirm(CommandBase.Title, "ดึงราคาจาก BOQ API ไม่สำเร็จ:\n" + ex.Message + "\n\nทำรายงานต่อโดยไม่มีราคา (ทุกรายการจะแสดงเป็น 0.00)?",
                        "ทำต่อโดยไม่มีราคา", "ยกเลิก", true))
                {
                    return null;
                }
                // Empty lists let the builder still group the model rows, with every price at
                // 0.00.
                template = new List<BoqTemplateItem>();
                prices = new List<PriceItem>();
            }
            return ReportBuilder.Build(samples, prices, template, mode.Key);
        }
    }
}
