/*
 * Backs a sales pipeline screen with three tabs, for estimates, orders and invoices, each holding
 * a date range, search text, a backing list and a filtered, de-duplicated view of that list. A
 * search command calls LoadPipline with a table name. LoadPipline queries one total per bill
 * number, maps each row to a list item (resolving the customer from CrmStatic), then calls
 * LoadEstimateMore to attach stored MoreDetails JSON, and finally raises change events for the
 * three MainList views. The convert and delete commands act on SelectedEstimate or SelectedOrders
 * through the invoice helpers, then reload the affected tabs. Converting an order also fills the
 * shared InvoiceStatic._CurrentInvoice before opening the sales window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.cs;
using ZendeRix.Constants;

using Newtonsoft.Json;
using ZendeRix.Models.SalesModel;
using System.Windows.Input;
using System.Threading.Tasks;

namespace ZendeRix.VM
{
    /// <summary>
    /// The collection setters raise no change events, so bound views refresh only when a MainList
    /// name or an Add method raises one.
    /// </summary>
    public class SalesPiplineVM : INotifyPropertyChanged
    {
        #region Estimate
        /// <summary>
        /// Ranges default to the first of the current month through now. LoadPipline formats both
        /// ends as yyyy-MM-dd, so the time parts are dropped.
        /// </summary>
        private DateTime _estimateFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        public DateTime EstimateFrom
        {
            get => _estimateFrom;
            set
            {
                if (_estimateFrom != value)
                {
                    _estimateFrom = value;
                    OnPropertyChanged(nameof(EstimateFrom));
                }
            }
        }

        private DateTime _estimateTo = DateTime.Now;
        public DateTime EstimateTo
        {
            get => _estimateTo;
            set
            {
                if (_estimateTo != value)
                {
                    _estimateTo = value;
                    OnPropertyChanged(nameof(EstimateTo));
                }
            }
        }

        private string _estimateSearchText = string.Empty;
        public string EstimateSearchText
        {
            get => _estimateSearchText;
            set
            {
                if (_estimateSearchText != value)
                {
                    _estimateSearchText = value;
                    OnPropertyChanged(nameof(EstimateSearchText));
                    // EstimateMainList is also raised, because it is a computed view with no field
                    // of its own; without this the grid would keep its old filter.
                    OnPropertyChanged(nameof(EstimateMainList));
                }
            }
        }

        private SalesPiplineInvoiceSingle _selectedEstimate;

        public SalesPiplineInvoiceSingle SelectedEstimate
        {
            // The getter never returns null: a first read stores an empty item. An unselected
            // state therefore shows up as an empty BillNo, which is what the command guards check.
            get { return _selectedEstimate ??= new SalesPiplineInvoiceSingle(); }
            set
            {
                if (_selectedEstimate != value)
                {
                    _selectedEstimate = value;
                    OnPropertyChanged(nameof(SelectedEstimate));
                }
            }
        }

        /// <summary>
        /// Read once from settings when the view-model is built, then passed as the last argument
        /// to PipeLineCovert when an estimate is converted.
        /// </summary>
        private bool _showKOT = SettingsModel._PelbevanSet.printKOT;

        public bool ShowKOT
        {
            get { return _showKOT; }
            set
            {
                if (_showKOT != value)
                {
                    _showKOT = value;
                    OnPropertyChanged(nameof(ShowKOT));
                }
            }
        }



        private ObservableCollection<SalesPiplineInvoiceSingle> _salesPiplineEstimateList;

        /// <summary>
        /// With a null list the add is skipped, but the event is still raised. LoadPipline assigns
        /// a fresh list before it adds anything.
        /// </summary>
        public void AddEstimate(SalesPiplineInvoiceSingle estimate)
        {
            EstimateList?.Add(estimate);
            OnPropertyChanged(nameof(EstimateList));
        }

        public ObservableCollection<SalesPiplineInvoiceSingle> EstimateList
        {
            get { return _salesPiplineEstimateList; }
            set { _salesPiplineEstimateList = value; }
        }

        /// <summary>
        /// Each read builds a new deferred query over the in-memory list, so the search text is
        /// applied when the view enumerates it.
        /// </summary>
        public IQueryable<SalesPiplineInvoiceSingle> EstimateMainList
        {
            get
            {
                if (EstimateList == null)
                {
                    return Enumerable.Empty<SalesPiplineInvoiceSingle>().AsQueryable();
                }
                IQueryable<SalesPiplineInvoiceSingle> query = EstimateList.AsQueryable();
                if (!string.IsNullOrEmpty(EstimateSearchText))
                {
                    // The match is a case-insensitive substring test on bill number, customer name
                    // or mobile. For example, "98" matches bill "E98" or mobile "9812…". Items
                    // built by LoadPipline have non-null strings here.
                    query = query.Where(x => x.BillNo.ToLower().Contains(EstimateSearchText.ToLower()) ||
                    x.CustomerName.ToLower().Contains(EstimateSearchText.ToLower()) ||
                        x.CustomerMobile.ToLower().Contains(EstimateSearchText.ToLower()));
                }
                // Grouping by BillNo keeps the first item per bill in list order. OrderBy on a
                // bool puts false first, so items whose BillType is "converted" (any case) move to
                // the end while the rest keep their relative order.
                return query.GroupBy(x => x.BillNo)
                    .Select(g => g.FirstOrDefault())
                    .OrderBy(x => x.BillType.ToLower() == "converted").AsQueryable();
                
            }
        }
        #endregion

        #region Order
        
        private DateTime _orderFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        public DateTime OrderFrom
        {
            get => _orderFrom;
            set
            {
                if (_orderFrom != value)
                {
                    _orderFrom = value;
                    OnPropertyChanged(nameof(OrderFrom));
                }
            }
        }

        private DateTime _orderTo = DateTime.Now;
        public DateTime OrderTo
        {
            get => _orderTo;
            set
            {
                if (_orderTo != value)
                {
                    _orderTo = value;
                    OnPropertyChanged(nameof(OrderTo));
                }
            }
        }
        /// <summary>
        /// When set, OrdersMainList keeps only orders whose MoreDetails.Orderx.OrderDate equals it.
        /// The setter does not raise OrdersMainList, so the filter takes effect on the next refresh
        /// of that view.
        /// </summary>
        private DateTime? _estDeliveryDate;
        public DateTime? EstDeliveryDate
        {
            get => _estDeliveryDate;
            set
            {
                if (_estDeliveryDate != value)
                {
                    _estDeliveryDate = value;
                    OnPropertyChanged(nameof(EstDeliveryDate));
                }
            }
        }
        private string _orderSearchText = string.Empty;
        public string OrderSearchText
        {
            get => _orderSearchText;
            set
            {
                if (_orderSearchText != value)
                {
                    _orderSearchText = value;
                    OnPropertyChanged(nameof(OrderSearchText));
                    // Raising OrdersMainList makes the bound grid re-run the search and
                    // delivery-date filters.
                    OnPropertyChanged(nameof(OrdersMainList));
                }
            }
        }

        private SalesPiplineInvoiceSingle _selectedOrders;

        public SalesPiplineInvoiceSingle SelectedOrders
        {
            // Like SelectedEstimate, this lazily creates an empty item, so the order commands test
            // BillNo to detect that nothing is selected.
            get { return _selectedOrders ??= new SalesPiplineInvoiceSingle(); }
            set
            {
                if (_selectedOrders != value)
                {
                    _selectedOrders = value;
                    OnPropertyChanged(nameof(SelectedOrders));
                }
            }
        }

        private ObservableCollection<SalesPiplineInvoiceSingle> _salesPiplineOrdersList;

        public ObservableCollection<SalesPiplineInvoiceSingle> OrdersList
        {
            get { return _salesPiplineOrdersList; }
            set { _salesPiplineOrdersList = value; }
        }

        public void AddOrder(SalesPiplineInvoiceSingle order)
        {
            OrdersList?.Add(order);
            OnPropertyChanged(nameof(OrdersList));
        }
        public IQueryable<SalesPiplineInvoiceSingle> OrdersMainList
        {
            get
            {
                if (OrdersList == null)
                {
                    return Enumerable.Empty<SalesPiplineInvoiceSingle>().AsQueryable();
                }
                IQueryable<SalesPiplineInvoiceSingle> query = OrdersList.AsQueryable();
                // Applies the same case-insensitive search as the estimate view; with empty search
                // text the query passes through unchanged.
                query = !string.IsNullOrEmpty(OrderSearchText) ? query.Where(x => x.BillNo.ToLower().Contains(OrderSearchText.ToLower()) ||
                    x.CustomerName.ToLower().Contains(OrderSearchText.ToLower()) ||
                        x.CustomerMobile.ToLower().Contains(OrderSearchText.ToLower())) : query.AsQueryable();

                IQueryable<SalesPiplineInvoiceSingle> query2 = query.AsQueryable();

                // With EstDeliveryDate null, the condition is true and nothing is filtered. With
                // any value, only orders whose Orderx.OrderDate equals it exactly, date and time,
                // are kept.
                query2 = EstDeliveryDate == null && EstDeliveryDate!= DateTime.MinValue ? query2.AsQueryable() : query2.Where(x => x.MoreDetails.Orderx.OrderDate == EstDeliveryDate);
                query = query2.AsQueryable();
                // The orders view de-duplicates and orders its items in the same way as
                // EstimateMainList.
                return query.GroupBy(x => x.BillNo)
                    .Select(g => g.FirstOrDefault())
                    .OrderBy(x => x.BillType.ToLower() == "converted").AsQueryable();              
            }
        }


        #endregion

        #region Invoice
        private DateTime _invoiceFrom = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        public DateTime InvoiceFrom
        {
            get => _invoiceFrom;
            set
            {
                if (_invoiceFrom != value)
                {
                    _invoiceFrom = value;
                    OnPropertyChanged(nameof(InvoiceFrom));
                }
            }
        }

        private DateTime _invoiceTo = DateTime.Now;
        public DateTime InvoiceTo
        {
            get => _invoiceTo;
            set
            {
                if (_invoiceTo != value)
                {
                    _invoiceTo = value;
                    OnPropertyChanged(nameof(InvoiceTo));
                }
            }
        }

        private string _invoiceSearchText = string.Empty;
        public string InvoiceSearchText
        {
            get => _invoiceSearchText;
            set
            {
                if (_invoiceSearchText != value)
                {
                    _invoiceSearchText = value;
                    OnPropertyChanged(nameof(InvoiceSearchText));
                    OnPropertyChanged(nameof(InvoiceMainList));
                }
            }
        }

        private ObservableCollection<SalesPiplineInvoiceSingle> _salesPiplineInvoicesList;

        public ObservableCollection<SalesPiplineInvoiceSingle> InvoicesList
        {
            get { return _salesPiplineInvoicesList; }
            set { _salesPiplineInvoicesList = value; }
        }

        public void AddInvoice(SalesPiplineInvoiceSingle invoice)
        {
            InvoicesList?.Add(invoice);
            OnPropertyChanged(nameof(InvoicesList));
        }

        public IQueryable<SalesPiplineInvoiceSingle> InvoiceMainList
        {
            get
            {
                if (InvoicesList == null)
                {
                    return Enumerable.Empty<SalesPiplineInvoiceSingle>().AsQueryable();
                }
                IQueryable<SalesPiplineInvoiceSingle> query = InvoicesList.AsQueryable();
                query = !string.IsNullOrEmpty(InvoiceSearchText) ? query.Where(x => x.BillNo.ToLower().Contains(InvoiceSearchText.ToLower()) ||
                    x.CustomerName.ToLower().Contains(InvoiceSearchText.ToLower()) ||
                        x.CustomerMobile.ToLower().Contains(InvoiceSearchText.ToLower())) : query.AsQueryable();

                // The invoices view uses the same grouping and ordering as the other tabs.
                return query.GroupBy(x => x.BillNo)
                    .Select(g => g.FirstOrDefault())
                    .OrderBy(x => x.BillType.ToLower() == "converted").AsQueryable();
            }
        }
        #endregion

        /// <summary>
        /// Each command is created on first read and cached, so bindings always get the same
        /// instance.
        /// </summary>
        private ICommand? _searchOrder_Btn;
        public ICommand SearchOrder_Btn
        {
            get
            {
                // No mode is passed, so LoadEstimateMore matches moredetails rows whose `mode` is
                // empty.
                return _searchOrder_Btn ?? (
                  _searchOrder_Btn = new RelayCommand(async param => { await LoadPipline("orders"); }));
            }
        }
        private ICommand? _searchEstimate_Btn;
        public ICommand SearchEstimate_Btn
        {
            get
            {
                return _searchEstimate_Btn ?? (
                  _searchEstimate_Btn = new RelayCommand(async param => { await LoadPipline("estimate", "Estimate"); }));
            }
        }

        private ICommand? _searchInvoice_Btn;
        public ICommand SearchInvoice_Btn
        {
            get
            {
                // Any table name other than "estimate" or "orders" takes the invoice branch
                // throughout LoadPipline and LoadEstimateMore.
                return _searchInvoice_Btn ?? (
                  _searchInvoice_Btn = new RelayCommand(async param => { await LoadPipline("sales_items"); }));
            }
        }




        /// <summary>
        /// The table name decides the date range read, the extra columns selected and the list
        /// refilled. The mode is only passed on to LoadEstimateMore as a filter.
        /// </summary>
        public async Task LoadPipline(string table, string mode = "")
        {
            // The date range is chosen by table name; "sales_items" or any other name uses the
            // invoice dates.
            string dateFrom = (table == "estimate" ? EstimateFrom : table == "orders" ? OrderFrom : InvoiceFrom).ToString("yyyy-MM-dd");
            string dateTo = (table == "estimate" ? EstimateTo : table == "orders" ? OrderTo : InvoiceTo).ToString("yyyy-MM-dd");
            // BETWEEN includes both ends, so with date-only strings the To day itself is included.
            string datevalue = $" ( `Date` BETWEEN '{dateFrom}' AND '{dateTo}' ) ";

            // Estimates copy invoicetype into Converted. Orders are marked 'Converted' when
            // refinvoice holds anything other than '', 'Edit' or 'delete1'. Invoices get no
            // Converted column, which is why the row mapping skips that column for sales_items.
            string addon = (table == "estimate") ? " ,`invoicetype` AS 'Converted' " : (table == "orders") ? " , IF(`refinvoice` NOT IN ('','Edit','delete1'), 'Converted', '') AS 'Converted' " : string.Empty;
            string addon2 = (table == "orders") ?  " ,`RefInvoice` AS 'Updated' " : string.Empty;
            // The inner query sums GTotal per InvoiceNo over rows in range that are not 'Disable'.
            // For example, two rows of 100 and 250 for one bill give a Total of 350. The date is
            // returned as dd-MM-yyyy text to match the ParseExact below.
            string query = $" SELECT * FROM (\r\n SELECT `InvoiceNo` AS 'Estimate_No',`invoicetype`, BillStatus, DATE_FORMAT(`Date`, '%d-%m-%Y') AS 'Estimate_Date', Cosid,\r\nSUM(GTotal) AS 'Total' {addon + addon2} FROM {table}\r\n                   WHERE {datevalue}\r\n                    AND BillStatus != 'Disable' GROUP BY `InvoiceNo` ORDER BY STR_TO_DATE(Estimate_Date, '%Y-%m-%d') DESC\r\n                    )x ";


            // Collects distinct bill numbers for the single follow-up details query.
            List<string> EstimateNo = [];
            // The target list is replaced, not cleared, so a failed or empty query still leaves
            // that tab empty rather than stale.
            if (table == "estimate")
            {
                EstimateList = [];
            }
            else if (table == "orders")
            {
                OrdersList = [];
            }
            else
            {
                InvoicesList = [];
            }


            // When the query returns null or no rows, the list stays empty and the MainList
            // views are notified of the empty list.
            var result = await PelbeVanDb.MySQLSelectAdaAsync(query);
            if (result == null || result.Rows.Count == 0)
            {
                OnPropertyChanged(nameof(OrdersMainList));
                OnPropertyChanged(nameof(EstimateMainList));
                OnPropertyChanged(nameof(InvoiceMainList));
            }
            if (result != null && result.Rows.Count > 0)
            {
                foreach (DataRow row in result.Rows)
                {
                    // Duplicates are skipped, so each bill number is sent only once in the IN
                    // list.
                    if (!EstimateNo.Contains(row["Estimate_No"].ToString() ?? string.Empty))
                    {
                        EstimateNo.Add(row["Estimate_No"].ToString() ?? string.Empty);
                    }
                    // Cosid is looked up in the cached customer list; with no match, name and
                    // mobile become empty strings, so search still runs on such rows. Converted is
                    // read only for tables whose query added that column.
                    var item = new SalesPiplineInvoiceSingle
                    {
                        BillNo = row["Estimate_No"].ToString() ?? string.Empty,
                        BillType = row["invoicetype"].ToString() ?? string.Empty,
                        Date = DateTime.ParseExact(row["Estimate_Date"].ToString() ?? "0001-01-01", "dd-MM-yyyy", null),
                        CustomerName = CrmStatic._customerList.customer.Any(x => x.id == row["Cosid"].ToString()) ? CrmStatic._customerList.customer.FirstOrDefault(x => x.id == row["Cosid"].ToString())?.Name ?? string.Empty : string.Empty,
                        CustomerMobile = CrmStatic._customerList.customer.Any(x => x.id == row["Cosid"].ToString()) ? CrmStatic._customerList.customer.FirstOrDefault(x => x.id == row["Cosid"].ToString())?.MobNo ?? string.Empty : string.Empty,
                        Total = Convert.ToDouble(row["Total"]),
                        BillStatus = row["BillStatus"].ToString() ?? string.Empty,
                        Converted = table == "sales_items" ? string.Empty : row["Converted"].ToString() ?? string.Empty,
                    };
                    if (table == "estimate")
                    {
                        AddEstimate(item);
                    }
                    else if (table == "orders")
                    {
                        AddOrder(item);
                    }
                    else
                    {
                        AddInvoice(item);
                    }
                }
                // Details are fetched only after every row has been added, because
                // LoadEstimateMore finds its targets in the refilled list.
                await LoadEstimateMore(EstimateNo, table, mode);
                // Update property to refresh the mainlists

                OnPropertyChanged(nameof(OrdersMainList));
                // All three views are raised whatever the table, so a tab bound to any of them
                // re-reads its list.
                OnPropertyChanged(nameof(EstimateMainList));
                OnPropertyChanged(nameof(InvoiceMainList));
                
            }
        }

        public async Task LoadEstimateMore(List<string> EstimateNo, string table, string Mode = "")
        {
            // With no bill numbers, no query is sent and the lists keep their items as loaded.
            if (!EstimateNo.Any())
            {
                return;
            }

            // Bill numbers are escaped through MEs and joined as 'a','b','c'. Rows must also match
            // the given mode and table name.
            var result = await PelbeVanDb.MySQLSelectAdaAsync($"SELECT MoreDetails, RefNo FROM moredetails\r\n                                 WHERE `RefNo` IN ('{string.Join("','", EstimateNo.Select(x => PelbeVanDb.MEs(x)))}') \r\n                                 AND `mode` = '{Mode}' AND `Table` = '{table}' ");

            if (result != null && result.Rows.Count > 0)
            {
                // The map is keyed by RefNo. If several rows share a RefNo, the later row's
                // details overwrite the earlier ones.
                var estimateMap = new Dictionary<string, SalesPiplineInvoiceSingle>();

                foreach (DataRow row in result.Rows)
                {
                    string refNo = row["RefNo"].ToString() ?? string.Empty;
                    if (!estimateMap.ContainsKey(refNo))
                    {
                        estimateMap[refNo] = new SalesPiplineInvoiceSingle();
                    }

                    // Invalid JSON, or a null value treated as "{}", yields an empty
                    // InvMoreDetails instead of throwing.
                    var json = ZendeRixHelper.IsValidJson(row["MoreDetails"].ToString() ?? "{}")
                        ? JsonConvert.DeserializeObject<InvMoreDetails>(row["MoreDetails"].ToString() ?? "{}") ?? new InvMoreDetails()
                        : new InvMoreDetails();
                    // Only Orderx, PayX and Shipmentx are carried over, each through ShallowCopy.
                    // Other members keep the values a new InvMoreDetails gets.
                    var item = new SalesPiplineInvoiceSingle
                    {
                        MoreDetails = new InvMoreDetails
                        {
                            Orderx = json.Orderx.ShallowCopy(),
                            PayX = json.PayX.ShallowCopy(),
                            Shipmentx = json.Shipmentx.ShallowCopy()
                        }
                    };
                    estimateMap[refNo].MoreDetails = item.MoreDetails;
                }

                // The target list is chosen by the same table rule as LoadPipline. Bills with no
                // details row keep their MoreDetails unchanged.
                var targetList = table == "estimate" ? EstimateList : table == "orders" ? OrdersList : InvoicesList;
                foreach (var est in targetList)
                {
                    if (estimateMap.TryGetValue(est.BillNo, out SalesPiplineInvoiceSingle? value))
                    {
                        // Each matched item gets its own InvMoreDetails built from the map entry,
                        // through ShallowCopy of each part.
                        est.MoreDetails = new InvMoreDetails
                        {
                            Orderx = value.MoreDetails.Orderx.ShallowCopy(),
                            PayX = value.MoreDetails.PayX.ShallowCopy(),
                            Shipmentx = value.MoreDetails.Shipmentx.ShallowCopy()
                        };
                        OnPropertyChanged(nameof(EstimateList));
                    }
                }
            }
        }

        private ICommand? _convertEstimateToOrder_Btn;
        public ICommand ConvertEstimateToOrder_Btn
        {
            get
            {
                return _convertEstimateToOrder_Btn ?? (
                  _convertEstimateToOrder_Btn = new RelayCommand(async param => { await ConvertEstimateToOrder(); }));
            }
        }

        /// <summary>
        /// Guards first on selection and conversion state, then asks for confirmation, converts,
        /// and reloads both tabs.
        /// </summary>
        private async Task ConvertEstimateToOrder()
        {
            if (SelectedEstimate != null && !string.IsNullOrEmpty(SelectedEstimate.BillNo))
            {
                // This comparison ignores case; the delete guards compare "Converted" exactly.
                if (SelectedEstimate.Converted.ToLower() == "converted")
                {
                    MessageBox2.GetService().Alert("This estimate is already converted to order.", "Warning", MessageType.Notification);
                    return;
                }

                if (await MessageBox2.GetService().ShowMD("Are you sure you want to convert this estimate to sales order?", "Confirm convert", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Copies the estimate into the orders table through the shared invoice helper,
                    // passing the KOT setting from ShowKOT.
                    await PelbeVanInvoiceHelper.PipeLineCovert(SelectedEstimate.BillNo, "estimate", "InvoiceNoc", "orders", false, ShowKOT);

                    // Aligns the orders start date with the estimate search, so the reload covers
                    // the same period.
                    OrderFrom = EstimateFrom;
                    // Orders are reloaded so the new order appears; estimates are reloaded so
                    // their Converted value, read from invoicetype, is refreshed.
                    await LoadPipline("orders", "Order");
                    await LoadPipline("estimate", "Estimate");
                }
            }
            else
            {
                MessageBox2.GetService().Alert("Please select an estimate to convert.", "Warning", MessageType.Notification);
            }
        }

        private ICommand? _deleteEstimate_Btn;
        public ICommand DeleteEstimate_Btn
        {
            get
            {
                return _deleteEstimate_Btn ?? (
                  _deleteEstimate_Btn = new RelayCommand(async param => { await DeleteEstimate(); }));
            }
        }

        /// <summary>
        /// Follows the same select, guard, confirm and reload pattern as the convert command, but
        /// disables the bill instead of converting it.
        /// </summary>
        private async Task DeleteEstimate()
        {
            if (SelectedEstimate != null && !string.IsNullOrEmpty(SelectedEstimate.BillNo))
            {
                if (SelectedEstimate.Converted == "Converted")
                {
                    MessageBox2.GetService().Alert("Can't Delete !! Selected estimate is Converted.", "Warning", MessageType.Notification);
                    return;
                }

                if (await MessageBox2.GetService().ShowMD("Are you sure you want to delete this estimate?", "Confirm delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // If BillType is not a BillMode name, blm keeps its default value and the
                    // parse result is discarded.
                    _ = Enum.TryParse<BillMode>(SelectedEstimate.BillType, out var blm);
                    await PelbeVanInvoiceHelper.DisableInvoice(SelectedEstimate.BillNo, "estimate", blm);
                    // The reload query drops rows whose BillStatus is 'Disable'.
                    await LoadPipline("estimate", "Estimate");
                }
            }
            else
            {
                MessageBox2.GetService().Alert("Please select an estimate to delete.", "Warning", MessageType.Notification);
            }
        }

        /// <summary>
        /// A new RelayCommand is returned on each read of this property.
        /// </summary>
        public ICommand ConvertOrderToInvoice_Btn
        {
            get
            {
                return new RelayCommand(ConvertOrderToInvoice);
            }
        }
        
        public ICommand DeleteOrder_Btn
        {
            get
            {
                return new RelayCommand(DeleteOrder);
            }
        }

        /// <summary>
        /// Mirrors DeleteEstimate for the orders table, then reloads orders with mode "Order".
        /// </summary>
        public async void DeleteOrder(object obj)
        {
            if (SelectedOrders != null && !string.IsNullOrEmpty(SelectedOrders.BillNo))
            {
                if (SelectedOrders.Converted == "Converted")
                {
                    MessageBox2.GetService().Alert("Can't Delete !! Selected Order is Converted.", "Warning", MessageType.Notification);
                    return;
                }

                if (await MessageBox2.GetService().ShowMD("Are you sure you want to delete this order?", "Confirm delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _ = Enum.TryParse<BillMode>(SelectedOrders.BillType, out BillMode blm);
                    await PelbeVanInvoiceHelper.DisableInvoice(SelectedOrders.BillNo, "orders", blm);
                    await LoadPipline("orders", "Order");
                }
            }
            else
            {
                MessageBox2.GetService().Alert("Please select an order to delete.", "Warning", MessageType.Notification);
            }
        }

        /// <summary>
        /// Fills the shared current-invoice object from the selected order, rewrites the order's
        /// stored details, loads that invoice and opens the sales window on it.
        /// </summary>
        private async void ConvertOrderToInvoice(object obj)
        {
            if (SelectedOrders != null && !string.IsNullOrEmpty(SelectedOrders.BillNo))
            {
                if (SelectedOrders.Converted == "Converted")
                {
                    MessageBox2.GetService().Alert("This order is already converted to invoice.", "Warning", MessageType.Notification);
                    return;
                }

                if (await MessageBox2.GetService().ShowMD("Are you sure you want to convert this order to sales invoice?", "Confirm convert", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    _ = Enum.TryParse<BillMode>(SelectedOrders.BillType, out BillMode blm);

                    // These fields are set on the shared InvoiceStatic object before LoadInvoice
                    // runs on it.
                    InvoiceStatic._CurrentInvoice.InvoiceNo = SelectedOrders.BillNo;
                    InvoiceStatic._CurrentInvoice.Table = "orders";
                    InvoiceStatic._CurrentInvoice.BillMode = blm;
                    InvoiceStatic._CurrentInvoice.BillFormat = SettingsModel._PelbevanSet.billform1;

                    // A missing or invalid stored JSON becomes an empty InvMoreDetails, and that
                    // empty object is written back over the row. Valid JSON is rewritten using
                    // ZendeRixHelper.JsonSettings.
                    string json = PelbeVanDb.MySQLString("SELECT MoreDetails FROM moredetails WHERE `RefNo` = '" + PelbeVanDb.MEs(InvoiceStatic._CurrentInvoice.InvoiceNo) + "' AND `Table` = 'orders'");
                    var details = ZendeRixHelper.IsValidJson(json) ? JsonConvert.DeserializeObject<InvMoreDetails>(json) ?? new InvMoreDetails() : new InvMoreDetails();
                    string moreDetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(details, ZendeRixHelper.JsonSettings));     //Save to MoreDetails
                    // Both the JSON and the bill number pass through MEs before being placed in
                    // the statement.
                    PelbeVanDb.MySQLWork($"update `moredetails` SET `MoreDetails`='{moreDetails}' WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(SelectedOrders.BillNo)}'", "", "");

                    // inputchenge is called after the load, and the window is opened last, on the
                    // object as loaded.
                    await InvoiceStatic._CurrentInvoice.LoadInvoice("", true, false, true);
                    InvoiceStatic._CurrentInvoice.inputchenge();

                    PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(InvoiceStatic._CurrentInvoice);
                }
                else if (await MessageBox2.GetService().ShowMD("Already converted to invoice. Do you want to open the sales order?", "Open sales", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    PelbeVanHelper2.GetService().OpenInvPreview(SelectedOrders.BillNo, "Sales Order", "orders", false, false, true, false);
                }
            }
            else
            {
                MessageBox2.GetService().Alert("Please select an order to convert.", "Warning", MessageType.Notification);
            }
        }



        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises change events by name; the MainList properties depend on this, since they have no
        /// setters of their own.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
