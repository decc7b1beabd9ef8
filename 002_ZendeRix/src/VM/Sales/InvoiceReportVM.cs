using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.AgentModel;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.ItemModel;
using ZendeRix.Models.JobModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Jobs;
using ZendeRix.VM.Services;
using static ZendeRix.Models.AccountsModel;

namespace ZendeRix.VM.Sales;

public partial class InvoiceReportVM : ObservableObject, IDisposable
{
    private bool _archivedInvoiceDatabasesFlyoutOpen;
    private bool _autoLoadFromInvoiceSearchDateFilter;
    /// <summary>
    /// Cached main grid rowset; cleared whenever a filter property or the grid list changes.
    /// </summary>
    private List<InvoiceReportSingle>? _invoiceReportMainCache;

    /// <summary>Bill mode name used for rental invoices.</summary>
    public const string RentalBillMode = "Rental";
    private string _modetype = string.Empty;
    [ObservableProperty] private bool _agentDeliveryVis = PelbevanPref._accessLimit.sales.deliveryNote && SettingsModel._PelbevanSet.DeliveryNote;
    [ObservableProperty]
    private bool _agentDisableVis = (PelbevanPref._accessLimit.sales.invDisable) ? true : false;
    public ObservableCollection<string> ModeList { get; set; } = new();
    private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
    private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
    [ObservableProperty] private string _billName = SettingsModel._PelbevanSet.billform1;
    [ObservableProperty] private string _printer = SettingsModel._PelbevanSet.BillPrinter1;
    [ObservableProperty] private string _printerpdf = "Save as PDF";
    public ObservableCollection<string> FloorList { get; set; } = new();
    public ItemsMain _itemHelper { get; set; } = new();
    [ObservableProperty] private string? _billmodeSerialized;
    [ObservableProperty] private int _salescccIndex;
    [ObservableProperty] private bool _isLoading;
    private ObservableCollection<StaffLoginModel>? _loginList;
    private IList<ReferenceModel>? _referenceList;
    private IList<StaffDb>? _agentList;
    private int _OrderMethodIntex;
    private bool _showFloor;
    private bool _showOrderTypes;
    private int _cmbselectModeIndex;
    private ObservableCollection<ActivityPages>? _activityPageList;

    private int _pageSize = SettingsModel._PelbevanSet.PageSize;


    public ObservableCollection<int> PageSizeOptions { get; } = new() { 10, 25, 50, 100, 0 };
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _slno = 1;

    public ObservableCollection<InvoiceReportSingle> InvoiceReportList { get; set; } = new();

    [ObservableProperty] private bool _isSlNoVisible = true;
    [ObservableProperty] private bool _isInvoiceNoVisible = true;
    [ObservableProperty] private bool _isOrderDateVisible = true;
    [ObservableProperty] private bool _isInvoiceDateVisible = true;
    [ObservableProperty] private bool _isTimeVisible = true;
    [ObservableProperty] private bool _isCustomerVisible = true;
    [ObservableProperty] private bool _isBillerVisible = true;
    [ObservableProperty] private bool _isAgentVisible = true;
    [ObservableProperty] private bool _isSubTotalVisible = true;
    [ObservableProperty] private bool _isDiscountVisible = true;
    [ObservableProperty] private bool _isTaxAmountVisible = true;
    [ObservableProperty] private bool _isRoundOffVisible = true;
    [ObservableProperty] private bool _isFreightVisible = true;
    [ObservableProperty] private bool _isAgentCommVisible = true;
    [ObservableProperty] private bool _isPaymentModeVisible = true;
    [ObservableProperty] private bool _isAdvanceVisible = true;
    [ObservableProperty] private bool _isCashVisible = true;
    [ObservableProperty] private bool _isUpiVisible = true;
    [ObservableProperty] private bool _isCardVisible = true;
    [ObservableProperty] private bool _isDueVisible = true;
    [ObservableProperty] private bool _isWalletVisible = true;
    [ObservableProperty] private bool _isGTotalVisible = true;

    private bool _isColumnSettingsOpen;
    private bool _isLoadingColumnVisibility;

