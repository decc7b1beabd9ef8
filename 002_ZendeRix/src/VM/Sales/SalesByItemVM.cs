/*
 * Reports sold bill lines for a date range, optionally for one item. Each line is enriched with
 * data from the in-memory item list and can be shown merged by date, item, category or invoice.
 * ReLoadSalesByItem streams the lines from sales_items into SalesByItemList and then raises change
 * notifications for the list, the grouped view and every total. SalesByItemMainList is rebuilt
 * from SalesByItemList on every read, based on the GroupBy flags, by copying the first row of each
 * group and summing its amounts. The totals always sum the unmerged lines, so they are the same
 * under any grouping.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// Sales by item: the sold lines of a period (optionally of one item, ItemUID), shown grouped by
    /// date, item, category or invoice (the GroupBy* flags, first set flag wins) with their totals.
    /// </summary>
    public partial class SalesByItemVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>The item whose sales are listed; empty lists every item.</summary>
        [ObservableProperty] public partial string ItemUID { get; set; } = "";
        [ObservableProperty] public partial bool GroupByDate { get; set; }
        [ObservableProperty] public partial bool GroupByItem { get; set; }
        [ObservableProperty] public partial bool GroupByCategory { get; set; }
        [ObservableProperty] public partial bool GroupByInvoiceNo { get; set; }
        [ObservableProperty] public partial bool SplitInvoice { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }

        /// <summary>The sold lines as loaded, one per bill line.</summary>
        public List<SalesByItemModel> SalesByItemList { get; set; } = new();

        /// <summary>The lines as shown: merged per date, item, category or invoice by the GroupBy flags.</summary>
        public IEnumerable<SalesByItemModel> SalesByItemMainList
        {
            get
            {
                // Only one grouping applies, checked in this order. With no flag set, the loaded
                // lines are returned unmerged. Date and invoice grouping also key on UID, so each
                // item still gets its own row per day or per invoice.
                if (GroupByDate)
                    return Merge(SalesByItemList.GroupBy(x => (x.Date.Date, x.UID)));
                if (GroupByItem)
                    return Merge(SalesByItemList.GroupBy(x => x.UID));
                if (GroupByCategory)
                    return Merge(SalesByItemList.GroupBy(x => x.Category));
                if (GroupByInvoiceNo)
                    return Merge(SalesByItemList.GroupBy(x => (x.InvoiceNo, x.UID)));
                return SalesByItemList;
            }
        }

        /// <summary>
        /// Merging only re-adds these amounts, so summing the loaded lines gives the same totals as
        /// summing the merged rows.
        /// </summary>
        public double TotalQty => SalesByItemList.Sum(x => x.Qty);
        public double TotalMrp => SalesByItemList.Sum(x => x.TotalMRP);
        public double TotalBuyingPrice => SalesByItemList.Sum(x => x.TotalBuyingPrice);
        public double TotalSellingPrice => SalesByItemList.Sum(x => x.TotalSellingPrice);
        public double Grandtotal => SalesByItemList.Sum(x => x.GTotal);

        /// <summary>
        /// Each group becomes a copy of its first line with the amounts summed. Fields that are not
        /// summed, such as InvoiceNo, Date, SellingPrice, MRP and customer, come from that first
        /// line. Example: two lines of one item with Qty 2 and 3 and GTotal 100 and 150 merge into
        /// Qty 5 and GTotal 250. ShallowCopy uses MemberwiseClone, so the loaded lines keep their
        /// own values while SelectItemsMain is the same object. ToList builds the rows once for
        /// each read of SalesByItemMainList.
        /// </summary>
        private static IEnumerable<SalesByItemModel> Merge<TKey>(IEnumerable<IGrouping<TKey, SalesByItemModel>> groups)
            => groups.Select(g =>
            {
                var first = g.First();
                var row = first.ShallowCopy();
                row.Qty = g.Sum(x => x.Qty);
                row.TotalBuyingPrice = g.Sum(x => x.TotalBuyingPrice);
                row.TotalSellingPrice = g.Sum(x => x.TotalSellingPrice);
                row.TotalMRP = g.Sum(x => x.TotalMRP);
                row.Discount = g.Sum(x => x.Discount);
                row.GTotal = g.Sum(x => x.GTotal);
                return row;
            }).ToList();

        /// <summary>Clears the grouping flags and loads the current period.</summary>
        public async Task Initialize()
        {
            // The flags are cleared before loading, so the first view after opening is always the
            // unmerged list.
            GroupByDate = GroupByItem = GroupByCategory = GroupByInvoiceNo = SplitInvoice = false;
            await ReLoadSalesByItem();
        }

        /// <summary>
        /// Reloads the sold lines of DateFrom..DateTo (sales bills, not returns or disabled bills),
        /// of ItemUID when one is set.
        /// </summary>
        public async Task ReLoadSalesByItem()
        {
            try
            {
                IsLoading = true;
                // Unlike the discount report, the dates are passed as entered and not reordered.
                // BETWEEN with a From later than To returns no lines.
                var parameters = new Dictionary<string, object?>
                {
                    ["@from"] = DateFrom.ToString("yyyy-MM-dd"),
                    ["@to"] = DateTo.ToString("yyyy-MM-dd")
                };
                string itemWhere = "";
                // An empty ItemUID adds no item condition, so every item sold in the range is
                // listed.
                if (!string.IsNullOrEmpty(ItemUID))
                {
                    itemWhere = " AND s.`ItemID` = @uid";
                    parameters["@uid"] = ItemUID;
                }
                // Quantities are multiplied by Bundle: Qty 2 of a 6-unit bundle gives Qty 12, and
                // the buying and MRP totals are scaled the same way. Discount is Total × Disc /
                // 100 per line. Customers without a match get an empty mobile number. A branch
                // condition from PelbeVanBranchScope.ReportAnd on outlet_id is appended. Rows come
                // in date, invoice and line order.
                string sql = "SELECT s.`Date` AS 'Date', s.`InvoiceNo` AS 'InvoiceNo', s.`ItemID` AS 'UID', s.`Item` AS 'ItemName', "
                    + "s.`CosName` AS 'CustomerName', COALESCE(c.`MobNo`,'') AS 'CusMobile', s.`Biller` AS 'Biller', s.`agent` AS 'AgentName', "
                    + "s.`Qty` * s.`Bundle` AS 'Qty', s.`Price` AS 'SellingPrice', s.`mrp` AS 'MRP', "
                    + "s.`Wholesale` * s.`Qty` * s.`Bundle` AS 'TotalBuyingPrice', s.`Total` AS 'TotalSellingPrice', "
                    + "s.`mrp` * s.`Qty` * s.`Bundle` AS 'TotalMRP', s.`Total` * s.`Disc` / 100 AS 'Discount', s.`GTotal` AS 'GTotal' "
                    + "FROM `sales_items` s LEFT JOIN `customer` c ON " + PelbeVanDb.CollateUnicode("c.`id`") + " = s.`Cosid` "
                    + "WHERE s.`invoicetype` != 'Return' AND s.`BillStatus` != 'Disable' AND s.`Date` BETWEEN @from AND @to"
                    + itemWhere + PelbeVanBranchScope.ReportAnd("s.`outlet_id`") + " ORDER BY s.`Date`, s.`InvoiceNo`, s.`slno`;";

                var rows = new List<SalesByItemModel>();
                // The item list is indexed by UID once, with null UIDs stored as "". ToDictionary
                // throws on a repeated key, and the catch below reports it.
                var items = ItemsModel._itemList.ItemList.ToDictionary(x => x.UID ?? "", x => x, StringComparer.Ordinal);
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, PelbeVanDb.ReadRow<SalesByItemModel>, parameters: parameters))
                {
                    // Lines whose item is not found keep their defaults: empty Code, Category and
                    // Brand. Under category grouping they all merge into one row with the empty
                    // category.
                    if (items.TryGetValue(row.UID ?? "", out var item))
                    {
                        row.SelectItemsMain = item;
                        row.Code = item.code;
                        row.PartNo = item.moredetails?.StockDetails?.Part ?? "";
                        row.Measurement = item.Quantityin;
                        row.Category = item.Category;
                        row.Brand = item.Brand;
                    }
                    rows.Add(row);
                }
                // The whole list is replaced and not edited in place. The grouped view and the
                // totals are computed properties, so each needs its own notification.
                SalesByItemList = rows;
                OnPropertyChanged(nameof(SalesByItemList));
                OnPropertyChanged(nameof(SalesByItemMainList));
                OnPropertyChanged(nameof(TotalQty));
                OnPropertyChanged(nameof(TotalMrp));
                OnPropertyChanged(nameof(TotalBuyingPrice));
                OnPropertyChanged(nameof(TotalSellingPrice));
                OnPropertyChanged(nameof(Grandtotal));
            }
            catch (Exception ex)
            {
                // A failed load keeps the previous list, because SalesByItemList is only replaced
                // after streaming finishes.
                await MessageBox2.GetService().ShowMD(ex.Message, "Sales by item");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>One sold line (or a merged group of lines) with its item.</summary>
        public class SalesByItemModel
        {
            public DateTime Date { get; set; }
            public string InvoiceNo { get; set; } = "";
            public string UID { get; set; } = "";
            public string Code { get; set; } = "";
            public string PartNo { get; set; } = "";
            public string ItemName { get; set; } = "";
            public string Measurement { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public string CusMobile { get; set; } = "";
            public string Biller { get; set; } = "";
            public string AgentName { get; set; } = "";
            public string Category { get; set; } = "";
            public string Brand { get; set; } = "";
            public double Qty { get; set; }
            public double SellingPrice { get; set; }
            public double MRP { get; set; }
            public double TotalBuyingPrice { get; set; }
            public double TotalSellingPrice { get; set; }
            public double TotalMRP { get; set; }
            public double Discount { get; set; }
            public double GTotal { get; set; }
            public ItemsModel.ItemsMain? SelectItemsMain { get; set; }

            /// <summary>
            /// Copies the fields one by one, not deep, which is enough for Merge to overwrite the
            /// summed amounts on the copy.
            /// </summary>
            public SalesByItemModel ShallowCopy() => (SalesByItemModel)MemberwiseClone();
        }
    }
}
