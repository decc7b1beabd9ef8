namespace ZendeRix.Models
{
    /// <summary>
    /// One account line of a payment/receipt or profit-and-loss block: the account (ID, Name), the
    /// account group it is listed under and its amount for the period.
    /// </summary>
    public class ProfitOrLoss
    {
        public string ID { get; set; } = "";
        public string Name { get; set; } = "";
        public string Group { get; set; } = "";
        public double Amount { get; set; }
    }
}
