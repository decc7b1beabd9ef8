/*
 * Gathers the history of one stock item for display: its last purchase cost, its purchase lines,
 * its sales lines and its stock transfers. Each is read from MySQL through a query string built
 * here and streamed row by row into its own observable collection: purchases into historyItems1,
 * sales into historyItems and transfers into historyItems2. The constructors start the loaders
 * without awaiting them, so the properties and collections fill in later, in no fixed order. Each
 * Add method stores a copy from ShallowCopy and also raises a change notification for the whole
 * collection property.
 */
using ZendeRix.Models;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;

namespace ZendeRix.VM.Sales
{
    public partial class ItemHistoryVM : ObservableObject
    {
        /// <summary>
        /// Used for a line of an invoice: the customer name passed in filters the sales history to
        /// that customer. An empty name means LoadSales applies no customer filter. All four
        /// loaders start here.
        /// </summary>
        public ItemHistoryVM(InvoiceData _InvoiceDtx, string customername)
        {
            Itemid = _InvoiceDtx.uid;
            Itemname = _InvoiceDtx.Name;
            CusName = customername;
            _ = LoadItemCost(_InvoiceDtx.uid); // async fire-and-forget
            _ = LoadPurchase(_InvoiceDtx.uid); // async fire-and-forget
            _ = LoadSales(_InvoiceDtx.uid, customername); // async fire-and-forget
            _ = LoadStockTransfer(_InvoiceDtx.uid); // async fire-and-forget
        }
        /// <summary>
        /// Loads only the cost and the purchase history, so the sales and transfer collections stay
        /// empty and CusName is blank.
        /// </summary>
        public ItemHistoryVM(string itemId, string itemName, bool onlyPurchaseLimit10)
        {
            Itemid = itemId;
            Itemname = itemName;
            CusName = "";
            _ = LoadItemCost(itemId); // async fire-and-forget
            // Both branches fill historyItems1. The flag only chooses between the ten latest
            // purchases and the full list.
            if (onlyPurchaseLimit10)
            {
                _ = LoadPurchaseLimit10(itemId); // async fire-and-forget
            }
            else
            {
                _ = LoadPurchase(itemId); // async fire-and-forget
            }
        }
        [ObservableProperty]
        private string _itemid = string.Empty;
        [ObservableProperty]
        private string _itemname = string.Empty;
        [ObservableProperty]
        private string _invoiceNo = string.Empty;
        [ObservableProperty]
        private string _cusName = string.Empty;
        [ObservableProperty]
        private double _lastPurchaseCost;
        [ObservableProperty]
        private double _lastPurchaseCostWithTax;

        private HistoryItemList _saleslist;
        /// <summary>
        /// Created on the first get, so it is never null. The setter notifies only when a different
        /// instance is assigned.
        /// </summary>
        public HistoryItemList SalesList
        {
            get { return _saleslist ?? (_saleslist = new HistoryItemList()); }
            set
            {
                if (_saleslist != value)
                {
                    _saleslist = value;
                    OnPropertyChanged(nameof(SalesList));
                }
            }
        }

        /// <summary>
        /// Read from the access preference on each get, not cached. When it is false, LoadItemCost
        /// leaves both cost properties at 0.
        /// </summary>
        public bool ShowBuyingPrice { get => Models.Sealed.PelbevanPref._accessLimit.stock.ShowBuyingPrice; }

        private ObservableCollection<HistoryItem1> _historyItems1; // Use a direct private field
        /// <summary>
        /// Created empty on the first get. Assigning a new collection notifies bindings of
        /// historyItems1, while adding rows raises the collection's own change events.
        /// </summary>
        public ObservableCollection<HistoryItem1> historyItems1
        {
            get => _historyItems1 ?? (_historyItems1 = new ObservableCollection<HistoryItem1>());
            set
            {
                if (_historyItems1 != value)
                {
                    _historyItems1 = value;
                    OnPropertyChanged(nameof(historyItems1)); // Notify when the collection changes
                }
            }
        }

        public void AddHistoryItem(HistoryItem1 his1)
        {
            // Adds the result of ShallowCopy rather than the instance passed in.
            historyItems1.Add(his1.ShallowCopy());
            // Raised in addition to the collection's own change event, so bindings that watch the
            // property itself also refresh.
            OnPropertyChanged(nameof(historyItems1));
        }

