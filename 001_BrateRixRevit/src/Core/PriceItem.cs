using System.Collections.Generic;

namespace BrateRix.Revit.Core
{
    /// <summary>One priced item of a price source: material and labour cost per unit.</summary>
    public sealed class PriceItem
    {
        public string ItemCode { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }
        public double MaterialUnitCost { get; set; }
        public double LaborUnitCost { get; set; }

        /// <summary>One JSON row: <c>item_code</c>, <c>description</c>, <c>unit</c>,
        /// <c>material_unit_cost</c>, <c>labor_unit_cost</c> (missing costs are 0).</summary>
        public static PriceItem FromJson(IDictionary<string, object> d)
        {
            return new PriceItem
            {
                ItemCode = MiniJson.GetString(d, "item_code", ""),
                Description = MiniJson.GetString(d, "description", ""),
                Unit = MiniJson.GetString(d, "unit", ""),
                MaterialUnitCost = (double)MiniJson.GetDecimal(d, "material_unit_cost", 0),
                LaborUnitCost = (double)MiniJson.GetDecimal(d, "labor_unit_cost", 0)
            };
        }
    }
}
