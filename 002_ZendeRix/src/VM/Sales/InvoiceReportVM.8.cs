/*
 * Holds the state and commands for one sales report screen: the filter values, pagination, footer
 * totals, per-column visibility flags, archive database choices and bill mode selection. The
 * constructor picks the report kind from its title, hooks the invoice-search date filter and
 * applies any pending one, then starts initialize without awaiting it. initialize loads the lookup
 * lists, narrows the bill modes by access limits, refreshes the archive options, restores column
 * visibility and may run one automatic search. OnPropertyChanged clears the cached main list
 * whenever a filter property changes and saves every column-visibility change. When archived
 * databases are selected, the footer totals are rebuilt from the loaded rows.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Interface;
using ZendeRix.Models;
using ZendeRix.Models.AccountingModel;
using ZendeRix.Models.AgentModel;
using ZendeRix.Models.HrmModel;
using ZendeRix.VM.Services;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Backing field for ArchivedInvoiceDatabasesFlyoutOpen. The setter only raises a change
        /// notification when the value actually changes.
        /// </summary>
        private bool _archivedInvoiceDatabasesFlyoutOpen;
        /// <summary>
        /// One-shot flag. The constructor sets it when it consumes a pending date filter, and
        /// initialize clears it after running a single search for the Invoice Report.
        /// </summary>
        private bool _autoLoadFromInvoiceSearchDateFilter;
        /// <summary>
        /// Cached main list, where null means no cache. It is cleared when a property listed in
        /// _filterPropertyNames changes, when InvoiceReportList changes in any way, and by
        /// InvalidateInvoiceReportMainCache.
        /// </summary>
        private List<InvoiceReportSingle>? _invoiceReportMainCache;
        [ObservableProperty] private string _billmodeSerialized;
        [ObservableProperty] private int _salescccIndex;
        [ObservableProperty] private bool _isLoading = false;
        private ObservableCollection<StaffLoginModel> _loginList;
        private IList<ReferenceModel> _referenceList;
        private IList<StaffDb> _agentList;
        private string _modetype = string.Empty;
        public ObservableCollection<string> ModeList { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> FloorList { get; set; } = [];
        private int _OrderMethodIntex;
        private bool _showFloor = false;
        private bool _showOrderTypes;
        /// <summary>
        /// Print and export permissions are read once from the access limits when the instance is
        /// created, so later permission changes do not reach an open report.
        /// </summary>
        private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
        private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
        public ItemsMain _itemHelper { get; set; } = new();
        #region Pagination
        /// <summary>
        /// Starts from the saved settings. A value of 0 is one of the PageSizeOptions, and
        /// SelectedInvoicePageCommand then passes 0 instead of a page number to LoadInvoiceReport.
        /// </summary>
        private int _pageSize = SettingsModel._PelbevanSet.PageSize;
        private int _cmbselectModeIndex;

        /// <summary>
        /// The trailing 0 is an option in its own right and is treated as a special page size (see
        /// PageSize==0 in SelectedInvoicePageCommand).
        /// </summary>
        public ObservableCollection<int> PageSizeOptions { get; } = new ObservableCollection<int> { 10, 25, 50, 100, 0 };
        [ObservableProperty]
        private int _currentPage = 1;
        [ObservableProperty]
        private int _slno = 1;
        private ObservableCollection<ActivityPages> _activityPageList;
        public ObservableCollection<InvoiceReportSingle> InvoiceReportList { get; set; } = new ObservableCollection<InvoiceReportSingle>();
        [ObservableProperty]
        private int _totalInvoices = 0;
        private InvoiceReportSingle _InvoiceSelected;
        #endregion
        #region Object
        [ObservableProperty]
        private double _totalSum = 0;
        [ObservableProperty]
        private double _returnTotalSum = 0;
        [ObservableProperty]
        private double _subTotalSum = 0;
        [ObservableProperty]
        private double _totalTaxAmt = 0;
        [ObservableProperty]
        private double _totalDiscount = 0;
        [ObservableProperty]
        private double _totalAgentCommision = 0;
        [ObservableProperty]
        private double _totalCashAmount = 0;
        [ObservableProperty]
        private double _totalUPIAmount = 0;
        [ObservableProperty]
        private double _totalBankAmount = 0;
        [ObservableProperty]
        private double _totalCardAmount = 0;
        [ObservableProperty]
        private double _totalDueAmount = 0;
        [ObservableProperty]
        private double _totalWalletAmount = 0;
        [ObservableProperty]
        private double _totalAddedWalletAmount = 0;
        [ObservableProperty]
        private double _totalRoundOff = 0;
        [ObservableProperty]
        private double _totalAdvance = 0;
        [ObservableProperty]
        private double _totalShipping = 0;
        [ObservableProperty]
        private double _totalPayLater = 0;

        #region ColumnVisibility
        private bool _isColumnSettingsOpen;
        /// <summary>
        /// While true, changes to the Is...Visible properties are not saved, so restoring the
        /// column layout does not write it back one column at a time.
        /// </summary>
        private bool _isLoadingColumnVisibility;
        #endregion
        #endregion

        #region Void
        /// <summary>
        /// Every property here that starts with "Is" and ends with "Visible" is caught by the
        /// OnPropertyChanged override and saved through SaveColumnVisibility.
        /// </summary>
        [ObservableProperty]
        private bool _isSlNoVisible = true;
        [ObservableProperty]
        private bool _isInvoiceNoVisible = true;
        [ObservableProperty]
        private bool _isOrderDateVisible = true;
        [ObservableProperty]
        private bool _isInvoiceDateVisible = true;
        [ObservableProperty]
        private bool _isTimeVisible = true;
        [ObservableProperty]
        private bool _isCustomerVisible = true;
        [ObservableProperty]
        private bool _isBillerVisible = true;
        [ObservableProperty]
        private bool _isAgentVisible = true;
        [ObservableProperty]
        private bool _isSubTotalVisible = true;
        [ObservableProperty]
        private bool _isDiscountVisible = true;
        [ObservableProperty]
        private bool _isTaxAmountVisible = true;
        [ObservableProperty]
        private bool _isRoundOffVisible = true;
        [ObservableProperty]
        private bool _isFreightVisible = true;
        [ObservableProperty]
        private bool _isAgentCommVisible = true;
        [ObservableProperty]
        private bool _isPaymentModeVisible = true;
        [ObservableProperty]
        private bool _isAdvanceVisible = true;
        [ObservableProperty]
        private bool _isCashVisible = true;
        [ObservableProperty]
        private bool _isUpiVisible = true;
        [ObservableProperty]
        private bool _isCardVisible = true;
        [ObservableProperty]
        private bool _isDueVisible = true;
        [ObservableProperty]
        private bool _isWalletVisible = true;
        [ObservableProperty]
        private bool _isGTotalVisible = true;

        /// <summary>
        /// Event handler for dates sent from the invoice search. It acts only on the Invoice Report
        /// and clears the pending filter first, because this open instance applies the dates
        /// directly. Both dates are cut to midnight and a full search then runs. It is async void,
        /// so the caller does not wait for the search.
        /// </summary>
        private async void ApplyInvoiceSearchDateFilter(DateTime fromDate, DateTime toDate)
        {
            if (ReportTitle != "Invoice Report") return;
            BtnInvoiceSearchVM.ClearPendingDateFilter();
            DateFrom = fromDate.Date;
            DateTo = toDate.Date;
            await SearchInvoiceFun(null);
        }

        private string _dateMethod = "Date";
        /// <summary>
        /// The default start date comes from ZendeRixHelper.GetReportStartDate, relative to today;
        /// the end date is today.
        /// </summary>
        private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
        private DateTime _dateTo = DateTime.Today;
        /// <summary>
        /// Both time bounds carry the dummy date 1900-01-01, so only their time of day is
        /// meaningful: the default range is 00:00:00 to 23:59:59, the whole day.
        /// </summary>
        private DateTime? _timeFrom = new DateTime(1900, 01, 01, 0, 0, 0);
        private DateTime? _timeTo = new DateTime(1900, 01, 01, 23, 59, 59);
        private string _department = "";
        private string _category = "";
        private string _subCategory = "";
        private string _supplier = "";

        [ObservableProperty]
        private string _costCentre = "";
        [ObservableProperty]
        private bool _costCentresVisibility = PelbevanPref._orgRules.costCenter;
        [ObservableProperty]
        private bool _reportByClosing = SettingsModel._PelbevanSet.ReportByClosing;

        public ObservableCollection<ClosingTimeModel> ClosingTimeList { get; set; } = new();

        /// <summary>
        /// "All" means no closing-time restriction has been chosen.
        /// </summary>
        private string _closingTimeSerialized = "All";


        private string _agentId = "";
        private string _referrer = "";
        private string _customerSearchKey = "";

        private string _table = "sales_items";
        private string _reportTitle = "";



        /// <summary>
        /// Shows "VAT" when the configured tax type is vat in any letter case, and "TAX" for every
        /// other tax type.
        /// </summary>
        private string _taxTextField = PelbevanPref._govRules.TaxType.ToLower() == "vat" ? "VAT" : "TAX";
        private string _vat = "";
        [ObservableProperty]
        private string _billName = SettingsModel._PelbevanSet.billform1;  //Bill1

        [ObservableProperty]
        private string _printer = SettingsModel._PelbevanSet.BillPrinter1;
        [ObservableProperty]
        private string _printerpdf = "Save as PDF";
        [ObservableProperty]
        private bool _agentReport;
        [ObservableProperty]
        private bool _agentDeliveryVis = PelbevanPref._accessLimit.sales.deliveryNote && SettingsModel._PelbevanSet.DeliveryNote;
        /// <summary>
        /// The ternary only copies the flag: the field is true exactly when invDisable is true.
        /// </summary>
        [ObservableProperty]
        private bool _agentDisableVis = PelbevanPref._accessLimit.sales.invDisable ? true : false;
        [ObservableProperty]
        private bool _returnReport;
        [ObservableProperty]
        private bool _EstReport;
        private bool _isEnableBiller = PelbevanPref._accessLimit.sales.DefaultBiller;
        private string _billerName = "";
        private string _paymentMethod = "";

        /// <summary>
        /// Content is the text the user sees and Value is what gets filtered on. Note that the
        /// "All" entry uses a lowercase "all".
        /// </summary>
        public List<StringContentStringValueModel> PaymentMethodsList { get; set; } = new()
        {
            new StringContentStringValueModel(){Content = "All", Value = "all"},
            new StringContentStringValueModel(){Content = "Credit/Due", Value = "Due"},
            new StringContentStringValueModel(){Content = "Card", Value = "Card"},
            new StringContentStringValueModel(){Content = "Cash", Value = "Cash"},
            new StringContentStringValueModel(){Content = "UPI", Value = "UPI"},
            new StringContentStringValueModel(){Content = "Bank", Value = "Bank"},
            new StringContentStringValueModel(){Content = "Wallet", Value = "Wallet"},
            new StringContentStringValueModel(){Content = "Part", Value = "Part"}

        };

        private string _floor = "";
        public string CustomerName { get; set; } = "";
        private string _customer = "";
        private string _customerId = "";

        #region Manage Slip
        private bool _splitInvoice = false;
        #endregion
        #region Invoice BillMode List
        private string _orderType = "all";
        /// <summary>
        /// Default order types. When PosM is on, initialize calls BuildOrderTypesListFromPos and
        /// shows the order-type selector.
        /// </summary>
        private List<StringContentStringValueModel> _orderTypesList = new()
        {
            new StringContentStringValueModel(){Content = "All", Value = "all"},
            new StringContentStringValueModel(){Content = "Table Order", Value = "Table Order"},
            new StringContentStringValueModel(){Content = "Take Away", Value = "Take Away"},
            new StringContentStringValueModel(){Content = "Home Delivery", Value = "Home Delivery"},
            new StringContentStringValueModel(){Content = "Online Order", Value = "Online Order"}
        };

        private string _searchKey = "";
        private bool _invoiceAsc = true;
        private bool _allItemshow;
        private bool _allItemshowDept;
        private ZendeRix.Models.CustomerModel _selectCustomer;
        private bool _showEditedInvoices = false;
        private bool _disableInvoice = false;
        #endregion

        //print mode seletion
        private bool _allshow = true;
        private string _billModes = "All";
        private bool _isBulkUpdating;

        /// <summary>
        /// Every mode starts selected. initialize narrows this list when a default-biller
        /// restriction with at least one selected mode exists.
        /// </summary>
        public ObservableCollection<BillModeModel> BillModeList { get; set; } = new()
        {
            new BillModeModel(){BillMode="All", IsSelect=true},
            new BillModeModel(){BillMode="Bill1", IsSelect=true},
            new BillModeModel(){BillMode="Bill2", IsSelect=true},
            new BillModeModel(){BillMode="Bill3", IsSelect=true},
            new BillModeModel(){BillMode="Bill4", IsSelect=true},
            new BillModeModel(){BillMode="PosBill", IsSelect=true},
            new BillModeModel(){BillMode="TabBill", IsSelect=true},
            new BillModeModel(){BillMode="JobCard", IsSelect=true},
            new BillModeModel(){BillMode="Online", IsSelect=true},
            new BillModeModel(){BillMode="Return", IsSelect=true},
            new BillModeModel(){BillMode="PayLater", IsSelect=true},
            new BillModeModel(){BillMode="InterBranch", IsSelect=true},
            new BillModeModel(){BillMode="Exchange", IsSelect=true}
        };
        #endregion

        #region Archive
        public ObservableCollection<JobHistoryArchiveOption> ArchivedInvoiceDatabaseOptions { get; } = new ObservableCollection<JobHistoryArchiveOption>();

        /// <summary>
        /// Only these four titles can merge results from archive databases. The comparison is exact
        /// and case-sensitive, so the titles must match the constructor argument character for
        /// character.
        /// </summary>
        private static bool SupportsMergedArchiveSearch(string title)
        {
            return title == "Invoice Report"
                || title == "Estimate Report"
                || title == "Sales Order Report"
                || title == "Online Order Report";
        }

        /// <summary>
        /// True only for a title that supports merging and has at least one archive option ticked.
        /// RefreshArchivedInvoiceDatabaseOptions ticks every option, so having any archive database
        /// turns this on by default.
        /// </summary>
        public bool UseArchivedInvoiceSources
        {
            get
            {
                if (SupportsMergedArchiveSearch(ReportTitle))
                    return ArchivedInvoiceDatabaseOptions.Any(o => o.IsSelected);
                return false;
            }
        }

        [JsonIgnore]
        public bool ShowArchivedInvoiceDatabaseSection
        {
            // The section appears only when the title supports merging and at least one archive
            // database is configured.
            get { return SupportsMergedArchiveSearch(ReportTitle) && ArchivedInvoiceDatabaseOptions.Count > 0; }
        }

        [JsonIgnore]
        public bool ArchivedInvoiceDatabasesFlyoutOpen
        {
            get { return _archivedInvoiceDatabasesFlyoutOpen; }
            set
            {
                if (_archivedInvoiceDatabasesFlyoutOpen == value) return;
                _archivedInvoiceDatabasesFlyoutOpen = value;
                OnPropertyChanged(nameof(ArchivedInvoiceDatabasesFlyoutOpen));
            }
        }

        /// <summary>
        /// Each read of the getter builds a new RelayCommand that flips the flyout state.
        /// </summary>
        [JsonIgnore]
        public ICommand ToggleArchivedInvoiceDatabasesFlyoutBtn
        {
            get
            {
                return new RelayCommand((object _) =>
                {
                    ArchivedInvoiceDatabasesFlyoutOpen = !ArchivedInvoiceDatabasesFlyoutOpen;
                });
            }
        }

        /// <summary>
        /// Rebuilds the options from every earlier database flagged ArchieveDb, ticks each one and
        /// closes the flyout. It raises ShowArchivedInvoiceDatabaseSection because the option count
        /// may have changed.
        /// </summary>
        public void RefreshArchivedInvoiceDatabaseOptions()
        {
            ArchivedInvoiceDatabaseOptions.Clear();
            foreach (var db in SettingsModel._mySql.prevDB.Where(x => x.ArchieveDb))
            {
                ArchivedInvoiceDatabaseOptions.Add(new JobHistoryArchiveOption(db) { IsSelected = true });
            }
            ArchivedInvoiceDatabasesFlyoutOpen = false;
            OnPropertyChanged(nameof(ShowArchivedInvoiceDatabaseSection));
        }

        /// <summary>
        /// Used when rows come from several databases. Totals come from summing the loaded rows
        /// rather than from a query. It does nothing unless archive sources are in use and the list
        /// has rows.
        /// </summary>
        public void RecalculateFooterTotalsFromLoadedInvoiceList()
        {
            if (!UseArchivedInvoiceSources || InvoiceReportList == null || InvoiceReportList.Count == 0) return;

            double grandTotal = 0, subTotal = 0, taxAmount = 0, discount = 0;
            double cash = 0, upi = 0, bank = 0, due = 0, card = 0, wallet = 0, addedWallet = 0;

            foreach (var row in InvoiceReportList)
            {
                grandTotal += row.GTotal;
                subTotal += row.SubTotal;
                taxAmount += row.Taxamd;
                discount += row.Discount;
                // Rows without payment details still add to the grand total, subtotal, tax and
                // discount, but not to any payment bucket.
                var payment = row.InvMoreDetails?.PayX;

                // A return either credits the wallet by its absolute total, or reduces cash by its
                // refund. Example: GTotal -150 with CashSalesAmount 0 gives refund 150, so cash
                // drops by 150.
                if (string.Equals(row.Mode, "Return", StringComparison.OrdinalIgnoreCase))
                {
                    if (payment?.toWallet ?? false)
                    {
                        addedWallet += Math.Abs(row.GTotal);
                    }
                    else
                    {
                        double refund = payment?.CashSalesAmount ?? 0;
                        if (refund <= 0) refund = Math.Abs(row.GTotal);
                        cash -= refund;
                    }
                }
                else if (payment != null)
                {
                    cash += payment.CashSalesAmount;
                    upi += payment.TUPI;
                    bank += payment.TBank;
                    due += payment.TDue;
                    card += payment.TCard;
                    wallet += payment.TWallet;
                    // An overpayment sent to the wallet counts as added wallet money. Example:
                    // TPaid 600 and invTotal 500 add 100. When invTotal is 0, the row's GTotal is
                    // used instead.
                    if (payment.toWallet && payment.TPaid > payment.invTotal)
                        addedWallet += payment.TPaid - (payment.invTotal > 0 ? payment.invTotal : row.GTotal);
                }
            }

            TotalSum = grandTotal;
            SubTotalSum = subTotal;
            TotalTaxAmt = taxAmount;
            TotalDiscount = discount;
            TotalCashAmount = cash;
            TotalUPIAmount = upi;
            TotalBankAmount = bank;
            TotalDueAmount = due;
            TotalCardAmount = card;
            TotalWalletAmount = wallet;
            TotalAddedWalletAmount = addedWallet;
            // These totals cannot be rebuilt from the row fields read above, so they are set to
            // zero rather than left stale from an earlier search.
            TotalRoundOff = 0;
            TotalAdvance = 0;
            TotalShipping = 0;
            TotalPayLater = 0;
            ReturnTotalSum = 0;
            TotalAgentCommision = 0;
            // Runs after every total has been set, so any dependent calculation sees the merged
            // values.
            InputChangeCalculation();
        }

        /// <summary>
        /// Returns a connection string only for a row loaded from an earlier database listed in
        /// prevDB. It returns null when the row has no source, comes from the active database, or
        /// matches no prevDB entry. Database names are compared case-insensitively.
        /// </summary>
        private string? GetInvoicePreviewConnectionString(InvoiceReportSingle row)
        {
            if (row == null || string.IsNullOrEmpty(row.SourceDatabase)) return null;
            if (string.Equals(row.SourceDatabase, SettingsModel._mySql.MysqlTemp.DataBase, StringComparison.OrdinalIgnoreCase)) return null;

            var settings = SettingsModel._mySql.prevDB
                .FirstOrDefault(p => string.Equals(p.DataBase, row.SourceDatabase, StringComparison.OrdinalIgnoreCase));
            if (settings != null)
                return PelbeVanSettingsHelper.makeConnectionString(settings);
            return null;
        }

        /// <summary>
        /// Uses the same test as GetInvoicePreviewConnectionString but without the prevDB lookup,
        /// so a row from an unlisted database still counts as archived.
        /// </summary>
        private bool IsArchivedInvoiceRow(InvoiceReportSingle row)
        {
            return row != null
                && !string.IsNullOrEmpty(row.SourceDatabase)
                && !string.Equals(row.SourceDatabase, SettingsModel._mySql.MysqlTemp.DataBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forces the next load to skip the cached main list.
        /// </summary>
        public void InvalidateInvoiceReportMainCache()
        {
            _invoiceReportMainCache = null;
        }
        #endregion

        #region Constructer
        /// <summary>
        /// Every property notification passes through here, including the ones generated for
        /// [ObservableProperty] fields. The base call comes last, so listeners see the cache
        /// already cleared.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != null
                && _filterPropertyNames.Contains(e.PropertyName))
            {
                _invoiceReportMainCache = null;
            }

            // Matches column flags by name pattern. IsColumnSettingsOpen fits the pattern but is
            // not a column, so it is excluded. The loading guard stops saves while the layout is
            // being restored.
            if (e.PropertyName?.StartsWith("Is") == true && e.PropertyName.EndsWith("Visible")
                && e.PropertyName != nameof(IsColumnSettingsOpen)
                && !_isLoadingColumnVisibility)
            {
                SaveColumnVisibility();
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// The title decides the report kind. For Estimate, Sales Order and Return reports,
        /// ModeType and BillModes are set, LoadModes receives that kind, and BillModes is then
        /// reset to "All". The pending date filter is applied before initialize so that its
        /// automatic search uses those dates. initialize is started without await, so loading
        /// continues after the constructor returns.
        /// </summary>
        public InvoiceReportVM(string _title)
        {
            // Any add, remove or reset of the displayed rows makes the cached main list outdated.
            InvoiceReportList.CollectionChanged += (_, _) => _invoiceReportMainCache = null;
            ReportTitle = _title;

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
                AgentReport = true;
            }

            if (_title == "Invoice Report")
                BtnInvoiceSearchVM.InvoiceDateFilterRequested += ApplyInvoiceSearchDateFilter;
            // Every report title consumes a pending filter here, but only the Invoice Report runs
            // the automatic search for it in initialize.
            if (BtnInvoiceSearchVM.TryConsumePendingDateFilter(out var from, out var to))
            {
                DateFrom = from;
                DateTo = to;
                _autoLoadFromInvoiceSearchDateFilter = true;
            }
            initialize();
            LoadModes(BillModes);
            BillModes = "All";
        }
        /// <summary>
        /// Initialize On Loading
        /// </summary>
        /// <returns></returns>
        public async Task initialize()
        {
            // The index is reset and the change is announced by name, so the bound selector
            // updates.
            OrderMethodIntex = 0;
            OnPropertyChanged("OrderMethodIntex");
            if (SettingsModel._PelbevanSet.PosM)
            {
                ShowOrderTypes = true;
                BuildOrderTypesListFromPos();
            }
            // The lookups are awaited one after another. daSalesFocus therefore fires only after
            // every list, including categories and accounts, has finished loading.
            LoadCostCentres();
            await LoadSupplier();
            await LoadBiller();
            await ReferrerNameLoad();
            await LoadFloorList();
            await AgentNameLoad();
            await ItemsModel._itemCategory.LoadCategories();
            await AccountsModel._allAccList.LoadAllAccounts();
            daSalesFocus?.Invoke();
            // billmode
            if (PelbevanPref._accessLimit.sales.DefaultBiller && PelbevanPref._accessLimit.sales.BillModeList != null)
            {
                if (PelbevanPref._accessLimit.sales.BillModeList.Any(x => x.IsSelect == true))
                {
                    // Step 1: Default all to false/disabled
                    BillModeList.All(x =>
                    {
                        x.IsSelect = false;
                        x.IsEnable = false;
                        return true;
                    });

                    // Step 2: Update from restriction list
                    foreach (var bill in BillModeList)
                    {
                        var restrictedMatch = PelbevanPref._accessLimit.sales.BillModeList
                            .Any(x => x.BillMode == bill.BillMode && x.IsSelect == true);

                        bill.IsSelect = restrictedMatch;
                        bill.IsEnable = restrictedMatch;
                    }
                    BillmodeSerialized = string.Join(", ", BillModeList
                        .Where(x => x.IsSelect == true)
                        .Select(x => x.BillMode));
                }
                else
                    BillmodeSerialized = "All";
            }
            else
            {
                BillmodeSerialized = "All";
            }

            // Callback to the view when the user may not change the invoice date. Nothing happens
            // if the view has not set it.
            if (!PelbevanPref._accessLimit.sales.InvDateW) InvDateIsEnabled?.Invoke();
            if (!CanViewEditedInvoices)
            {
                ShowEditedInvoices = false;
            }
            // Archive options are built only for titles that can merge archive results, so other
            // reports never show the section.
            if (SupportsMergedArchiveSearch(ReportTitle))
                RefreshArchivedInvoiceDatabaseOptions();
            // Restores the saved column layout after the other setup steps, guarded by
            // _isLoadingColumnVisibility.
            LoadColumnVisibility();

            // Runs the search at most once, and only when the constructor picked up dates from the
            // invoice search.
            if (ReportTitle == "Invoice Report" && _autoLoadFromInvoiceSearchDateFilter)
            {
                _autoLoadFromInvoiceSearchDateFilter = false;
                await SearchInvoiceFun(null);
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Callbacks set by the view. They are invoked with ?. so that an unset callback is
        /// skipped.
        /// </summary>
        [JsonIgnore]
        public Action daSalesFocus { get; set; }
        [JsonIgnore]
        public Action InvDateIsEnabled { get; set; }
        [JsonIgnore]
        public Action? CloseFn { get; set; }
        [JsonIgnore]
        public IAsyncCommand AgentSearchBtn
        {
            get
            {
                return new RelayCommandAsync(AgentSearchClick);
            }
        }

        #region Invoice/Estimate search Click
      
       
        /// <summary>
        /// Each getter returns a new command instance wrapping the matching handler.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand EstimateSearchBtn
        {
            get
            {
                return new RelayCommandAsync(EstimateSearchClick);
            }
        }
        [JsonIgnore]
        public IAsyncCommand InvoiceSeaarchBtn
        {
            get
            {
                return new RelayCommandAsync(SearchInvoiceFun);
            }
        }
        #endregion
        #region AutoClose
        [JsonIgnore]
        public IAsyncCommand AutoCloseBtn
        {
            get
            {
                return new RelayCommandAsync(AutoCloseClick);
            }
        }
        #endregion
        #region Pagination

        [JsonIgnore]
        public ICommand NextPageCommand
        {
            get
            {
                // The lambda is marked async but contains no await, so LoadNextPages runs
                // synchronously within the command.
                return new RelayCommand(async (object e) =>
                {
                    LoadNextPages();
                });
            }
        }

        [JsonIgnore]
        public ICommand PreviousPageCommand
        {
            get
            {
                return new RelayCommand(async (object e) =>
                {
                    LoadPreviousPage();
                });
            }
        }

        [JsonIgnore]
        public ICommand SelectedInvoicePageCommand
        {
            get
            {
                // Refreshes the invoice count from the database and rebuilds the page buttons
                // before moving, so that page numbers reflect current data. It then loads the
                // chosen page, or passes 0 when PageSize is 0, and marks only that page as
                // selected.
                return new RelayCommand<ActivityPages>(async (ActivityPages e) =>
                {

                    TotalInvoices = await GetTotalInvoiceCountFromDB();
                    CreateActivityPages();
                    CurrentPage = e.pageNo;
                    LoadInvoiceReport(PageSize==0?0:CurrentPage);
                    OnPropertyChanged("VisibleActivityPages");
                    VisibleActivityPages.ToList().ForEach((ActivityPages page) =>
                    {
                        if (page.pageNo == CurrentPage)
                        {
                            page.isSelected = true;
                        }
                        else
                        {
                            page.isSelected = false;
                        }
                    });
                });
            }
        }
        #endregion
        #region onDoubleClick in datagrid (AgentReport)
       
        [JsonIgnore]
        public ICommand AgentSingleDoubleBtn
        {
            get
            {
                return new RelayCommand<InvoiceReportSingle>(AgentSingleDoubleClick);
            }
        }
        #endregion
        #region Payments
        [JsonIgnore]
        public ICommand AgentleftBtn
        {
            get
            {
                return new RelayCommand(AgentleftClick);
            }
        }
        #endregion
        #region Reprint DropdownFunction
        [JsonIgnore]
        public ICommand AgentReprintBtn
        {
            get
            {
                return new RelayCommand<InvoiceReportSingle>(AgentReprintClick);
            }
        }
        #endregion
        #region PDF DropdownFunction
        [JsonIgnore]
        public ICommand AgentPdfBtn
        {
            get
            {
                return new RelayCommand<InvoiceReportSingle>(AgentPdfClick);
            }
        }
        #endregion
        #endregion
    }
}
