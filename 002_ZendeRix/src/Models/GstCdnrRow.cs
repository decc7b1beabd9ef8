/*
 * Holds one registered credit-note row as nullable text; unlike the B2B row, the note's value sits
 * in Val rather than GrandTotal, and callers parse each amount themselves.
 */
namespace ZendeRix.Models
{
    /// <summary>One registered credit-note row of the GSTR-1 query, values as read (text).</summary>
    public class GstCdnrRow
    {
        public string? Ctin { get; set; }
        public string? CustName { get; set; }
        public string? InvTyp { get; set; }
        public string? Inum { get; set; }
        public string? Idt { get; set; }
        public string? Val { get; set; }
        public string? Rchrg { get; set; }
        public string? AppliTax { get; set; }
        public string? Rate { get; set; }
        public string? TaxableAmt { get; set; }
        public string? Cess { get; set; }
        public string? Invoicetype { get; set; }
    }
}
