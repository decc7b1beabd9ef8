using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One line of a sales invoice. price is the unit price without tax; the discount is a percentage
/// of the taxable amount (DiscountPerOnTaxable, also read and written as disc); tax and cess are
/// percentages of what is left after the discount:
///   gross    = price * qty
///   taxable  = gross - gross * DiscountPerOnTaxable / 100
///   TaxAmt   = taxable * Tax / 100,  CessAmt = taxable * Cess / 100
///   total    = taxable + TaxAmt + CessAmt
/// A return line (isReturn) keeps positive figures; the invoice subtracts it.
/// </summary>
public partial class InvoiceData : INotifyPropertyChanged, IDisposable
{
    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private double _qty = 1;
    private double _price;
    private double _tax;
    private double _cess;
    private double _discountPerOnTaxable;
    private InvMoreDetails _moreDetails;

    #region Item
    public string uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string alias { get; set; } = "";
    public string Code { get; set; } = "";
    public string qtyin { get; set; } = "";
    public ItemsType Porc { get; set; } = ItemsType.goods;
    public double Bundle { get; set; } = 1;
    public double BuyingPrice { get; set; }
    public double MRP { get; set; }
    /// <summary>The item's price tiers (retail, wholesale 1 and 2, carton), without tax.</summary>
    public double Sprice0 { get; set; }
    public double Sprice1 { get; set; }
    public double Sprice2 { get; set; }
    public double SpriceCtn { get; set; }
    /// <summary>Stock on hand when the line was made, and the most that may be sold.</summary>
    public double stock { get; set; }
    public double maxSale { get; set; }
    public bool child { get; set; }
    public string childID { get; set; } = "";
    /// <summary>A line of an inter-state sale (IGST instead of CGST and SGST).</summary>
    public bool intersate { get; set; }
    #endregion

    #region Line identity and state
    /// <summary>Tells two lines of the same item apart.</summary>
    public string uniqid { get; set; } = Guid.NewGuid().ToString();
    public int slNo { get; set; }
    public int RowId { get; set; }
    public string InvoiceNo { get; set; } = "";
    public string InvoiceSeries { get; set; } = "";
    public string RefInvoice { get; set; } = "";
    public string Time { get; set; } = "";
    public DateTime AddedTime { get; set; } = DateTime.Now;
    /// <summary>"edit" while the line is being changed after saving.</summary>
    public string NUE { get; set; } = "";
    public bool isReturn { get; set; }
    public bool CancelOrder { get; set; }
    public bool RunningOrder { get; set; }
    public bool lastAdded { get; set; }
    public bool editing { get; set; }
    public bool isDataAdding { get; set; }
    public bool QuantityAvailableChecking { get; set; }
    /// <summary>The user's discount limit applies to this line.</summary>
    public bool ApplyDiscountLimit { get; set; } = true;
    public bool OSFA { get; set; }
    public bool OSFA_View { get; set; }
    public bool TxLoad { get; set; }
    public string Tx { get; set; } = "";
    #endregion

    #region Amounts
    public double qty
    {
        get => _qty;
        set { if (_qty == value) return; _qty = value; OnPropertyChanged(); RaiseAmounts(); }
    }

