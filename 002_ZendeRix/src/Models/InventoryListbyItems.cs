using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The purchase-by-item report: its filters (period, supplier "All" = any, item uid, bill number),
    /// the lines found (Data) and their totals. Filled by PelbeVanInventoryHelper.LoadInventoryItem.
    /// </summary>
    public partial class InventoryListbyItems : ObservableObject
    {
        [ObservableProperty] public partial DateTime Datefrom { get; set; } = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        [ObservableProperty] public partial DateTime Dateto { get; set; } = DateTime.Today.AddDays(1).AddTicks(-1);
        [ObservableProperty] public partial string Supplier { get; set; } = "All";
        [ObservableProperty] public partial string Search { get; set; } = "";
        [ObservableProperty] public partial string BillNumber { get; set; } = "";
        /// <summary>The single line a bill view was opened for.</summary>
        public vmInventoryReports vmInventoryReports { get; set; } = new();
        public ObservableCollection<vmInventoryReports> Data { get; set; } = new();

        [ObservableProperty] public partial double TotalQty { get; set; }
        [ObservableProperty] public partial double TotalBuying { get; set; }
        [ObservableProperty] public partial double TotalSelling { get; set; }

        public void Adddata(vmInventoryReports item) => Data.Add(item);

        /// <summary>Recomputes the report totals from the loaded lines.</summary>
        public void inputchange()
        {
            TotalQty = Data.Sum(x => x.Qty);
            TotalBuying = Data.Sum(x => x.Totalpricewp);
            TotalSelling = Data.Sum(x => x.Totalpricesp);
        }

        /// <summary>First load: the report period from the first of this month to the end of today.</summary>
        public async Task initialdata()
        {
            Datefrom = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
            Dateto = DateTime.Today.AddDays(1).AddTicks(-1);
            await LoadPurchaseByItem();
        }

        public async Task LoadPurchaseByItem()
        {
            await PelbeVanInventoryHelper.LoadInventoryItem(this);
            inputchange();
        }
    }
}