    [ObservableProperty] private bool _isFilterBillerVisible = true;
    [ObservableProperty] private bool _isFilterPaymentMethodVisible = true;
    [ObservableProperty] private bool _isFilterBillModeVisible = true;
    [ObservableProperty] private bool _isFilterFloorVisible = true;
    [ObservableProperty] private bool _isFilterCustomerVisible = true;
    [ObservableProperty] private bool _isFilterOrderTypeVisible = true;
    [ObservableProperty] private bool _isFilterSearchVisible = true;
    [ObservableProperty] private bool _isFilterCostCentreVisible = true;

    private string _dateMethod = "Date";
    private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
    private DateTime _dateTo = DateTime.Today;
    /// <summary>
    /// Together with the next field, the default time range spans the whole day, 00:00:00 through
    /// 23:59:59.
    /// </summary>
    private DateTime? _timeFrom = new(1900, 1, 1, 0, 0, 0);
    private DateTime? _timeTo = new(1900, 1, 1, 23, 59, 59);
    private string _department = "";
    private string _category = "";
    private string _subCategory = "";
    private string _supplier = "";
    private string _agentId = "";
    private string _referrer = "";

    //select biller
    private bool _isEnableBiller = PelbevanPref._accessLimit.sales.DefaultBiller;
    private string _customerSearchKey = "";
    private string _table = "sales_items";
    private string _reportTitle = "";
    /// <summary>
    /// The tax type is compared case-insensitively. Anything other than "vat" is labelled "TAX".
    /// </summary>
    private string _taxTextField = PelbevanPref._govRules.TaxType.ToLower() == "vat" ? "VAT" : "TAX";
    private string _vat = "";


    private string _billerName = "";
    private string _paymentMethod = "";
    public List<StringContentStringValueModel> PaymentMethodsList { get; set; } = new()
    {
        new(){ Content = "All",Value="all"},
        new(){ Content = "Credit/Due",Value="Due"},
        new(){ Content = "Card",Value="Card"},
        new(){ Content = "Cash",Value="Cash"},
        new(){ Content = "UPI",Value="UPI"},
        new(){ Content = "Bank",Value="Bank"},
        new(){ Content = "Wallet",Value="Wallet"},
        new(){ Content = "Part",Value="Part"}
    };
    public ObservableCollection<PaymentMethodFilterModel> PaymentMethodList { get; set; } = new()
    {
        new(){ Content = "All",Value="all"},
        new(){ Content = "Credit/Due",Value="Due"},
        new(){ Content = "Card",Value="Card"},
        new(){ Content = "Cash",Value="Cash"},
        new(){ Content = "UPI",Value="UPI"},
        new(){ Content = "Bank",Value="Bank"},
        new(){ Content = "Wallet",Value="Wallet"},
        new(){ Content = "Part",Value="Part"}
    };
    private string _paymentMethodSerialized = "All";
    private string _floor = "";
    public string CustomerName { get; set; } = "";
    private string _customer = "";
    private string _customerId = "";
    private string _orderType = "all";
    private List<StringContentStringValueModel> _orderTypesList = new()
    {
         new(){ Content = "All",Value="all"},
         new(){ Content = "Table Order",Value="Table Order"},
         new(){ Content = "Take Away",Value="Take Away"},
         new(){ Content = "Home Delivery",Value="Home Delivery"},
         new(){ Content = "Online Order",Value="Online Order"}
    };
    private string _searchKey = "";
    [ObservableProperty] private string? _costCentre = "";
    [ObservableProperty] private bool _costCentresVisibility = PelbevanPref._orgRules.costCenter;
    [ObservableProperty] private bool _reportByClosing = SettingsModel._PelbevanSet.ReportByClosing;
    public ObservableCollection<ClosingTimeModel> ClosingTimeList { get; set; } = new();
    private string _closingTimeSerialized = "All";
    private bool _invoiceAsc = true;
    private bool _allshow = true;
    private CustomerModel? _selectCustomer;
    private string _billModes = "All";

