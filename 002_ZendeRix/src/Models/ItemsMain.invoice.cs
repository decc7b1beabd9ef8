using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            /// <summary>
            /// The item's average purchase cost as last worked out; null when it must be worked
            /// out again (the bill clears it when the item is sold).
            /// </summary>
            [JsonIgnore]
            public double? PurchaseAvgCost { get; set; }
        }
    }
}
