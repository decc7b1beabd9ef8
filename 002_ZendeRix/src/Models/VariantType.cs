namespace ZendeRix.Models
{
    /// <summary>
    /// One variant value an item can be sold in (Type "Size", Name "M") with its price and
    /// quantity, as the online store push reads them (cs/PelbeVanOnlineItemHelper).
    /// </summary>
    public class VariantType
    {
        public string Type { get; set; } = "";
        public string Name { get; set; } = "";
        public string Price { get; set; } = "";
        public string Qty { get; set; } = "";
    }
}
