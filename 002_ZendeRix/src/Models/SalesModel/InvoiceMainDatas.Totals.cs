using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// The invoice's lines, parties and totals. Sold lines add to the total and returned lines
/// (isReturn) take away from it. A bill discount is one percentage applied to every line, so the
/// four ways of entering it (percentage, amount without tax, amount with tax, final amount) always
/// agree.
/// </summary>
public partial class InvoiceMainDatas
{
    private ObservableCollection<InvoiceData> _data;
    private ObservableCollection<InvoiceData> _dataTemp;
    private Customer _customerx;
    private OrderT _orderx;
    private Shipment _shipmentx;
    private SalesUiModel _ui;

    /// <summary>The lines of the invoice.</summary>
    public ObservableCollection<InvoiceData> Data
    {
        get => _data ??= new ObservableCollection<InvoiceData>();
        set { if (_data == value) return; _data = value; OnPropertyChanged(nameof(Data)); inputchenge(); }
    }

    /// <summary>Lines put aside (returns picked from an earlier bill).</summary>
    public ObservableCollection<InvoiceData> DataTemp
    {
        get => _dataTemp ??= new ObservableCollection<InvoiceData>();
        set { if (_dataTemp == value) return; _dataTemp = value; OnPropertyChanged(nameof(DataTemp)); }
    }

    /// <summary>Orders split off this one.</summary>
    [JsonIgnore] public ObservableCollection<InvoiceMainDatas> SplitOrders { get; set; } = new();

    public Customer Customerx
    {
        get => _customerx ??= new Customer();
        set { if (_customerx == value) return; _customerx = value; OnPropertyChanged(nameof(Customerx)); }
    }

    public OrderT Orderx
    {
        get => _orderx ??= new OrderT();
        set { if (_orderx == value) return; _orderx = value; OnPropertyChanged(nameof(Orderx)); }
    }

    public Shipment Shipmentx
    {
        get => _shipmentx ??= new Shipment();
        set { if (_shipmentx == value) return; _shipmentx = value; OnPropertyChanged(nameof(Shipmentx)); inputchenge(); }
    }

    /// <summary>What the sales screen shows and allows.</summary>
    [JsonIgnore]
    public SalesUiModel UI
    {
        get => _ui ??= new SalesUiModel();
        set { if (_ui == value) return; _ui = value; OnPropertyChanged(nameof(UI)); }
    }

    private InvPaymentModel _invPay;
    /// <summary>How the bill is paid.</summary>
    public InvPaymentModel invPay
    {
        get => _invPay ??= new InvPaymentModel();
        set { if (_invPay == value) return; _invPay = value; OnPropertyChanged(nameof(invPay)); }
    }

    /// <summary>The table the document is stored in (sales_items, orders, estimate ...).</summary>
    public string Table { get; set; } = "sales_items";

    public string InvoiceNo { get; set; } = "";
    public string InvoiceNoTemp { get; set; } = "";
    public string BillFormat { get; set; } = "";
    public string BillStatus { get; set; } = "";
    /// <summary>The cost centre the bill is booked to.</summary>
    public string CCC { get; set; } = "";
    public DateTime invDate { get; set; } = DateTime.Now;
    public DateTime invTime { get; set; } = DateTime.Now;
    /// <summary>A saved bill is open for changes.</summary>
    public bool editing { get; set; }

    // Working state of the screen's load, save and card-terminal flows.
    public string _tableTemp = "";
    public string _editLoadedMaxId = "";
    /// <summary>The job card of a job-card bill (BillMode.JobCard).</summary>
    public JobCardMain _jobCard { get; set { field = value; OnPropertyChanged(nameof(_jobCard)); } } = new();
    private int _loadGeneration;
    public bool _posPayActive;
    private CancellationTokenSource _posPayCts;
    private CancellationTokenSource _restCategoryLoadCts;
    private bool _inToggleClick;
    private bool _exportFromCustomerCountry;
    private readonly HashSet<int> _loadedRowIds = new();

    /// <summary>Stock held by the lines when the bill was loaded, merged per item, variant, location and batch.</summary>
    [JsonIgnore] public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new();

