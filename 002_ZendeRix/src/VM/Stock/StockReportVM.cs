using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The stock report: every enabled item (not a child or variant line) with its current stock
    /// (ItemsMain.TempStockAvailable*, loaded by LoadResult) and the stock and value totals.
    /// </summary>
    public partial class StockReportVM : ObservableObject
    {
        private readonly LargeQueryModel _largeQuery = new();

        /// <summary>True once LoadResult has run, so the page reloads only when it comes back.</summary>
        [ObservableProperty] public partial bool IsInitailized { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        [ObservableProperty] public partial List<ItemsMain> _result { get; set; } = new();

        /// <summary>Stock on hand over all items.</summary>
        public double TStock => _result.Sum(x => x.TempStockAvailableStock);
        /// <summary>Stock in over all items.</summary>
        public double TiQty => _result.Sum(x => x.TempStockAvailableStockIn);
        /// <summary>Stock out over all items.</summary>
        public double ToQty => _result.Sum(x => x.TempStockAvailableStockOut);
        /// <summary>Stock on hand valued at cost (the buying price where no cost is set).</summary>
        public double TCost => _result.Sum(x => x.TempStockAvailableStock * (x.cost > 0 ? x.cost : x.BuyingPrice));
        /// <summary>Stock on hand valued at the selling price.</summary>
        public double TSellingPrice => _result.Sum(x => x.TempStockAvailableStock * x.SellingPrice);

        /// <summary>Starts the first load; the page reloads when it is shown again (IsInitailized).</summary>
        public StockReportVM() => LoadResult();

        partial void On_resultChanged(List<ItemsMain> value)
        {
            OnPropertyChanged(nameof(TStock));
            OnPropertyChanged(nameof(TiQty));
            OnPropertyChanged(nameof(ToQty));
            OnPropertyChanged(nameof(TCost));
            OnPropertyChanged(nameof(TSellingPrice));
        }

        /// <summary>Reloads the stock of every item and rebuilds the list.</summary>
        public async void LoadResult()
        {
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                if (ItemsModel._itemList.ItemList.Count == 0)
                    await PelbeVanItemHelper.LoadItems();
                await _largeQuery.LoadCurrentStock(null, null, null);
                _result = ItemsModel._itemList.ItemList
                    .Where(x => !x.IsDisable && !(x.moredetails?.isChild ?? false) && !(x.moredetails?.isVariant ?? false))
                    .OrderBy(x => x.Name)
                    .ToList();
                IsInitailized = true;
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Stock report");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