    [ObservableProperty] private int _totalInvoices;
    private InvoiceReportSingle? _InvoiceSelected;
    [ObservableProperty] private double _totalSum;
    [ObservableProperty] private double _returnTotalSum;
    [ObservableProperty] private double _subTotalSum;
    [ObservableProperty] private double _totalTaxAmt;
    [ObservableProperty] private double _totalDiscount;
    [ObservableProperty] private double _totalAgentCommision;
    [ObservableProperty] private double _totalCashAmount;
    [ObservableProperty] private double _totalUPIAmount;
    [ObservableProperty] private double _totalBankAmount;
    [ObservableProperty] private double _totalCardAmount;
    [ObservableProperty] private double _totalDueAmount;
    [ObservableProperty] private double _totalWalletAmount;
    [ObservableProperty] private double _totalAddedWalletAmount;
    [ObservableProperty] private double _totalRoundOff;
    [ObservableProperty] private double _totalAdvance;
    [ObservableProperty] private double _totalShipping;
    [ObservableProperty] private double _totalPayLater;
    private bool _isFilterPanelOpen;
    private bool _filterPanelReady;

    //agent
    private bool _allItemshow;

    /// <summary>
    /// Merged archive search applies only to these four report titles, and only when
    /// UseMergedArchivePicker is set.
    /// </summary>
    private static bool SupportsMergedArchiveSearch(string title) =>
        UseMergedArchivePicker && title is "Invoice Report" or "Estimate Report" or "Sales Order Report" or "Online Order Report";

    /// <summary>
    /// Archived sources count only while at least one archive option is selected.
    /// </summary>
    public bool UseArchivedInvoiceSources =>
        SupportsMergedArchiveSearch(ReportTitle) &&
        ArchivedInvoiceDatabaseOptions.Any(o => o.IsSelected);
    public ObservableCollection<JobHistoryArchiveOption> ArchivedInvoiceDatabaseOptions { get; } = new();

    [JsonIgnore]
    public bool ShowArchivedInvoiceDatabaseSection =>
        SupportsMergedArchiveSearch(ReportTitle) && ArchivedInvoiceDatabaseOptions.Count > 0;

    [JsonIgnore]
    public bool ArchivedInvoiceDatabasesFlyoutOpen
    {
        get => _archivedInvoiceDatabasesFlyoutOpen;
        set
        {
            if (_archivedInvoiceDatabasesFlyoutOpen == value)
                return;
            _archivedInvoiceDatabasesFlyoutOpen = value;
            OnPropertyChanged(nameof(ArchivedInvoiceDatabasesFlyoutOpen));
        }
    }

    [JsonIgnore]
    public ICommand ToggleArchivedInvoiceDatabasesFlyoutBtn => new RelayCommand(_ => ArchivedInvoiceDatabasesFlyoutOpen = !ArchivedInvoiceDatabasesFlyoutOpen, null);

    public void RefreshArchivedInvoiceDatabaseOptions()
    {
        // The options are rebuilt from every prevDB entry flagged ArchieveDb, each preselected.
        // ShowArchivedInvoiceDatabaseSection is raised by hand because it is computed from the
        // option count.
        ArchivedInvoiceDatabaseOptions.Clear();
        if (UseMergedArchivePicker)
        {
            foreach (var db in SettingsModel._mySql.prevDB.Where(x => x.ArchieveDb))
                ArchivedInvoiceDatabaseOptions.Add(new JobHistoryArchiveOption(db) { IsSelected = true });
        }

        ArchivedInvoiceDatabasesFlyoutOpen = false;
        OnPropertyChanged(nameof(ShowArchivedInvoiceDatabaseSection));
    }

