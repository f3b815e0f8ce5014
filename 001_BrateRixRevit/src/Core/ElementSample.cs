namespace BrateRix.Revit.Core
{
    /// <summary>One model element's BOQ data, read from Revit but holding no Revit types.
    /// Quantities are in SI units and null where the element has none.</summary>
    public sealed class ElementSample
    {
        /// <summary>The element's <c>BOQ_ItemCode</c>.</summary>
        public string Code { get; set; }
        /// <summary>Display name, used when the item has no priced description.</summary>
        public string Name { get; set; }
        /// <summary>The element's <c>BOQ_WorkScope</c> (PROJECT / GENERAL); empty counts as PROJECT.</summary>
        public string WorkScope { get; set; }
        public double? AreaSqm { get; set; }
        public double? LengthM { get; set; }
        public double? VolumeCum { get; set; }
    }
}
