namespace ZendeRix.Models
{
    /// <summary>One unregistered credit-note row of the GSTR-1 query, values as read (text).</summary>
    public class GstCdnurRow
    {
        public string? Pos { get; set; }
        public string? Typ { get; set; }
        public string? Inum { get; set; }
        public string? Idt { get; set; }
        public string? Val { get; set; }
        public string? Rt { get; set; }
        public string? TaxableAmt { get; set; }
        public string? Csamt { get; set; }
        public string? Cess { get; set; }
    }
}
