/*
 * Builds the stock transfer report for a date range. LoadResult streams the stocktransfer lines of
 * the period that are not Disabled, adds each item's current cost, selling price, MRP and VAT by
 * UID, and assigns the finished list to WholeResult in one step. The generated change hook then
 * raises notices for the six totals, which are recomputed on every read. IsLoading keeps loads
 * from overlapping, and an error shows a message box and leaves the previous result in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// The stock transfer report: the transfer lines of DateFrom..DateTo (WholeResult, loaded by
    /// LoadResult) with the item's cost, selling price and MRP, and the totals of the export footer.
    /// </summary>
    public partial class StockTransferReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>Opens the page's column settings panel.</summary>
        [ObservableProperty] public partial bool IsColumnSettingsOpen { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        [ObservableProperty] public partial List<TransferRow> WholeResult { get; set; } = new();

        /// <summary>
        /// TotalCost values lines at the item's current cost, while TotalBuyingPrice uses the
        /// transferred unit price, e.g. quantity 5, UnitPrice 10 and Cost 12 give 50 against 60.
        /// </summary>
        public double TotalQuantity => WholeResult.Sum(x => x.quantity);
        public double TotalCost => WholeResult.Sum(x => x.Cost * x.quantity);
        public double TotalBuyingPrice => WholeResult.Sum(x => x.Taxable);
        public double TotalMRP => WholeResult.Sum(x => x.MRP * x.quantity);
        public double TotalDiscount => WholeResult.Sum(x => x.discount);
        public double TotalPrice => WholeResult.Sum(x => x.GTotal);

        /// <summary>
        /// The totals have no backing fields, so this is their only change notice.
        /// </summary>
        partial void OnWholeResultChanged(List<TransferRow> value)
        {
            OnPropertyChanged(nameof(TotalQuantity));
            OnPropertyChanged(nameof(TotalCost));
            OnPropertyChanged(nameof(TotalBuyingPrice));
            OnPropertyChanged(nameof(TotalMRP));
            OnPropertyChanged(nameof(TotalDiscount));
            OnPropertyChanged(nameof(TotalPrice));
        }

        /// <summary>Reloads the transfer lines of the period.</summary>
        public async void LoadResult()
        {
            // A call during a running load returns at once rather than waiting; being async void,
            // it cannot be awaited by callers.
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                // The dates go as yyyy-MM-dd text, and BETWEEN includes both ends.
                var parameters = new Dictionary<string, object?>
                {
                    ["@from"] = DateFrom.ToString("yyyy-MM-dd"),
                    ["@to"] = DateTo.ToString("yyyy-MM-dd")
                };
                // NULLIF turns a blank BPrice or totalprice into NULL before the DECIMAL cast. The
                // aliases are the TransferRow property names. Ordering by transferid then id keeps
                // the lines of one transfer together.
                string sql = "SELECT t.`transferid` AS 'transferid', t.`transferdate` AS 'transferdate', t.`itemname` AS 'itemname', t.`uid` AS 'UID', "
                    + "t.`location` AS 'location', t.`inout` AS 'inout', t.`quantity` AS 'quantity', t.`discount` AS 'discount', "
                    + "CAST(NULLIF(t.`BPrice`,'') AS DECIMAL(18,6)) AS 'UnitPrice', CAST(NULLIF(t.`totalprice`,'') AS DECIMAL(18,6)) AS 'GTotal' "
                    + "FROM `stocktransfer` t WHERE t.`transferdate` BETWEEN @from AND @to AND t.`status` != 'Disabled' "
                    + "ORDER BY t.`transferid`, t.`id`;";

                var rows = new List<TransferRow>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, PelbeVanDb.ReadRow<TransferRow>, parameters: parameters))
                {
                    // An unknown UID leaves Cost, SellingPrice, MRP and tx at 0, so that line adds
                    // nothing to TotalCost or TotalMRP.
                    var item = ItemsModel._itemList.GetItemByUid(row.UID);
                    if (item != null)
                    {
                        // Cost falls back to the buying price when no positive cost is set, e.g.
                        // cost 0 and BuyingPrice 40 give 40, the same rule the stock report uses.
                        row.Cost = item.cost > 0 ? item.cost : item.BuyingPrice;
                        row.SellingPrice = item.SellingPrice;
                        row.MRP = item.MRP;
                        row.itemmore.tx = item.VAT;
                    }
                    // bp always takes the line's own unit price, found item or not.
                    row.itemmore.bp = row.UnitPrice;
                    rows.Add(row);
                }
                // Assigning a new list, not filling the old one, is what fires
                // OnWholeResultChanged.
                WholeResult = rows;
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message, "Stock transfer report");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>One transferred line.</summary>
        public class TransferRow
        {
            public string transferid { get; set; } = "";
            public DateTime transferdate { get; set; }
            public string itemname { get; set; } = "";
            public string UID { get; set; } = "";
            public string location { get; set; } = "";
            public string inout { get; set; } = "";
            public double quantity { get; set; }
            public double discount { get; set; }
            public double UnitPrice { get; set; }
            public double Cost { get; set; }
            public double SellingPrice { get; set; }
            public double MRP { get; set; }
            public TransferItemMore itemmore { get; set; } = new();
            /// <summary>The line at its unit price, before tax.</summary>
            public double Taxable => UnitPrice * quantity;
            /// <summary>
            /// GTotal is the stored totalprice, not derived here, so it can differ from Taxable.
            /// </summary>
            public double GTotal { get; set; }
        }

        /// <summary>The unit buying price (bp) and tax rate (tx) of a transferred line.</summary>
        public class TransferItemMore
        {
            public double bp { get; set; }
            public double tx { get; set; }
        }
    }
}
