namespace ZendeRix.Models
{
    /// <summary>An item's variants as central sync sends them, with the variant types they use.</summary>
    public class CentralSyncVariantPayload
    {
        public List<CentralSyncVariantRow> Variants { get; set; } = new();
        public List<CentralSyncVariantType> Types { get; set; } = new();
    }
}
