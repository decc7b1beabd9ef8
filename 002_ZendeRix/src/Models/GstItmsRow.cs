namespace ZendeRix.Models
{
    /// <summary>One tax-rate line of an invoice's items (sales_items grouped by Vat), values as read (text).</summary>
    public class GstItmsRow
    {
        public string? Txval { get; set; }
        public string? Rt { get; set; }
        public string? Iamt { get; set; }
        public string? Camt { get; set; }
        public string? Samt { get; set; }
        public string? Csamt { get; set; }
    }
}
