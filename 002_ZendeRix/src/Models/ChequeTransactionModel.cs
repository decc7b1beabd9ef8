namespace ZendeRix.Models
{
    /// <summary>One cheque acctransaction row with its two account names, as read for cheque management.</summary>
    public class ChequeTransactionModel
    {
        public string? Id { get; set; }
        public double? Amount { get; set; }
        public DateTime? Date { get; set; }
        public string? VoucherNo { get; set; }
        public string? Narration { get; set; }
        public string? Ref { get; set; }
        public string? Reference { get; set; }
        public string? FromAccountname { get; set; }
        public string? ToAccountname { get; set; }
        public DateTime ChqDate { get; set; }
        public AccTransMoreDetails MoreDetails { get; set; } = new();
        public string? Ccc { get; set; }
    }
}