    #region Document state
    /// <summary>The numeric part of the invoice number, and the number as it was before trimming.</summary>
    public string InvoiceNo1 { get; set; } = "";
    public string OriginalUntrimmedInvoiceNo { get; set; } = "";
    /// <summary>The voucher number of the bill's account entry.</summary>
    public string invvvtxt { get; set; } = "";
    public string Ref { get; set; } = "";
    public string BillerId { get; set; } = "";
    public string PrinterName { get; set; } = "";
    /// <summary>The delivery date as text (yyyy-MM-dd).</summary>
    public string datep { get; set; } = "";
    /// <summary>The booking the bill settles.</summary>
    public string LinkedBookingNo { get; set; } = "";
    /// <summary>The invoice's moredetails as the save stores them: its shipment, order and payment (PayX) parts and the group coupons it issued.</summary>
    [JsonIgnore] public InvMoreDetails mdx => new() { Shipmentx = Shipmentx, Orderx = Orderx, PayX = invPay, IssuedGroupCoupons = IssuedGroupCoupons.ToList() };
    [JsonIgnore] public Customer CustomerSelected { get; set; }
    public bool RunningOrder { get; set; }
    public bool convertedFromOrder { get; set; }
    /// <summary>The print was asked for from the PWA.</summary>
    [JsonIgnore] public bool printOriginPwa { get; set; }
    [JsonIgnore] public bool ShowBalanceWindow { get; set; }
    /// <summary>Cash paid as shown, the card amount and number, and the customer's credit base.</summary>
    [JsonIgnore] public double CashpaidTxt { get; set; }
    [JsonIgnore] public double cardamt { get; set; }
    [JsonIgnore] public string cardno { get; set; } = "";
    [JsonIgnore] public double ceditbb { get; set; }
    /// <summary>The total before offers were applied.</summary>
    [JsonIgnore] public double TotalSumBeforeOffers { get; set; }

    [JsonIgnore] public string EmailStatus { get; set; } = "";
    [JsonIgnore] public bool IsEmailSending { get; set; }
    [JsonIgnore] public bool IsPrinting { get => _isPrinting; set { if (_isPrinting == value) return; _isPrinting = value; OnPropertyChanged(nameof(IsPrinting)); } }
    [JsonIgnore] public bool IsWhatsappSending { get => _IsWhatsappSending; set { if (_IsWhatsappSending == value) return; _IsWhatsappSending = value; OnPropertyChanged(nameof(IsWhatsappSending)); } }
    [JsonIgnore] public bool InvoiceSaveSuccess { get => _InvoiceSaveSuccess; set { if (_InvoiceSaveSuccess == value) return; _InvoiceSaveSuccess = value; OnPropertyChanged(nameof(InvoiceSaveSuccess)); } }
    [JsonIgnore] public bool InvoiceSaveFailed { get => _InvoiceSaveFailed; set { if (_InvoiceSaveFailed == value) return; _InvoiceSaveFailed = value; OnPropertyChanged(nameof(InvoiceSaveFailed)); } }
    #endregion

    #region Totals
    private static int MoneyDecimals => PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2;

    /// <summary>Lines before discount and tax, returns taken away.</summary>
    [JsonIgnore] public double GrossWithoutTax => Data.Sum(x => x.Sign * x.GrossAmt);

    /// <summary>Lines before discount, with their tax and cess, returns taken away.</summary>
    [JsonIgnore] public double GrossWithTax => Data.Sum(x => x.Sign * x.GrossAmt * (1 + (x.Tax + x.Cess) / 100.0));

    /// <summary>The bill total: line totals (returns taken away) plus the round-off.</summary>
    [JsonIgnore] public double totalSum => Data.Sum(x => x.Sign * x.total) + (_shipmentx?.roundoff ?? 0);

    /// <summary>totalSum rounded to the currency's decimals, halves away from zero.</summary>
    [JsonIgnore] public double totalSumRound => Math.Round(totalSum, MoneyDecimals, MidpointRounding.AwayFromZero);

    /// <summary>The round-off of the bill.</summary>
    [JsonIgnore] public double roundoff => _shipmentx?.roundoff ?? 0;

    /// <summary>The bill total as paid (totalSumRound).</summary>
    [JsonIgnore] public double InvoiceTotalSum => totalSumRound;
    [JsonIgnore] public double InvoiceTotalWithTax => totalSumRound;