        private ObservableCollection<HistoryItem> _historyItems; // Use a direct private field
        public ObservableCollection<HistoryItem> historyItems
        {
            get => _historyItems ?? (_historyItems = new ObservableCollection<HistoryItem>());
            set
            {
                if (_historyItems != value)
                {
                    _historyItems = value;
                    OnPropertyChanged(nameof(historyItems)); // Notify when the collection changes
                }
            }
        }
        public void AddHistorySale(HistoryItem historyItem)
        {
            historyItems.Add(historyItem.ShallowCopy());
            OnPropertyChanged(nameof(historyItems));
        }

        private ObservableCollection<HistoryItem2> _historyItems2;
        public ObservableCollection<HistoryItem2> historyItems2
        {
            get => _historyItems2 ?? (_historyItems2 = new ObservableCollection<HistoryItem2>());
            set
            {
                if (_historyItems2 != value)
                {
                    _historyItems2 = value;
                    OnPropertyChanged(nameof(historyItems2));
                }
            }
        }
        public void AddHistoryStockTransfer(HistoryItem2 item)
        {
            historyItems2.Add(item.ShallowCopy());
            OnPropertyChanged(nameof(historyItems2));
        }

        /// <summary>
        /// Takes at most the first row. Any exception while querying or reading resets both costs
        /// to 0 rather than leaving part of the result.
        /// </summary>
        public async Task LoadItemCost(string itemId)
        {
            if (!ShowBuyingPrice || string.IsNullOrEmpty(itemId)) return;

            try
            {
                int dec = Models.Sealed.PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                // The cost comes from the item's moredetails JSON and defaults to 0. The tax rate
                // is the JSON PurchaseTax when PurchaseTaxDiff is 'true', 'True' or '1' and that
                // value is present; otherwise it is the item's VAT.
                string q = $"SELECT COALESCE(CAST(i.moredetails->>'$.LastPurchaseCost' AS DECIMAL(18,6)), 0) AS LastPurchaseCost, " +
                           $"COALESCE(IF(COALESCE(i.moredetails->>'$.PurchaseTaxDiff', 'false') IN ('true', 'True', '1'), " +
                           $"COALESCE(CAST(i.moredetails->>'$.PurchaseTax' AS DECIMAL(10,4)), i.VAT), i.VAT), 0) AS PurchaseTaxRate " +
                           $"FROM items i WHERE i.UID = '{PelbeVanDb.MEs(itemId)}' LIMIT 1";
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(q, r => (
                    PelbeVanDb.SafeDouble(r, "LastPurchaseCost"),
                    PelbeVanDb.SafeDouble(r, "PurchaseTaxRate"))))
                {
                    // Rounded to the currency's decimal places. With 2 decimals, a cost of 12.3456
                    // becomes 12.35.
                    LastPurchaseCost = Math.Round(row.Item1, dec);
                    LastPurchaseCostWithTax = Math.Round(ZendeRixHelper.TaxCalc(row.Item1, row.Item2, true), dec);
                    break;
                }
            }
            catch { LastPurchaseCost = 0; LastPurchaseCostWithTax = 0; }
        }

