using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// Swiggy orders as SwiggyHelper reads them: the live order summary (_SwiggyVM), the order
    /// history (_SwiggyHistoryVM), and the JSON shapes of both.
    /// </summary>
    public static partial class SwiggyModel
    {
        /// <summary>This PC's id as sent with Swiggy requests.</summary>
        public static string sysId => SettingsModel._PelbevanSet.SystemID;

        public static SwiggyVM _SwiggyVM { get; set; } = new SwiggyVM();
        public static SwiggyHistoryVM _SwiggyHistoryVM { get; set; } = new SwiggyHistoryVM();
        public static SwiggyRequest _SwiggyRequest { get; set; } = new SwiggyRequest();

        public class SwiggyRequest
        {
            public string system_id { get; set; } = "";
        }

        /// <summary>The Swiggy widget's state: the last order summary and the login/progress flags.</summary>
        public partial class SwiggyVM : ObservableObject
        {
            [ObservableProperty] private SwiggyResOrdes _orderSummary = new SwiggyResOrdes();
            [ObservableProperty] public partial bool prgrss { get; set; }
            [ObservableProperty] private bool _passwordGrid;
            [ObservableProperty] private bool _loginSuccess;
            /// <summary>Set by the polling loop after its first good fetch, so a second loop does not start.</summary>
            public bool WhileAlreadyActive { get; set; }

            /// <summary>The active orders of every restaurant in the summary.</summary>
            public int OrderCount => OrderSummary?.restaurantData?.Sum(r => r.orders?.Count ?? 0) ?? 0;

            /// <summary>Tells bound screens that a new summary was read.</summary>
            public void OrderStatus()
            {
                OnPropertyChanged(nameof(OrderSummary));
                OnPropertyChanged(nameof(OrderCount));
            }
        }

        /// <summary>The fetchOrders reply.</summary>
        public class SwiggyResOrdes
        {
            public int statusCode { get; set; }
            public string statusMessage { get; set; } = "";
            public List<SwgRestaurant> restaurantData { get; set; } = new();
        }

        public class SwgRestaurant
        {
            public string restaurant_id { get; set; } = "";
            public List<SwgOrder> orders { get; set; } = new();
        }

        /// <summary>A live Swiggy order: its id, its bill figures and its cart.</summary>
        public class SwgOrder
        {
            public string order_id { get; set; } = "";
            public double discount { get; set; }
            public double total_restaurant_discount { get; set; }
            public double restaurant_trade_discount { get; set; }
            public double gst { get; set; }
            public double tax { get; set; }
            public double bill { get; set; }
            public object GST_details { get; set; }
            public object discount_descriptions { get; set; }
            public SwgCart cart { get; set; } = new();
        }

        public class SwgCart
        {
            public List<SwgItem> items { get; set; } = new();
            public SwgCharges charges { get; set; } = new();

            /// <summary>The catalogue items not yet linked to a Swiggy id, offered for mapping.</summary>
            [JsonIgnore]
            public List<ItemsModel.ItemsMain> PelbeVanItems { get; set; } = new();
        }

        public class SwgCharges
        {
            public double packing_charge { get; set; }
        }

        /// <summary>
        /// An ordered item: its Swiggy id (item_id, referenceId), name, quantity and prices, and the
        /// catalogue item it maps to here (SincAID, the item's UID).
        /// </summary>
        public class SwgItem
        {
            public string item_id { get; set; } = "";
            public string referenceId { get; set; } = "";
            public string name { get; set; } = "";
            public int quantity { get; set; }
            public int sub_total { get; set; }
            public int total { get; set; }
            public double final_sub_total { get; set; }
            public double restaurant_discount_hit { get; set; }
            public SwgCharges charges { get; set; } = new();
            public object tax_expressions { get; set; }
            public List<object> addons { get; set; } = new();

            [JsonIgnore]
            public bool FoundInPelbeVan { get; set; }
            [JsonIgnore]
            public string SincAID { get; set; } = "";
        }

        /// <summary>One page of the history reply.</summary>
        public class SwiggyHistoryRes
        {
            public int statusCode { get; set; }
            public string statusMessage { get; set; } = "";
            public List<SwiggyHistoryOrder> data { get; set; } = new();
        }

        /// <summary>A past Swiggy order; NotInPelbeVan marks one not billed here.</summary>
        public class SwiggyHistoryOrder
        {
            public string order_id { get; set; } = "";
            public double discount { get; set; }
            public double gst { get; set; }
            public SwiggyHistoryCart cart { get; set; } = new();

            /// <summary>Items less the discount, plus packing and GST.</summary>
            [JsonIgnore]
            public double NetTotal => (cart?.items?.Sum(i => i.sub_total * i.quantity) ?? 0) - discount + (cart?.charges?.packing_charge ?? 0) + gst;

            [JsonIgnore]
            public bool NotInPelbeVan { get; set; }
        }

        public class SwiggyHistoryCart
        {
            public List<SwiggyHistoryItem> items { get; set; } = new();
            public SwgCharges charges { get; set; } = new();
        }

        public class SwiggyHistoryItem
        {
            public long item_id { get; set; }
            public string name { get; set; } = "";
            public int quantity { get; set; }
            public double sub_total { get; set; }
        }

        /// <summary>The order history between SwiggyHelper.HistoryFrom and HistoryTo.</summary>
        public class SwiggyHistoryVM : ObservableObject
        {
            private const int PageSize = 50;

            public ObservableCollection<SwiggyHistoryOrder> Orders { get; } = new();

            /// <summary>Reads every page of the set range into Orders; true when any order was read.</summary>
            public async Task<bool> LoadInitial()
            {
                var all = new List<SwiggyHistoryOrder>();
                for (int offset = 0; ; offset += PageSize)
                {
                    var page = await SwiggyHelper.OrderHistoryPage(offset, PageSize);
                    if (page?.data == null || page.data.Count == 0) break;
                    all.AddRange(page.data);
                    if (page.data.Count < PageSize) break;
                }
                Orders.Clear();
                foreach (var o in all) Orders.Add(o);
                return Orders.Count > 0;
            }

            /// <summary>
            /// Reads the last <paramref name="days"/> days of history and marks the orders not billed
            /// here (NotInPelbeVan); returns how many.
            /// </summary>
            public async Task<int> CheckUnattended(int days)
            {
                SwiggyHelper.HistoryFrom = DateTime.Today.AddDays(-days);
                SwiggyHelper.HistoryTo = DateTime.Today;
                await LoadInitial();
                var found = await ZendeRixHelper.EcomOrdersInPelbeVan(Orders.Select(o => o.order_id).Where(id => !string.IsNullOrWhiteSpace(id)));
                foreach (var o in Orders)
                    o.NotInPelbeVan = !string.IsNullOrWhiteSpace(o.order_id) && !found.Contains(o.order_id);
                return Orders.Count(o => o.NotInPelbeVan);
            }
        }
    }
}