    /// <summary>
    /// Recomputes footer amount cards from the already populated grid rows.
    /// Only archived/merged filtered lists are recalculated here, otherwise keep the SQL totals unchanged.
    /// </summary>
    public void RecalculateFooterTotalsFromLoadedInvoiceList()
    {
        // Footer totals are rebuilt from the rows only when archived sources are merged and rows
        // exist. Otherwise the totals set by the SQL load stay as they are, and an empty merged
        // list also leaves them untouched.
        if (!UseArchivedInvoiceSources || InvoiceReportList == null || InvoiceReportList.Count == 0)
            return;

        double totalSum = 0;
        double totalTaxAmt = 0;
        double totalAdjustments = 0;
        double cashSalesAmount = 0;
        double totalUpiAmount = 0;
        double totalBankAmount = 0;
        double totalDueAmount = 0;
        double totalCardAmount = 0;
        double totalWalletAmount = 0;
        double totalAddedWalletAmount = 0;
        double totalDiscount = 0;

        foreach (var row in InvoiceReportList)
        {
            var rowTotal = row.InoviceTotalAmount;
            // Adjustments = roundoff + card fee + shipping + packing − order discount. Every part
            // counts as 0 when its detail object is null. SubTotalSum later removes these and the
            // tax from the grand total.
            var rowAdjustments = (row.InvMoreDetails?.Shipmentx?.roundoff ?? 0)
                + (row.InvMoreDetails?.Shipmentx?.cardFeeAmt ?? 0)
                + (row.InvMoreDetails?.Shipmentx?.ShipmentCharge ?? 0)
                + (row.InvMoreDetails?.Orderx?.PackingCharge ?? 0)
                - (row.InvMoreDetails?.Orderx?.TotalDiscount ?? 0);
            totalSum += rowTotal;
            totalAdjustments += rowAdjustments;
            totalTaxAmt += row.Taxamd;
            totalDiscount += row.Discount;

            var payX = row.InvMoreDetails?.PayX;
            // Return rows add nothing to the UPI, bank, card, due or wallet-paid totals. They
            // either credit the wallet or reduce the cash total.
            if (row.IsReturnInvoice)
            {
                if (payX?.toWallet == true)
                {
                    totalAddedWalletAmount += Math.Abs(rowTotal);
                }
                else
                {
                    // The pattern is false both for a null payX and for a non-positive cash
                    // amount, so the refund then falls back to the absolute row total.
                    var cashReturnAmount = payX?.CashSalesAmount is > 0 ? payX.CashSalesAmount : Math.Abs(rowTotal);
                    cashSalesAmount -= cashReturnAmount;
                }
            }
            else if (payX is not null)
            {
                cashSalesAmount += payX.CashSalesAmount;
                totalUpiAmount += payX.TUPI;
                totalBankAmount += payX.TBank;
                totalDueAmount += payX.TDue;
                totalCardAmount += payX.TCard;
                totalWalletAmount += payX.TWallet;

                // Overpayment kept as wallet credit. For example, TPaid 500 and invTotal 420 add
                // 80. When invTotal is 0 or less, the row total is used instead.
                if (payX.toWallet && payX.TPaid > payX.invTotal)
                {
                    totalAddedWalletAmount += payX.TPaid - (payX.invTotal > 0 ? payX.invTotal : rowTotal);
                }
            }
        }

        TotalSum = totalSum;
        TotalTaxAmt = totalTaxAmt;
        // Example: total 123.5, roundoff 0.5, shipping 5, no packing or discount, tax 18 gives
        // subtotal 123.5 − 5.5 − 18 = 100.
        SubTotalSum = totalSum - totalAdjustments - totalTaxAmt;
        TotalDiscount = totalDiscount;
        TotalCashAmount = cashSalesAmount;
        TotalUPIAmount = totalUpiAmount;
        TotalBankAmount = totalBankAmount;
        TotalDueAmount = totalDueAmount;
        TotalCardAmount = totalCardAmount;
        TotalWalletAmount = totalWalletAmount;
        TotalAddedWalletAmount = totalAddedWalletAmount;
        // These cards are not derived from the rows in merged mode, so they are zeroed rather than
        // left holding the last SQL figures.
        TotalRoundOff = 0;
        TotalAdvance = 0;
        TotalShipping = 0;
        TotalPayLater = 0;
        ReturnTotalSum = 0;
        TotalAgentCommision = 0;

        // Runs only after every total above has been assigned.
        InputChangeCalculation();
    }