        /// <summary>
        /// UnitAfterDisc spreads the line discount over Qty times the unit conversion factor, which
        /// is taken as 1 when it is missing or 0. For example, price 50, discount 20, Qty 4 and
        /// factor 1 give 50 - 20/4 = 45. When Qty is 0 the division yields NULL and the unit cost
        /// falls back to the plain buying price. The rate is the line's own Tax when it is not
        /// null, otherwise the item's purchase rate. CostWithTax for 45 at 5% is 47.25. Return,
        /// Disable and Stock Adjustment lines are excluded, the branch scope is appended, and rows
        /// are ordered by date, then invoice id.
        /// </summary>
        private static string BuildPurchaseHistoryQuery(string itemId)
        {
            int dec = Models.Sealed.PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            return $"SELECT `Date`, Supplier, InvId, Qty, IF(Tax > 0, Tax, PurchaseTaxRate) AS Tax, uid, " +
                       $"ROUND(UnitAfterDisc, {dec}) AS 'Cost', " +
                       $"ROUND(UnitAfterDisc + (UnitAfterDisc * PurchaseTaxRate / 100), {dec}) AS 'CostWithTax', " +
                       $"ItemBuyingPrice AS 'Net Amount', " +
                       $"ROUND(ItemBuyingPrice + (ItemBuyingPrice * PurchaseTaxRate / 100), {dec}) AS 'BuyingPriceWithTax' " +
                       $"FROM ( " +
                       $"SELECT iv.`Date`, iv.Supplier, iv.InvId, iv.uid, iv.Qty, iv.Tax, " +
                       $"iv.ItemBuyingPrice AS ItemBuyingPrice, " +
                       $"COALESCE(iv.ItemBuyingPrice - COALESCE(iv.itemDiscount, 0) / NULLIF(iv.Qty * COALESCE(NULLIF(CAST(iv.moredetails->>'$.UnitOfMain.Convert' AS DECIMAL(18,6)), 0), 1), 0), iv.ItemBuyingPrice) AS UnitAfterDisc, " +
                       $"IF(iv.Tax IS NOT NULL, iv.Tax, " +
                       $"IF(COALESCE(i.moredetails->>'$.PurchaseTaxDiff', 'false') IN ('true', 'True', '1'), " +
                       $"COALESCE(CAST(i.moredetails->>'$.PurchaseTax' AS DECIMAL(10,4)), i.VAT), i.VAT)) AS PurchaseTaxRate " +
                       $"FROM inventory iv " +
                       $"LEFT OUTER JOIN items i ON i.UID = iv.uid " +
                       $"WHERE iv.uid = '{PelbeVanDb.MEs(itemId)}' AND iv.`Ref` NOT IN ('Return', 'Disable', 'Stock Adjustment'){PelbeVanBranchScope.ReportAnd("iv.`outlet_id`")}) x ORDER BY `Date`, InvId;";
        }

        /// <summary>
        /// The column names must match the aliases in BuildPurchaseHistoryQuery, including 'Net
        /// Amount' with its space.
        /// </summary>
        private static InventoryPurchaseReportModel MapPurchaseHistoryRow(MySqlConnector.MySqlDataReader r) => new InventoryPurchaseReportModel
        {
            Date = r.GetDateTime("Date"),
            Supplier = r.GetString("Supplier"),
            Tax = r.GetDouble("Tax"),
            InvId = r.GetInt32("InvId"),
            Qty = r.GetDouble("Qty"),
            Cost = r.GetDouble("Cost"),
            CostWithTax = r.GetDouble("CostWithTax"),
            NetAmount = r.GetDouble("Net Amount"),
            BuyingPriceWithTax = r.GetDouble("BuyingPriceWithTax"),
        };

        /// <summary>
        /// A missing date becomes DateTime.Now and missing numbers become 0. The net amount is
        /// mapped into BuyingPrice.
        /// </summary>
        private static HistoryItem1 CreatePurchaseHistoryItem(InventoryPurchaseReportModel row) => new HistoryItem1
        {
            Date = row.Date ?? DateTime.Now,
            Supplier = row.Supplier,
            Tax = row.Tax ?? 0,
            InvId = row.InvId.ToString(),
            Qty = row.Qty ?? 0,
            Cost = row.Cost ?? 0,
            CostWithTax = row.CostWithTax ?? 0,
            BuyingPrice = row.NetAmount ?? 0,
            BuyingPriceWithTax = row.BuyingPriceWithTax ?? 0
        };

        /// <summary>
        /// Appends each row as soon as it arrives, so the list grows in query order while the
        /// stream is still open.
        /// </summary>
        public async Task LoadPurchase(string _idx)
        {
            await foreach (var clItems in PelbeVanDb.MySQLStreamAsync(BuildPurchaseHistoryQuery(_idx), MapPurchaseHistoryRow))
            {
                AddHistoryItem(CreatePurchaseHistoryItem(clItems).ShallowCopy());
            }            
        }

        /// <summary>
        /// Buffers every row first, so nothing is shown until the whole result has been read. It
        /// then keeps the ten latest by date and puts them back in ascending order. With 15
        /// purchases, the 6th to the 15th are shown, oldest first.
        /// </summary>
        public async Task LoadPurchaseLimit10(string _idx)
        {
            List<HistoryItem1> all = new List<HistoryItem1>();
            await foreach (var clItems in PelbeVanDb.MySQLStreamAsync(BuildPurchaseHistoryQuery(_idx), MapPurchaseHistoryRow))
            {
                all.Add(CreatePurchaseHistoryItem(clItems));
            }
            foreach (var his in all.OrderByDescending(x => x.Date).Take(10).OrderBy(x => x.Date))
            {
                AddHistoryItem(his.ShallowCopy());
            }
        }

