namespace ZendeRix.Models
{
    /// <summary>One document-series row (nature, first/last number, count, cancelled) of the GSTR-1 query.</summary>
    public class GstDocsRow
    {
        public string? NatureDocument { get; set; }
        public string? MinInvoice { get; set; }
        public string? MaxInvoice { get; set; }
        public string? TotalNumber { get; set; }
        public string? Cancelled { get; set; }
    }
}
