using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    partial class ItemsModel
    {
        public partial class LocationModel
        {
            /// <summary>
            /// The location this PC takes stock from by default (ItemLocationId in the settings),
            /// e.g. for a new stock line whose item has no stock anywhere.
            /// </summary>
            [JsonIgnore]
            public bool isDefault
            {
                get
                {
                    var configured = SettingsModel._PelbevanSet.ItemLocationId;
                    return !string.IsNullOrWhiteSpace(configured)
                        && string.Equals(PelbeVanItemHelper.NormalizeStockLocationId(Id), PelbeVanItemHelper.NormalizeStockLocationId(configured), StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
}