        public async Task LoadSales(string _idx, string cus)
        {
            // Built only when a customer name is given. The name is passed through MEs before it
            // is placed in the quotes.
            string strxy = "";
            if (!string.IsNullOrEmpty(cus))
                strxy = " AND CosName = '" + PelbeVanDb.MEs(cus) + "' ";
            else
                strxy = "";

            // One row per invoice and price, grouped by InvoiceNo, Price and Vat with quantities
            // summed. Selling includes VAT only when vat is
            // above 0, rounded to the currency's decimals. Example: Price 100 at 5% gives 105.
            string strcmd = "SELECT Date, CosName, InvoiceNo, Qty, if (vat>0, ROUND((Price * Vat/100) + Price, " +
                $" {Models.Sealed.PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),Price) AS 'Selling' " +
                "FROM" +
                $" (SELECT MIN(`Date`) AS 'Date',  " +
                $" MAX(CosName) AS CosName, InvoiceNo, MAX(`Item`) AS 'ItemName' ,SUM(Qty) AS Qty, Price, Vat, " +
                $"SUM(GTotal) AS 'GTotal' FROM `sales_items`" +
                $" WHERE `ItemID` = '{PelbeVanDb.MEs(_idx)}' {strxy} " +
                " AND `BillStatus` != 'Disable' AND invoicetype != 'Return'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") +
                " GROUP BY InvoiceNo, Price, Vat ORDER BY `Date`) a";

            // Sales are read from sales_items, excluding disabled bills and return invoices,
            // within the branch scope.
            await foreach (SalesItemReportModel item in PelbeVanDb.MySQLStreamAsync(strcmd, r => new SalesItemReportModel
            {
                Date = r.GetDateTime("Date"),
                CosName = r.GetString("CosName"),
                InvoiceNo = r.GetString("InvoiceNo"),
                Qty = r.GetDouble("Qty"),
                Selling = r.GetDouble("Selling")
            }))
            {
                // Supplier holds the customer name here. Qty and Price are turned into text with
                // ToString, so their format follows the current culture.
                HistoryItem his = new HistoryItem
                {
                    Date = item.Date ?? DateTime.Now,
                    Supplier = item.CosName,
                    InvoiceNo = item.InvoiceNo,
                    Qty = item.Qty.ToString(),
                    Price = item.Selling.ToString()
                };
                AddHistorySale(his.ShallowCopy());
            }
        }

        /// <summary>
        /// Lists every transfer of the item whose status is not Disabled, ordered by date, then
        /// transfer id. Unlike the purchase and sales queries, no branch scope is appended.
        /// </summary>
        public async Task LoadStockTransfer(string itemId)
        {
            // FromLocation comes from the JSON LocName and is empty when missing. Tax comes from
            // the JSON tx and defaults to 0. The price is cast to two decimals, whatever the
            // currency setting.
            string q = $"SELECT s.`transferdate`, s.`transferid`, s.`inout`, s.`location`, " +
                       $"COALESCE(s.`moredetails`->>'$.LocName', '') AS FromLocation, " +
                       $"s.`quantity`, CAST(s.`BPrice` AS DECIMAL(10,2)) AS TransferPrice, " +
                       $"COALESCE(CAST(s.`moredetails`->>'$.tx' AS DECIMAL(10,2)), 0) AS Tax " +
                       $"FROM `stocktransfer` s " +
                       $"WHERE s.`uid` = '{PelbeVanDb.MEs(itemId)}' AND s.`status` != 'Disabled' " +
                       $"ORDER BY s.`transferdate`, s.`transferid`";

            await foreach (var item in PelbeVanDb.MySQLStreamAsync(q, r => new HistoryItem2
            {
                Date = r.GetDateTime("transferdate"),
                TransferId = r.GetString("transferid"),
                Type = r.GetString("inout"),
                Location = r.GetString("location"),
                FromLocation = r.GetString("FromLocation"),
                Qty = r.GetDouble("quantity"),
                TransferPrice = r.GetDouble("TransferPrice"),
                Tax = r.GetDouble("Tax")
            }))
            {
                // The mapper already builds HistoryItem2 rows, and they are still copied inside
                // AddHistoryStockTransfer.
                AddHistoryStockTransfer(item);
            }
        }

    

            
}
}
