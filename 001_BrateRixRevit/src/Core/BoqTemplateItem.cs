using System.Collections.Generic;

namespace BrateRix.Revit.Core
{
    /// <summary>One row of the BOQ master (<c>boq_item</c>): the code, its description and unit.</summary>
    public sealed class BoqTemplateItem
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public string Unit { get; set; }

        /// <summary>What the code picker shows and keys on; unique because the code is.</summary>
        public string PickerLabel
        {
            get { return ("[" + Code + "] " + Description).Trim(); }
        }

        /// <summary>Flatten one JSON row (<c>item_code</c>, <c>description</c>, <c>unit</c>).</summary>
        public static BoqTemplateItem FromJson(IDictionary<string, object> d)
        {
            return new BoqTemplateItem
            {
                Code = MiniJson.GetString(d, "item_code", ""),
                Description = MiniJson.GetString(d, "description", ""),
                Unit = MiniJson.GetString(d, "unit", "")
            };
        }
    }
}