    /// <summary>Raises the totals after lines changed.</summary>
    public void inputchenge()
    {
        foreach (var line in Data) line.inputchenge();
        OnPropertyChanged(nameof(GrossWithoutTax));
        OnPropertyChanged(nameof(GrossWithTax));
        OnPropertyChanged(nameof(totalSum));
        OnPropertyChanged(nameof(totalSumRound));
        OnPropertyChanged(nameof(TaxAmtSum));
        OnPropertyChanged(nameof(TaxAmtSumIncCess));
    }

    /// <summary>
    /// Works out the other three discount figures from the one the user changed, through the
    /// percentage of the bill it stands for. An amount on a bill worth nothing gives 0%.
    /// </summary>
    private void UpdateOthers(string changed)
    {
        double gross = GrossWithoutTax;
        double grossTax = GrossWithTax;
        double percent = changed switch
        {
            "DiscountWithoutTax" => gross == 0 ? 0 : _discountWithoutTax / gross * 100.0,
            "DiscountWithTax" => grossTax == 0 ? 0 : _discountWithTax / grossTax * 100.0,
            "FinalBillingAmount" => grossTax == 0 ? 0 : (grossTax - _finalBillingAmount) / grossTax * 100.0,
            _ => _discountPercentage,
        };
        percent = Math.Max(0, Math.Min(100, percent));
        int dec = MoneyDecimals;
        _discountPercentage = percent;
        _discountWithoutTax = Math.Round(gross * percent / 100.0, dec, MidpointRounding.AwayFromZero);
        _discountWithTax = Math.Round(grossTax * percent / 100.0, dec, MidpointRounding.AwayFromZero);
        _finalBillingAmount = Math.Round(grossTax - grossTax * percent / 100.0, dec, MidpointRounding.AwayFromZero);
        OnPropertyChanged(nameof(DiscountPercentage));
        OnPropertyChanged(nameof(DiscountWithoutTax));
        OnPropertyChanged(nameof(DiscountWithTax));
        OnPropertyChanged(nameof(FinalBillingAmount));
    }

    /// <summary>Puts the bill discount percentage on every line and refreshes the totals.</summary>
    private void ApplyFlatDiscount()
    {
        foreach (var line in Data) line.DiscountPerOnTaxable = _discountPercentage;
        inputchenge();
    }
    #endregion

    /// <summary>Empties the invoice for the next bill; the instance stays usable.</summary>
    public void Dispose()
    {
        Data.Clear();
        DataTemp.Clear();
        SplitOrders.Clear();
        PreviousStockAvailable.Clear();
        _customerx?.Dispose();
        _orderx?.Dispose();
        _shipmentx?.Dispose();
        _invPay?.Dispose();
        InvoiceNo = ""; InvoiceNoTemp = ""; InvoiceNo1 = ""; OriginalUntrimmedInvoiceNo = ""; invvvtxt = ""; Ref = "";
        BillStatus = ""; CCC = ""; invDate = DateTime.Now; invTime = DateTime.Now; datep = ""; LinkedBookingNo = "";
        editing = false; RunningOrder = false; convertedFromOrder = false;
        CashpaidTxt = 0; cardamt = 0; cardno = ""; ceditbb = 0; TotalSumBeforeOffers = 0;
        _tableTemp = ""; _editLoadedMaxId = "";
        inputchenge();
    }

    /// <summary>
    /// A copy of the invoice with its own lines, parties and settings objects, so changing the
    /// copy leaves this invoice as it is.
    /// </summary>
    public InvoiceMainDatas DeepCopy()
    {
        var copy = (InvoiceMainDatas)MemberwiseClone();
        copy.PropertyChanged = null;
        copy._data = new ObservableCollection<InvoiceData>(Data.Select(x => x.ShallowCopy()));
        copy._dataTemp = new ObservableCollection<InvoiceData>(DataTemp.Select(x => x.ShallowCopy()));
        copy._customerx = _customerx?.ShallowCopy();
        copy._shipmentx = _shipmentx?.ShallowCopy();
        copy._invPay = _invPay?.ShallowCopy();
        copy.SplitOrders = new ObservableCollection<InvoiceMainDatas>();
        return copy;
    }
}
