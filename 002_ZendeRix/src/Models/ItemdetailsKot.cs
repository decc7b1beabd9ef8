namespace ZendeRix.Models
{
    /// <summary>The KOT item the multi-price window (kot/multiPrice) is opened for; its uid keys the item's prices.</summary>
    public class ItemdetailsKot
    {
        public string uid { get; set; } = "";
    }
}
