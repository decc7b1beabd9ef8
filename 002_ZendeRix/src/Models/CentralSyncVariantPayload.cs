namespace ZendeRix.Models
{
    /// <summary>
    /// An item's variants as central sync sends them, with the variant types they use. IsFullSet
    /// marks the complete variant set of the item (an empty full set means every variant was
    /// removed); otherwise the variants are merged into those the receiver has.
    /// </summary>
    public class CentralSyncVariantPayload
    {
        public List<CentralSyncVariantRow> Variants { get; set; } = new();
        public List<CentralSyncVariantType> Types { get; set; } = new();
        public bool IsFullSet { get; set; }
    }
}