    /// <summary>Unit price without tax.</summary>
    public double price
    {
        get => _price;
        set { if (_price == value) return; _price = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceincTax)); RaiseAmounts(); }
    }

    /// <summary>Tax percentage (VAT, or CGST + SGST / IGST).</summary>
    public double Tax
    {
        get => _tax;
        set { if (_tax == value) return; _tax = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceincTax)); RaiseAmounts(); }
    }

    /// <summary>Cess percentage, charged on top of the tax.</summary>
    public double Cess
    {
        get => _cess;
        set { if (_cess == value) return; _cess = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceincTax)); RaiseAmounts(); }
    }

    /// <summary>Discount as a percentage of the line's amount before tax, 0 to 100.</summary>
    public double DiscountPerOnTaxable
    {
        get => _discountPerOnTaxable;
        set
        {
            double v = Math.Max(0, Math.Min(100, value));
            if (_discountPerOnTaxable == v) return;
            _discountPerOnTaxable = v;
            OnPropertyChanged();
            OnPropertyChanged(nameof(disc));
            RaiseAmounts();
        }
    }

    /// <summary>The line discount percentage (DiscountPerOnTaxable).</summary>
    public double disc
    {
        get => DiscountPerOnTaxable;
        set => DiscountPerOnTaxable = value;
    }

    /// <summary>Tax rate without the cess.</summary>
    [JsonIgnore] public double TotalTaxPercentWithoutCess => Tax;

    /// <summary>
    /// Unit price with tax and cess. Setting it keeps the rates and works the price without tax
    /// back out: 118 at 18% gives 100.
    /// </summary>
    [JsonIgnore]
    public double PriceincTax
    {
        get => price + price * (Tax + Cess) / 100.0;
        set => price = (100.0 + Tax + Cess) <= 0 ? value : value * 100.0 / (100.0 + Tax + Cess);
    }

    /// <summary>price * qty, before discount and tax.</summary>
    [JsonIgnore] public double GrossAmt => price * qty;

    /// <summary>
    /// The discount in money, before tax. Setting it sets the percentage that gives it; on a
    /// line worth nothing it sets no discount.
    /// </summary>
    [JsonIgnore]
    public double TotalDiscountWithoutTax
    {
        get => GrossAmt * DiscountPerOnTaxable / 100.0;
        set => DiscountPerOnTaxable = GrossAmt == 0 ? 0 : value / GrossAmt * 100.0;
    }

    /// <summary>The amount tax is charged on: gross less discount.</summary>
    [JsonIgnore] public double TaxableAmt => GrossAmt - TotalDiscountWithoutTax;
    [JsonIgnore] public double TaxAmt => TaxableAmt * Tax / 100.0;
    [JsonIgnore] public double CessAmt => TaxableAmt * Cess / 100.0;
    /// <summary>The line total with tax and cess.</summary>
    [JsonIgnore] public double total => TaxableAmt + TaxAmt + CessAmt;
    /// <summary>+1 for a sold line, -1 for a returned one.</summary>
    [JsonIgnore] public int Sign => isReturn ? -1 : 1;
    #endregion

    public InvMoreDetails moreDetails
    {
        get => _moreDetails ??= new InvMoreDetails();
        set { if (_moreDetails == value) return; _moreDetails = value; OnPropertyChanged(); }
    }

    private void RaiseAmounts()
    {
        OnPropertyChanged(nameof(GrossAmt));
        OnPropertyChanged(nameof(TotalDiscountWithoutTax));
        OnPropertyChanged(nameof(TaxableAmt));
        OnPropertyChanged(nameof(TaxAmt));
        OnPropertyChanged(nameof(CessAmt));
        OnPropertyChanged(nameof(total));
    }

    /// <summary>Raises every worked-out amount after the line was changed from outside.</summary>
    public void inputchenge()
    {
        OnPropertyChanged(nameof(PriceincTax));
        OnPropertyChanged(nameof(disc));
        RaiseAmounts();
    }

    /// <summary>Sets the quantity and refreshes the amounts.</summary>
    public void inputchenge1(double newQty)
    {
        qty = newQty;
        inputchenge();
    }

    /// <summary>After the price without tax was edited: refreshes the price with tax and the amounts.</summary>
    public void OnPriceWithoutTaxChange()
    {
        OnPropertyChanged(nameof(PriceincTax));
        RaiseAmounts();
    }

    public InvoiceData ShallowCopy()
    {
        var copy = (InvoiceData)MemberwiseClone();
        copy.PropertyChanged = null;
        copy._moreDetails = _moreDetails?.ShallowCopy();
        return copy;
    }

    public void Dispose()
    {
        PropertyChanged = null;
    }

    /// <summary>Empties the line for the next item, keeping nothing of the last one.</summary>
    public void Dispose1()
    {
        uid = ""; Name = ""; alias = ""; Code = ""; qtyin = "";
        Porc = ItemsType.goods; Bundle = 1; BuyingPrice = 0; MRP = 0;
        Sprice0 = Sprice1 = Sprice2 = SpriceCtn = 0;
        stock = 0; maxSale = 0; child = false; childID = "";
        uniqid = Guid.NewGuid().ToString();
        isReturn = false; CancelOrder = false; NUE = "";
        _qty = 1; _price = 0; _tax = 0; _cess = 0; _discountPerOnTaxable = 0;
        _moreDetails = new InvMoreDetails();
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>
/// The `moredetails` JSON of an invoice line. Keys this class does not name are kept as read.
/// </summary>
public partial class InvMoreDetails
{
    public ItemsType porc { get; set; } = ItemsType.goods;
    public bool foc { get; set; }
    public string descri { get; set; } = "";
    public string discType { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string Location { get; set; } = "";
    public int VIdx { get; set; }
    public string VName { get; set; } = "";
    public string VType { get; set; } = "";
    public string VCode { get; set; } = "";
    public bool IsVariant { get; set; }
    public bool SingleCode { get; set; }
    public bool MultiCode { get; set; }
    public bool isUOM { get; set; }
    public bool HasUOM { get; set; }
    public bool HasBatch { get; set; }
    public bool IsBatch { get; set; }
    public BatchDetails Batch { get; set; }
    /// <summary>The price entered included tax.</summary>
    public bool IncTax { get; set; }
    public double IncPrice { get; set; }
    public double NormalPrice { get; set; }
    public string CentralSyncId { get; set; } = "";
    public string InvNo { get; set; } = "";

    [JsonExtensionData]
    public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

    public InvMoreDetails ShallowCopy()
    {
        var copy = (InvMoreDetails)MemberwiseClone();
        copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
        copy.Batch = Batch?.ShallowCopy();
        return copy;
    }
}