    // bool switch
    [ObservableProperty] private bool _agentReport;
    [ObservableProperty] private bool _returnReport;
    [ObservableProperty] private bool _EstReport;
    private bool _splitInvoice;
    private bool _showEditedInvoices;
    private bool _disableInvoice;
    private bool _isBulkUpdating;
    /// <summary>
    /// Every bill mode, "All" included, starts selected.
    /// </summary>
    public ObservableCollection<BillModeModel> BillModeList { get; set; } = new()
    {
        new BillModeModel() { BillMode = "All", IsSelect = true },
        new BillModeModel() { BillMode = "Bill1", IsSelect = true },
        new BillModeModel() { BillMode = "Bill2", IsSelect = true },
        new BillModeModel() { BillMode = "Bill3", IsSelect = true },
        new BillModeModel() { BillMode = "Bill4", IsSelect = true },
        new BillModeModel() { BillMode = "PosBill", IsSelect = true },
        new BillModeModel() { BillMode = "TabBill", IsSelect = true },
        new BillModeModel() { BillMode = "JobCard", IsSelect = true },
        new BillModeModel() { BillMode = "Online", IsSelect = true },
        new BillModeModel() { BillMode = "Return", IsSelect = true },
        new BillModeModel() { BillMode = "PayLater", IsSelect = true },
        new BillModeModel() { BillMode = "InterBranch", IsSelect = true },
        new BillModeModel() { BillMode = "Exchange", IsSelect = true },
        new BillModeModel() { BillMode = RentalBillMode, IsSelect = true }
    };
    public ObservableCollection<InvoiceFilterSlot> FilterSlots { get; } = new();
    public ObservableCollection<InvoiceFilterSlot> PinnedFilters { get; } = new();

    public InvoiceReportVM(string _title)
    {
        // Any add, remove or reset of the grid rows drops the cached rowset.
        InvoiceReportList.CollectionChanged += (_, _) => { _invoiceReportMainCache = null; };
        ReportTitle = _title;

        // BillModes and ModeType take the title's mode first so that LoadModes below sees it.
        // BillModes is then reset to "All".
        if (_title == "Estimate Report")
        {
            BillModes = ModeType = "Estimate";
            EstReport = true;
        }
        else if (_title == "Sales Order Report" || _title == "Online Order Report")
        {
            BillModes = ModeType = "SalesOrder";
        }
        else if (_title == "Sales Return Report")
        {
            BillModes = ModeType = "Return";
            ReturnReport = true;
        }
        else if (_title == "Agent Report")
        {
            #region agent

            AgentReport = true;
            #endregion
        }
        if (_title == "Invoice Report")
        {
            BtnInvoiceSearchVM.InvoiceDateFilterRequested += ApplyInvoiceSearchDateFilter;
        }
        // A pending date filter is consumed for every title. Only "Invoice Report" also searches
        // on it automatically, in initialize.
        if (BtnInvoiceSearchVM.TryConsumePendingDateFilter(out var pendingFrom, out var pendingTo))
        {
            DateFrom = pendingFrom;
            DateTo = pendingTo;
            _autoLoadFromInvoiceSearchDateFilter = true;
        }

        // Not awaited. The steps after the first awaited load may finish after the constructor has
        // returned.
        _ = initialize();
        LoadModes(BillModes);
        BillModes = "All";

    }

    private async void ApplyInvoiceSearchDateFilter(DateTime fromDate, DateTime toDate)
    {
        if (ReportTitle != "Invoice Report")
            return;

        // Clearing the pending filter stops a report built later from applying the same dates
        // again. Only the date part of each value is kept.
        BtnInvoiceSearchVM.ClearPendingDateFilter();
        DateFrom = fromDate.Date;
        DateTo = toDate.Date;
        await SearchInvoiceFun(null);
    }
    public async Task initialize()
    {
        InitFilterPanel();
        OrderMethodIntex = 0;
        OnPropertyChanged(nameof(OrderMethodIntex));
        if (SettingsModel._PelbevanSet.PosM || HasEcomOrderTypes())
        {
            ShowOrderTypes = true;
            BuildOrderTypesListFromPos();
        }

        LoadCostCentres();
        await LoadSupplier();
        await LoadBiller();
        await ReferrerNameLoad();
        await LoadFloorList();
        await AgentNameLoad();

        await ItemsModel._itemCategory.LoadCategories();
        await AccountsModel._allAccList.LoadAllAccounts();

        daSalesFocus?.Invoke();

        // When a default biller is enforced and the access list selects at least one mode, only
        // those modes stay selected and enabled. The serialized form then reads like "Bill1,
        // PosBill".
        if (PelbevanPref._accessLimit.sales.DefaultBiller && PelbevanPref._accessLimit.sales.BillModeList != null && PelbevanPref._accessLimit.sales.BillModeList.Any(x => x.IsSelect))
        {
            // All is used for its side effect. The lambda returns true, so every mode is visited.
            BillModeList.All(x => { x.IsSelect = false; x.IsEnable = false; return true; });
            foreach (var bill in BillModeList)
            {
                var check = PelbevanPref._accessLimit.sales.BillModeList.Any(x => x.BillMode == bill.BillMode && x.IsSelect == true);
                bill.IsSelect = check;
                bill.IsEnable = check;
            }
            BillmodeSerialized = string.Join(", ", BillModeList.Where(x => x.IsSelect).Select(x => x.BillMode)).ToString();
        }
        else
            BillmodeSerialized = "All";
        // Raised only when the user lacks invoice-date permission.
        if (!PelbevanPref._accessLimit.sales.InvDateW)
            InvDateIsEnabled?.Invoke();

        if (!CanViewEditedInvoices)
            ShowEditedInvoices = false;

        // Only titles that support merged archive search get archive options.
        if (SupportsMergedArchiveSearch(ReportTitle))
            RefreshArchivedInvoiceDatabaseOptions();

        LoadColumnVisibility();

        // The flag is cleared before searching, so the automatic search runs at most once per
        // instance.
        if (ReportTitle == "Invoice Report" && _autoLoadFromInvoiceSearchDateFilter)
        {
            _autoLoadFromInvoiceSearchDateFilter = false;
            await SearchInvoiceFun(null);
        }
    }

