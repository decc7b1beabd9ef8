namespace ZendeRix.Models
{
    /// <summary>One HSN and rate summary row of the GSTR-1 query, values as read (text).</summary>
    public class GstHsnRow
    {
        public string? SupTyp { get; set; }
        public string? HsnSc { get; set; }
        public string? UserDesc { get; set; }
        public string? Uqc { get; set; }
        public string? Qty { get; set; }
        public string? Rt { get; set; }
        public string? Txval { get; set; }
        public string? Val { get; set; }
        public string? Iamt { get; set; }
        public string? Camt { get; set; }
        public string? Samt { get; set; }
        public string? Csamt { get; set; }
    }
}
