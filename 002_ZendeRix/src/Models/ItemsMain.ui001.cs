using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            /// <summary>The item's amount per POS order type (kept in more_details).</summary>
            [JsonIgnore]
            public ObservableCollection<ItemOrderTypeAmount> OrderTypeAmounts => (moredetails ??= new()).OrderTypeAmounts;

            /// <summary>
            /// Gives the item one amount row per POS order type of the organisation rules (new
            /// order types get a row with amount 0); rows already there keep their amounts.
            /// </summary>
            public void EnsureOrderTypeAmountsSeeded()
            {
                var types = PelbevanPref._orgRules?.POS?.OrderTypeList;
                if (types == null) return;
                var rows = OrderTypeAmounts;
                foreach (var type in types)
                {
                    if (string.IsNullOrEmpty(type?.Key)) continue;
                    if (rows.Any(r => string.Equals(r.OrderType, type.Key, StringComparison.OrdinalIgnoreCase))) continue;
                    rows.Add(new ItemOrderTypeAmount { OrderType = type.Key, DisplayName = type.DisplayName });
                }
            }
        }
    }
}
