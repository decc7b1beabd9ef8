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

    public string InvoiceNo { get; set; } = "";
    public string InvoiceNoTemp { get; set; } = "";
    public string BillFormat { get; set; } = "";
    public string BillStatus { get; set; } = "";
    /// <summary>The cost centre the bill is booked to.</summary>
    public string CCC { get; set; } = "";
    public DateTime invDate { get; set; } = DateTime.Now;
    public string invTime { get; set; } = "";
    /// <summary>A saved bill is open for changes.</summary>
    public bool editing { get; set; }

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
        copy.SplitOrders = new ObservableCollection<InvoiceMainDatas>();
        return copy;
    }
}
