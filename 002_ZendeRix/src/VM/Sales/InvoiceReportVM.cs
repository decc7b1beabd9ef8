/*
 * Drives the invoice, estimate, sales-order, return and agent report screens. The constructor
 * picks the source table and mode from the report title. initialize loads lookups, permissions and
 * the saved column layout. The search commands fetch one page of rows, a total count and footer
 * sums through the report helper. InvoiceReportMain applies the client-side filters, sorting and
 * serial numbers over InvoiceReportList, and caches the result until the OnPropertyChanged
 * override sees a filter change. SQL fragment builders give the server queries the same filters.
 * With archived databases ticked, rows come from a merged search and footer totals are recomputed
 * from the loaded rows.
 */
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using CommunityToolkit.Mvvm.Input;
using RelayCommand = ZendeRix.Models.RelayCommand;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq.Expressions;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Web;
using ClosedXML.Excel;
using ZendeRix.Helper;
using Telegram.Bot;
using ZendeRix.VM.Reports;
using ZendeRix.VM.Hrm;
using CommunityToolkit.Mvvm.Messaging;
using static ZendeRix.Models.InvoiceReportModel;
using ZendeRix.VM.Sales;
using WooCommerceNET.WooCommerce.v2;

using MySqlConnector;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.SupplierModel;
using static ZendeRix.Models.SupplierModel;
using static ZendeRix.Models.Sealed.PelbevanPref;
using static ZendeRix.Models.AgentModel;
using LiveChartsCore.SkiaSharpView;
using ZendeRix.Properties;
using ZendeRix.VM.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using LiveChartsCore.Kernel.Sketches;
using UserControl = System.Windows.Controls.UserControl;
using Application = System.Windows.Application;
using System.Net.Mail;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using System.Windows.Documents;
using System.Security.AccessControl;
using System.ComponentModel;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SalesModel.InvMoreDetails;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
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
using static ZendeRix.Models.HrmModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Services;
using static ZendeRix.Models.AccountsModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Sales;

public partial class InvoiceReportVM : ObservableObject, IDisposable
{
    /// <summary>
    /// Backs ArchivedInvoiceDatabasesFlyoutOpen. The toggle command flips it, and
    /// RefreshArchivedInvoiceDatabaseOptions closes it after rebuilding the archive list.
    /// </summary>
    private bool _archivedInvoiceDatabasesFlyoutOpen;
    /// <summary>
    /// The constructor sets this when it takes a pending date range from the invoice search button.
    /// initialize then runs one search for the Invoice Report and clears the flag, so that range
    /// loads only once.
    /// </summary>
    private bool _autoLoadFromInvoiceSearchDateFilter;
    /// <summary>
    /// Cached main grid rowset; cleared whenever a filter property or the grid list changes.
    /// </summary>
    private List<InvoiceReportSingle>? _invoiceReportMainCache;

    /// <summary>Bill mode name used for rental invoices.</summary>
    public const string RentalBillMode = "Rental";
    /// <summary>
    /// Backing field of ModeType. The constructor sets it to Estimate, SalesOrder or Return from
    /// the title, and the same value is passed to LoadModes to build the mode list.
    /// </summary>
    private string _modetype = string.Empty;
    /// <summary>
    /// Delivery actions are offered only when both the user's delivery-note right and the global
    /// Delivery Note setting are on. The value is read once, when the view model is built.
    /// </summary>
    [ObservableProperty] private bool _agentDeliveryVis = PelbevanPref._accessLimit.sales.deliveryNote && SettingsModel._PelbevanSet.DeliveryNote;
    /// <summary>
    /// Mirrors the user's invoice-disable right. It is copied once at construction and does not
    /// follow later changes to the rights.
    /// </summary>
    [ObservableProperty]
    private bool _agentDisableVis = (PelbevanPref._accessLimit.sales.invDisable) ? true : false;
    /// <summary>
    /// Mode choices for estimate and order reports, filled by LoadModes. The list is All, then the
    /// report's own mode when that is Estimate or SalesOrder, then Converted.
    /// </summary>
    public ObservableCollection<string> ModeList { get; set; } = new();
    /// <summary>
    /// Print and export rights are copied from the access limits at construction and exposed
    /// through PrintView and ExcelView.
    /// </summary>
    private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
    private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
    /// <summary>
    /// Default bill layout and printer from the settings. The reprint and PDF handlers overwrite
    /// BillName with a layout stored on the invoice when there is one, and that layout then stays
    /// for later prints from this report.
    /// </summary>
    [ObservableProperty] private string _billName = SettingsModel._PelbevanSet.billform1;
    [ObservableProperty] private string _printer = SettingsModel._PelbevanSet.BillPrinter1;
    /// <summary>
    /// Printer name passed to the print builder for PDF output. The invoice PDF and delivery-note
    /// PDF handlers print through this value, not through Printer.
    /// </summary>
    [ObservableProperty] private string _printerpdf = "Save as PDF";
    public ObservableCollection<string> FloorList { get; set; } = new();
    public ItemsMain _itemHelper { get; set; } = new();
    /// <summary>
    /// Caption of the bill-mode dropdown: All, None, or a comma list of the ticked modes.
    /// OnBillmodeFilterChanged and initialize keep it in step with BillModeList.
    /// </summary>
    [ObservableProperty] private string? _billmodeSerialized;
    [ObservableProperty] private int _salescccIndex;
    /// <summary>
    /// Cleared at the end of LoadInvoiceReport and after the bulk reprint fetch, once their rows
    /// are in place.
    /// </summary>
    [ObservableProperty] private bool _isLoading;
    private ObservableCollection<StaffLoginModel>? _loginList;
    /// <summary>
    /// Referrer and agent lists. The loaders rebuild them with a leading All entry that has an
    /// empty id.
    /// </summary>
    private IList<ReferenceModel>? _referenceList;
    private IList<StaffDb>? _agentList;
    /// <summary>
    /// Reset to 0 by initialize, which also raises its change notification explicitly.
    /// </summary>
    private int _OrderMethodIntex;
    private bool _showFloor;
    private bool _showOrderTypes;
    private int _cmbselectModeIndex;
    private ObservableCollection<ActivityPages>? _activityPageList;

    /// <summary>
    /// Rows per page, seeded from the saved settings. A value of 0 turns paging off, and the
    /// PageSize setter writes any change back to the settings.
    /// </summary>
    private int _pageSize = SettingsModel._PelbevanSet.PageSize;


    /// <summary>
    /// Choices for the page-size box. The trailing 0 means every invoice is shown on a single page.
    /// </summary>
    public ObservableCollection<int> PageSizeOptions { get; } = new() { 10, 25, 50, 100, 0 };
    /// <summary>
    /// 1-based page number. It is used by LoadInvoiceReport, by the serial numbering in
    /// InvoiceReportMain and by the pager buttons.
    /// </summary>
    [ObservableProperty] private int _currentPage = 1;
    /// <summary>
    /// Serial-number seed. SearchInvoiceFun resets it to 1, while InvoiceReportMain writes the
    /// actual serial numbers into the rows.
    /// </summary>
    [ObservableProperty] private int _slno = 1;

    /// <summary>
    /// Rows of the current page as loaded from the database or from the merged archive search. The
    /// grid binds to InvoiceReportMain, which is the filtered and sorted view of this list.
    /// </summary>
    public ObservableCollection<InvoiceReportSingle> InvoiceReportList { get; set; } = new();

    /// <summary>
    /// Grid column switches. OnPropertyChanged saves the whole set whenever one changes, except
    /// while LoadColumnVisibility is copying saved values in.
    /// </summary>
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
    /// <summary>
    /// True while LoadColumnVisibility copies saved values. During that time the assignments
    /// neither save the settings back nor clear the filters they hide.
    /// </summary>
    private bool _isLoadingColumnVisibility;

    /// <summary>
    /// Filter-panel switches. Hiding one through its On…Changed hook also resets the filter value
    /// it controls, so a hidden filter never narrows the results.
    /// </summary>
    [ObservableProperty] private bool _isFilterBillerVisible = true;
    [ObservableProperty] private bool _isFilterPaymentMethodVisible = true;
    [ObservableProperty] private bool _isFilterBillModeVisible = true;
    [ObservableProperty] private bool _isFilterFloorVisible = true;
    [ObservableProperty] private bool _isFilterCustomerVisible = true;
    [ObservableProperty] private bool _isFilterOrderTypeVisible = true;
    [ObservableProperty] private bool _isFilterSearchVisible = true;
    [ObservableProperty] private bool _isFilterCostCentreVisible = true;

    /// <summary>
    /// Any value other than Date, or an empty value, makes the count query join moredetails and
    /// filter on the order date stored in its JSON instead of the bill date.
    /// </summary>
    private string _dateMethod = "Date";
    /// <summary>
    /// The report range starts at the helper's report start date for today and ends today.
    /// </summary>
    private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
    private DateTime _dateTo = DateTime.Today;
    /// <summary>
    /// Only the time part of these values is used, and the defaults cover the whole day from
    /// 00:00:00 to 23:59:59. The date part is a fixed carrier.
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
    /// <summary>
    /// Source table for the queries: sales_items by default, estimate or orders for those reports.
    /// The bill-mode and closing-reference SQL builders return nothing unless this is sales_items.
    /// </summary>
    private string _table = "sales_items";
    private string _reportTitle = "";
    /// <summary>
    /// Label for the tax column: VAT when the tax rules use VAT (any case), otherwise TAX.
    /// </summary>
    private string _taxTextField = PelbevanPref._govRules.TaxType.ToLower() == "vat" ? "VAT" : "TAX";
    private string _vat = "";


    private string _billerName = "";
    private string _paymentMethod = "";
    /// <summary>
    /// Single-choice payment list whose values feed PaymentMethod. In InvoiceReportMain the Due
    /// value also matches bills recorded as Credit.
    /// </summary>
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
    /// <summary>
    /// Multi-select payment list behind the checkbox filter. The first entry, with value all, is
    /// the select-all switch that IsAllPaymentMethods reads. The code looks it up with First, so
    /// removing it would throw.
    /// </summary>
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
    /// <summary>
    /// Dropdown caption for the multi-select payment filter, rebuilt by
    /// OnPaymentMethodFilterChanged.
    /// </summary>
    private string _paymentMethodSerialized = "All";
    private string _floor = "";
    public string CustomerName { get; set; } = "";
    private string _customer = "";
    private string _customerId = "";
    /// <summary>
    /// Order-type key. The value all, in any case, turns off both the SQL and the client-side
    /// order-type filters.
    /// </summary>
    private string _orderType = "all";
    /// <summary>
    /// Fallback order types. BuildOrderTypesListFromPos replaces this list from the POS rules when
    /// POS mode or an e-commerce source is on.
    /// </summary>
    private List<StringContentStringValueModel> _orderTypesList = new()
    {
         new(){ Content = "All",Value="all"},
         new(){ Content = "Table Order",Value="Table Order"},
         new(){ Content = "Take Away",Value="Take Away"},
         new(){ Content = "Home Delivery",Value="Home Delivery"},
         new(){ Content = "Online Order",Value="Online Order"}
    };
    private string _searchKey = "";
    /// <summary>
    /// Cost-centre filter. A change re-raises the grid bindings through OnCostCentreChanged, and
    /// because the name is in the filter-name set, it also clears the cached view.
    /// </summary>
    [ObservableProperty] private string? _costCentre = "";
    [ObservableProperty] private bool _costCentresVisibility = PelbevanPref._orgRules.costCenter;
    /// <summary>
    /// When on, bills are picked by the closing references they carry in Ref instead of by dates.
    /// Switching it on loads the closing times.
    /// </summary>
    [ObservableProperty] private bool _reportByClosing = SettingsModel._PelbevanSet.ReportByClosing;
    public ObservableCollection<ClosingTimeModel> ClosingTimeList { get; set; } = new();
    /// <summary>
    /// Caption of the closing-time dropdown, rebuilt by BuildClosingTimeSerialized.
    /// </summary>
    private string _closingTimeSerialized = "All";
    /// <summary>
    /// True sorts by the numeric part of the invoice number, ascending. False sorts newest first by
    /// date, then time, then number.
    /// </summary>
    private bool _invoiceAsc = true;
    private bool _allshow = true;
    private CustomerModel? _selectCustomer;
    /// <summary>
    /// Mode filter for the estimate and order reports. The value All turns off the client-side Mode
    /// comparison in InvoiceReportMain.
    /// </summary>
    private string _billModes = "All";

    /// <summary>
    /// Invoice count across all pages, taken from the count query. It drives the page list and the
    /// results summary and can be larger than the number of loaded rows.
    /// </summary>
    [ObservableProperty] private int _totalInvoices;
    private InvoiceReportSingle? _InvoiceSelected;
    /// <summary>
    /// Footer totals. They are normally filled by the report helper's SQL sums and are replaced by
    /// the two Recalculate methods when the totals must come from loaded rows.
    /// </summary>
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
    /// <summary>
    /// Guards InitFilterPanel so the filter slots are built only once per view model.
    /// </summary>
    private bool _filterPanelReady;

    //agent
    private bool _allItemshow;

    /// <summary>
    /// Merged archive search applies only to the invoice, estimate, sales-order and online-order
    /// reports, and only while the static picker switch is on.
    /// </summary>
    private static bool SupportsMergedArchiveSearch(string title) =>
        UseMergedArchivePicker && title is "Invoice Report" or "Estimate Report" or "Sales Order Report" or "Online Order Report";

    /// <summary>
    /// True when the report supports merged search and at least one archived database is ticked.
    /// This switches loading, counting and footer totals over to the merged paths.
    /// </summary>
    public bool UseArchivedInvoiceSources =>
        SupportsMergedArchiveSearch(ReportTitle) &&
        ArchivedInvoiceDatabaseOptions.Any(o => o.IsSelected);
    /// <summary>
    /// One option per database marked ArchieveDb in the previous-database settings, rebuilt by
    /// RefreshArchivedInvoiceDatabaseOptions.
    /// </summary>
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

    /// <summary>
    /// Rebuilds the archive choices from the settings with every archived database ticked, so a
    /// fresh list searches all of them by default. It then closes the flyout and re-evaluates
    /// whether the section shows.
    /// </summary>
    public void RefreshArchivedInvoiceDatabaseOptions()
    {
        // The list is cleared first, so with the picker switch off it stays empty. That also hides
        // the section and makes UseArchivedInvoiceSources false.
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
        // Outside merged mode the SQL totals are kept. An empty list also leaves the earlier
        // totals in place rather than zeroing them.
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
            // Adjustments are round-off, card fee, shipping and packing, less the order discount.
            // The subtotal is the total minus these adjustments and the tax. Example: total 118,
            // tax 18, shipping 10, round-off 0.4 and discount 5 give adjustments of 5.4 and a
            // subtotal of 94.6.
            var rowAdjustments = (row.InvMoreDetails?.Shipmentx?.roundoff ?? 0)
                + (row.InvMoreDetails?.Shipmentx?.cardFeeAmt ?? 0)
                + (row.InvMoreDetails?.Shipmentx?.ShipmentCharge ?? 0)
                + (row.InvMoreDetails?.Orderx?.PackingCharge ?? 0)
                - (row.InvMoreDetails?.Orderx?.TotalDiscount ?? 0);
            // The row total is added as stored, so a return row enters the sum with whatever sign
            // its InoviceTotalAmount carries.
            totalSum += rowTotal;
            totalAdjustments += rowAdjustments;
            totalTaxAmt += row.Taxamd;
            totalDiscount += row.Discount;

            var payX = row.InvMoreDetails?.PayX;
            // A return refunded to the wallet counts as added wallet money. Any other return
            // lowers cash by the recorded cash amount, or by the absolute bill total when that
            // amount is not positive. Example: a return of 40 with no cash amount lowers cash by
            // 40.
            if (row.IsReturnInvoice)
            {
                if (payX?.toWallet == true)
                {
                    totalAddedWalletAmount += Math.Abs(rowTotal);
                }
                else
                {
                    var cashReturnAmount = payX?.CashSalesAmount is > 0 ? payX.CashSalesAmount : Math.Abs(rowTotal);
                    cashSalesAmount -= cashReturnAmount;
                }
            }
            else if (payX is not null)
            {
                // Only non-return rows that have payment details add to the per-method totals.
                // Rows without PayX add nothing here.
                cashSalesAmount += payX.CashSalesAmount;
                totalUpiAmount += payX.TUPI;
                totalBankAmount += payX.TBank;
                totalDueAmount += payX.TDue;
                totalCardAmount += payX.TCard;
                totalWalletAmount += payX.TWallet;

                // Overpayment sent to the wallet is the amount paid minus the invoice total, using
                // the row total when invTotal is zero. Example: 500 paid on a 450 invoice adds 50.
                if (payX.toWallet && payX.TPaid > payX.invTotal)
                {
                    totalAddedWalletAmount += payX.TPaid - (payX.invTotal > 0 ? payX.invTotal : rowTotal);
                }
            }
        }

