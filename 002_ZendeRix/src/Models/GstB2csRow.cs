namespace ZendeRix.Models
{
    /// <summary>One B2CS rate line of the GSTR-1 query, values as read (text).</summary>
    public class GstB2csRow
    {
        public string? Pos { get; set; }
        public string? Gstin { get; set; }
        public string? SplyTy { get; set; }
        public string? Typ { get; set; }
        public string? Rt { get; set; }
        public string? Iamt { get; set; }
        public string? Camt { get; set; }
        public string? Samt { get; set; }
        public string? TaxableAmt { get; set; }
        public string? Csamt { get; set; }
    }
}
