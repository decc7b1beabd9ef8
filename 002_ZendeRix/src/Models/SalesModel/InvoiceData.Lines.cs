using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ZendeRix.Models.SalesModel;

/// <summary>What the bill's save, load and item entry read of a line besides its amounts.</summary>
public partial class InvoiceData
{
    /// <summary>price * qty before discount (the `Total` column); a line discount is a percentage of it.</summary>
    [JsonIgnore] public double ntotal => GrossAmt;

    /// <summary>
    /// The unit price as stored in the `Price` column: the price with the line's additional
    /// charge, add-on and order-type surcharge (a load takes them off again).
    /// </summary>
    [JsonIgnore] public double PriceIncAdditional => price + moreDetails.AC + moreDetails.Addon + moreDetails.OrderTypeSurchargeAmt;

    /// <summary>Refreshes the stored price and the amounts after the additional charges were set.</summary>
    public void AdditionalSum()
    {
        OnPropertyChanged(nameof(PriceIncAdditional));
        RaiseAmounts();
    }

    /// <summary>The line's text (Tx) was loaded: the view shows it again.</summary>
    public void TxLoad() => OnPropertyChanged(nameof(Tx));

    /// <summary>The line total after its own discount, with tax (what an order's total adds up).</summary>
    [JsonIgnore] public double TotalAFterDiscountInline => total;

    /// <summary>The line discount in money, before tax (TotalDiscountWithoutTax).</summary>
    [JsonIgnore] public double DiscountAmount => TotalDiscountWithoutTax;

    /// <summary>The line is a returned one (isReturn).</summary>
    [JsonIgnore] public bool Return { get => isReturn; set => isReturn = value; }

    public double cashback { get; set; }
    /// <summary>The serial number of a serialised item's line (lines differing in it are not merged).</summary>
    public string SerialNo { get; set; } = "";
    /// <summary>The line's batch number (lines of different batches are not merged).</summary>
    [JsonIgnore] public string BatchRefNo => moreDetails.Batch?.BatchNo ?? "";
    /// <summary>A line the user may delete from a saved bill (a cancelled copy of a running order line).</summary>
    public bool IsDeletableItem { get; set; }

    /// <summary>The customer-group prices of the item the bill's customer may take.</summary>
    public ObservableCollection<ItemsModel.MultiPrice> priceGroupList { get; set; } = new();
    public void AddPriceGroup(ItemsModel.MultiPrice group) { if (group != null) priceGroupList.Add(group); }

    /// <summary>The units the item can be sold in: the base unit, its UOM units and the carton.</summary>
    public ObservableCollection<InvoiceDataQtyUnits> qtyUnits { get; set; } = new();
    public void AddqtyUnits(string uom, double conv, double price, string barcode, bool isUoM = false)
        => qtyUnits.Add(new InvoiceDataQtyUnits { UoM = uom ?? "", Conv = conv, SPrice = price, Barcode = barcode ?? "", IsUoM = isUoM });

    /// <summary>The line's units as the split-bill screen offers them: one entry per whole unit (at least one), each ticked to move.</summary>
    [JsonIgnore] public ObservableCollection<InvoiceDataQtySplit>? _qtySplit { get; set; }

    /// <summary>Builds the unit entries anew from qty, none ticked.</summary>
    public void Reload_qtySplit()
    {
        var list = new ObservableCollection<InvoiceDataQtySplit>();
        int units = Math.Max(1, (int)Math.Floor(qty));
        for (int i = 1; i <= units; i++)
            list.Add(new InvoiceDataQtySplit { slno = i, groupName = uniqid });
        _qtySplit = list;
        OnPropertyChanged(nameof(_qtySplit));
    }

    /// <summary>How much of the line the ticked entries move (never more than qty), and whether any is ticked.</summary>
    [JsonIgnore] public double _QtyToSplit => Math.Min(qty, _qtySplit?.Count(x => x.AddToSplit) ?? 0);
    [JsonIgnore] public bool _HasSplit => _qtySplit?.Any(x => x.AddToSplit) == true;

    /// <summary>The tax and cess the line had before an export bill zero-rated it (null: not zero-rated).</summary>
    private double? _taxBeforeExport;
    private double _cessBeforeExport;

    /// <summary>
    /// Zero-rates the line for an export bill (<paramref name="zero"/>), keeping its normal tax
    /// and cess; when zero-rating ends and <paramref name="allowRestore"/>, they come back.
    /// </summary>
    public void ApplyExportZeroRating(bool zero, bool allowRestore)
    {
        if (zero)
        {
            if (_taxBeforeExport == null)
            {
                _taxBeforeExport = Tax;
                _cessBeforeExport = Cess;
            }
            Tax = 0;
            Cess = 0;
        }
        else if (allowRestore && _taxBeforeExport != null)
        {
            Tax = _taxBeforeExport.Value;
            Cess = _cessBeforeExport;
            _taxBeforeExport = null;
            _cessBeforeExport = 0;
        }
    }

    /// <summary>The line's description and warranty text changed: the views show them again.</summary>
    public void RefreshItemDescriptionUi()
    {
        OnPropertyChanged(nameof(moreDetails));
        OnPropertyChanged(nameof(itemdetails));
    }

    /// <summary>The stock locations offered for the line changed (its location was moved): the view reads them again.</summary>
    public void LocationListChange()
    {
        OnPropertyChanged(nameof(moreDetails));
        OnPropertyChanged(nameof(item_More));
    }

    /// <summary>The item's description and buying price as the item entry took them.</summary>
    [JsonIgnore] public InvoiceItemDetails itemdetails { get; set; } = new();

    /// <summary>Counted units of the line's item (booking series: counted and booked quantities).</summary>
    [JsonIgnore] public List<InvoiceItemCount> itemsMains { get; set; } = new();

    /// <summary>
    /// The highest discount percentage the user may give on this line: the user's limit when the
    /// limit is in force for the user and the line, else 100.
    /// </summary>
    [JsonIgnore]
    public double EffectiveDiscountLimit =>
        ApplyDiscountLimit && (PelbevanPref._accessLimit?.sales?.salesDiscount ?? false)
            ? PelbevanPref._accessLimit.sales.discountLimit
            : 100;

    /// <summary>The line with tax and cess before any discount (what offers are worked out on).</summary>
    [JsonIgnore] public double TotalBeforeOffers => GrossAmt * (1 + (Tax + Cess) / 100.0);

    /// <summary>The zero-price prompt: the price typed without and with tax, and the price it returns (NaN: none entered).</summary>
    [JsonIgnore] public double ZeroPrice { get; set; }
    [JsonIgnore] public double ZeroPriceInc { get; set; }
    [JsonIgnore] public double UpdatedPrice { get; set; } = double.NaN;

    /// <summary>The line's item was chosen by its UID (a picked code of a multi-code item), so it goes on as chosen.</summary>
    [JsonIgnore] public bool UidForce { get; set; }

    /// <summary>
    /// The line's add-ons (SCat, packing included) changed: their price without tax, of the active
    /// ones, is the line's Addon, and the amounts are shown anew.
    /// </summary>
    public void OnAddonChanged()
    {
        moreDetails.Addon = moreDetails.SCat.Where(x => x != null && x.active).Sum(x => x.PriceWithoutTax);
        OnPropertyChanged(nameof(moreDetails));
        OnPropertyChanged(nameof(PriceIncAdditional));
        RaiseAmounts();
    }
}
