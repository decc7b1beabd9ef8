namespace ZendeRix.Models
{
    public partial class BatchDetails
    {
        /// <summary>The batch carries per-variant quantities.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HasVariantQty => VariantQty != null && VariantQty.Count > 0;
    }
}