    /// <summary>Maps cached invoice rows to preview connection string (main DB vs archived prev DB).</summary>
    private string? GetInvoicePreviewConnectionString(InvoiceReportSingle row)
    {
        // Null means the main database: no source is set, the source matches the main database, or
        // it matches no prevDB entry.
        if (row == null || string.IsNullOrEmpty(row.SourceDatabase))
            return null;
        if (string.Equals(row.SourceDatabase, SettingsModel._mySql.MysqlTemp.DataBase, StringComparison.OrdinalIgnoreCase))
            return null;
        var mysq = SettingsModel._mySql.prevDB.FirstOrDefault(p =>
            string.Equals(p.DataBase, row.SourceDatabase, StringComparison.OrdinalIgnoreCase));
        return mysq != null ? PelbeVanSettingsHelper.makeConnectionString(mysq, true) : null;
    }

    /// <summary>
    /// A row counts as archived when its source is set and differs from the main database name,
    /// ignoring case. Membership in prevDB is not checked.
    /// </summary>
    private bool IsArchivedInvoiceRow(InvoiceReportSingle row) =>
        row != null && !string.IsNullOrEmpty(row.SourceDatabase)
            && !string.Equals(row.SourceDatabase, SettingsModel._mySql.MysqlTemp.DataBase, StringComparison.OrdinalIgnoreCase);

    public void InvalidateInvoiceReportMainCache() => _invoiceReportMainCache = null;

    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any filter change drops the cached rowset. Agent reports also recalculate right away.
        if (e.PropertyName != null && _filterPropertyNames.Contains(e.PropertyName))
        {
            _invoiceReportMainCache = null;
            if (AgentReport)
                InputChangeCalculation();
        }

        // Every property named Is…Visible persists the column layout, including the
        // IsFilter…Visible flags. IsColumnSettingsOpen is excluded, and saving is skipped while
        // the saved layout is being loaded.
        if (e.PropertyName != null && e.PropertyName.StartsWith("Is") && e.PropertyName.EndsWith("Visible")
            && e.PropertyName != nameof(IsColumnSettingsOpen) && !_isLoadingColumnVisibility)
            SaveColumnVisibility();

        // FloorFilterShown and OrderTypeFilterShown each depend on two properties, so they are
        // raised from here. This happens before the base notification for the triggering property.
        if (e.PropertyName is nameof(ShowFloor) or nameof(IsFilterFloorVisible))
            OnPropertyChanged(nameof(FloorFilterShown));
        else if (e.PropertyName is nameof(ShowOrderTypes) or nameof(IsFilterOrderTypeVisible))
            OnPropertyChanged(nameof(OrderTypeFilterShown));

        base.OnPropertyChanged(e);
    }
    private bool _allItemshowDept = false;

    #region Event
    [JsonIgnore]
    public Action daSalesFocus { get; set; }
    [JsonIgnore]
    public Action InvDateIsEnabled { get; set; }
    [JsonIgnore]
    public Action CloseFn { get; set; }
    #endregion
}
