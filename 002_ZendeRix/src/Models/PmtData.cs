namespace ZendeRix.Models
{
    /// <summary>A payment line of the day summary ("Total Payments", "Cash Payments" ...).</summary>
    public class PmtData
    {
        public string payment { get; set; } = "";
        public double Amount { get; set; }
    }
}
