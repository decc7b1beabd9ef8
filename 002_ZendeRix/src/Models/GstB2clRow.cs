namespace ZendeRix.Models
{
    /// <summary>One B2CL invoice row of the GSTR-1 query, values as read (text).</summary>
    public class GstB2clRow
    {
        public string? Pos { get; set; }
        public string? Inum { get; set; }
        public string? Idt { get; set; }
        public string? GrandTotal { get; set; }
        public string? Rchrg { get; set; }
        public string? AppliTax { get; set; }
        public string? Rate { get; set; }
        public string? TaxableAmt { get; set; }
        public string? Cess { get; set; }
        public string? Invoicetype { get; set; }
    }
}
