/*
 * Holds the loyalty report's period, defaulting to today for both ends, and its rows. Rows added
 * to or removed from customerPointList show in the bound view because it is an observable
 * collection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Crm
{
    /// <summary>The loyalty points earned by customers in a period (customerpoint entries).</summary>
    public partial class CusLoyaltyReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime datefrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime dateto { get; set; } = DateTime.Today;

        public ObservableCollection<CustomerPointRow> customerPointList { get; set; } = new();

        /// <summary>
        /// One report line; its text fields start empty, so an unset value never binds as null.
        /// </summary>
        public class CustomerPointRow
        {
            public int id { get; set; }
            public DateTime date { get; set; }
            public string NameCustomer { get; set; } = "";
            public string giftcardno { get; set; } = "";
            public string BillerName { get; set; } = "";
            public string narration { get; set; } = "";
            public double amount { get; set; }
            public double TotalPoint { get; set; }
        }
    }
}
