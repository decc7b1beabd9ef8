namespace ZendeRix.Models
{
    /// <summary>A receipt line of the day summary ("Total Receipts", "Cash Receipts" ...).</summary>
    public class ResData
    {
        public string receipt { get; set; } = "";
        public double Amount { get; set; }
    }
}
