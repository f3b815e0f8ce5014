namespace BrateRix.Revit.Core
{
    /// <summary>Backend-agnostic data source for BOQ templates / prices / PDF export. Implemented by
    /// <see cref="BoqApiClient"/> (local backend) and
    /// <see cref="CloudBoqClient"/> (cloud service) so all commands work with either.</summary>
    public interface IBoqDataSource
    {
        string Describe { get; }
        System.Collections.Generic.List<BoqTemplateItem> GetBoqItems(string catalog = "PROJECT", string discipline = null);
        System.Collections.Generic.List<string> GetCatalogs();
        System.Collections.Generic.List<PriceItem> GetAllPriceItems(string priceSource = "CONTRACT", string search = null);
        System.Collections.Generic.List<string> GetPriceSources();
        /// <summary>
        /// When false, callers print locally and never call GeneratePor4Pdf.
        /// </summary>
        bool SupportsServerPdf { get; }
        /// <summary>
        /// grandTotal is passed apart from the rows, so the server does not need to sum them.
        /// </summary>
        byte[] GeneratePor4Pdf(string title, string subtitle, System.Collections.Generic.IEnumerable<ReportRow> rows, double grandTotal);
    }
}
