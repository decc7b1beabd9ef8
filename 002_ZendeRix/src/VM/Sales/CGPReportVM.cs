/*
 * Holds the date range, the rows and the footer totals of a report priced by customer group. Each
 * total is summed from the rows whenever it is read, so it reflects whatever the list holds at
 * that moment.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The customer group price report: the billed lines of a period priced by customer group, with
    /// the totals the export footer shows.
    /// </summary>
    public partial class CGPReportVM : ObservableObject
    {
        /// <summary>
        /// Both dates start at today, so a fresh page covers a single day until the user changes
        /// them.
        /// </summary>
        [ObservableProperty] public partial DateTime Datefrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime Dateto { get; set; } = DateTime.Today;
        /// <summary>Opens the page's column settings panel.</summary>
        [ObservableProperty] public partial bool IsColumnSettingsOpen { get; set; }

        public ObservableCollection<CustomerGroupRow> CustomerGroupList { get; set; } = new();

        /// <summary>
        /// With an empty list each total is 0. Rows with Qty 2 and 3 give a TotalQty of 5.
        /// TotalRate is a plain sum of Rate, not an average.
        /// </summary>
        public double TotalQty => CustomerGroupList.Sum(x => x.Qty);
        public double TotalRate => CustomerGroupList.Sum(x => x.Rate);
        public double TotalLR => CustomerGroupList.Sum(x => x.LR);
        public double TotalFreight => CustomerGroupList.Sum(x => x.Freight);
        public double GrandTotal => CustomerGroupList.Sum(x => x.Total);

        /// <summary>
        /// Total is stored as given on the row. It is not worked out from Qty, Rate, LR and Freight
        /// here.
        /// </summary>
        public class CustomerGroupRow
        {
            public string Client { get; set; } = "";
            public DateTime Date { get; set; }
            public string CustName { get; set; } = "";
            public string Place { get; set; } = "";
            public string InvoiceName { get; set; } = "";
            public string VehNo { get; set; } = "";
            public string Type { get; set; } = "";
            public double Qty { get; set; }
            public double Volume { get; set; }
            public double Rate { get; set; }
            public string LRNo { get; set; } = "";
            public double LR { get; set; }
            public double Freight { get; set; }
            public double Total { get; set; }
        }
    }
}
