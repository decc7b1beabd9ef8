/*
 * Loads a combined purchase and sales history for a date range, an optional customer or supplier
 * selection and an optional item, and exposes it with running totals for data binding. LoadSales
 * builds SQL filter fragments and a parameter dictionary from Customer, mainModel.PurchaseSear,
 * SelectedItem and the two dates, then runs one UNION ALL query. It clears historyItems, refills
 * it through AddHistoryItem, and finally calls inputChange so bound totals re-read. Department
 * drives mainList and ShowMainList, which are rebuilt from _tempItemList on every read.
 * HistoryItem rows fetch their stock figures from a helper each time those properties are read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;

namespace ZendeRix.VM;

public class ItemHistoryVM : INotifyPropertyChanged
{
    /// <summary>
    /// Each wrapper starts with an initialized collection, so its property is non-null until it is
    /// reassigned.
    /// </summary>
    public class HistoryItemList
    {
        public ObservableCollection<HistoryItem> historyItems { get; set; } = new ObservableCollection<HistoryItem>();
    }

    public class HistoryItemList1
    {
        public ObservableCollection<HistoryItem1> historyItems1 { get; set; } = new ObservableCollection<HistoryItem1>();
    }

    private CustomerModel? _selectCustomer;
    private DateTime _datefrom = DateTime.Now;
    private DateTime _dateto = DateTime.Now;
    /// <summary>
    /// deptList and LoadMainList read this list on every access. Filling or replacing it raises no
    /// notification here.
    /// </summary>
    public List<ItemsModel.ItemsMain> _tempItemList { get; set; } = new List<ItemsModel.ItemsMain>();
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }



    public DateTime DateFrom
    {
        get => _datefrom;
        set
        {
            if (_datefrom != value)
            {
                _datefrom = value;
                OnPropertyChanged(nameof(DateFrom));
            }
        }
    }



    public DateTime DateTo
    {
        get => _dateto;
        set
        {
            if (_dateto != value)
            {
                _dateto = value;
                OnPropertyChanged(nameof(DateTo));
            }
        }
    }


    private string _Department = "";
    private string supplier = "";

    /// <summary>
    /// Puts "All" first, then the distinct non-empty categories in order. For example, categories
    /// B, A, B and "" give All, A, B.
    /// </summary>
    public IList<string> deptList => new List<string> { "All" }
    .Concat(_tempItemList
       .Where(x => !string.IsNullOrEmpty(x.Category))
       .Select(x => x.Category)
       .Distinct()
       .OrderBy(x => x))
    .ToList();

    /// <summary>
    /// The setter has no equality check, so every assignment raises all three notifications.
    /// mainList and ShowMainList are derived from Department, so they must be re-raised for
    /// bindings to refresh.
    /// </summary>
    public string Department
    {
        get => _Department;
        set
        {
            _Department = value;
            OnPropertyChanged(nameof(Department));
            OnPropertyChanged(nameof(mainList));
            OnPropertyChanged(nameof(ShowMainList));
        }
    }

    public string Supplier
    {
        get => supplier;
        set
        {
            if (supplier != value)
            {
                supplier = value;
                OnPropertyChanged(nameof(Supplier));
            }
        }
    }



    public CustomerModel SelectCustomer
    {
        // Creates an empty CustomerModel lazily, so bindings never read null.
        get => _selectCustomer ??= new CustomerModel();
        set
        {
            if (_selectCustomer == value) { return; }
            _selectCustomer = value;
            OnPropertyChanged(nameof(SelectCustomer));
            // A null assignment leaves Customer and CustomerName at their previous values. The
            // Customer setter already raises its own notification when the id changes.
            if (value != null)
            {
                Customer = value.idd;
                CustomerName = value.Name;
                OnPropertyChanged(nameof(Customer));
                OnPropertyChanged(nameof(CustomerName));
            }
        }
    }



    public IList<string> mainList
    {
        get
        {
            return LoadMainList();
        }
    }

    public IList<string> LoadMainList()
    {
        // Returns an empty list for no department or "All", which makes ShowMainList false.
        // Otherwise it returns "All" plus the distinct non-empty main values within that category,
        // sorted.
        if (Department == null || Department == "" || Department == "All")
        {
            return new List<string>();
        }
        return new List<string> { "All" }
        .Concat(_tempItemList
           .Where(x => x.Category == Department && !string.IsNullOrEmpty(x.main)).Select(x => x.main).Distinct().OrderBy(x => x))
        .ToList();
    }

    public bool ShowMainList
    {
        get
        {
            // Rebuilds the whole list on each read just to count it.
            return mainList.Count > 0;
        }
    }

    private ObservableCollection<HistoryItem>? _historyItems;

    public ObservableCollection<HistoryItem> historyItems
    {
        get
        {
            // Created lazily. The setter raises no notification, so replacing the collection is
            // not announced to bindings.
            return _historyItems ??= new ObservableCollection<HistoryItem>();
        }
        set
        {
            _historyItems = value;
        }
    }

    /// <summary>
    /// A null item is ignored. The collection stores a MemberwiseClone, so later reassignments on
    /// the caller's object do not change the stored row. One notification is raised per added row.
    /// </summary>
    public void AddHistoryItem(HistoryItem item)
    {
        if (item == null)
        {
            return;
        }
        historyItems?.Add(item.ShallowCopy());
        OnPropertyChanged(nameof(historyItems));
    }

    /// <summary>
    /// The totals are computed on read, so they must be re-raised after the collection changes.
    /// </summary>
    public void inputChange()
    {
        OnPropertyChanged(nameof(historyItems));
        OnPropertyChanged(nameof(TiQty));
        OnPropertyChanged(nameof(TsQty));
        OnPropertyChanged(nameof(TStock));
    }



    public InventoryReportModelList mainModel
    {
        get { return _mainModel; }
        set
        {
            if (_mainModel == value) { return; }
            _mainModel = value;
            OnPropertyChanged(nameof(mainModel));
        }
    }

    /// <summary>
    /// Sums StockIn over all rows. Each row's StockIn calls the helper, so one read of the total
    /// costs one helper call per row; TsQty and TStock behave the same way.
    /// </summary>
    public double TiQty
    {
        get
        {
            return historyItems.Sum(x => x.StockIn);
        }
    }

    public double TsQty
    {
        get
        {
            return historyItems.Sum(x => x.StockOut);
        }
    }

    public double TStock
    {
        get
        {
            return historyItems.Sum(x => x.Stock);
        }
    }

    public async Task LoadSales()
    {
        var parameters = new Dictionary<string, object>();
        string supwhere = "";
        // The filter targets the outer alias u's supid column and binds the value as @supid.
        if (!string.IsNullOrEmpty(Customer))
        {
            var vals = string.Join(", ", mainModel.PurchaseSear.SelectSupplierList);
            supwhere = " where `supid` = @supid";
            parameters["@supid"] = Customer;
        }
        // When specific suppliers are selected, this replaces supwhere entirely and overrides the
        // customer filter. Parameter names count up from zero. Two suppliers give " where
        // (u.`supid` IN (@supsel0, @supsel1)) ".
        if (mainModel.PurchaseSear.AllSupplierSelect == false && mainModel.PurchaseSear.SelectSupplierList.Count > 0)
        {
            var supplierParams = new List<string>();
            int supIndex = 0;
            foreach (var sel in mainModel.PurchaseSear.SelectSupplierList)
            {
                string paramName = "@supsel" + supIndex++;
                supplierParams.Add(paramName);
                parameters[paramName] = sel;
            }
            supwhere = $" where (u.`supid` IN ({string.Join(", ", supplierParams)})) ";
        }




        // An empty uid means no item filter. sitem applies to the purchase side (iv.uid) and
        // sitem1 to the sales side (a.ItemID), and both bind the same @uid.
        string uid = SelectedItem?.uidx ?? string.Empty;

        string sitem = string.IsNullOrEmpty(uid) ? string.Empty : " AND iv.`uid` = @uid";
        string sitem1 = string.IsNullOrEmpty(uid) ? string.Empty : " AND a.`ItemID` = @uid";
        if (!string.IsNullOrEmpty(uid))
        {
            parameters["@uid"] = uid;
        }
        string allc = "";
        string allc1 = "";
        if (DateFrom != null || DateTo != null)
        {
            // The dates are formatted as yyyy-MM-dd and embedded as literals rather than
            // parameters. allc1 has no leading AND because it directly follows WHERE in the sales
            // subquery.
            string dateFromStr = DateFrom.ToString("yyyy-MM-dd");
            string dateToStr = DateTo.ToString("yyyy-MM-dd");

            allc = $" AND iv.`Date` BETWEEN '{dateFromStr}' AND '{dateToStr}' {sitem} ";
            allc1 = $" a.`Date` BETWEEN '{dateFromStr}' AND '{dateToStr}' {sitem1} ";
        }


        // The purchase side excludes Ref 'Disable'. It uses items.cost, or BuyingPrice when cost
        // is not positive, and adds tax when present: cost 100 with tax 5 gives Price 105. The
        // discount is a percentage: ItemBuyingPrice 200 with Discount 10 gives DisAmt 20 and Net
        // Amount 180. The sales side excludes disabled bills and returns, and groups by InvoiceNo,
        // summing GTotal into NetAmount. Parameters are passed only when at least one exists.
        var data1 = await PelbeVanDb.MySQLSelectAdaAsync($"select * from (SELECT iv.`Date` AS 'Date',iv.Supplier as 'sup',iv.SupplierId as 'supid',iv.InvId as'invid',iv.Qty AS 'Qty',iv.Tax as 'Tax',iv.uid as 'ItemID' ,ROUND((iv.Discount * iv.ItemBuyingPrice)/100, 2) AS DisAmt,\r\n    IF(iv.Tax > 0, ROUND(i.Cost + (i.Cost * iv.Tax / 100), 2), i.Cost) AS Price,\r\n    ROUND(iv.ItemBuyingPrice - ((iv.Discount * iv.ItemBuyingPrice)/100), 2) AS `Net Amount`,iv.Itemname,'Purchase' as 'Type' FROM inventory iv LEFT JOIN ( SELECT IF(cost > 0, cost, BuyingPrice) AS Cost, UID FROM \r\nitems) i ON i.UID = iv.uid WHERE iv.`Ref` NOT IN ('Disable') {allc} UNION ALL\r\n    SELECT  a.Date AS 'Date', a.sup, a.supid, a.invid, a.Qty,a.Vat as 'Tax', a.ItemID,'' as 'DisAmt',IF(a.vat > 0, ROUND((a.Price * a.Vat / 100) + a.Price, 2), a.Price) AS 'Price', a.NetAmount,a.Item as 'Itemname',Type\r\nFROM ( SELECT `Date`, CosName as 'sup', cosid as 'supid', InvoiceNo as'invid',Qty, Vat, ItemID, '' as 'DisAmt',Price , SUM(GTotal) AS 'NetAmount',Item, 'Sales' as 'Type'  FROM sales_items WHERE `BillStatus` != 'Disable'\r\nAND invoicetype != 'Return' GROUP BY InvoiceNo ORDER BY `Date`) a\r\nWHERE {allc1} )u  {supwhere} ", true, parameters.Count > 0 ? parameters : null);

        // The list is cleared before the null and empty checks, so a failed or empty query leaves
        // it empty. Those early returns skip inputChange.
        historyItems?.Clear();
        if (data1 == null)
        {
            return;
        }
        if (data1.Rows.Count == 0)
        {
            return;
        }
        foreach (DataRow dr in data1.Rows)
        {
            HistoryItem it = new HistoryItem();
            // DateTime.Parse throws a FormatException when the Date text cannot be parsed.
            it.Date = DateTime.Parse(dr["Date"].ToString() ?? "0001-01-01");
            it.Itemname = dr["Itemname"].ToString() ?? string.Empty;
            it.ItemId = dr["ItemID"].ToString() ?? string.Empty;
            // The raw Qty text is stored in both Qty and SalesQty. The net amount goes into
            // CostWithTax.
            it.Qty = dr["Qty"].ToString() ?? string.Empty;
            it.Supplier = dr["sup"].ToString() ?? string.Empty;
            it.Tax = ZendeRixHelper.ToDouble(dr["Tax"].ToString() ?? "0");
            it.InvId = dr["InvId"].ToString() ?? string.Empty;
            it.Type = dr["Type"].ToString() ?? string.Empty;
            it.CostWithTax = ZendeRixHelper.ToDouble(dr["Net Amount"].ToString() ?? "0");
            it.Discount = dr["DisAmt"].ToString() ?? string.Empty;
            it.InvoiceNo = dr["invid"].ToString() ?? string.Empty;
            it.Price = dr["Price"].ToString() ?? string.Empty;
            it.SalesQty = dr["Qty"].ToString() ?? string.Empty;
            AddHistoryItem(it);
        }
        // Raised once after all rows are added, so the totals re-read the final collection.
        inputChange();
    }

    private string _searchKey = "";
    public string searchKey
    {
        get
        {
            return _searchKey;
        }
        set
        {
            _searchKey = value;
            OnPropertyChanged(nameof(searchKey));
        }
    }

    private ItemsModel.ItemsMain? _selectedItem;

    /// <summary>
    /// The setter copies the item's uidx into searchKey. A null selection leaves searchKey
    /// unchanged but clears the item filter in LoadSales.
    /// </summary>
    public ItemsModel.ItemsMain? SelectedItem
    {
        get
        {
            return _selectedItem;
        }
        set
        {
            if (_selectedItem == value) { return; }
            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
            if (value != null)
            {
                searchKey = value.uidx;
            }
        }
    }
    /// <summary>
    /// A plain auto-property that raises nothing itself; SelectCustomer raises its notification.
    /// </summary>
    public string CustomerName { get; set; } = "";
    private InventoryReportModelList _mainModel = new InventoryReportModelList();
    private string _customer = "";
    public string Customer
    {
        get
        {
            return _customer;
        }
        set
        {
            if (_customer == value) { return; }
            _customer = value;
            OnPropertyChanged(nameof(Customer));
        }
    }
}

/// <summary>
/// One row of history. Quantity, price and discount are kept as the raw text returned by the query.
/// </summary>
public class HistoryItem
{
    public DateTime Date { get; set; }
    public string InvoiceNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Supplier { get; set; } = string.Empty;

    public double Tax { get; set; }
    public string Qty { get; set; } = string.Empty;
    public string Itemname { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string InvId { get; set; } = string.Empty;
    public string Discount { get; set; } = string.Empty;
    public double DisAmt { get; set; }

    public string Type { get; set; } = string.Empty;
    public double BuyingPrice { get; set; }
    public double CostWithTax { get; set; }



    public DateTime SalesDate { get; set; }

    public string SalesQty { get; set; } = string.Empty;
    public string Price { get; set; } = string.Empty;
    /// <summary>
    /// Computed on every read by running the helper on the thread pool and blocking until it
    /// returns. Only the item id is passed as a filter; the other arguments are empty strings.
    /// </summary>
    public double StockIn => Task.Run(() => PelbeVanItemHelper.GetCurrentStockIn(ItemId, "", "", "", "")).GetAwaiter().GetResult();
    public double StockOut => Task.Run(() => PelbeVanItemHelper.GetCurrentStockOut(ItemId, "", "", "", "")).GetAwaiter().GetResult();
    public double Stock => Task.Run(() => PelbeVanItemHelper.GetCurrentStock(ItemId)).GetAwaiter().GetResult();
    /// <summary>
    /// Copies the stored fields only. The stock properties hold no state, so a copy fetches them
    /// again when read.
    /// </summary>
    public HistoryItem ShallowCopy()
    {
        return (HistoryItem)this.MemberwiseClone();
    }

}

/// <summary>
/// A numeric-typed row variant whose stock figures are stored values rather than fetched on read.
/// </summary>
public class HistoryItem1
{
    public DateTime Date { get; set; }
    public string Name { get; set; } = "";
    public string Supplier { get; set; } = "";


    public double Tax { get; set; }
    public double Qty { get; set; }
    public string InvId { get; set; } = "";
    public double DisAmt { get; set; }
    public double BuyingPrice { get; set; }
    public double CostWithTax { get; set; }
    public double Cost { get; set; }
    public double BuyingPriceWithTax { get; set; }
    public double StockIn { get; set; }
    public double StockOut { get; set; }
    public double Stock { get; set; }

    public HistoryItem1 ShallowCopy() => (HistoryItem1)MemberwiseClone();
}
