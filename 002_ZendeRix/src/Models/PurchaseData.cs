namespace ZendeRix.Models
{
    /// <summary>A purchase line of the day summary ("Total Purchases", "Cash Purchases" ...; "Day Start" carries when the day began).</summary>
    public class PurchaseData
    {
        public string purchase { get; set; } = "";
        public double Amount { get; set; }
        public string Daystart { get; set; } = "";
    }
}
