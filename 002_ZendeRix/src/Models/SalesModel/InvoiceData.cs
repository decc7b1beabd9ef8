using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Constants;
using static ZendeRix.Models.ItemsModel;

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
    private SalesMoreDetails _moreDetails;

    #region Item
    public string uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string alias { get; set; } = "";
    public string Code { get; set; } = "";
    /// <summary>The unit the line is sold in (its name, price, conversion and barcode).</summary>
    public InvoiceDataQtyUnits qtyin { get; set; } = new();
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

    /// <summary>The item's own details (its `moredetails`) as they stood when the line was made.</summary>
    public ItemsModel.more_details item_More { get; set; } = new();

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

    /// <summary>Tax rate without the cess, and with it.</summary>
    [JsonIgnore] public double TotalTaxPercentWithoutCess => Tax;
    [JsonIgnore] public double TotalTaxPercent => Tax + Cess;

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
    /// <summary>The line after discount, before tax (TaxableAmt).</summary>
    [JsonIgnore] public double TotalWithDiscount => TaxableAmt;
    [JsonIgnore] public double TaxAmt => TaxableAmt * Tax / 100.0;
    [JsonIgnore] public double CessAmt => TaxableAmt * Cess / 100.0;
    /// <summary>The line total with tax and cess.</summary>
    [JsonIgnore] public double total => TaxableAmt + TaxAmt + CessAmt;
    /// <summary>+1 for a sold line, -1 for a returned one.</summary>
    [JsonIgnore] public int Sign => isReturn ? -1 : 1;
    #endregion

    public SalesMoreDetails moreDetails
    {
        get => _moreDetails ??= new SalesMoreDetails();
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
        uid = ""; Name = ""; alias = ""; Code = ""; qtyin = new InvoiceDataQtyUnits();
        Porc = ItemsType.goods; Bundle = 1; BuyingPrice = 0; MRP = 0;
        Sprice0 = Sprice1 = Sprice2 = SpriceCtn = 0;
        stock = 0; maxSale = 0; child = false; childID = "";
        uniqid = Guid.NewGuid().ToString();
        isReturn = false; CancelOrder = false; NUE = "";
        _qty = 1; _price = 0; _tax = 0; _cess = 0; _discountPerOnTaxable = 0;
        _moreDetails = new SalesMoreDetails();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// The line's price or discount changed outside its setters (the price-change window): the
    /// views read the line's amounts again.
    /// </summary>
    public void RefreshLineTotals()
    {
        OnPropertyChanged(nameof(price));
        OnPropertyChanged(nameof(GrossAmt));
        OnPropertyChanged(nameof(ntotal));
        OnPropertyChanged(nameof(TotalDiscountWithoutTax));
        OnPropertyChanged(nameof(TaxableAmt));
        OnPropertyChanged(nameof(TaxAmt));
        OnPropertyChanged(nameof(CessAmt));
        OnPropertyChanged(nameof(total));
    }

    /// <summary>
    /// The discount in money with the line's tax and cess on it. Setting it sets the discount
    /// that gives it (before tax).
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public double TotalDiscountWithTax
    {
        get => ZendeRix.cs.ZendeRixHelper.TaxCalc(TotalDiscountWithoutTax, TotalTaxPercent);
        set => TotalDiscountWithoutTax = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, TotalTaxPercent);
    }

    /// <summary>The discount dialog's figures of the line: the discount amount before tax, and with tax.</summary>
    [Newtonsoft.Json.JsonIgnore] public double discAmtWoTxTemp => TotalDiscountWithoutTax;
    [Newtonsoft.Json.JsonIgnore] public double discAmtWTxTemp => TotalDiscountWithTax;

    /// <summary>
    /// The discount percentage grossed up by the line's tax and cess (disc at 10% and 18% tax
    /// reads 11.8); setting it works the percentage before tax back out.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public double discWTxP
    {
        get => ZendeRix.cs.ZendeRixHelper.TaxCalc(disc, TotalTaxPercent);
        set => disc = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, TotalTaxPercent);
    }

    // The unit and stock-location pickers of a bill line.
    private bool _unitFlyoutOpen;
    private bool _locationFlyoutOpen;

    /// <summary>The unit picker of the line is open.</summary>
    [JsonIgnore] public bool UnitFlyoutOpen { get => _unitFlyoutOpen; set { if (_unitFlyoutOpen == value) return; _unitFlyoutOpen = value; OnPropertyChanged(); } }

    /// <summary>The stock-location picker of the line is open.</summary>
    [JsonIgnore] public bool LocationFlyoutOpen { get => _locationFlyoutOpen; set { if (_locationFlyoutOpen == value) return; _locationFlyoutOpen = value; OnPropertyChanged(); } }

    /// <summary>The stock locations offered for the line (the item's locations).</summary>
    [JsonIgnore] public ObservableCollection<LocationModel> StockLocation => item_More?.ItemLocations;

    /// <summary>Takes the line's stock from the chosen location (a <see cref="LocationModel"/>).</summary>
    [JsonIgnore] public ICommand ChangeLocationCommand => new RelayCommand(o =>
    {
        if (o is not LocationModel location || moreDetails == null) return;
        moreDetails.LocationId = location.Id;
        moreDetails.Location = location.Location;
        LocationListChange();
    });
}

