using Newtonsoft.Json;

namespace ZendeRix.Models
{
    partial class ItemsModel
    {
        public partial class StockdetailsMd
        {
            /// <summary>The item's total stock in (purchases, transfers in ...), filled in at run time (not saved).</summary>
            [JsonIgnore]
            public double iQty { get; set; }

            /// <summary>The item's total stock out (sales, transfers out ...), filled in at run time (not saved).</summary>
            [JsonIgnore]
            public double sQty { get; set; }
        }
    }
}
