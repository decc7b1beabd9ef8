/*
 * Builds an item's history from three MySQL tables into three observable collections: purchases
 * from inventory into historyItems1, sales from sales_items into historyItems, and stock transfers
 * into historyItems2. The constructors set the item fields and start the load tasks without
 * awaiting them, so the collections keep filling after construction returns. Each load streams
 * rows through PelbeVanDb.MySQLStreamAsync, maps them to models, and appends shallow copies
 * through the Add methods, which also raise a change for the collection property. The full
 * purchase load and the last-ten purchase load share one query builder and one row mapper.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;



    namespace ZendeRix.VM.Sales
    {
        public partial class ItemHistoryVM : ObservableObject
        {
            #region Properties

            [ObservableProperty]
            string _itemid  = string.Empty;

            [ObservableProperty]
            string _itemname  = string.Empty;

            [ObservableProperty]
            string _invoiceNo  = string.Empty;

            [ObservableProperty]
            string _cusName  = string.Empty;


            HistoryItemList _saleslist;
            public HistoryItemList SalesList
            {
                get
                {
                    // Created on first read, so the getter never returns null; the setter raises a
                    // change only when a different instance is assigned.
                    return _saleslist ?? (_saleslist = new HistoryItemList());
                }
                set
                {
                    if (_saleslist != value)
                    {
                        _saleslist = value;
                        OnPropertyChanged(nameof(SalesList));
                    }
                }
            }

            ObservableCollection<HistoryItem1> _historyItems1;
            public ObservableCollection<HistoryItem1> historyItems1
            {
                get { return _historyItems1 ?? (_historyItems1 = new ObservableCollection<HistoryItem1>()); }
                set { if (_historyItems1 != value) { _historyItems1 = value; OnPropertyChanged(nameof(historyItems1)); } }
            }

            /// <summary>
            /// Stores the result of his1.ShallowCopy() rather than his1 itself, then raises a
            /// change for historyItems1 on top of the collection's own change event.
            /// </summary>
            public void AddHistoryItem(HistoryItem1 his1)
            {

                historyItems1.Add(his1.ShallowCopy());

                 OnPropertyChanged(nameof(historyItems1));
            }


            ObservableCollection<HistoryItem> _historyItems;
            public ObservableCollection<HistoryItem> historyItems
            {
                get { return _historyItems ?? (_historyItems = new ObservableCollection<HistoryItem>()); }
                set { if (_historyItems != value) { _historyItems = value; OnPropertyChanged(nameof(historyItems)); } }
            }

            public void AddHistorySale(HistoryItem historyItem)
            {
                historyItems.Add(historyItem.ShallowCopy());
                OnPropertyChanged(nameof(historyItems));
            }
            ObservableCollection<HistoryItem2> _historyItems2;
            public ObservableCollection<HistoryItem2> historyItems2
            {
                get { return _historyItems2 ?? (_historyItems2 = new ObservableCollection<HistoryItem2>()); }
                set { if (_historyItems2 != value) { _historyItems2 = value; OnPropertyChanged(nameof(historyItems2)); } }
            }

            public void AddHistoryStockTransfer(HistoryItem2 item)
            {
                historyItems2.Add(item.ShallowCopy());
                OnPropertyChanged(nameof(historyItems2));
            }

            #endregion

            #region Constructor
            /// <summary>
            /// Sales are filtered by customername, but purchases and stock transfers load every row
            /// for the item.
            /// </summary>
            public ItemHistoryVM(SalesModel.InvoiceData _InvoiceDtx, string customername)
            {
                Itemid = _InvoiceDtx.uid;
                Itemname = _InvoiceDtx.Name;
                this.CusName = customername;
                LoadPurchase(_InvoiceDtx.uid);
                LoadSales(_InvoiceDtx.uid, customername);
                LoadStockTransfer(_InvoiceDtx.uid);
            }

            /// <summary>
            /// Only purchases are loaded here, so historyItems and historyItems2 stay empty.
            /// </summary>
            public ItemHistoryVM(string itemId, string itemName, bool onlyPurchaseLimit10)
            {
                Itemid = itemId;
                Itemname = itemName;
                this.CusName = "";
                if (onlyPurchaseLimit10)
                    LoadPurchaseLimit10(itemId);
                else
                    LoadPurchase(itemId);
            }
            #endregion

            #region Methods

            /// <summary>
            /// The inner query picks a purchase tax rate for each inventory row. It uses the row's
            /// Tax when that is not null. Otherwise, if the item's moredetails flag PurchaseTaxDiff
            /// is 'true', 'True' or '1', it uses moredetails PurchaseTax, falling back to the item
            /// VAT when that is missing. Any other case uses the item VAT.
            /// </summary>
            private static string BuildPurchaseHistoryQuery(string itemId)
            {
                    int d = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                    string id = MySqlConnector.MySqlHelper.EscapeString(itemId ?? "");
                    // Cost and Net Amount are both the raw buying price. CostWithTax adds the rate
                    // and rounds to the currency decimals, so 100 at 5 with 2 decimals gives
                    // 105.00. The Tax column shows the row tax only when it is above 0, otherwise
                    // the chosen rate.
                    return $"SELECT `Date`, Supplier, InvId, Qty, IF(Tax > 0, Tax, PurchaseTaxRate) AS Tax, uid, " +
                           $"ItemBuyingPrice AS 'Cost', " +
                           $"ROUND(ItemBuyingPrice + (ItemBuyingPrice * PurchaseTaxRate / 100), {d}) AS 'CostWithTax', " +
                           $"ItemBuyingPrice AS 'Net Amount', " +
                           $"ROUND(ItemBuyingPrice + (ItemBuyingPrice * PurchaseTaxRate / 100), {d}) AS 'BuyingPriceWithTax' " +
                           $"FROM ( " +
                           $"SELECT iv.`Date`, iv.Supplier, iv.InvId, iv.uid, iv.Qty, iv.Tax, " +
                           $"iv.ItemBuyingPrice AS ItemBuyingPrice, " +
                           $"IF(iv.Tax IS NOT NULL, iv.Tax, " +
                           $"IF(COALESCE(i.moredetails->>'$.PurchaseTaxDiff', 'false') IN ('true', 'True', '1'), " +
                           $"COALESCE(CAST(i.moredetails->>'$.PurchaseTax' AS DECIMAL(10,4)), i.VAT), i.VAT)) AS PurchaseTaxRate " +
                           $"FROM inventory iv " +
                           $"LEFT OUTER JOIN items i ON i.UID = iv.uid " +
                           $"WHERE iv.uid = '{id}' AND iv.`Ref` NOT IN ('Return', 'Disable', 'Stock Adjustment')" +
                           $") x;";
            }

            /// <summary>
            /// Columns are read by their query aliases, including 'Net Amount' with its space, so
            /// renaming an alias in BuildPurchaseHistoryQuery breaks this mapping.
            /// </summary>
            private static InventoryPurchaseReportModel MapPurchaseHistoryRow(MySqlConnector.MySqlDataReader r)
            {
                return new InventoryPurchaseReportModel
                {
                    Date = r.GetDateTime("Date"),
                    Supplier = r.GetString("Supplier"),
                    Tax = r.GetDouble("Tax"),
                    InvId = r.GetInt32("InvId"),
                    Qty = r.GetDouble("Qty"),
                    Cost = r.GetDouble("Cost"),
                    CostWithTax = r.GetDouble("CostWithTax"),
                    NetAmount = r.GetDouble("Net Amount"),
                    BuyingPriceWithTax = r.GetDouble("BuyingPriceWithTax")
                };
            }

            /// <summary>
            /// Null values fall back to the current time for Date and to 0 for the numbers. The
            /// integer InvId becomes a string, and NetAmount is stored as BuyingPrice.
            /// </summary>
            private static HistoryItem1 CreatePurchaseHistoryItem(InventoryPurchaseReportModel row)
            {
                return new HistoryItem1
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
            }

            /// <summary>
            /// Rows are appended as they arrive, in the order the server returns them, because the
            /// query has no ORDER BY. The collection is never cleared, so a second call adds the
            /// rows again.
            /// </summary>
            public async Task LoadPurchase(string _idx)
            {
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(BuildPurchaseHistoryQuery(_idx), MapPurchaseHistoryRow))
                {
                    AddHistoryItem(CreatePurchaseHistoryItem(row).ShallowCopy());
                }
            }

            /// <summary>
            /// All rows are buffered first because the query has no ORDER BY or LIMIT. Then the ten
            /// newest by Date are kept and put back in ascending order. With 15 purchases on days 1
            /// to 15, days 6 to 15 are added oldest first.
            /// </summary>
            public async Task LoadPurchaseLimit10(string _idx)
            {
                var rows = new List<HistoryItem1>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(BuildPurchaseHistoryQuery(_idx), MapPurchaseHistoryRow))
                {
                    rows.Add(CreatePurchaseHistoryItem(row));
                }

                foreach (var item in rows
                    .OrderByDescending(x => x.Date)
                    .Take(10)
                    .OrderBy(x => x.Date))
                {
                    AddHistoryItem(item.ShallowCopy());
                }
            }

            public async Task LoadSales(string _idx, string cus)
            {
                string w;
                // A null or empty customer adds no filter, so sales to every customer are
                // included.
                if (!string.IsNullOrEmpty(cus))
                {
                        w = $" AND CosName = '{MySqlConnector.MySqlHelper.EscapeString(cus)}' ";
                }
                else
                {
                    w = "";
                }

                    // Rows are grouped per InvoiceNo, price and VAT with quantities summed, giving
                    // one line per invoice and price. VAT is added
                    // only when vat > 0 and is rounded to the currency decimals, so a price of 200
                    // at a VAT of 10 gives 220.
                    string s = $"SELECT Date, CosName, InvoiceNo, Qty, if (vat>0, ROUND((Price * Vat/100) + Price, {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),Price) AS 'Selling' FROM (SELECT MIN(`Date`) AS 'Date',  " +
                        $" MAX(CosName) AS CosName, InvoiceNo, MAX(`Item`) AS 'ItemName' ,SUM(Qty) AS Qty, Price, Vat, SUM(GTotal) AS 'GTotal' FROM `sales_items` WHERE `ItemID` = '{MySqlConnector.MySqlHelper.EscapeString(_idx ?? "")}' {w} " +
                        $" AND `BillStatus` != 'Disable' AND invoicetype != 'Return' GROUP BY InvoiceNo, Price, Vat ORDER BY `Date`) a";

                await foreach (var row in PelbeVanDb.MySQLStreamAsync(s, r => new SalesItemReportModel
                {
                    Date = r.GetDateTime("Date"),
                    CosName = r.GetString("CosName"),
                    InvoiceNo = r.GetString("InvoiceNo"),
                    Qty = r.GetDouble("Qty"),
                    Selling = r.GetDouble("Selling")
                }))
                {
                    // The customer name goes into the Supplier field, and quantity and selling
                    // price are stored as text through ToString.
                    HistoryItem n = new HistoryItem
                    {
                        Date = row.Date ?? DateTime.Now,
                        Supplier = row.CosName,
                        InvoiceNo = row.InvoiceNo,
                        Qty = row.Qty.ToString(),
                        Price = row.Selling.ToString()
                    };

                    AddHistorySale(n.ShallowCopy());
                }
            }

            public async Task LoadStockTransfer(string itemId)
            {
                // Rows with status 'Disabled' are skipped, and the rest are ordered by transfer
                // date and then transfer id. FromLocation comes from moredetails LocName,
                // defaulting to an empty string. Tax comes from moredetails tx, defaulting to 0.
                // Price and tax are cast to two decimals.
                string q = $"SELECT s.`transferdate`, s.`transferid`, s.`inout`, s.`location`, " +
                           $"COALESCE(s.`moredetails`->>'$.LocName', '') AS FromLocation, " +
                           $"s.`quantity`, CAST(s.`BPrice` AS DECIMAL(10,2)) AS TransferPrice, " +
                           $"COALESCE(CAST(s.`moredetails`->>'$.tx' AS DECIMAL(10,2)), 0) AS Tax " +
                           $"FROM `stocktransfer` s " +
                           $"WHERE s.`uid` = '{MySqlConnector.MySqlHelper.EscapeString(itemId ?? "")}' AND s.`status` != 'Disabled' " +
                           $"ORDER BY s.`transferdate`, s.`transferid`";

                await foreach (var row in PelbeVanDb.MySQLStreamAsync(q, r => new HistoryItem2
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
                    // Each mapped row goes straight to AddHistoryStockTransfer, which stores its
                    // ShallowCopy.
                    AddHistoryStockTransfer(row);
                }
            }


            #endregion
        }
    }
