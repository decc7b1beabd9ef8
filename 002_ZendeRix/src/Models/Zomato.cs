using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// Zomato orders as the Zomato widget reads them: the live order groups (_ZomVM), the
    /// restaurant's info (_ZomRestInfo) and the order history (_ZomHistoryVM).
    /// </summary>
    public static partial class Zomato
    {
        public static ZomVM _ZomVM { get; set; } = new ZomVM();
        public static ZomRestInfo _ZomRestInfo { get; set; } = new ZomRestInfo();
        public static ZomHistoryVM _ZomHistoryVM { get; set; } = new ZomHistoryVM();

        /// <summary>The history last read (the same object as _ZomHistoryVM.History).</summary>
        public static ZomOrderHistory _ZomOrderHistory => _ZomHistoryVM.History;

        /// <summary>The Zomato widget's state: the active order groups and the one opened.</summary>
        public partial class ZomVM : ObservableObject
        {
            [ObservableProperty] private ZomOrderSummary _orderSummary = new ZomOrderSummary();
            [ObservableProperty] private ZomAllOrderData _selectedOrderGroup;
            /// <summary>True while the login asks for the mobile number.</summary>
            [ObservableProperty] private bool _isMobileNo;
        }

        public class ZomOrderSummary
        {
            public List<ZomAllOrderData> data { get; set; } = new();
        }

        /// <summary>A group of active orders: the ids of its orders (entities).</summary>
        public class ZomAllOrderData
        {
            public List<long> entities { get; set; } = new();
        }

        public class ZomRestInfo
        {
            public List<ZomRestEntity> entities { get; set; } = new();
        }

        /// <summary>A restaurant: delivery_status 0 while it takes orders.</summary>
        public class ZomRestEntity
        {
            public int delivery_status { get; set; }
        }

        public class ZomOrderHistory
        {
            public List<ZomOrderHistorySnippet> snippets { get; set; } = new();
        }

        /// <summary>A past order: its id, its info lines (the first names the customer, the last the amount), and whether it is not billed here.</summary>
        public class ZomOrderHistorySnippet
        {
            public long? id { get; set; }
            public List<ZomOrderHistoryInfoList> infoList { get; set; } = new();

            [JsonIgnore]
            public bool NotInPelbeVan { get; set; }
        }

        public class ZomOrderHistoryInfoList
        {
            public ZomText rightText { get; set; }
        }

        public class ZomText
        {
            public string text { get; set; } = "";
        }

        /// <summary>The order history read through ZomatoHelper.</summary>
        public class ZomHistoryVM : ObservableObject
        {
            private ZomOrderHistory _history;
            public ZomOrderHistory History { get => _history; set => SetProperty(ref _history, value); }

            /// <summary>Reads the history of the current month; true when it holds any order.</summary>
            public async Task<bool> LoadInitial()
            {
                History = await ZomatoHelper.OrderHistory(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
                return History?.snippets?.Count > 0;
            }

            /// <summary>
            /// Reads the last <paramref name="days"/> days of history and marks the orders not billed
            /// here (NotInPelbeVan); returns how many.
            /// </summary>
            public async Task<int> CheckUnattended(int days)
            {
                History = await ZomatoHelper.OrderHistory(DateTime.Today.AddDays(-days), DateTime.Today);
                var snippets = History?.snippets ?? new List<ZomOrderHistorySnippet>();
                var found = await ZendeRixHelper.EcomOrdersInPelbeVan(snippets.Where(s => s.id != null).Select(s => s.id.ToString()));
                foreach (var s in snippets)
                    s.NotInPelbeVan = s.id != null && !found.Contains(s.id.ToString());
                return snippets.Count(s => s.NotInPelbeVan);
            }
        }
    }
}