/// <summary>
/// The `moredetails` JSON of an invoice line: variant, batch, unit, location, rental and
/// subscription periods, and what the line carries for printing. Keys this class does not name are
/// kept as read.
/// </summary>
public partial class SalesMoreDetails : IDisposable
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ItemsType porc { get; set; } = ItemsType.goods;
    /// <summary>Free of charge.</summary>
    public bool foc { get; set; }
    public string descri { get; set; } = "";
    public string discType { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string Location { get; set; } = "";
    public string AgentId { get; set; } = "";
    public string nick { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Color { get; set; } = "";
    public string Company { get; set; } = "";
    public string Size { get; set; } = "";
    public string Part { get; set; } = "";
    /// <summary>The customer group whose price applies, and the price group it came from.</summary>
    public string CustGroup { get; set; } = "";
    public string PGroup { get; set; } = "";
    /// <summary>Additional charge and add-on amounts of the line.</summary>
    public double AC { get; set; }
    public double Addon { get; set; }
    public double OrderTypeSurchargeAmt { get; set; }
    public double StickerQty { get; set; }
    public int VIdx { get; set; }
    public string VName { get; set; } = "";
    public string VType { get; set; } = "";
    public string VCode { get; set; } = "";
    public string VCentralSyncId { get; set; } = "";
    public List<string> VCodeList { get; set; } = new();
    public bool IsVariant { get; set; }
    public bool? HasVarient { get; set; }
    public bool SingleCode { get; set; }
    public bool MultiCode { get; set; }
    public bool isUOM { get; set; }
    public bool HasUOM { get; set; }
    public bool HasBatch { get; set; }
    public bool IsBatch { get; set; }
    public BatchDetails Batch { get; set; } = new();
    /// <summary>The batch's manufacturing and expiry dates.</summary>
    [JsonIgnore] public DateTime? Manufacturing => Batch?.Mfg;
    [JsonIgnore] public DateTime? Expiry => Batch?.Exp;
    /// <summary>The price entered included tax.</summary>
    public bool IncTax { get; set; }
    public double IncPrice { get; set; }
    public double NormalPrice { get; set; }
    public bool ManualSellingPrice { get; set; }
    public double ManualPriceincTax { get; set; }
    public string CentralSyncId { get; set; } = "";
    public string InvNo { get; set; } = "";
    /// <summary>"running" while the line is open on the mobile app.</summary>
    public string pelbevanMob { get; set; } = "";
    public bool RentalMode { get; set; }
    public DateTime? rent_start { get; set; }
    public DateTime? rent_end { get; set; }
    public int RentUnits { get; set; }
    public string RentPer { get; set; } = "";
    public DateTime? sub_start { get; set; }
    public DateTime? sub_end { get; set; }
    public string Subper { get; set; } = "";
    public double? SubVal { get; set; }
    public string trip_no { get; set; } = "";
    public string trip_kind { get; set; } = "";
    /// <summary>The transport hire run the line belongs to.</summary>
    public string hire_run { get; set; } = "";
    /// <summary>The hire trips the line bills (comma-separated trip numbers).</summary>
    public string hire_trips { get; set; } = "";
    /// <summary>A free line an offer added, and the offer it came from.</summary>
    public bool IsOfferFree { get; set; }
    public int OfferSourceId { get; set; }
    /// <summary>The warranty / guarantee remark of the sold item.</summary>
    public string WarrantyGuaranteeRemark { get; set; } = "";
    /// <summary>The warranty and guarantee end dates of the sold item (yyyy-MM-dd, "" when none).</summary>
    public string wty { get; set; } = "";
    public string gty { get; set; } = "";
    /// <summary>The ingredients one unit of the line uses up (recipe items), taken from stock with the line.</summary>
    public List<IngredientStock> InStock { get; set; } = new();
    /// <summary>The purchase (inventory entry) the sold unit came from, for a picked multi-code unit.</summary>
    public string InvId { get; set; } = "";
    /// <summary>The finance company (the bill's additional payment) that paid for the line.</summary>
    public string financier { get; set; } = "";
    public string VatCategory { get; set; } = "";
    public string VatExemptCode { get; set; } = "";
    public string VatExemptReason { get; set; } = "";
    public ItemsModel.ItemCubicFeet Dimen { get; set; } = new();
    public ObservableCollection<ItemsModel.ServiceCategory> SCat { get; set; } = new();
    public BookingDetails bookingX { get; set; } = new();

    [JsonExtensionData]
    public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

    public SalesMoreDetails ShallowCopy()
    {
        var copy = (SalesMoreDetails)MemberwiseClone();
        copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
        copy.VCodeList = new List<string>(VCodeList);
        copy.InStock = new List<IngredientStock>(InStock ?? new());
        copy.Batch = Batch?.ShallowCopy();
        copy.SCat = new ObservableCollection<ItemsModel.ServiceCategory>(SCat);
        return copy;
    }

    public void Dispose()
    {
        Values.Clear();
        VCodeList.Clear();
        SCat.Clear();
    }
}

/// <summary>
/// The invoice's own `moredetails`: its shipment, order and payment records as stored with it.
/// </summary>
public partial class InvMoreDetails
{
    public Shipment Shipmentx { get; set; } = new();
    public OrderT Orderx { get; set; } = new();
    /// <summary>How the invoice was paid.</summary>
    public InvPaymentModel PayX { get; set; } = new();
    /// <summary>The group coupons the invoice issued.</summary>
    public List<OffersModel.IssuedGroupCouponMd> IssuedGroupCoupons { get; set; } = new();

    public InvMoreDetails ShallowCopy()
    {
        var copy = (InvMoreDetails)MemberwiseClone();
        copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
        copy.IssuedGroupCoupons = new List<OffersModel.IssuedGroupCouponMd>(IssuedGroupCoupons);
        return copy;
    }

    [JsonExtensionData]
    public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();
}