        TotalSum = totalSum;
        TotalTaxAmt = totalTaxAmt;
        SubTotalSum = totalSum - totalAdjustments - totalTaxAmt;
        TotalDiscount = totalDiscount;
        TotalCashAmount = cashSalesAmount;
        TotalUPIAmount = totalUpiAmount;
        TotalBankAmount = totalBankAmount;
        TotalDueAmount = totalDueAmount;
        TotalCardAmount = totalCardAmount;
        TotalWalletAmount = totalWalletAmount;
        TotalAddedWalletAmount = totalAddedWalletAmount;
        // These totals are not derived from the rows here, so they are set to zero instead of
        // keeping earlier SQL values.
        TotalRoundOff = 0;
        TotalAdvance = 0;
        TotalShipping = 0;
        TotalPayLater = 0;
        ReturnTotalSum = 0;
        TotalAgentCommision = 0;

        // Raises change notifications for every footer binding, including derived ones such as
        // TotalWithTax and GrandTotal that no setter covers.
        InputChangeCalculation();
    }

    // bool switch
    [ObservableProperty] private bool _agentReport;
    /// <summary>
    /// Set for the Sales Return Report. It adds an invoicetype = 'Return' condition to the count
    /// query.
    /// </summary>
    [ObservableProperty] private bool _returnReport;
    /// <summary>
    /// Set for the Estimate Report. It makes InitFilterPanel pin the estimate defaults.
    /// </summary>
    [ObservableProperty] private bool _EstReport;
    /// <summary>
    /// Backing fields for the split, edited-only and disabled-bill switches exposed further down.
    /// </summary>
    private bool _splitInvoice;
    private bool _showEditedInvoices;
    private bool _disableInvoice;
    private bool _isBulkUpdating;
    /// <summary>
    /// Bill-mode checkboxes, all ticked at start, with All as the select-all entry. initialize may
    /// untick and disable the modes the user's access list does not grant. Rental gets its own SQL
    /// in GetBillModeSqlFilter.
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
    /// <summary>
    /// Every slot built by InitFilterPanel, and the subset of them pinned to the panel.
    /// </summary>
    public ObservableCollection<InvoiceFilterSlot> FilterSlots { get; } = new();
    public ObservableCollection<InvoiceFilterSlot> PinnedFilters { get; } = new();

    /// <summary>
    /// Sets the table and mode from the title, subscribes the Invoice Report to the search-date
    /// event, takes any pending date range, then starts initialize without awaiting it.
    /// </summary>
    public InvoiceReportVM(string _title)
    {
        // Any add, remove or reset on the row collection drops the cached filtered view, so
        // InvoiceReportMain rebuilds on its next read. The hook is attached only to this first
        // collection instance.
        InvoiceReportList.CollectionChanged += (_, _) => { _invoiceReportMainCache = null; };
        ReportTitle = _title;

        // Invoice, Agent and any other titles keep the sales_items table and the All mode.
        if (_title == "Estimate Report")
        {
            BillModes = ModeType = "Estimate";
            EstReport = true;
            Table = "estimate";
        }
        else if (_title == "Sales Order Report" || _title == "Online Order Report")
        {
            BillModes = ModeType = "SalesOrder";
            Table = "orders";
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
        // Only the Invoice Report listens to the static event. Dispose removes the handler again.
        if (_title == "Invoice Report")
        {
            BtnInvoiceSearchVM.InvoiceDateFilterRequested += ApplyInvoiceSearchDateFilter;
        }
        // A range chosen before this report existed is applied here. The flag makes initialize
        // search once its lookups are loaded.
        if (BtnInvoiceSearchVM.TryConsumePendingDateFilter(out var pendingFrom, out var pendingTo))
        {
            DateFrom = pendingFrom;
            DateTo = pendingTo;
            _autoLoadFromInvoiceSearchDateFilter = true;
        }

        // Not awaited, so the constructor returns while the lookups are still loading. LoadModes
        // below runs before initialize gets past its first await.
        _ = initialize();
        // LoadModes reads the mode chosen above (Estimate, SalesOrder or Return) to build the
        // list. The filter is then reset to All so that every mode shows.
        LoadModes(BillModes);
        BillModes = "All";

    }

    /// <summary>
    /// Handler for the static search-date event. It clears the pending range first, so a report
    /// opened later does not pick the same range up again, and then searches using only the date
    /// parts of the given dates.
    /// </summary>
    private async void ApplyInvoiceSearchDateFilter(DateTime fromDate, DateTime toDate)
    {
        if (ReportTitle != "Invoice Report")
            return;

        BtnInvoiceSearchVM.ClearPendingDateFilter();
        DateFrom = fromDate.Date;
        DateTo = toDate.Date;
        await SearchInvoiceFun(null);
    }

    /// <summary>
    /// Detaches the report from the static search-date event, so a closed report is not kept
    /// alive and no longer searches.
    /// </summary>
    public void Dispose()
    {
        // Removing a handler that was never added has no effect, so disposing reports with other
        // titles does nothing here.
        BtnInvoiceSearchVM.InvoiceDateFilterRequested -= ApplyInvoiceSearchDateFilter;
    }
    /// <summary>
    /// Order matters here. The filter panel is built before the lookups load. The bill-mode
    /// restriction runs after the permission data. Column visibility is applied near the end, and
    /// the pending auto-search runs last, once lists and filters are set.
    /// </summary>
    public async Task initialize()
    {
        InitFilterPanel();
        OrderMethodIntex = 0;
        OnPropertyChanged(nameof(OrderMethodIntex));
        // Order types show in POS mode or when an e-commerce source is enabled. The list then
        // comes from the POS rules plus those sources.
        if (SettingsModel._PelbevanSet.PosM || HasEcomOrderTypes())
        {
            ShowOrderTypes = true;
            BuildOrderTypesListFromPos();
        }

        LoadCostCentres();
        // Lookups load one after another. A failure in one stops the rest, and because initialize
        // is not awaited by the constructor, that failure is not seen there.
        await LoadSupplier();
        await LoadBiller();
        await ReferrerNameLoad();
        await LoadFloorList();
        await AgentNameLoad();

        await ItemsModel._itemCategory.LoadCategories();
        await AccountsModel._allAccList.LoadAllAccounts();

        // Lets the view move focus once the lookups have loaded. It does nothing when no view set
        // the callback.
        daSalesFocus?.Invoke();

        // With a default biller and a granted bill-mode list, every mode is first unticked and
        // disabled. Each mode is then ticked and enabled again only if the access list ticks it.
        // Example: a grant of Bill1 and PosBill gives the caption "Bill1, PosBill", and All stays
        // off unless it is granted too.
        if (PelbevanPref._accessLimit.sales.DefaultBiller && PelbevanPref._accessLimit.sales.BillModeList != null && PelbevanPref._accessLimit.sales.BillModeList.Any(x => x.IsSelect))
        {
            // All is used only for its side effect. The lambda returns true so that every element
            // is visited.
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
        // Without the invoice-date right, the view is told to lock its date inputs.
        if (!PelbevanPref._accessLimit.sales.InvDateW)
            InvDateIsEnabled?.Invoke();

        // Users without the edited-invoice right never keep the edited-only filter switched on.
        if (!CanViewEditedInvoices)
            ShowEditedInvoices = false;

        if (SupportsMergedArchiveSearch(ReportTitle))
            RefreshArchivedInvoiceDatabaseOptions();

        // Applied under the loading flag, so these assignments neither save back nor clear any
        // filter values.
        LoadColumnVisibility();

        if (ReportTitle == "Invoice Report" && _autoLoadFromInvoiceSearchDateFilter)
        {
            _autoLoadFromInvoiceSearchDateFilter = false;
            await SearchInvoiceFun(null);
        }
    }

    /// <summary>Maps cached invoice rows to preview connection string (main DB vs archived prev DB).</summary>
    private string? GetInvoicePreviewConnectionString(InvoiceReportSingle row)
    {
        // Null means the preview uses the main database. That covers rows with no source and rows
        // whose source names the current database (case-insensitive). Archived rows map to the
        // matching previous database's connection string, and an unknown name also gives null.
        if (row == null || string.IsNullOrEmpty(row.SourceDatabase))
            return null;
        if (string.Equals(row.SourceDatabase, SettingsModel._mySql.MysqlTemp.DataBase, StringComparison.OrdinalIgnoreCase))
            return null;
        var mysq = SettingsModel._mySql.prevDB.FirstOrDefault(p =>
            string.Equals(p.DataBase, row.SourceDatabase, StringComparison.OrdinalIgnoreCase));
        return mysq != null ? PelbeVanSettingsHelper.makeConnectionString(mysq, true) : null;
    }

    /// <summary>
    /// A row is archived when it names a source database other than the current one. Its preview
    /// then opens in dispatch mode.
    /// </summary>
    private bool IsArchivedInvoiceRow(InvoiceReportSingle row) =>
        row != null && !string.IsNullOrEmpty(row.SourceDatabase)
            && !string.Equals(row.SourceDatabase, SettingsModel._mySql.MysqlTemp.DataBase, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Called after loads and after list swaps that the CollectionChanged hook does not see, such
    /// as replacing the InvoiceReportList instance.
    /// </summary>
    public void InvalidateInvoiceReportMainCache() => _invoiceReportMainCache = null;

    /// <summary>
    /// Central change hook. Filter properties drop the cached view, column and filter switches are
    /// saved, and floor or order-type changes re-raise the combined Shown flags. Only then does the
    /// base class raise the event itself.
    /// </summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != null && _filterPropertyNames.Contains(e.PropertyName))
        {
            _invoiceReportMainCache = null;
            // In the agent report, every filter change re-raises the footer bindings, since
            // GrandTotal sums the filtered view.
            if (AgentReport)
                InputChangeCalculation();
        }

        // Any property named Is…Visible, except the settings-popup flag, is treated as a column or
        // filter switch and saved at once.
        if (e.PropertyName != null && e.PropertyName.StartsWith("Is") && e.PropertyName.EndsWith("Visible")
            && e.PropertyName != nameof(IsColumnSettingsOpen) && !_isLoadingColumnVisibility)
            SaveColumnVisibility();

        if (e.PropertyName is nameof(ShowFloor) or nameof(IsFilterFloorVisible))
            OnPropertyChanged(nameof(FloorFilterShown));
        else if (e.PropertyName is nameof(ShowOrderTypes) or nameof(IsFilterOrderTypeVisible))
            OnPropertyChanged(nameof(OrderTypeFilterShown));

        base.OnPropertyChanged(e);
    }
    private bool _allItemshowDept = false;

    #region Event
    /// <summary>
    /// Callbacks supplied by the view: move focus after loading, lock the date inputs, and close
    /// the report after a preview or print dialog opens.
    /// </summary>
    [JsonIgnore]
    public Action daSalesFocus { get; set; }
    [JsonIgnore]
    public Action InvDateIsEnabled { get; set; }
    [JsonIgnore]
    public Action CloseFn { get; set; }
    #endregion

        /// <summary>
        /// Each command getter builds a new command object on every read, so a binding keeps
        /// whichever instance it read.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AgentSearchBtn
        {
            get
            {
                return new RelayCommandAsync(AgentSearchClick);
            }
        }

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

        [JsonIgnore]
        public IAsyncCommand ReloadBtn
        {
            get
            {
                return new RelayCommandAsync(SearchInvoiceFun);
            }
        }

        [JsonIgnore]
        public IAsyncCommand AutoCloseBtn
        {
            get
            {
                return new RelayCommandAsync(AutoCloseClick);
            }
        }

        [JsonIgnore]
        public ICommand NextPageCommand
        {
            get
            {
                // The lambda starts LoadNextPages without awaiting it, so the command returns
                // before the page has loaded.
                return new RelayCommand(async e =>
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
                return new RelayCommand(async e =>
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
                // Jumping to a page first re-counts and rebuilds the page list so it matches the
                // current count. It then loads the page, or all rows when paging is off, and marks
                // the chosen button.
                return new ZendeRix.Models.RelayCommand<ActivityPages>(async e =>
                {
                    TotalInvoices = await GetTotalInvoiceCountFromDB();
                    CreateActivityPages();
                    CurrentPage = e.pageNo;
                    // Not awaited, so the selection marking below runs while the page is still
                    // loading.
                    LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage); // show all invoices for page size 0
                    OnPropertyChanged("VisibleActivityPages");
                    // Selection is set on the page objects currently shown. Ellipsis placeholders
                    // keep pageNo 0, so they never match a page number, which starts at 1.
                    VisibleActivityPages.ToList().ForEach((page) =>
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

        [JsonIgnore]
        public ICommand AgentSingleDoubleBtn
        {
            get
            {
                return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(AgentSingleDoubleClick);
            }
        }

        [JsonIgnore]
        public ICommand AgentleftBtn
        {
            get
            {
                return new RelayCommand(AgentleftClick);
            }
        }

        [JsonIgnore]
        public ICommand AgentReprintBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(AgentReprintClick); }

        }

        [JsonIgnore]
        public ICommand AgentPdfBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(AgentPdfClick); }

        }

        [JsonIgnore]
        public ICommand AgentDeliveryBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(AgentDeliveryClick); }

        }

        [JsonIgnore]
        public ICommand DisableInvBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(DisableInvClick); }

        }


        [JsonIgnore]
        public ICommand EstimateDoubleBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstimateDoubleClick); }

        }

        [JsonIgnore]
        public ICommand EstReprintBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstReprintClick); }

        }

        [JsonIgnore]
        public ICommand EstDlyNoteBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstDlyNoteClick); }
        }

        [JsonIgnore]
        public ICommand EstpdfBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstpdfClick); }
        }

        [JsonIgnore]
        public ICommand EstDlyBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstDlyClick); }
        }

        [JsonIgnore]
        public ICommand EstDlyNotePdfBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstDlyNotePdfClick); }
        }

        [JsonIgnore]
        public ICommand EstDisableBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EstDisableClick); }
        }

        [JsonIgnore]
        public ICommand InvdoubleBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(InvdoubleClick); }
        }

        [JsonIgnore]
        public ICommand InvReprintBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(InvReprintClick); }
        }

        [JsonIgnore]
        public ICommand BulkReprintBtn
        {
            get { return new RelayCommandAsync(BulkReprintClick); }
        }

        [JsonIgnore]
        public ICommand InvDlyNotBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(InvDlyNotClick); }
        }


        public ICommand CreateDeliveryOrderBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(CreateDeliveryOrderClick); }
        }

        /// <summary>True when the global "Delivery Order" setting applies to this row's Shipment 1:N (or legacy fallback) class.</summary>
        private static bool DeliveryOrderAllowed(InvoiceReportSingle obj)
        {
            // When the setting does not apply, the message tells apart a globally disabled
            // Delivery Order setting from an invoice class the setting does not cover.
            if (obj.DeliveryOrderApplies) return true;
            ZendeRix.cs.MessageBox2.GetService().ShowN(
                ZendeRix.Models.SettingsModel._PelbevanSet.DeliveryNote
                    ? "Delivery orders are not enabled for " + ZendeRix.Models.DeliveryOrderTypes.Classify(obj.InvMoreDetails?.Shipmentx) + " invoices (Settings ▸ General ▸ Delivery Order ▸ Applies to)."
                    : "Enable Delivery Order in Settings ▸ General to make delivery orders.",
                "Delivery Order");
            return false;
        }


        private void CreateDeliveryOrderClick(InvoiceReportSingle obj)
        {
            // Checks run in order: sales table, then the user's right, then the global setting.
            // Each failure shows its own message and stops before the navigation.
            if (obj == null) return;

            string table = obj.Table;
            if (table != "sales_items" && table != "sales")
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Delivery orders are made from sales invoices.", "Delivery Order");
                return;
            }

            // Gate on the user's Delivery Orders right; an unset right allows access.
            if (ZendeRix.Models.Sealed.PelbevanPref._accessLimit?.sales?.deliveryOrder == false)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("You do not have permission to create delivery orders.", "Delivery Order");
                return;
            }

            // Check if Delivery Order setting is enabled
            if (!ZendeRix.Models.SettingsModel._PelbevanSet.DeliveryNote)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Enable Delivery Order in Settings ▸ General to make delivery orders.", "Delivery Order");
                return;
            }

            // Open delivery order sheet
            ZendeRix.cs.PelbeVanMainHelper2.GetService().Navigate(MenuUri.DeliveryOrders, new DeliveryOrdersVM(obj.InvoiceNo, obj.Table));
        }


        [JsonIgnore]
        public ICommand InvPdfBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(InvPdfClick); }
        }

        [JsonIgnore]
        public ICommand InvExcelBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(InvExcelClick); }
        }

        [JsonIgnore]
        public ICommand DlyPrintPdfBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(DlyPrintPdfClick); }
        }

        [JsonIgnore]
        public ICommand EwayBillBtn
        {
            get { return new ZendeRix.Models.RelayCommand<InvoiceReportSingle>(EwayBillClick); }

        }


        [JsonIgnore]
        public ICommand BillmodeFilter
        {
            get { return new ZendeRix.Models.RelayCommand<BillModeModel>(OnBillmodeFilterChanged); }
        }


        /// <summary>
        /// Keeps the All checkbox consistent. Toggling All copies its state to every mode, and
        /// toggling any other mode unticks All, even if every mode ends up ticked. The caption then
        /// becomes All, None, or the ticked modes in list order.
        /// </summary>
        private async void OnBillmodeFilterChanged(BillModeModel obj)
        {
            if (obj == null) return;

            // If "All" is toggled
            if (obj.BillMode == "All")
            {
                BillModeList.All(x => { x.IsSelect = obj.IsSelect; return true; });
            }
            else
            {
                // If any specific mode is toggled, uncheck "All"
                BillModeList.First(x => x.BillMode == "All").IsSelect = false;
            }

            // Serialize only selected modes
            if (BillModeList.Any(x => x.IsSelect && x.BillMode == "All"))
            {
                BillmodeSerialized = "All";
            }
            else if (BillModeList.Any(x => x.IsSelect))
            {
                BillmodeSerialized = string.Join(", ", BillModeList.Where(x => x.IsSelect).Select(x => x.BillMode));
            }
            else
            {
                BillmodeSerialized = "None";
            }
        }


        /// <summary>
        /// Builds the bill-mode WHERE fragment, for sales_items only. Agent reports, other tables
        /// and a ticked All get no filter. Mode names are quoted, with single quotes doubled.
        /// </summary>
        public string GetBillModeSqlFilter(string tableAlias = "s")
        {
            if (AgentReport || Table != "sales_items") return string.Empty;

            var allMode = BillModeList?.FirstOrDefault(b => b.BillMode == "All");
            if (allMode != null && allMode.IsSelect) return string.Empty;

            // Rental is kept out of the plain list because it is matched through a returned-line
            // test rather than through its invoicetype.
            var normal = BillModeList?
                .Where(b => b.IsSelect && b.BillMode != "All" && b.BillMode != RentalBillMode)
                .Select(b => $"'{b.BillMode?.Replace("'", "''")}'")
                .ToList();

            bool rentalChecked = BillModeList?.Any(b => b.IsSelect && b.BillMode == RentalBillMode) == true;

            // Without Rental, ticking Bill1 and PosBill gives " AND s.`invoicetype` IN ('Bill1',
            // 'PosBill') ". With nothing ticked, a one-value IN list keeps the SQL valid while
            // matching none of the listed modes.
            if (!rentalChecked)
            {
                if (normal == null || !normal.Any())
                    return $" AND {tableAlias}.`invoicetype` IN ('__NONE__') ";
                return $" AND {tableAlias}.`invoicetype` IN ({string.Join(", ", normal)}) ";
            }

            // Rental is checked: include the invoice's original rows AND any sales_items lines
            // already flagged as returned (so the invoice header stays visible).
            string alias = string.IsNullOrEmpty(tableAlias) ? "`sales_items`" : tableAlias;
            // An empty alias falls back to the table name so the correlated subquery can still
            // reach the outer row. The subquery looks for any live line on the same invoice that
            // is flagged as a returned rental line.
            string returnedExists = $"EXISTS (SELECT 1 FROM `sales_items` rr WHERE rr.`InvoiceNo` = {alias}.`InvoiceNo` AND rr.`BillStatus` != 'Disable' AND {ReturnedRentalLineSql("rr")})";

            // Rental alone gives only the EXISTS test. With other modes the two are joined by OR,
            // for example " AND (s.`invoicetype` IN ('Bill1') OR EXISTS (...)) ".
            if (normal == null || !normal.Any())
                return $" AND {returnedExists} ";

            return $" AND ({tableAlias}.`invoicetype` IN ({string.Join(", ", normal)}) OR {returnedExists}) ";
        }


        // A sales_items line has been returned (marked for rental return).
        public static string ReturnedRentalLineSql(string alias) =>
            $"COALESCE({alias}.`moredetails`->>'$.porc','') = 'Rental' AND COALESCE({alias}.`moredetails`->>'$.RentalReturned','false') = 'true'";


        /// <summary>
        /// Example: Rental and Bill1 ticked gives false, Rental alone gives true, and All ticked
        /// gives false.
        /// </summary>
        public bool RentalOnlySelected
        {
            get
            {
                if (BillModeList == null) return false;
                // True only when Rental is the sole selected bill mode and "All" is not selected.
                return !BillModeList.Any(b => b.IsSelect && b.BillMode != RentalBillMode && b.BillMode != "All")
                    && BillModeList.Any(b => b.IsSelect && b.BillMode == RentalBillMode)
                    && !BillModeList.Any(b => b.IsSelect && b.BillMode == "All");
            }
        }


        // Order-type filter wrapped in an EXISTS subquery or appended as a simple predicate
        // on an already joined `moredetails` alias.
        public string GetOrderTypeSqlFilter(string salesAlias = "s", string moredetailsAlias = "m", bool useExistsSubquery = false)
        {
            // No filter when order types are hidden, empty or all. E-commerce sources are read
            // from Orderx.Via and other types from Orderx.orderType, with quotes in the value
            // doubled.
            if (!ShowOrderTypes || string.IsNullOrEmpty(OrderType) || string.Equals(OrderType, "all", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string safe = OrderType.Replace("'", "''");
            string key = IsEcomOrderType(OrderType) ? "$.Orderx.Via" : "$.Orderx.orderType";
            // Table Order also matches a missing or empty type, both in this SQL and in
            // MatchesOrderTypeFilter.
            bool isTableOrder = string.Equals(OrderType, "Table Order", StringComparison.OrdinalIgnoreCase);

            // The EXISTS form is for queries that do not join moredetails. It correlates on
            // InvoiceNo and the report's table, and an empty alias falls back to the table name.
            if (useExistsSubquery)
            {
                string refExpr = string.IsNullOrEmpty(salesAlias) ? $"`{Table}`" : salesAlias;
                string pred = isTableOrder
                    ? $"(COALESCE(m2.`MoreDetails`->>'{key}', '') = 'Table Order' OR COALESCE(m2.`MoreDetails`->>'{key}', '') = '')"
                    : $"COALESCE(m2.`MoreDetails`->>'{key}', '') = '{safe}'";
                return $" AND EXISTS (SELECT 1 FROM moredetails m2 WHERE {refExpr}.InvoiceNo = m2.RefNo AND m2.`Table` = '{Table}' AND {pred}) ";
            }

            // Joined form, for example Take Away gives " AND
            // COALESCE(m.`MoreDetails`->>'$.Orderx.orderType', '') = 'Take Away' ".
            string clause = isTableOrder
                ? $"(COALESCE({moredetailsAlias}.`MoreDetails`->>'{key}', '') = 'Table Order' OR COALESCE({moredetailsAlias}.`MoreDetails`->>'{key}', '') = '')"
                : $"COALESCE({moredetailsAlias}.`MoreDetails`->>'{key}', '') = '{safe}'";
            return " AND " + clause + " ";
        }


        // Client-side counterpart of the SQL filter, applied to the loaded list.
        private bool MatchesOrderTypeFilter(InvoiceReportSingle invoice)
        {
            // Mirrors GetOrderTypeSqlFilter in memory, so the grid and the server count agree.
            // E-commerce types compare the trimmed Via field, Table Order also accepts an empty
            // key, and other types compare OrderTypeKey, all ignoring case.
            if (!ShowOrderTypes || string.IsNullOrEmpty(OrderType) || string.Equals(OrderType, "all", StringComparison.OrdinalIgnoreCase))
                return true;

            if (IsEcomOrderType(OrderType))
                return string.Equals(invoice.InvMoreDetails?.Orderx?.Via?.Trim(), OrderType, StringComparison.OrdinalIgnoreCase);

            string key = invoice.OrderTypeKey ?? "";
            if (string.Equals(OrderType, "Table Order", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(key) || string.Equals(key, "Table Order", StringComparison.OrdinalIgnoreCase);

            return string.Equals(key, OrderType, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Builds the e-way bill summary for one invoice row, hands the query to the print chooser,
        /// and then closes the report.
        /// </summary>
        private async void EwayBillClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            // Rows are grouped by HSN + GST% and dated in dd-mm-yyyy.
            // Escape the invoice number: it's embedded in an SQL string literal, so a quote in a
            // manual/alphanumeric number would otherwise break the query.
            string invEsc = (obj.InvoiceNo ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
            // Only the row's own mode: a return can share the bill's number.
            string typeEsc = (obj.InvoiceType ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
            // The inner query picks the live lines of this invoice and mode, taking the HSN from
            // the line alias or else from the item's alias name. The outer query groups by HSN,
            // GST rate and IGST presence. Without IGST the tax splits evenly (18 gives CGST 9 and
            // SGST 9); with IGST it all goes to IGST. Taxable is the line total minus tax.
            string query = $@"SELECT MAX(x.BillDate) AS BillDate, MAX(x.CosName) AS Customer, x.Hsn,
		GROUP_CONCAT(DISTINCT x.Item SEPARATOR ', ') AS Description,
		SUM(x.Qty) AS Qty, MAX(x.Qtyin) AS Unit, x.Vat AS GstPercent,
		ROUND(SUM(x.GTotal - x.TaxAmd), 2) AS Taxable,
		ROUND(SUM(IF(x.IGST > 0, 0, x.TaxAmd / 2)), 2) AS Cgst,
		ROUND(SUM(IF(x.IGST > 0, 0, x.TaxAmd / 2)), 2) AS Sgst,
		ROUND(SUM(IF(x.IGST > 0, x.TaxAmd, 0)), 2) AS Igst,
		ROUND(SUM(x.TaxAmd), 2) AS TotalGst, ROUND(SUM(x.GTotal), 2) AS GrandTotal
FROM ( SELECT s.slno, s.Item, s.Qty, s.Qtyin, s.Vat, s.IGST, s.GTotal, s.TaxAmd, s.CosName,
		DATE_FORMAT(s.`Date`, '%d-%m-%Y') AS BillDate,
		COALESCE(NULLIF(TRIM(s.Alias), ''), (SELECT TRIM(i.NameAli) FROM items i WHERE i.UID = s.ItemID LIMIT 1), '') AS Hsn
	FROM `{obj.Table}` s WHERE s.`InvoiceNo` = '{invEsc}' AND s.`invoicetype` = '{typeEsc}' AND s.`BillStatus` != 'Disable' ) x
GROUP BY x.Hsn, x.Vat, (x.IGST > 0) ORDER BY MIN(x.slno);";
            ZendeRix.cs.PelbeVanInvoiceHelper2.GetService().OpenSelectPrintOption(query, obj.InvoiceNo);
            CloseFn?.Invoke();
        }


        private async void DlyPrintPdfClick(InvoiceReportSingle obj)
        {
            // Prints the delivery note for this row's own mode, through the PDF printer name.
            if (obj == null || !DeliveryOrderAllowed(obj)) return;

            var InvoiceNo = obj.InvoiceNo;
            await ZendeRix.cs.PrintBulid.PrintCoreBill("DeliveryNote", Printerpdf, obj.Table, InvoiceNo, forceInvoiceType: obj.InvoiceType);
        }


        private async void InvPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            var InvoiceNo = obj.InvoiceNo;

            // A layout saved on the invoice replaces BillName, and that choice stays for later
            // prints from this report.
            if (!string.IsNullOrEmpty(obj.InvMoreDetails?.Orderx?.BillJson))
                BillName = obj.InvMoreDetails?.Orderx?.BillJson;

            Printer = "Save as PDF";
            await ZendeRix.cs.PrintBulid.PrintCoreBill(BillName, Printerpdf, obj.Table, InvoiceNo, forceInvoiceType: obj.InvoiceType);
        }


        private async void InvExcelClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            await InvoiceExcelHelper.ExportSingleInvoice(obj);
        }


        private async void InvDlyNotClick(InvoiceReportSingle obj)
        {
            if (obj == null || !DeliveryOrderAllowed(obj)) return;

            // The delivery note goes to the saved or default printer, and the row's invoicetype
            // picks its own bill where a return shares the number.
            var InvoiceNo = obj.InvoiceNo;
            // Prefer the printer saved on this invoice; fall back to the default printer.
            Printer = ZendeRix.cs.PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1);
            await ZendeRix.cs.PrintBulid.PrintCoreBill("DeliveryNote", Printer, obj.Table, InvoiceNo, forceInvoiceType: obj.InvoiceType);
        }


        private async void InvReprintClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            var InvoiceNo = obj.InvoiceNo;

            if (!string.IsNullOrEmpty(obj.InvMoreDetails?.Orderx?.BillJson))
                BillName = obj.InvMoreDetails?.Orderx?.BillJson;

            // Prefer the printer saved on this invoice; fall back to the default printer.
            Printer = ZendeRix.cs.PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1);
            ZendeRix.cs.MessageBox2.GetService().Debug(Printer, ""); //log the printer name for debugging print issues
            // The row's invoicetype picks its own bill where a return shares the number.
            await ZendeRix.cs.PrintBulid.PrintCoreBill(BillName, Printer, obj.Table, InvoiceNo, forceInvoiceType: obj.InvoiceType);
        }


        // Bulk reprint via the standard print dialog. Uses the already-loaded current
        // page (InvoiceReportMain). When a PageSize page-limit is active with more invoices
        // than are loaded, all invoices are fetched once before queueing prints; the page
        // is restored afterwards.
        private async Task BulkReprintClick(object? obj)
        {
            try
            {
                List<InvoiceReportSingle> items;
                // When paging hides rows, meaning a page limit is set and there are more invoices
                // than loaded, every invoice is fetched once. Otherwise the filtered current view
                // is used. Example: page size 25, 60 invoices and 25 loaded rows trigger the full
                // fetch.
                if (PageSize > 0 && TotalInvoices > InvoiceReportList.Count)
                    items = await LoadAllInvoicesForBulkReprintAsync();
                else
                    items = InvoiceReportMain.ToList();

                if (!items.Any())
                {
                    cs.MessageBox2.GetService().ShowMD("No invoices to reprint.");
                    return;
                }

                cs.PelbeVanInvoiceHelper2.GetService().ShowBulkReprint(items);
            }
            catch (Exception ex)
            {
                cs.MessageBox2.GetService().ShowMD(ex.Message);
            }
        }


        /// <summary>
        /// Loads every invoice by asking for page 0 and copies the filtered view. The finally block
        /// then restores the previous page's rows and refreshes the bindings, even when the load
        /// throws.
        /// </summary>
        private async Task<List<InvoiceReportSingle>> LoadAllInvoicesForBulkReprintAsync()
        {
            var previousPageItems = InvoiceReportList.ToList();
            try
            {
                await LoadInvoiceReport(0);
                return InvoiceReportMain.ToList();
            }
            finally
            {
                // This replaces the collection instance, so the cache is cleared by hand right
                // after.
                InvoiceReportList = new ObservableCollection<InvoiceReportSingle>(previousPageItems);
                InvalidateInvoiceReportMainCache();
                OnPropertyChanged(nameof(InvoiceReportList));
                ReloadInvoiceReportUI();
                inputChange();
                IsLoading = false;
            }
        }

        // Mode column cell one Double Click - open invoice Preview currently
        private void InvdoubleClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;

                var mInvoiceValue = obj.InvoiceNo;
                var mOption2 = obj.Mode;
                var mtable = obj.Table;
                // Archived rows open in dispatch mode against their own database connection.
                // Main-database rows pass a null connection.
                bool IsDispatch = IsArchivedInvoiceRow(obj);
                string previewConn = GetInvoicePreviewConnectionString(obj);

                cs.PelbeVanHelper2.GetService().OpenInvPreview(mInvoiceValue, mOption2, mtable, true, true, true, false, false, IsDispatch, previewConn);
                CloseFn?.Invoke();
            }
            catch (Exception ex)
            {
                cs.MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }

        }


        /// <summary>
        /// Converted orders cannot be disabled, and that check runs before the confirmation dialog.
        /// After disabling, the report reloads with the default page argument.
        /// </summary>
        private async void EstDisableClick(InvoiceReportSingle obj)
        {
            if (obj?.Mode?.ToLower() == "converted")
            {
                cs.MessageBox2.GetService().ShowN("Can't Disable Converted Order");
                return;
            }

            var result = await cs.MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable",
                MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (obj == null || string.IsNullOrEmpty(obj.InvoiceNo))
                    {
                        cs.MessageBox2.GetService().ShowN("No invoice selected");
                        return;
                    }

                    // A Mode that does not parse as a BillMode falls back to BillMode.Unknown.
                    await cs.PelbeVanInvoiceHelper.DisableInvoice(obj.InvoiceNo, obj.Table, Enum.TryParse(obj.Mode, out BillMode mode) ? mode : BillMode.Unknown);
                    await LoadInvoiceReport();
                }
                catch (Exception ex)
                {
                    await cs.MessageBox2.GetService().ShowMD(ex.Message);

                }
            }
        }


        /// <summary>
        /// Prints an estimate or order to the PDF printer name. Estimates use the layout saved on
        /// the row or the estimate form. Orders use the helper's effective sales-order layout, with
        /// the order form as default.
        /// </summary>
        private async void EstDlyClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            string orderJsonFormat = "Save as PDF";

            if (obj.Table == "estimate")
            {
                var mJson = SettingsModel._PelbevanSet.Estform;
                if (!string.IsNullOrEmpty(obj.InvMoreDetails?.Orderx?.BillJson))
                    mJson = obj.InvMoreDetails?.Orderx?.BillJson;

                await ZendeRix.cs.PrintBulid.PrintCoreBill(mJson, orderJsonFormat, "estimate", obj.InvoiceNo);
            }
            else
            {
                await ZendeRix.cs.PrintBulid.PrintCoreBill(BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails?.Orderx?.BillJson, SettingsModel._PelbevanSet.Orderform), orderJsonFormat, "orders", obj.InvoiceNo);
            }
        }

        public ObservableCollection<StaffLoginModel> LoginList
        {
            // Created lazily, so bindings never see a null list.
            get { return _loginList = _loginList ?? new(); }
            set { _loginList = value; }
        }


        public bool PrintView
        {
            get { return _printView; }
            set
            {
                if (_printView != value)
                {
                    _printView = value;
                    OnPropertyChanged(nameof(PrintView));
                }
            }
        }


        public bool ExcelView
        {
            get { return _ExcelView; }
            set
            {
                if (_ExcelView != value)
                {
                    _ExcelView = value;
                    OnPropertyChanged(nameof(ExcelView));
                }
            }
        }


        public IList<ReferenceModel> ReferenceList
        {
            get { return _referenceList; }
            set
            {
                if (_referenceList == value) return;
                _referenceList = value;
                OnPropertyChanged(nameof(ReferenceList));
            }
        }


        public IList<StaffDb> AgentList
        {
            get { return _agentList; }
            set
            {
                if (_agentList == value) return;
                _agentList = value;
                OnPropertyChanged(nameof(AgentList));
            }
        }


        /// <summary>
        /// Escapes backslashes and single quotes for a MySQL string literal. A null value stays
        /// null.
        /// </summary>
        private static string EscapeSql(string value) => value?.Replace("\\", "\\\\").Replace("'", "''");

        private async void EstpdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string printername = "Save as PDF";
            if (obj.Table == "estimate")
            {
                string billname1 = SettingsModel._PelbevanSet.Estform;
                if (!string.IsNullOrEmpty(obj.InvMoreDetails?.Orderx?.BillJson))
                {
                    billname1 = obj.InvMoreDetails?.Orderx?.BillJson;
                }
                await PrintBulid.PrintCoreBill(billname1, printername, "estimate", obj.InvoiceNo);
            }
            else
            {
                var billname1 = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails?.Orderx?.BillJson, SettingsModel._PelbevanSet.Orderform);
                await PrintBulid.PrintCoreBill(billname1, printername, "orders", obj.InvoiceNo);
            }
        }

        private async void EstDlyNoteClick(InvoiceReportSingle obj)
        {
            await PrintEstimateDeliveryNoteAsync(obj, usePdfPrinter: false);
        }

        private async void EstDlyNotePdfClick(InvoiceReportSingle obj)
        {
            await PrintEstimateDeliveryNoteAsync(obj, usePdfPrinter: true);
        }

        /// <summary>
        /// Shared by the printer and PDF delivery-note commands. It needs both the user's
        /// delivery-note right and the global setting, takes the estimate or bill printer as the
        /// default, prefers the invoice's saved printer, and treats a false print result as a
        /// missing layout.
        /// </summary>
        private async Task PrintEstimateDeliveryNoteAsync(InvoiceReportSingle obj, bool usePdfPrinter)
        {
            try
            {
                if (obj == null) return;
                if (!PelbevanPref._accessLimit.sales.deliveryNote)
                {
                    MessageBox2.GetService().ShowN("You do not have permission to print delivery notes.");
                    return;
                }
                if (!SettingsModel._PelbevanSet.DeliveryNote)
                {
                    MessageBox2.GetService().ShowN("Enable Delivery Note in General Settings to print delivery orders.");
                    return;
                }
                string defaultPrinter = obj.Table == "estimate"
                    ? SettingsModel._PelbevanSet.EstimatePrinter
                    : SettingsModel._PelbevanSet.BillPrinter1;
                string printer = usePdfPrinter ? "Save as PDF" : PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, defaultPrinter);
                if (!await PrintBulid.PrintCoreBill("DeliveryNote", printer, obj.Table, obj.InvoiceNo))
                {
                    MessageBox2.GetService().ShowE("Failed to print delivery note. Check that DeliveryNote.json exists in the print folder.", "Delivery Order");
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Delivery Order");
            }
        }

        /// <summary>
        /// Estimates print with their saved layout or the estimate form on the estimate printer.
        /// Orders use the effective order layout on the bill printer. In both cases a printer saved
        /// on the row wins.
        /// </summary>
        private async void EstReprintClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;
                string billname;
                string printer;
                string invoiceno;
                if (obj.Table == "estimate")
                {
                    billname = SettingsModel._PelbevanSet.Estform;
                    if (!string.IsNullOrEmpty(obj.InvMoreDetails?.Orderx?.BillJson))
                    {
                        billname = obj.InvMoreDetails?.Orderx?.BillJson;
                    }
                    printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.EstimatePrinter);
                    invoiceno = obj.InvoiceNo;
                    await PrintBulid.PrintCoreBill(billname, printer, "estimate", invoiceno);
                }
                else
                {
                    billname = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails?.Orderx?.BillJson, SettingsModel._PelbevanSet.Orderform);
                    var printer1 = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
                    await PrintBulid.PrintCoreBill(billname, printer1, "orders", obj.InvoiceNo);
                }
            }
            catch (Exception ex)
            {

                MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }
        }

        /// <summary>
        /// Reads the row's stored invoicetype from its table, defaulting to Estimate or SalesOrder
        /// when the query returns an empty string, and opens the preview. Converted rows open with
        /// the estimate flag set.
        /// </summary>
        private async void EstimateDoubleClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;
                string type = "";
                string pinvoice = "orders";
                if (obj.Table == "estimate")
                {
                    type = await PelbeVanDb.MySQLStringAsync("SELECT `invoicetype` FROM estimate WHERE `InvoiceNo`='" + EscapeSql(obj.InvoiceNo) + "'; ");
                    if (type == "") { type = "Estimate"; }
                    pinvoice = "estimate";
                }
                else
                {
                    type = await PelbeVanDb.MySQLStringAsync("SELECT `invoicetype` FROM orders WHERE `InvoiceNo`='" + EscapeSql(obj.InvoiceNo) + "'; ");
                    if (type == "") { type = "SalesOrder"; }
                    pinvoice = "orders";
                }
                var isEst = obj.Mode.ToLower() == "converted" ? true : false;
                PelbeVanHelper2.GetService().OpenInvPreview(obj.InvoiceNo, type, pinvoice, true, true, true, isEst, false);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }

        }


        /// <summary>
        /// Disables the row's invoice under its parsed mode (Unknown if Mode does not parse) and
        /// reloads with page 0.
        /// </summary>
        private async void DisableInvClick(InvoiceReportSingle obj)
        {
            BillMode billmode = BillMode.Unknown;
            Enum.TryParse(obj.Mode, out billmode);
            await PelbeVanInvoiceHelper.DisableInvoice(obj.InvoiceNo, obj.Table, billmode);
            await LoadInvoiceReport(0);
        }

        /// <summary>
        /// Agent-report prints always use the sales_items table, and the general form or
        /// delivery-note layout with the first bill printer, whatever layout the row carries.
        /// </summary>
        private async void AgentDeliveryClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string inv = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill("DeliveryNote", SettingsModel._PelbevanSet.BillPrinter1, "sales_items", inv);
        }

        private async void AgentPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string inv = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, "Save as PDF", "sales_items", inv);
        }

        private async void AgentReprintClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string inv = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", inv);
        }

        /// <summary>
        /// Reloads the right-side item table for the selected invoice only.
        /// </summary>
        private void AgentleftClick(object obj)
        {
            if (InvoiceSelected == null) return;
            LoadRightSideList(InvoiceSelected.InvoiceNo);
        }

        private void AgentSingleDoubleClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            var invoiceno = obj.InvoiceNo;
            var inv_type = obj.Mode;
            PelbeVanHelper2.GetService().OpenInvPreview(invoiceno, inv_type, "");
        }

        /// <summary>
        /// Runs the automatic closing routine and then shows a note with the current short time.
        /// </summary>
        private async Task AutoCloseClick(object obj)
        {
            await PelbeVanInvoiceHelper.ClosingAutoMysql();
            MessageBox2.GetService().ShowS("Data sales_items Ok." + DateTime.Now.ToShortTimeString());
        }

        /// <summary>
        /// The estimate search loads with page 0 and then the SQL sums. In merged archive mode
        /// LoadInvoiceReport has already recomputed the totals from the rows, so the SQL sums are
        /// skipped.
        /// </summary>
        private async Task EstimateSearchClick(object obj)
        {
            await LoadInvoiceReport(0);
            if (!UseArchivedInvoiceSources)
                await PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
            inputChange();
            InputChangeCalculation();
        }

        /// <summary>
        /// The agent search always takes the SQL sums, because the agent report is not one of the
        /// merged-search titles.
        /// </summary>
        private async Task AgentSearchClick(object obj)
        {
            await LoadInvoiceReport(0);
            await PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
            inputChange();
            InputChangeCalculation();
        }

        /// <summary>
        /// Rebuilds the mode choices. Any report type other than Estimate or SalesOrder gets only
        /// All and Converted.
        /// </summary>
        public void LoadModes(string reportType)
        {
            ModeList.Clear();
            ModeList.Add("All");
            if (reportType == "Estimate")
                ModeList.Add("Estimate");
            else if (reportType == "SalesOrder")
                ModeList.Add("SalesOrder");
            ModeList.Add("Converted");
            BillModes = "All";
        }


  public int OrderMethodIntex { get { return _OrderMethodIntex; } set { if (_OrderMethodIntex == value) return; _OrderMethodIntex = value; OnPropertyChanged(nameof(OrderMethodIntex)); } }


  public bool ShowFloor { get { return _showFloor; } set { if (_showFloor == value) return; _showFloor = value; OnPropertyChanged(nameof(ShowFloor)); } }


  public bool ShowOrderTypes { get { return _showOrderTypes; } set { if (_showOrderTypes == value) return; _showOrderTypes = value; OnPropertyChanged(nameof(ShowOrderTypes)); } }


  public int cmbselectModeIndex { get { return _cmbselectModeIndex; } set { if (_cmbselectModeIndex == value) return; _cmbselectModeIndex = value; OnPropertyChanged(nameof(cmbselectModeIndex)); } }


  public string ModeType { get { return _modetype; } set { if (_modetype == value) return; _modetype = value; OnPropertyChanged(nameof(ModeType)); } }


  /// <summary>
  /// Only in POS mode: shows the floor filter and fills it with All plus every distinct, non-empty
  /// floor found in the order JSON, streamed row by row.
  /// </summary>
  public async Task LoadFloorList()
  {
    if (!SettingsModel._PelbevanSet.PosM) return;
    ShowFloor = true;
    FloorList.Clear();
    FloorList.Add("All");
    string search = "SELECT DISTINCT(COALESCE(`MoreDetails`->>'$.Orderx.Flr','')) AS 'Flrs' FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Orderx.Flr','') != ''";
    await foreach (var item in PelbeVanDb.MySQLStreamAsync(search, (r) => new MoreDetailsModel { Floor = r.GetString("Flrs") }))
    {
      FloorList.Add(item.Floor);
    }
    OnPropertyChanged(nameof(FloorList));
  }


  /// <summary>
  /// Reloads the shared referrer list and prepends an All entry with an empty id.
  /// </summary>
  public async Task ReferrerNameLoad()
  {
    await AgentModel._referrerList.LoadReferenceList();
    ReferenceList = new List<ReferenceModel>
    {
        new ReferenceModel { Name = "All", Idd = "" }
    }.Concat(AgentModel._referrerList.ReferenceList).ToList();

    OnPropertyChanged(nameof(ReferenceList));
  }


  public async Task AgentNameLoad()
  {
    // Reloads the employee list and offers only its agents, behind an All entry with an empty id.
    await PelbevanPref._hrmModel.LoadEmployeeList();
    AgentList = new List<StaffDb>
    {
        new StaffDb { FirstName = "All", id_staff_reg = "" }
    }.Concat(PelbevanPref._hrmModel.staffAgents).ToList();

    OnPropertyChanged(nameof(AgentList));
  }


  public async Task LoadBiller()
  {
    await HrmStatic._staffLoginList.LoadStaffLoginDetails();
    // A non-admin current user under the biller restriction sees only their own login. Admins, and
    // everyone when the restriction is off, see all logins.
    List<StaffLoginModel> loginList = IsEnableBiller && HrmStatic._staffLoginList.staffLogins.Any(staff => staff.StaffPower != "admin" && staff.Id == PelbevanPref._runtime.LoginData.userId)
      ? HrmStatic._staffLoginList.staffLogins.Where(staff => staff.Id == PelbevanPref._runtime.LoginData.userId).ToList()
      : HrmStatic._staffLoginList.staffLogins.ToList();
    LoginList?.Clear(); // Clear the existing data
    // With a default biller there is no All entry, and the filter starts on the current user, or
    // on the first login when that user is absent. Otherwise All with an empty id comes first, and
    // BillerName keeps its value.
    if (PelbevanPref._accessLimit.sales.DefaultBiller)
    {
      LoginList = new ObservableCollection<StaffLoginModel>(loginList);
      
      // Set BillerName explicitly: find the current user in the list, or fallback to first item
      var currentUser = loginList.FirstOrDefault(staff => staff.Id == PelbevanPref._runtime.LoginData.userId) 
                        ?? loginList.FirstOrDefault();
      if (currentUser != null)
      {
        BillerName = currentUser.Id;
      }
    }
    else
    {
      loginList = new ObservableCollection<StaffLoginModel> { new StaffLoginModel() { StaffName = "All", Id = "" } }.Concat(loginList).ToList();
      LoginList = new ObservableCollection<StaffLoginModel>(loginList);
    }
    OnPropertyChanged(nameof(IsEnableBiller));
    OnPropertyChanged(nameof(LoginList));
    OnPropertyChanged(nameof(BillerName));
  }


  public IList<Costcentre> CostCentresList { get; set; }


  public IList<Supplier_model> SupplierList { get; set; }


  public void LoadCostCentres()
  {
    // Skipped entirely when cost centres are off in the organisation rules, leaving
    // CostCentresList null.
    if (!PelbevanPref._orgRules.costCenter)
      return;

    PelbevanPref._CostCentreList.LoadCostCentre();
    CostCentresList = new List<Costcentre> { new Costcentre { CostCent = "All", idx = "" } }
    .Concat(PelbevanPref._CostCentreList.Data)
    .ToList();
    OnPropertyChanged(nameof(CostCentresList));
  }


  public async Task LoadSupplier()
  {
    // Only active suppliers are offered, behind an All entry with an empty id.
    await SupplierModel._SupplierList.LoadSupplier();
    SupplierList = new List<Supplier_model>
    {
      new Supplier_model { Supplier = "All", SupplierId = "" }
    }.Concat(SupplierModel._SupplierList.Supplier.Where(x => x.IsActive)).ToList();
    OnPropertyChanged(nameof(SupplierList));
  }


  // Pagination
  public ObservableCollection<ActivityPages> ActivityPageList
  {
    get { return _activityPageList ?? (_activityPageList = new ObservableCollection<ActivityPages>()); }
    set { _activityPageList = value; }
  }


  public ObservableCollection<ActivityPages> VisibleActivityPages
  {
    // Shows at most five numbered buttons around the current page, plus the first and last page
    // with ellipses between. Example with 10 pages on page 6: start 4 and end 8 give 1 … 4 5 6 7 8
    // … 10. On page 9, the end is capped at 10 and the start moves back to 6, giving 1 … 6 7 8 9
    // 10.
    get
    {
      var pages = new ObservableCollection<ActivityPages>();

      if (ActivityPageList == null || ActivityPageList.Count == 0)
        return pages;

      int totalPages = ActivityPageList.Count;
      int maxVisibleButtons = 5;

      // If we have fewer pages than our max visible buttons, show all pages
      if (totalPages <= maxVisibleButtons)
      {
        foreach (var page in ActivityPageList)
          pages.Add(page);

        return pages;
      }

      // Calculate start and end page numbers around current page
      int startPage = Math.Max(CurrentPage - 2, 1); // Try to show 2 pages before current
      int endPage = Math.Min(startPage + maxVisibleButtons - 1, totalPages);

      // Adjust if we're near the end
      if (endPage - startPage + 1 < maxVisibleButtons)
        startPage = Math.Max(endPage - maxVisibleButtons + 1, 1);

      // Add first page and ellipsis if needed
      if (startPage > 1)
      {
        pages.Add(ActivityPageList.First());

        if (startPage > 2)
          pages.Add(new ActivityPages { IsEllipsis = true });
      }

      // Add visible pages
      for (int i = startPage - 1; i < endPage; i++)
      {
        // Index i holds page i+1, because CreateActivityPages adds the pages in order starting at
        // 1.
        if (i < ActivityPageList.Count)
          pages.Add(ActivityPageList[i]);
      }

      // Add last page and ellipsis if needed
      if (endPage < totalPages)
      {
        if (endPage < totalPages - 1)
          pages.Add(new ActivityPages { IsEllipsis = true });

        pages.Add(ActivityPageList.Last());
      }
      return pages;
    }
  }


  public void AddActivityPage(ActivityPages Activity)
  {
    ActivityPageList.Add(Activity);
    OnPropertyChanged(nameof(ActivityPageList));
    OnPropertyChanged(nameof(ShowPagination));
  }


  /// <summary>
  /// A change saves the setting at once. When results exist, it rebuilds the pages and reloads from
  /// page 1 without awaiting the load.
  /// </summary>
  public int PageSize {
    get { return _pageSize; }
    set
    {
      if (_pageSize == value)
        return;
      _pageSize = value;
      OnPropertyChanged(nameof(PageSize));
      OnPropertyChanged(nameof(ResultsSummary));
      OnPropertyChanged(nameof(ShowPagination));

      SettingsModel._PelbevanSet.PageSize= value;
      PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);

      if (TotalInvoices > 0)
      {
        CreateActivityPages();
        CurrentPage = 1;
        LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
      }
    }
  }

  /// <summary>
  /// Example with page size 25 and 60 invoices: page 2 allows next (50 &lt; 60), page 3 does not
  /// (75 ≥ 60). With paging off it is always false.
  /// </summary>
  public bool CanNext => PageSize > 0 && CurrentPage * PageSize < TotalInvoices;

  public bool CanPrevious => CurrentPage > 1;


  public bool ShowPagination => PageSize > 0 && TotalInvoices > 0 && (ActivityPageList?.Count ?? 0) > 0;

  /// <summary>
  /// Example: page 3 of size 25 with 53 invoices shows 51 - 53. With paging off it shows 1 up to
  /// the total, and with no results it shows 0 - 0.
  /// </summary>
  public int ResultsStart => TotalInvoices == 0 ? 0 : PageSize == 0 ? 1 : (CurrentPage - 1) * PageSize + 1;

  public int ResultsEnd => PageSize == 0 ? TotalInvoices : Math.Min(CurrentPage * PageSize, TotalInvoices);

  public string ResultsSummary => $"Results: {ResultsStart} - {ResultsEnd} of {TotalInvoices}";



  /// <summary>
  /// The toolkit generates LoadNextPagesCommand from this method, and NextPageCommand calls it as
  /// well.
  /// </summary>
  [RelayCommand]
  private async Task LoadNextPages()
  {
    if (!CanNext)
      return;
    CurrentPage++;
    await LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
    OnPropertyChanged(nameof(VisibleActivityPages));
    VisibleActivityPages.ToList().ForEach(page =>
    {
      if (page.pageNo == CurrentPage)
        page.isSelected = true;
      else
        page.isSelected = false;
    });
  }


  [RelayCommand]
  private async Task LoadPreviousPage()
  {
    if (!CanPrevious)
      return;
    CurrentPage--;
    await LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
    OnPropertyChanged(nameof(VisibleActivityPages));
    VisibleActivityPages.ToList().ForEach(page =>
    {
      if (page.pageNo == CurrentPage)
        page.isSelected = true;
      else
        page.isSelected = false;
    });
  }


  // Search Invoice
  private async Task SearchInvoiceFun(object obj)
  {
    // Resets to page 1 and runs the count, the page load and the SQL sums together. In merged
    // archive mode the SQL sums are skipped and the footer is recomputed from the loaded rows once
    // all three tasks finish.
    Slno = 1;
    CurrentPage = 1;
    var countTask = GetTotalInvoiceCountFromDB();
    var invoiceTask = LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
    var sumTask = UseArchivedInvoiceSources
        ? Task.CompletedTask
        : PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);

    await Task.WhenAll(countTask, invoiceTask, sumTask);

    // Apply result
    this.TotalInvoices = await countTask;
    CreateActivityPages();

    if (UseArchivedInvoiceSources)
      RecalculateFooterTotalsFromLoadedInvoiceList();

    inputChange();
    InputChangeCalculation();

    OnPropertyChanged(nameof(VisibleActivityPages));
    VisibleActivityPages.ToList().ForEach(page =>
    {
      if (page.pageNo == CurrentPage)
        page.isSelected = true;
      else
        page.isSelected = false;
    });
  }


  /// <summary>
  /// Clears and rebuilds the page list from TotalInvoices. With paging off, a single page spans
  /// every invoice, or no page at all when there are none.
  /// </summary>
  private void CreateActivityPages()
  {
    ActivityPageList?.Clear();
    OnPropertyChanged(nameof(ShowPagination));
    if (PageSize == 0)
    {
      if (this.TotalInvoices > 0)
        this.AddActivityPage(new ActivityPages { fromItem = 0, toItem = this.TotalInvoices, pageNo = 1 });
    }
    else
    {
      // Example: 53 invoices at 25 per page give 3 pages covering 0–25, 25–50 and 50–53.
      int totalPages = (int)Math.Ceiling((double)this.TotalInvoices / this.PageSize);
      for (int i = 0; i < totalPages; i++)
      {
        int fromItem = i * this.PageSize;
        int toItem = Math.Min(fromItem + this.PageSize, this.TotalInvoices);
        this.AddActivityPage(new ActivityPages { fromItem = fromItem, toItem = toItem, pageNo = i + 1 });
      }
    }
    OnPropertyChanged(nameof(ShowPagination));
  }

    private async Task<int> GetTotalInvoiceCountFromDB()
  {
    return await GetTotalInvoiceCountFromDBImpl();
  }


        private async Task<int> GetTotalInvoiceCountFromDBImpl()
        {
            // Merged archive mode uses the helper's own count across the selected databases and
            // skips all of the SQL built below.
            if (UseArchivedInvoiceSources)
            {
                return await PelbeVanInvoiceReportHelper.GetMergedInvoiceReportRowCount(this);
            }

            (string fromDate, string fromTime, string toTime) = PelbeVanInvoiceReportHelper.GetReportDateTimeBounds(this.DateFrom, this.DateTo, this.TimeFrom, this.TimeTo, invoiceSource: this.Table, tableAlias: "");
            // The helper builds both the date-time bounds used by the order-date branch and the
            // full predicate used by the Date branch, for the current table and with no alias.
            string predicate = PelbeVanInvoiceReportHelper.GetReportDateTimePredicate(this.DateFrom, this.DateTo, this.TimeFrom, this.TimeTo, invoiceSource: this.Table, tableAlias: "");
            string returnFilter = this.ReturnReport ? " AND invoicetype = 'Return' " : string.Empty;
            string disableInvoice = this.DisableInvoice ? " AND `BillStatus` = 'Disable' " : " AND `BillStatus` != 'Disable' ";
            string closingFilter = string.Empty;
            // In closing mode the Ref column picks the bills. With All ticked, every listed
            // closing time is used; otherwise only the ticked ones. Values are escaped with the
            // connector's EscapeString.
            if (this.SkipDateFilterForClosing)
            {
                if (this.ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime == "All"))
                {
                    var refs = this.ClosingTimeList.Where(x => x.ClosingTime != "All").Select(x => $"'{MySqlConnector.MySqlHelper.EscapeString(x.ClosingTime)}'");
                    closingFilter = string.Join(", ", refs);
                }
                else if (this.ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime != "ClosingTime"))
                {
                    var refs = this.ClosingTimeList.Where(x => x.IsSelect).Select(x => $"'{MySqlConnector.MySqlHelper.EscapeString(x.ClosingTime)}'");
                    closingFilter = string.Join(", ", refs);
                }
                // else if nothing is selected -> closingFilter stays empty, so the count is 0
                else if (!this.ClosingTimeList.Any(x => x.IsSelect))
                {
                    closingFilter = string.Empty;
                }
            }
            // The Ref filter and closing mode exclude each other, because in closing mode the Ref
            // list above already selects the bills.
            string additionalFilter = this.SkipDateFilterForClosing ? string.Empty : GetRefSqlFilter(string.Empty);
            var billModeFilter = GetBillModeSqlFilter(string.Empty);
            // With an empty alias the bill-mode fragment starts with a bare dot before
            // `invoicetype`. These replacements leave a plain column name.
            if (!string.IsNullOrEmpty(billModeFilter))
                billModeFilter = billModeFilter.Replace("s.`invoicetype`", "`invoicetype`").Replace(".`invoicetype`", "`invoicetype`");
            // The date method decides the query shape. Date queries the table alone, so the
            // order-type and edited filters use the unaliased or EXISTS form. Other methods join
            // moredetails as m under the table alias s.
            var orderTypeFilter = GetOrderTypeSqlFilter(DateMethod == "Date" || string.IsNullOrEmpty(DateMethod) ? "" : "s", "m", DateMethod == "Date" || string.IsNullOrEmpty(DateMethod));
            var editedInvoiceFilter = GetEditedInvoiceSqlFilter(DateMethod == "Date" || string.IsNullOrEmpty(DateMethod) ? "" : "s");
            string whereFilter; string countSQL;
            if (this.SkipDateFilterForClosing)
            {
                // With no closing reference selected, the clause becomes 1 = 0, so the count is 0.
                string refClause = string.IsNullOrWhiteSpace(closingFilter) ? " 1 = 0 " : " `Ref` IN (" + closingFilter + ") ";
                whereFilter = $" {refClause} {returnFilter} {disableInvoice} {billModeFilter} {orderTypeFilter} {editedInvoiceFilter} ";
            }
            else if (DateMethod == "Date" || string.IsNullOrEmpty(DateMethod))
                whereFilter = $" {predicate} {returnFilter} {disableInvoice} {billModeFilter} {additionalFilter} {orderTypeFilter} {editedInvoiceFilter} ";
            else
                whereFilter = $" ((CASE WHEN JSON_VALID(m.`MoreDetails`) THEN DATE_FORMAT(m.`MoreDetails`->>'$.Orderx.OrderDate', '%Y-%m-%d')\r\nELSE null END) BETWEEN '{fromTime}' AND '{toTime}') {returnFilter} {disableInvoice} {billModeFilter} {additionalFilter} {orderTypeFilter} {editedInvoiceFilter} ";
            // Counting grouped InvoiceNo values counts invoices, not lines. The join variant also
            // matches moredetails on the table and the invoice's mode.
            if ((DateMethod == "Date" || string.IsNullOrEmpty(DateMethod)))
                countSQL = $"SELECT COUNT(*) FROM (SELECT InvoiceNo FROM {Table} WHERE {whereFilter} GROUP BY InvoiceNo)x;";
            else
                countSQL = $"SELECT COUNT(*) FROM (SELECT s.InvoiceNo FROM {Table} s LEFT JOIN moredetails m ON s.InvoiceNo = m.RefNo AND m.`Table` = '{Table}' AND m.`mode` = s.`invoicetype` WHERE {whereFilter} GROUP BY s.InvoiceNo)x;";
            return System.Convert.ToInt32(await PelbeVanDb.MySQLStringAsync(countSQL));
        }


        /// <summary>
        /// Loads one page, or everything for 0, through the normal or the merged helper path. It
        /// then recomputes the merged footer totals, clears the filtered-view cache, resets the
        /// right-side table to all items of the view, and refreshes the bindings.
        /// </summary>
        public async Task LoadInvoiceReport(int page = 0)
        {
            if (UseArchivedInvoiceSources)
                await PelbeVanInvoiceReportHelper.LoadInvoiceReportWithArchivedSources(this, page);
            else
                await PelbeVanInvoiceReportHelper.LoadInvoiceReport(this, page);
            if (UseArchivedInvoiceSources)
                RecalculateFooterTotalsFromLoadedInvoiceList();
            InvalidateInvoiceReportMainCache();
            LoadRightSideList(string.Empty);
            inputChange();
            IsLoading = false;
            OnPropertyChanged(nameof(TotalCashAmount));
        }


        public void AddInvoiceReport(InvoiceReportSingle reportSingle, bool _reloadUi = true)
        {
            // Add a shallow copy to prevent cross-invoice property contamination.
            InvoiceReportList.Add(reportSingle.ShallowCopy());
            // Passing false lets a caller add many rows and refresh the grid only once.
            if (_reloadUi)
                ReloadInvoiceReportUI();
        }


        /// <summary>
        /// Swaps in a new collection instead of adding row by row, so the grid rebinds once.
        /// </summary>
        public void BulkLoadInvoiceReport(List<InvoiceReportSingle> items)
        {
            InvoiceReportList = new ObservableCollection<InvoiceReportSingle>(items);
            OnPropertyChanged(nameof(InvoiceReportList));
            ReloadInvoiceReportUI();
        }


        public void ReloadInvoiceReportUI()
        {
            OnPropertyChanged(nameof(InvoiceReportMain));
            OnPropertyChanged(nameof(InvoiceReportMainCount));
        }


        /// <summary>
        /// Re-raises pager, list, view and right-table bindings after a load or filter change. None
        /// of these values change here.
        /// </summary>
        public void inputChange()
        {
            OnPropertyChanged(nameof(CanNext));
            OnPropertyChanged(nameof(CanPrevious));
            OnPropertyChanged(nameof(TotalInvoices));
            OnPropertyChanged(nameof(InvoiceReportList));
            OnPropertyChanged(nameof(InvoiceReportMain));
            OnPropertyChanged(nameof(InvoiceReportMainCount));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(RightSideTable));
            OnPropertyChanged(nameof(CurrentPage));
        }

        /// <summary>
        /// Re-raises the footer bindings, including the derived GrandTotal, TotalWithTax and
        /// TotalInoviceAmount.
        /// </summary>
        public void InputChangeCalculation()
        {
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(TotalSum));
            OnPropertyChanged(nameof(TotalTaxAmt));
            OnPropertyChanged(nameof(TotalWithTax));
            OnPropertyChanged(nameof(TotalAgentCommision));
            OnPropertyChanged(nameof(TotalCashAmount));
            OnPropertyChanged(nameof(TotalUPIAmount));
            OnPropertyChanged(nameof(TotalBankAmount));
            OnPropertyChanged(nameof(TotalDueAmount));
            OnPropertyChanged(nameof(TotalCardAmount));
            OnPropertyChanged(nameof(TotalWalletAmount));
            OnPropertyChanged(nameof(TotalAddedWalletAmount));
            OnPropertyChanged(nameof(SubTotalSum));
            OnPropertyChanged(nameof(TotalDiscount));
            OnPropertyChanged(nameof(TotalRoundOff));
            OnPropertyChanged(nameof(ReturnTotalSum));
            OnPropertyChanged(nameof(TotalAdvance));
            OnPropertyChanged(nameof(TotalShipping));
            OnPropertyChanged(nameof(TotalInoviceAmount));
        }


        /// <summary>
        /// Joins every digit of the number into one integer for sorting. "INV-0042" gives 42,
        /// "A1B2" gives 12, and no digits or an overflow gives 0.
        /// </summary>
        private int ExtractNumber(string invoiceNo)
        {
            if (string.IsNullOrEmpty(invoiceNo)) return 0;
            var numberStr = new string(invoiceNo.Where(char.IsDigit).ToArray());
            return int.TryParse(numberStr, out var number) ? number : 0;
        }


        public InvoiceReportSingle InvoiceSelected
        {
            // Never returns null: a blank row is created on the first read.
            get => _InvoiceSelected ?? (_InvoiceSelected = new InvoiceReportSingle());
            set
            {
                if (ReferenceEquals(_InvoiceSelected, value)) return;
                _InvoiceSelected = value;
                OnPropertyChanged(nameof(InvoiceSelected));
            }
        }


        /// <summary>
        /// Reading this builds the filtered view if it is not cached yet.
        /// </summary>
        public int InvoiceReportMainCount => InvoiceReportMain.Count();


		/// <summary>
		/// Recomputes footer totals from <see cref="InvoiceReportMain"/> (same filters as the grid).
		/// Use when client-side filters change without a server round-trip.
		/// </summary>
		public void RecalculateFooterTotalsFromFilteredList()
		{
			// Unlike the merged-mode recalculation, this works on the filtered view and treats
			// returns by their absolute value. That way a return lowers sum, tax and discount
			// whatever sign it is stored with.
			var rows = InvoiceReportMain.ToList();
			double sum = 0, tax = 0, agentComm = 0, cash = 0, upi = 0, bank = 0, due = 0, card = 0, wallet = 0, wallextra = 0;
			double discount = 0, returnSum = 0;
			double invoiceAmountTotal = 0;

			foreach (var r in rows)
			{
				var liveAmount = r.InoviceTotalAmount;
				// Per-row adjustments (round-off, card fee, shipping and packing, less discount),
				// added up so the subtotal can exclude them.
				var invoiceAmount = (r.InvMoreDetails?.Shipmentx?.roundoff).GetValueOrDefault()
				                    + (r.InvMoreDetails?.Shipmentx?.cardFeeAmt).GetValueOrDefault()
				                    + (r.InvMoreDetails?.Shipmentx?.ShipmentCharge).GetValueOrDefault()
				                    + (r.InvMoreDetails?.Orderx?.PackingCharge).GetValueOrDefault()
				                    - (r.InvMoreDetails?.Orderx?.TotalDiscount).GetValueOrDefault();

				// A row is a return when either Mode or InvoiceType is Return, in any case. A
				// return of -50 or of 50 both lower the sum and the return total by 50.
				var isReturnBill = string.Equals(r.Mode, "Return", StringComparison.OrdinalIgnoreCase)
				                   || string.Equals(r.InvoiceType, "Return", StringComparison.OrdinalIgnoreCase);
				if (isReturnBill)
				{
					var absReturn = Math.Abs(liveAmount);
					sum -= absReturn;
					invoiceAmountTotal -= invoiceAmount;
					returnSum -= absReturn;
					tax -= Math.Abs(r.Taxamd);
					discount -= Math.Abs(r.Discount);
				}
				else
				{
					sum += liveAmount;
					invoiceAmountTotal += invoiceAmount;
					tax += r.Taxamd;
					discount += r.Discount;
				}
				// Agent commission prefers the shipment value and falls back to the row's
				// AgentCommission when that value is zero.
				var ac = r.InvMoreDetails?.Shipmentx?.AgentCom ?? 0;
				if (ac == 0 && r.AgentCommission > 0) ac = r.AgentCommission;
				agentComm += ac;

				var pay = r.InvMoreDetails?.PayX;
				if (isReturnBill)
				{
					if (pay?.toWallet == true)
						wallextra += Math.Abs(liveAmount);
					else
					{
						var rc = pay?.CashSalesAmount ?? 0;
						if (rc <= 0) rc = Math.Abs(liveAmount);
						cash -= rc;
					}
				}
				else if (pay is not null)
				{
					cash += pay.CashSalesAmount;
					upi += pay.TUPI;
					bank += pay.TBank;
					due += pay.TDue;
					card += pay.TCard;
					wallet += pay.TWallet;
					if (pay.toWallet && (pay.TPaid > pay.invTotal))
						wallextra += (pay.TPaid - (pay.invTotal > 0 ? pay.invTotal : liveAmount));
				}
			}

			TotalSum = sum;
			TotalTaxAmt = tax;
			// Example: a sum of 236 with adjustments of 10.8 and tax of 36 gives a subtotal of
			// 189.2.
			SubTotalSum = sum - invoiceAmountTotal - tax;
			TotalDiscount = discount;
			TotalAgentCommision = agentComm;
			TotalCashAmount = cash;
			TotalUPIAmount = upi;
			TotalBankAmount = bank;
			TotalDueAmount = due;
			TotalCardAmount = card;
			TotalWalletAmount = wallet;
			TotalAddedWalletAmount = wallextra;
			TotalRoundOff = 0d;
			TotalAdvance = 0.0;
			TotalShipping = 0.0;
			TotalPayLater = 0.0;
			ReturnTotalSum = returnSum;

			RaiseFooterTotalsPropertyChanged();
		}


		private void RaiseFooterTotalsPropertyChanged()
		{
			OnPropertyChanged(nameof(GrandTotal));
			OnPropertyChanged(nameof(TotalSum));
			OnPropertyChanged(nameof(TotalTaxAmt));
			OnPropertyChanged(nameof(TotalWithTax));
			OnPropertyChanged(nameof(TotalAgentCommision));
			OnPropertyChanged(nameof(TotalCashAmount));
			OnPropertyChanged(nameof(TotalUPIAmount));
			OnPropertyChanged(nameof(TotalBankAmount));
			OnPropertyChanged(nameof(TotalDueAmount));
			OnPropertyChanged(nameof(TotalCardAmount));
			OnPropertyChanged(nameof(TotalWalletAmount));
			OnPropertyChanged(nameof(TotalAddedWalletAmount));
			OnPropertyChanged(nameof(SubTotalSum));
			OnPropertyChanged(nameof(TotalDiscount));
			OnPropertyChanged(nameof(TotalRoundOff));
			OnPropertyChanged(nameof(ReturnTotalSum));
			OnPropertyChanged(nameof(TotalAdvance));
			OnPropertyChanged(nameof(TotalShipping));
			OnPropertyChanged(nameof(TotalPayLater));
			OnPropertyChanged(nameof(ShowPayLater));
			OnPropertyChanged(nameof(ShowPayCol3));
			OnPropertyChanged(nameof(TotalInoviceAmount));
			OnPropertyChanged(nameof(InvoiceReportMainCount));
		}


		public static TimeSpan ParseInvoiceTime(string timeStr)
		{
			// Blank input gives zero. "14:30:00" parses as a TimeSpan, "2:30 PM" falls through to
			// the date parsers and gives 14:30, and text nothing can read also gives zero.
			if (string.IsNullOrWhiteSpace(timeStr))
				return TimeSpan.Zero;

			var trimmed = timeStr.Trim();

			//  Try TimeSpan (main target)
			if (TimeSpan.TryParse(trimmed, CultureInfo.InvariantCulture, out var ts))
				return ts;

			// Try DateTime.TryParse (handles full format too)
			if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, out var dt1))
				return dt1.TimeOfDay;
			if (DateTime.TryParse(trimmed, CultureInfo.CurrentCulture, out var dt2))
				return dt2.TimeOfDay;


			return TimeSpan.Zero; // fallback
		}


        public IEnumerable<InvoiceReportSingle> InvoiceReportMain
        {
            get
            {
                // Returns the cached list until a filter property, a list change or an explicit
                // invalidation clears it.
                if (_invoiceReportMainCache != null)
                    return _invoiceReportMainCache;

                IEnumerable<InvoiceReportSingle> q = InvoiceReportList;

                  // Referrer and agent filters treat an empty value or All as no filter.
                  if (!string.IsNullOrEmpty(Referrer) && Referrer != "All")
                    q = q.Where(invoice => invoice.Referrer == Referrer);


				if (!string.IsNullOrEmpty(AgentId) && AgentId != "All")
                    q = q.Where(invoice => invoice.AgentId == AgentId);

                // The agent report keeps rows with no agent name, or with a booking agent set on
                // the order.
                if (AgentReport)
                {
                    q = q.Where(invoice => string.IsNullOrEmpty(invoice.AgentName) || (invoice.InvMoreDetails?.Orderx is not null && !string.IsNullOrEmpty(invoice.InvMoreDetails.Orderx.BookingAgent)));
                }

                if (!string.IsNullOrEmpty(OrderType) && OrderType != "all")
                    q = q.Where(MatchesOrderTypeFilter);

				// The VAT filter keeps invoices that have at least one item at exactly that tax
				// rate.
				if (!string.IsNullOrEmpty(VAT) && VAT != "All")
				{
					var vatValue = ZendeRixHelper.ToDouble(VAT);
					q = q.Where(invoice =>
						invoice.InvoiceItemList is not null &&
						invoice.InvoiceItemList.Any(item => item.Tax == vatValue));
				}

                // In the agent report the biller box holds an agent, matched on agent name or
                // booking agent. Elsewhere it matches the Biller field.
                if (!string.IsNullOrEmpty(BillerName))
                    q = AgentReport ? q.Where(invoice => (invoice.AgentName == BillerName) || (invoice.InvMoreDetails?.Orderx is not null && invoice.InvMoreDetails.Orderx.BookingAgent == BillerName)) : q.Where(invoice => invoice.Biller == BillerName);

                // The single-choice payment value matches PayX.ccc, with Due also accepting
                // Credit. Rows without payment details drop out.
                if (!string.IsNullOrEmpty(PaymentMethod) && PaymentMethod.ToLower() != "all")
                    q = PaymentMethod == "Due" ? q.Where(invoice => invoice.InvMoreDetails?.PayX is not null && (invoice.InvMoreDetails.PayX.ccc == "Credit" || invoice.InvMoreDetails.PayX.ccc == "Due")) : q.Where(invoice => invoice.InvMoreDetails?.PayX is not null && invoice.InvMoreDetails.PayX.ccc == PaymentMethod);

                // The multi-select payment filter applies on top of the single choice, unless its
                // All entry is ticked.
                if (!IsAllPaymentMethods)
                    q = q.Where(invoice => invoice.InvMoreDetails?.PayX is not null && MatchesPaymentMethod(invoice.InvMoreDetails.PayX.ccc));

				// The floor and customer filters compare exact values, with all (any case) or
				// empty meaning no floor filter.
				if (!string.IsNullOrEmpty(Floor) && Floor.ToLower() != "all")
                    q = q.Where(invoice => invoice.InvMoreDetails?.Orderx is not null && invoice.InvMoreDetails.Orderx.Flr == Floor);

                if (!string.IsNullOrEmpty(Customer))
                    q = q.Where(invoice => invoice.Customer == Customer);

                // The split switch keeps only orders that carry a split invoice number.
                if (SplitInvoice)
                    q = q.Where(invoice => invoice.InvMoreDetails?.Orderx is not null && !string.IsNullOrEmpty(invoice.InvMoreDetails.Orderx.SplitInvno));

                // The search is case-insensitive and matches KOT number, invoice number, customer,
                // shipment details or any item description.
                if (!string.IsNullOrEmpty(SearchKey))
                {
                    var sk = SearchKey.ToLower();
                    q = q.Where(invoice =>
                        (invoice.InvMoreDetails?.Orderx?.KotNo is not null && invoice.InvMoreDetails.Orderx.KotNo.ToLower().Contains(sk)) ||
                        invoice.InvoiceNo.ToLower().Contains(sk) ||
                        (invoice.Customer is not null && invoice.Customer.ToLower().Contains(sk)) ||
                        (invoice.InvMoreDetails?.Shipmentx?.ShipmentDetails is not null && invoice.InvMoreDetails.Shipmentx.ShipmentDetails.ToLower().Contains(sk)) ||
                        (invoice.InvoiceItemList is not null && invoice.InvoiceItemList.Any(item => item.moreDetails?.descri is not null && item.moreDetails.descri.ToLower().Contains(sk)))
                    );
                }

                if (AgentReport)
                {
                    q = q.Where(x => x.Table == Table);
                }

                // Either only disabled bills or only live ones are kept, never both.
                q = DisableInvoice ? q.Where(invoice => invoice.BillStatus == "Disable") : q.Where(invoice => invoice.BillStatus != "Disable");
                // Closing mode keeps the ticked closing references, or any non-empty reference
                // when none is ticked. With closing mode off and allshow false, only bills without
                // a reference remain. With allshow true the reference is ignored.
                if (ReportByClosing && !allshow)
                {
                    var selectedClosings = GetSelectedClosingTimes();
                    if (selectedClosings.Count > 0)
                        q = q.Where(invoice => selectedClosings.Contains(invoice.Referrence));
                    else
                        q = q.Where(invoice => !string.IsNullOrEmpty(invoice.Referrence));
                }
                else if (!ReportByClosing && !allshow)
                    q = q.Where(invoice => string.IsNullOrEmpty(invoice.Referrence));

                // The mode filter compares Mode exactly against BillModes unless it is All.
                if(BillModes != "All")
                    q = q.Where(invoice => invoice.Mode == BillModes);

                // Only users with the edited-invoice right get the edited-only filter.
                if (ShowEditedInvoices && CanViewEditedInvoices)
                    q = q.Where(invoice => IsEditedInvoiceByHistory(invoice.InvMoreDetails));

                // sorting

                var list = invoiceAsc ? q.OrderBy(invoice => ExtractNumber(invoice.InvoiceNo)).ToList() : q.OrderByDescending(invoice => invoice.InvoiceDate).ThenByDescending(invoice => ParseInvoiceTime(invoice.Time)).ThenByDescending(invoice => ExtractNumber(invoice.InvoiceNo)).ToList();
                // Serial numbers continue across pages. Page 2 at 25 per page starts at 26, and
                // paging off starts at 1. The numbers are written into the row objects themselves.
                int i = PageSize * (CurrentPage - 1) == 0 ? 1 : (PageSize * (CurrentPage - 1)) + 1;
                foreach (var ls in list)
                    ls.Slno = i++;

                // The sorted list is stored as the cache, so repeated bindings reuse it and the
                // serial numbers stay stable.
                _invoiceReportMainCache = list;
                return list;
            }
        }

        
        /// <summary>
        /// Sum less tax.
        /// </summary>
        public double TotalWithTax => TotalSum - TotalTaxAmt;


        
        
        public Models.BillPaymentMethods PayRules => Models.Sealed.PelbevanPref._orgRules.Pay;

        public Models.StaffCommisionModel AgentCommRules => Models.Sealed.PelbevanPref._orgRules.AgentCommision;


        /// <summary>
        /// Footer payment columns follow the enabled payment methods. The third column also shows
        /// for active agent commission or any pay-later amount.
        /// </summary>
        public bool ShowPayCol1 =>     PayRules.Cash || PayRules.UPI;



        public bool ShowPayCol2 =>     PayRules.Card || PayRules.Bank;



        public bool ShowPayColWallet => PayRules.Wallet;



        /// <summary>
        /// Treats amounts under 0.0001 as zero, so rounding dust does not show the pay-later
        /// column.
        /// </summary>
        public bool ShowPayLater => Math.Abs(TotalPayLater) > 0.0001;


        public bool ShowPayCol3 =>     PayRules.Due || AgentCommRules.IsActive || ShowPayLater;




        public double TotalInoviceAmount => TotalSum;


        /// <summary>
        /// Rounded to the currency's decimal places and summed over the filtered view, so it
        /// follows client-side filters even when the SQL totals do not.
        /// </summary>
        public double GrandTotal => Math.Round(InvoiceReportMain.Sum(x => x.InoviceTotalAmount), Models.Sealed.PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        

        
        // Column Settings Dropdown
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                if (_isColumnSettingsOpen != value)
                {
                    _isColumnSettingsOpen = value;
                    OnPropertyChanged(nameof(IsColumnSettingsOpen));
                }
            }
        }


        /// <summary>
        /// A filter shows only when its feature is available and the user has not hidden it.
        /// OnPropertyChanged re-raises these flags.
        /// </summary>
        public bool FloorFilterShown => ShowFloor && IsFilterFloorVisible;


        public bool OrderTypeFilterShown => ShowOrderTypes && IsFilterOrderTypeVisible;


        /// <summary>Clear value when user hides filter via Column header only.</summary>
        private bool ShouldClearHiddenFilter(bool nowVisible) =>
            !nowVisible && !_isLoadingColumnVisibility;


        // Load column visibility from settings
        public void LoadColumnVisibility()
        {
            // Copies every saved switch under the loading flag, so no save or filter reset fires.
            // The finally block clears the flag even if loading throws.
            _isLoadingColumnVisibility = true;
            try
            {
                var s = InvoiceReportColumnVisibilityService.Load();
                IsSlNoVisible = s.IsSlNoVisible;
                IsInvoiceNoVisible = s.IsInvoiceNoVisible;
                IsOrderDateVisible = s.IsOrderDateVisible;
                IsInvoiceDateVisible = s.IsInvoiceDateVisible;
                IsTimeVisible = s.IsTimeVisible;
                IsCustomerVisible = s.IsCustomerVisible;
                IsBillerVisible = s.IsBillerVisible;
                IsAgentVisible = s.IsAgentVisible;
                IsSubTotalVisible = s.IsSubTotalVisible;
                IsDiscountVisible = s.IsDiscountVisible;
                IsTaxAmountVisible = s.IsTaxAmountVisible;
                IsRoundOffVisible = s.IsRoundOffVisible;
                IsFreightVisible = s.IsFreightVisible;
                IsAgentCommVisible = s.IsAgentCommVisible;
                IsPaymentModeVisible = s.IsPaymentModeVisible;
                IsAdvanceVisible = s.IsAdvanceVisible;
                IsCashVisible = s.IsCashVisible;
                IsUpiVisible = s.IsUpiVisible;
                IsCardVisible = s.IsCardVisible;
                IsDueVisible = s.IsDueVisible;
                IsWalletVisible = s.IsWalletVisible;
                IsGTotalVisible = s.IsGTotalVisible;
                IsFilterBillerVisible = s.IsFilterBillerVisible;
                IsFilterPaymentMethodVisible = s.IsFilterPaymentMethodVisible;
                IsFilterBillModeVisible = s.IsFilterBillModeVisible;
                IsFilterFloorVisible = s.IsFilterFloorVisible;
                IsFilterCustomerVisible = s.IsFilterCustomerVisible;
                IsFilterOrderTypeVisible = s.IsFilterOrderTypeVisible;
                IsFilterSearchVisible = s.IsFilterSearchVisible;
                IsFilterCostCentreVisible = s.IsFilterCostCentreVisible;
            }
            finally
            { _isLoadingColumnVisibility = false; }
        }


        // Save column visibility to settings
        public void SaveColumnVisibility()
        {
            // Writes every column and filter switch at once. It is called whenever any one switch
            // changes.
            var s = new InvoiceReportColumnVisibilitySettings
            {
                 IsSlNoVisible= IsSlNoVisible,
                 IsInvoiceNoVisible= IsInvoiceNoVisible,
                 IsOrderDateVisible= IsOrderDateVisible,
                IsInvoiceDateVisible= IsInvoiceDateVisible,
                IsTimeVisible= IsTimeVisible,
                IsCustomerVisible= IsCustomerVisible,
                 IsBillerVisible= IsBillerVisible,
                 IsAgentVisible = IsAgentVisible,
                 IsSubTotalVisible= IsSubTotalVisible,
                 IsDiscountVisible= IsDiscountVisible,
                IsTaxAmountVisible = IsTaxAmountVisible,
                IsRoundOffVisible= IsRoundOffVisible,
                 IsFreightVisible= IsFreightVisible,
                 IsAgentCommVisible= IsAgentCommVisible,
                IsPaymentModeVisible= IsPaymentModeVisible,
                 IsAdvanceVisible= IsAdvanceVisible,
                 IsCashVisible= IsCashVisible,
                 IsUpiVisible= IsUpiVisible,
                IsCardVisible = IsCardVisible,
                IsDueVisible = IsDueVisible,
                IsWalletVisible = IsWalletVisible,
                IsGTotalVisible = IsGTotalVisible,
                IsFilterBillerVisible = IsFilterBillerVisible,
                IsFilterPaymentMethodVisible = IsFilterPaymentMethodVisible,
                IsFilterBillModeVisible = IsFilterBillModeVisible,
                IsFilterFloorVisible = IsFilterFloorVisible,
                IsFilterCustomerVisible = IsFilterCustomerVisible,
                IsFilterOrderTypeVisible = IsFilterOrderTypeVisible,
                IsFilterSearchVisible = IsFilterSearchVisible,
                IsFilterCostCentreVisible = IsFilterCostCentreVisible
            };
            InvoiceReportColumnVisibilityService.Save(s);
        }

        /// <summary>
        /// Items shown beside the grid, rebuilt by LoadRightSideList in one of three groupings.
        /// </summary>
        public IEnumerable<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTable { get; set; }

        /// <summary>
        /// Turning this on turns the category grouping off, and the other setter does the same in
        /// reverse, so at most one grouping is active. Either change rebuilds the table.
        /// </summary>
        public bool allItemshow
        {
            get { return _allItemshow; }
            set
            {
                if (_allItemshow != value)
                {
                    _allItemshow = value;
                    OnPropertyChanged("allItemshow");
                    if (value && allItemshowDept)
                    {
                        _allItemshowDept = false;
                        OnPropertyChanged("allItemshowDept");
                    }
                    LoadRightSideList();
                }
            }
        }

        public bool allItemshowDept
        {
            get { return _allItemshowDept; }
            set
            {
                if (_allItemshowDept != value)
                {
                    _allItemshowDept = value;
                    OnPropertyChanged("allItemshowDept");
                    if (value && allItemshow)
                    {
                        _allItemshow = false;
                        OnPropertyChanged("allItemshow");
                    }
                    LoadRightSideList();
                }
            }
        }

        /// <summary>
        /// Collects the items of every invoice in the filtered view, or of one invoice number. It
        /// then groups them by category, by invoice, or merged across invoices.
        /// </summary>
        public void LoadRightSideList(string InvoiceNo = "")
        {
            List<InvoiceReportSingle.InvoiceItemSingleModel> rightSideTemp;
            if (string.IsNullOrEmpty(InvoiceNo))
            {
                rightSideTemp = InvoiceReportMain
              .SelectMany(invoice => invoice.InvoiceItemList).ToList();
            }
            else
            {
                rightSideTemp = InvoiceReportMain
            .Where(x => x.InvoiceNo == InvoiceNo)
            .SelectMany(invoice => invoice.InvoiceItemList)
            .ToList();
            }
            if (allItemshowDept)
            {
                // Category grouping puts a header row per category, with blank categories under
                // Uncategorized, and then that category's items merged by item id, name and
                // variant.
                var groupedByCategory = rightSideTemp.GroupBy(item =>
                string.IsNullOrWhiteSpace(item.Category) ? "Uncategorized" : item.Category)
                .OrderBy(g => g.Key);

                List<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTemp2 = new();
                foreach (var group in groupedByCategory)
                {
                    RightSideTemp2.Add(new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        ItemName = group.Key,
                        ItemId = "",
                        ItemQty = 0,
                        GTotal = 0,
                        Tax = 0,
                        Supplier = "",
                        Category = group.Key,
                        IsGroupHeader = true
                    });

                    // The merge key is the trimmed id, name and variant index, code and name.
                    // Quantities and totals are summed, and other fields come from the first line.
                    var mergedItems = group
                       .GroupBy(g => new {
                           ItemId = (g.ItemId ?? "").Trim(),
                           ItemName = g.ItemName ?? "",
                           VIdx = g.moreDetails?.VIdx ?? 0,
                           VCode = g.moreDetails?.VCode ?? "",
                           VName = g.moreDetails?.VName ?? ""
                       })
                .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
                {
                    Tax = g.First().Tax,
                    ItemId = g.Key.ItemId.ToString(),
                    GTotal = g.Sum(x => x.GTotal),
                    ItemName = g.First().ItemName,
                    ItemQty = g.Sum(x => x.ItemQty),
                    Supplier = g.First().Supplier,
                    Category = g.First().Category,
                    moreDetails = g.First().moreDetails,
                    IsGroupHeader = false
                })
                .OrderBy(item => item.ItemName)
                .ThenBy(item => item.moreDetails?.VName ?? "");
                    RightSideTemp2.AddRange(mergedItems);
                }
                RightSideTable = RightSideTemp2;
            }
            else if (allItemshow)
            {
                // Invoice grouping puts a header row per invoice number, then that invoice's items
                // merged by item and variant, sorted by name and variant name.
                var groupedByInvoice = rightSideTemp.GroupBy(item => item.InvoiceNo).OrderBy(g => g.Key);
                List<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTemp2 = new();
                foreach (var invGroup in groupedByInvoice)
                {
                    RightSideTemp2.Add(new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        ItemName = $"Invoice: {invGroup.Key}",
                        ItemId = "",
                        ItemQty = 0,
                        GTotal = 0,
                        Tax = 0,
                        Supplier = "",
                        InvoiceNo = invGroup.Key,
                        IsGroupHeader = true
                    });

                    var inv = invGroup.GroupBy(item => new
                    {
                        item.ItemId,
                        ItemName = item.ItemName ?? "",
                        VIdx = item.moreDetails?.VIdx ?? 0,
                        VCode = item.moreDetails?.VCode ?? "",
                        VName = item.moreDetails?.VName ?? ""
                    })
                    .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        Tax = g.First().Tax,
                        ItemId = g.First().ItemId,
                        GTotal = g.Sum(x => x.GTotal),
                        ItemName = g.First().ItemName,
                        ItemQty = g.Sum(x => x.ItemQty),
                        Supplier = g.First().Supplier,
                        Category = g.First().Category,
                        InvoiceNo = g.First().InvoiceNo,
                        moreDetails = g.First().moreDetails,
                        IsGroupHeader = false
                    })
                    .OrderBy(item => item.ItemName)
                    .ThenBy(item => item.moreDetails?.VName ?? "");
                    RightSideTemp2.AddRange(inv);
                }

                RightSideTable = RightSideTemp2;
            }
            else
            {
                // The default merges the same item and variant across all invoices into one line,
                // sorted by name and variant name.
                RightSideTable = rightSideTemp.GroupBy(item => new
                {
                    ItemId = (item.ItemId ?? "").Trim(),
                    ItemName = item.ItemName ?? "",
                    VIdx = item.moreDetails?.VIdx ?? 0,
                    VCode = item.moreDetails?.VCode ?? "",
                    VName = item.moreDetails?.VName ?? ""
                })
                .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
                {
                    Tax = g.First().Tax,
                    ItemId = g.Key.ItemId.ToString(),
                    GTotal = g.Sum(x => x.GTotal),
                    ItemName = g.First().ItemName,
                    ItemQty = g.Sum(x => x.ItemQty),
                    Supplier = g.First().Supplier,
                    Category = g.First().Category,
                    moreDetails = g.First().moreDetails,
                    IsGroupHeader = false
                })
                .OrderBy(item => item.ItemName)
                .ThenBy(item => item.moreDetails?.VName ?? "")
                .ToList();
            }
            OnPropertyChanged(nameof(RightSideTable));
        }


        public string DateMethod
        {
            get => _dateMethod;
            set
            {
                if (_dateMethod == value) return;
                _dateMethod = value;
                OnPropertyChanged(nameof(DateMethod));
            }
        }


        /// <summary>
        /// In closing mode a range change reloads the closing times for the new dates.
        /// </summary>
        public DateTime DateFrom
        {
            get => _dateFrom;
            set
            {
                if (_dateFrom == value) return;
                _dateFrom = value;
                OnPropertyChanged(nameof(DateFrom));
                if (ReportByClosing)
                    LoadClosingTimes();
            }
        }


        public DateTime DateTo
        {
            get => _dateTo;
            set
            {
                if (_dateTo == value) return;
                _dateTo = value;
                OnPropertyChanged(nameof(DateTo));
                if (ReportByClosing)
                    LoadClosingTimes();
            }
        }


        public DateTime? TimeFrom
        {
            get => _timeFrom;
            set
            {
                if (_timeFrom == value) return;
                _timeFrom = value;
                OnPropertyChanged(nameof(TimeFrom));
            }
        }


        public DateTime? TimeTo
        {
            get => _timeTo;
            set
            {
                if (_timeTo == value) return;
                _timeTo = value;
                OnPropertyChanged(nameof(TimeTo));
            }
        }


        public string Department
        {
            get => _department;
            set
            {
                if (_department == value) return;
                _department = value;
                OnPropertyChanged(nameof(Department));
            }
        }


        public string Category
        {
            get => _category;
            set
            {
                if (_category == value) return;
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }


        public string SubCategory
        {
            get => _subCategory;
            set
            {
                if (_subCategory == value) return;
                _subCategory = value;
                OnPropertyChanged(nameof(SubCategory));
            }
        }


        public string Supplier
        {
            get => _supplier;
            set
            {
                if (_supplier == value) return;
                _supplier = value;
                OnPropertyChanged(nameof(Supplier));
            }
        }


        public string AgentId
        {
            get => _agentId;
            set
            {
                if (_agentId == value) return;
                _agentId = value;
                OnPropertyChanged(nameof(AgentId));
            }
        }


        public string Referrer
        {
            get => _referrer;
            set
            {
                if (_referrer == value) return;
                _referrer = value;
                OnPropertyChanged(nameof(Referrer));
            }
        }


        /// <summary>
        /// Clearing the search text also clears the selected customer and the customer filter
        /// values.
        /// </summary>
        public string CustomerSearchKey
        {
            get => _customerSearchKey;
            set
            {
                if (_customerSearchKey == value) return;
                _customerSearchKey = value;
                OnPropertyChanged(nameof(CustomerSearchKey));
                if (string.IsNullOrEmpty(value))
                {
                    SelectCustomer = null;
                    Customer = "";
                    CustomerId = "";
                    CustomerName = "";
                }
            }
        }


        public string Table
        {
            get => _table;
            set
            {
                if (_table == value) return;
                _table = value;
                OnPropertyChanged(nameof(Table));
            }
        }


        public string ReportTitle
        {
            get => _reportTitle;
            set
            {
                if (_reportTitle == value) return;
                _reportTitle = value;
                OnPropertyChanged(nameof(ReportTitle));
            }
        }


        public string TaxTextField
        {
            get => _taxTextField;
            set
            {
                if (_taxTextField == value) return;
                _taxTextField = value;
                OnPropertyChanged(nameof(TaxTextField));
            }
        }

        public string VAT
        {
            get => _vat;
            set
            {
                if (_vat == value) return;
                _vat = value;
                OnPropertyChanged(nameof(VAT));
            }
        }


        public bool IsEnableBiller
        {
            get => _isEnableBiller;
            set
            {
                if (_isEnableBiller == value) return;
                _isEnableBiller = value;
                OnPropertyChanged(nameof(IsEnableBiller));
            }
        }

        [DefaultValue("")]
        public string BillerName
        {
            get => _billerName;
            set
            {
                if (_billerName == value) return;
                _billerName = value;
                OnPropertyChanged(nameof(BillerName));
            }
        }


        public string PaymentMethod
        {
            get => _paymentMethod;
            set
            {
                if (_paymentMethod == value) return;
                _paymentMethod = value;
                OnPropertyChanged(nameof(PaymentMethod));
            }
        }


        public string PaymentMethodSerialized
        {
            get => _paymentMethodSerialized;
            set
            {
                if (_paymentMethodSerialized == value) return;
                _paymentMethodSerialized = value;
                OnPropertyChanged(nameof(PaymentMethodSerialized));
            }
        }


        [JsonIgnore]
        public ICommand PaymentMethodFilter => new ZendeRix.Models.RelayCommand<PaymentMethodFilterModel>(
            OnPaymentMethodFilterChanged, null);


        /// <summary>
        /// Ticking or unticking All copies its state to every method. All is then re-derived,
        /// ticked only when every other method is ticked. Example: Cash and UPI ticked gives the
        /// caption "Cash, UPI"; nothing ticked gives None.
        /// </summary>
        private void OnPaymentMethodFilterChanged(PaymentMethodFilterModel obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj.Value == "all")
            {
                PaymentMethodList.All(x => 
                {
                    x.IsSelect = obj.IsSelect;
                    return true;
                });

            }
            var selectedPaymentMethods = PaymentMethodList.Where(x => x.Value != "all" && x.IsSelect).ToList();
            // There are eight entries, so All counts as ticked when all seven real methods are
            // ticked.
            var isAllSelected = selectedPaymentMethods.Count == PaymentMethodList.Count - 1;
            PaymentMethodList.First(x => x.Value == "all").IsSelect = isAllSelected;
            PaymentMethodSerialized = isAllSelected
                ? "All"
                : (selectedPaymentMethods.Count == 0 ? "None" : string.Join(", ", selectedPaymentMethods.Select(x => x.Content)));
        }


        [JsonIgnore]
        public bool IsAllPaymentMethods => PaymentMethodList.First(x => x.Value == "all").IsSelect;


        /// <summary>
        /// A bill matches when any ticked method equals its code. The Due entry also accepts
        /// Credit.
        /// </summary>
        public bool MatchesPaymentMethod(string ccc)
        {
            if (this.IsAllPaymentMethods)
                return true;
            return PaymentMethodList.Any(x =>
                x.IsSelect && x.Value != "all" &&
                (x.Value == "Due" ? (ccc == "Credit" || ccc == "Due") : ccc == x.Value));
        }


        /// <summary>
        /// Builds an IN list on the payment code of a joined moredetails row aliased m. Due expands
        /// to Credit and Due. Nothing ticked gives a one-value list that matches none of the real
        /// codes.
        /// </summary>
        public string GetPaymentMethodSqlFilter()
        {
            if (this.IsAllPaymentMethods)
                return string.Empty;
            var values = PaymentMethodList
                .Where(x => x.IsSelect && x.Value != "all")
                .SelectMany(x => x.Value == "Due" ? new[] { "Credit", "Due" } : new[] { x.Value })
                .Select(v => "'" + (v ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'")
                .ToList();
            if (values.Count == 0)
                return " AND COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') IN ('__NONE__') ";
            return " AND COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') IN (" + string.Join(", ", values) + ") ";
        }


        public string Floor
        {
            get => _floor;
            set
            {
                if (_floor == value) return;
                _floor = value;
                OnPropertyChanged(nameof(Floor));
            }
        }


        /// <summary>
        /// Null clears the customer filter once; a repeated null returns early. A new customer is
        /// kept as a shallow copy, and reselecting one with the same id and name changes nothing.
        /// </summary>
        public CustomerModel? SelectCustomer
        {
            get => _selectCustomer;
            set
            {
                if (value == null)
                {
                    if (_selectCustomer == null) return;
                    _selectCustomer = null;
                    OnPropertyChanged(nameof(SelectCustomer));
                    Customer = "";
                    CustomerId = "";
                    CustomerName = "";
                    CustomerSearchKey = string.Empty;
                    OnPropertyChanged(nameof(Customer));
                    OnPropertyChanged(nameof(CustomerId));
                    OnPropertyChanged(nameof(CustomerName));
                    return;
                }

                var selectCustomerCopy = value.ShallowCopy();
                if (_selectCustomer != null && _selectCustomer.id == selectCustomerCopy.id && _selectCustomer.Name == selectCustomerCopy.Name) return;
                _selectCustomer = selectCustomerCopy;
                OnPropertyChanged(nameof(SelectCustomer));
                Customer = selectCustomerCopy.Name;
                CustomerName = selectCustomerCopy.Name;
                CustomerId = selectCustomerCopy.id;
                OnPropertyChanged(nameof(Customer));
                OnPropertyChanged(nameof(CustomerId));
                OnPropertyChanged(nameof(CustomerName));
            }
        }

        /// <summary>
        /// A key press in the search box clears the selected customer so a new one can be picked.
        /// </summary>
        public ICommand SearchKeyDownCommand => new RelayCommand(onSearchKeyDown);


        private void onSearchKeyDown(object e)
        {
            SelectCustomer = null;
        }


        public string Customer
        {
            get => _customer;
            set
            {
                if (_customer == value) return;
                _customer = value;
                OnPropertyChanged(nameof(Customer));
            }
        }


        public string CustomerId
        {
            get => _customerId;
            set
            {
                if (_customerId == value) return;
                _customerId = value;
                OnPropertyChanged(nameof(CustomerId));
            }
        }


        /// <summary>
        /// The order type is filtered client-side, so a change refreshes the grid at once without a
        /// reload.
        /// </summary>
        public string OrderType
        {
            get => _orderType;
            set
            {
                if (_orderType == value) return;
                _orderType = value;
                OnPropertyChanged(nameof(OrderType));
                this.ReloadInvoiceReportUI();
                inputChange();
            }
        }


        public List<StringContentStringValueModel> OrderTypesList
        {
            get => _orderTypesList;
            set
            {
                if (ReferenceEquals(_orderTypesList, value)) return;
                _orderTypesList = value ?? new List<StringContentStringValueModel>();
                OnPropertyChanged(nameof(OrderTypesList));
            }
        }


        /// <summary>
        /// Builds All, then every POS order type (display name shown, key stored), then each
        /// enabled e-commerce source.
        /// </summary>
        private void BuildOrderTypesListFromPos()
        {
            var list = new List<StringContentStringValueModel>();
            list.Add(new StringContentStringValueModel { Content = "All", Value = "all" });
            var posList = PelbevanPref._orgRules?.POS?.OrderTypeList;
            if (posList != null)
            {
                foreach (var item in posList)
                {
                    list.Add(new StringContentStringValueModel
                    {
                        Content = item.DisplayName,
                        Value = item.Key
                    });
                }
            }
            var ecom = SettingsModel._PelbevanSet.ecom;
            if (ecom?.Swiggy == true)
                list.Add(new StringContentStringValueModel { Content = "Swiggy", Value = "Swiggy" });
            if (ecom?.Zomato == true)
                list.Add(new StringContentStringValueModel { Content = "Zomato", Value = "Zomato" });
            OrderTypesList = list;
        }


        private static bool HasEcomOrderTypes()
        {
            var ecom = SettingsModel._PelbevanSet.ecom;
            return ecom?.Swiggy == true || ecom?.Zomato == true;
        }


        private static bool IsEcomOrderType(string orderType)
        {
            return string.Equals(orderType, "Swiggy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(orderType, "Zomato", StringComparison.OrdinalIgnoreCase);
        }


        public string SearchKey
        {
            get => _searchKey;
            set
            {
                if (_searchKey == value) return;
                _searchKey = value;
                OnPropertyChanged(nameof(SearchKey));
            }
        }

        /// <summary>
        /// When true, closing references are ignored. When false, ReportByClosing decides between
        /// bills with a reference and bills without one.
        /// </summary>
        public bool allshow { get; set; }

        /// <summary>
        /// A plain auto-property, so setting it raises no change notification, and the
        /// filtered-view cache is not cleared by it.
        /// </summary>
        public bool ShowEditedInvoices { get; set; }

        public string ClosingTimeSerialized
        {
            get { return _closingTimeSerialized; }
            set
            {
                if (_closingTimeSerialized == value) return;
                _closingTimeSerialized = value;
                OnPropertyChanged("ClosingTimeSerialized");
            }
        }


        [JsonIgnore]
        public ICommand ClosingTimeFilter => new ZendeRix.Models.RelayCommand<ClosingTimeModel>(OnClosingTimeFilterChanged, null);

        /// <summary>
        /// Toggling All copies its state to every closing time, and toggling any other time unticks
        /// All. The caption is rebuilt afterwards.
        /// </summary>
        private async void OnClosingTimeFilterChanged(ClosingTimeModel obj)
        {
            if (obj == null) return;
            if (obj.ClosingTime == "All")
            {
                ClosingTimeList.All(x => { x.IsSelect = obj.IsSelect; return true; });
            }
            else
            {
                var allItem = ClosingTimeList.FirstOrDefault(x => x.ClosingTime == "All");
                if (allItem != null) allItem.IsSelect = false;
            }

            ClosingTimeSerialized = BuildClosingTimeSerialized();
            OnPropertyChanged(nameof(ClosingTimeSerialized));
        }


        /// <summary>
        /// Example: three times ticked without All gives the first time followed by "+2 more", and
        /// none ticked gives None.
        /// </summary>
        private string BuildClosingTimeSerialized()
        {
            if (ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime == "All"))
                return "All";

            var selected = ClosingTimeList.Where(x => x.IsSelect && x.ClosingTime != "All").ToList();
            if (selected.Count == 0)
                return "None";
            if (selected.Count == 1)
                return selected[0].ClosingTime;

            return $"{selected[0].ClosingTime} +{selected.Count - 1} more";
        }


        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''") ?? string.Empty;
        }


        /// <summary>
        /// Builds the Ref clause with the same rules as the client-side closing filter. Selected
        /// references are quoted and escaped, and the test for no reference accepts both empty and
        /// NULL.
        /// </summary>
        public string GetRefSqlFilter(string tableAlias = "s")
        {
            // Only sales_items carries a Ref (closing) column; estimate and orders have none.
            if (Table != "sales_items") return string.Empty;
            var refColumn = string.IsNullOrEmpty(tableAlias) ? "`Ref`" : $"{tableAlias}.`Ref`";
            if (ReportByClosing && !allshow)
            {
                var selected = GetSelectedClosingTimes();
                if (selected.Count > 0)
                {
                    var vals = string.Join(", ", selected.Select(x => $"'{EscapeSqlLiteral(x)}'"));
                    return $" AND {refColumn} IN ({vals}) ";
                }
                return $" AND {refColumn} != '' ";
            }

            if (!ReportByClosing && !allshow)
            {
                return $" AND ({refColumn} = '' OR {refColumn} IS NULL) ";
            }

            return string.Empty;
        }


        /// <summary>
        /// An invoice counts as edited when it has at least two history entries and the last two
        /// share the same mode. Example: Bill1 then Bill1 is edited, while Estimate then Bill1 is
        /// not.
        /// </summary>
        public static bool IsEditedInvoiceByHistory(InvMoreDetails? details)
        {
            var history = details?.Orderx?.History;
            if (history == null || history.Count <= 1)
                return false;

            return string.Equals(history[^1].mode, history[^2].mode, StringComparison.Ordinal);
        }


        [JsonIgnore]
        public bool CanViewEditedInvoices => PelbevanPref._accessLimit.sales.editedInvView;


        /// <summary>
        /// The SQL form of IsEditedInvoiceByHistory. It finds a valid moredetails JSON for this
        /// invoice and table, and with an alias also for the same mode, whose last two history
        /// modes are equal.
        /// </summary>
        public string GetEditedInvoiceSqlFilter(string tableAlias = "s")
        {
            if (!ShowEditedInvoices || !CanViewEditedInvoices)
                return string.Empty;

            var invoiceNoColumn = string.IsNullOrEmpty(tableAlias) ? "`InvoiceNo`" : $"{tableAlias}.`InvoiceNo`";
            var historyTypeFilter = string.IsNullOrEmpty(tableAlias) ? "" : $" AND md.`mode` = {tableAlias}.`invoicetype` ";

            // Use the same semantics as IsEditedInvoiceByHistory:
            // edited when at least 2 history entries exist and last two modes are equal.
            return $" AND EXISTS (SELECT 1 FROM moredetails md WHERE md.`RefNo` = {invoiceNoColumn} AND md.`Table` = '{EscapeSqlLiteral(Table)}'{historyTypeFilter} " +
                   "AND JSON_VALID(md.`MoreDetails`) " +
                   "AND COALESCE(JSON_LENGTH(md.`MoreDetails`->'$.Orderx.History'), 0) > 1 " +
                   "AND JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, CONCAT('$.Orderx.History[', JSON_LENGTH(md.`MoreDetails`->'$.Orderx.History') - 1, '].mode'))) = " +
                   "JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, CONCAT('$.Orderx.History[', JSON_LENGTH(md.`MoreDetails`->'$.Orderx.History') - 2, '].mode')))) ";
        }


        
        


        /// <summary>
        /// Properties whose change clears the cached filtered view. A new filter property has to be
        /// added here, or the grid keeps showing stale rows.
        /// </summary>
        private static readonly HashSet<string> _filterPropertyNames = new()
        {
            nameof(Referrer), nameof(AgentId), nameof(AgentReport), nameof(OrderType), nameof(VAT),
            nameof(BillerName), nameof(PaymentMethod), nameof(Floor), nameof(Customer), nameof(SplitInvoice),
            nameof(SearchKey), nameof(CostCentre), nameof(DisableInvoice),
            nameof(ReportByClosing), nameof(allshow), nameof(BillModes), nameof(invoiceAsc),
            nameof(ClosingTimeSerialized), nameof(ShowEditedInvoices), nameof(Table), nameof(PageSize),
            nameof(CurrentPage), nameof(DateFrom), nameof(DateTo), nameof(TimeFrom), nameof(TimeTo)
        };


        
        
        /// <summary>
        /// Keeps the results summary current whenever the page changes.
        /// </summary>
        partial void OnCurrentPageChanged(int value) => OnPropertyChanged(nameof(ResultsSummary));

        /// <summary>
        /// A new total changes both the summary and whether the pager shows.
        /// </summary>
        partial void OnTotalInvoicesChanged(int value)
        {
            OnPropertyChanged(nameof(ResultsSummary));
            OnPropertyChanged(nameof(ShowPagination));
        }


        /// <summary>
        /// Cost centre is not tested in InvoiceReportMain, so a change only re-raises the view
        /// bindings.
        /// </summary>
        partial void OnCostCentreChanged(string? value) => ReloadInvoiceReportUI();


        // When reporting by closing time is switched on, load the closing times
        partial void OnReportByClosingChanged(bool value)
        {
            if (value)
            {
                LoadClosingTimes();
            }
        }


        
        
        /// <summary>
        /// One pager button. fromItem and toItem are the 0-based row range, Start is the 1-based
        /// first row, and selection drives the colour. Ellipsis entries show "..." and keep pageNo
        /// 0.
        /// </summary>
        public class ActivityPages : INotifyPropertyChanged
        {
            private int _fromItem;
            private int _toItem;
            private bool _isSelected;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public int fromItem { get => _fromItem; set { if (_fromItem == value) return; _fromItem = value; OnPropertyChanged(); } }
            public int Start => fromItem + 1;
            public int toItem { get => _toItem; set { if (_toItem == value) return; _toItem = value; OnPropertyChanged(); } }
            public int pageNo { get; set; }
            public bool isSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); OnPropertyChanged(nameof(BackGroundColor)); } }
            public string BackGroundColor => isSelected ? "#0078D4" : "#F3F3F3";
            public bool IsEllipsis { get; set; } = false;
            public string DisplayText => IsEllipsis ? "..." : pageNo.ToString();
        }

        /// <summary>
        /// Static switch shared by every report instance. Turning it off disables the merged
        /// archive search everywhere.
        /// </summary>
        public static bool UseMergedArchivePicker { get; set; } = true;


        /// <summary>
        /// Default pinned slots: biller, payment and options for most reports, and customer,
        /// referrer and modes for estimates.
        /// </summary>
        private static readonly HashSet<string> DefaultPins = new() { "biller", "payment", "options" };

        private static readonly HashSet<string> DefaultEstimatePins = new() { "customer", "referrer", "modes" };


        private void AddFilterSlot(string key, string label)
        {
            FilterSlots.Add(new InvoiceFilterSlot { Key = key, Label = label });
        }

        /// <summary>
        /// Builds the filter panel's slots once and pins the defaults (customer, referrer and
        /// modes on estimates; biller, payment and options otherwise).
        /// </summary>
        private void InitFilterPanel()
        {
            // Built once per view model, so calling initialize again does not duplicate the slots.
            if (_filterPanelReady) return;
            _filterPanelReady = true;

            AddFilterSlot("biller", "Biller");
            AddFilterSlot("payment", "Payment method");
            AddFilterSlot("modes", "Bill mode");
            AddFilterSlot("floor", "Floor");
            AddFilterSlot("customer", "Customer");
            AddFilterSlot("referrer", "Referrer");
            AddFilterSlot("ordertype", "Order type");
            AddFilterSlot("search", "Search");
            AddFilterSlot("costcentre", "Cost centre");
            AddFilterSlot("options", "Options");

            // A slot is pinned only when it allows pinning and its key is in the defaults for this
            // report type.
            var pins = EstReport ? DefaultEstimatePins : DefaultPins;
            PinnedFilters.Clear();
            foreach (var slot in FilterSlots)
            {
                slot.IsPinned = slot.CanPin && pins.Contains(slot.Key);
                if (slot.IsPinned) PinnedFilters.Add(slot);
            }
        }

        public string BillModes
        {
            get => _billModes;
            set
            {
                if (_billModes == value) return;
                _billModes = value;
                OnPropertyChanged(nameof(BillModes));
            }
        }

        /// <summary>Lists invoices by ascending number instead of newest first.</summary>
        public bool invoiceAsc
        {
            get => _invoiceAsc;
            set
            {
                if (_invoiceAsc == value) return;
                _invoiceAsc = value;
                OnPropertyChanged(nameof(invoiceAsc));
            }
        }

        /// <summary>Shows the split-bill slips.</summary>
        public bool SplitInvoice
        {
            get => _splitInvoice;
            set
            {
                if (_splitInvoice == value) return;
                _splitInvoice = value;
                OnPropertyChanged(nameof(SplitInvoice));
            }
        }

        /// <summary>Shows the cancelled (disabled) bills instead of the live ones.</summary>
        public bool DisableInvoice
        {
            get => _disableInvoice;
            set
            {
                if (_disableInvoice == value) return;
                _disableInvoice = value;
                OnPropertyChanged(nameof(DisableInvoice));
            }
        }

        /// <summary>Reporting by closing: the closing references pick the bills, not the dates.</summary>
        public bool SkipDateFilterForClosing => ReportByClosing;

        /// <summary>The ticked closing times, the "All" entry left out.</summary>
        public List<string> GetSelectedClosingTimes()
            => ClosingTimeList.Where(x => x.IsSelect && x.ClosingTime != "All").Select(x => x.ClosingTime).ToList();

        /// <summary>
        /// Reloads the counter closing times (the close marks bills carry in Ref) that fall in the
        /// date range, "All" first and ticked.
        /// </summary>
        private async void LoadClosingTimes()
        {
            // Starts with a ticked All, adds every distinct non-empty closing stamp whose date
            // falls in the range, newest first and ticked, limited to the current branch, and
            // rebuilds the caption.
            try
            {
                var list = new List<ClosingTimeModel> { new ClosingTimeModel { ClosingTime = "All", IsSelect = true } };
                var p = new Dictionary<string, object?>
                {
                    ["@from"] = DateFrom.ToString("yyyy-MM-dd"),
                    ["@to"] = DateTo.ToString("yyyy-MM-dd")
                };
                // The dates are passed as parameters, and only the branch-scope clause is added to
                // the text.
                string sql = "SELECT DISTINCT `Status` FROM `opening` WHERE `Status` != '' " +
                             "AND DATE(`Status`) BETWEEN @from AND @to" + PelbeVanBranchScope.And("`outlet_id`") +
                             " ORDER BY `Status` DESC;";
                await foreach (var closing in PelbeVanDb.MySQLStreamAsync(sql, r => r.IsDBNull(0) ? "" : r.GetString(0), "", p))
                {
                    if (!string.IsNullOrEmpty(closing))
                        list.Add(new ClosingTimeModel { ClosingTime = closing, IsSelect = true });
                }
                // The visible list is replaced only after the query finishes, so a failure keeps
                // the previous times and only logs the message.
                ClosingTimeList.Clear();
                foreach (var c in list) ClosingTimeList.Add(c);
                ClosingTimeSerialized = BuildClosingTimeSerialized();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "LoadClosingTimes");
            }
        }


        /// <summary>
        /// The pay-later total decides both its own column and the third payment column.
        /// </summary>
        partial void OnTotalPayLaterChanged(double value)
        {
            OnPropertyChanged(nameof(ShowPayLater));
            OnPropertyChanged(nameof(ShowPayCol3));
        }


        partial void OnIsFilterBillerVisibleChanged(bool value)
        {
            // A locked default biller is kept even when its filter is hidden.
            if (ShouldClearHiddenFilter(value) && !IsEnableBiller)
            {
                BillerName = "";
            }
        }


        partial void OnIsFilterPaymentMethodVisibleChanged(bool value)
        {
            if (!ShouldClearHiddenFilter(value)) return;

            // Hiding the payment filter ticks All and runs the normal toggle handler, so the list
            // and caption reset together.
            var paymentMethodFilter = PaymentMethodList.First(x => x.Value == "all");
            paymentMethodFilter.IsSelect = true;
            OnPaymentMethodFilterChanged(paymentMethodFilter);
        }


        partial void OnIsFilterBillModeVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // With a default biller the granted bill modes stay as they are even when the
                // filter is hidden.
                if (PelbevanPref._accessLimit.sales.DefaultBiller) return;
                var billModeFilter = BillModeList.First(x => x.BillMode == "All");
                billModeFilter.IsSelect = true;
                OnBillmodeFilterChanged(billModeFilter);
            }
        }


        partial void OnIsFilterFloorVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // Hiding the floor filter clears it to empty, which InvoiceReportMain treats as no
                // floor filter.
                Floor = "";
            }
        }


        partial void OnIsFilterCustomerVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // Clearing the search text also clears the selected customer through the
                // CustomerSearchKey setter.
                CustomerSearchKey = "";
            }
        }


        partial void OnIsFilterOrderTypeVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // Hiding the order-type filter resets it to all, which also refreshes the grid
                // through the OrderType setter.
                OrderType = "all";
            }
        }


        partial void OnIsFilterSearchVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // Hiding the search box clears the search text so it no longer narrows the grid.
                SearchKey = "";
            }
        }


        partial void OnIsFilterCostCentreVisibleChanged(bool value)
        {
            if (ShouldClearHiddenFilter(value))
            {
                // Hiding the cost-centre filter clears it, and OnCostCentreChanged then refreshes
                // the grid.
                CostCentre = "";
            }
        }
}
