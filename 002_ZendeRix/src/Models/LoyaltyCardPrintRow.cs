namespace ZendeRix.Models
{
    /// <summary>One loyalty card as printed on the barcode label (code, id and holder name).</summary>
    public class LoyaltyCardPrintRow
    {
        public string code { get; set; } = "";
        public string id { get; set; } = "";
        public string name { get; set; } = "";
    }
}
