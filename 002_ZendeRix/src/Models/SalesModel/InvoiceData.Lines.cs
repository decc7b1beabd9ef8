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

    public double cashback { get; set; }
    /// <summary>A line the user may delete from a saved bill (a cancelled copy of a running order line).</summary>
    public bool IsDeletableItem { get; set; }

    /// <summary>The customer-group prices of the item the bill's customer may take.</summary>
    public ObservableCollection<ItemsModel.MultiPrice> priceGroupList { get; set; } = new();
    public void AddPriceGroup(ItemsModel.MultiPrice group) { if (group != null) priceGroupList.Add(group); }

    /// <summary>The units the item can be sold in: the base unit, its UOM units and the carton.</summary>
    public ObservableCollection<InvoiceDataQtyUnits> qtyUnits { get; set; } = new();
    public void AddqtyUnits(string uom, double conv, double price, string barcode, bool isUoM = false)
        => qtyUnits.Add(new InvoiceDataQtyUnits { UoM = uom ?? "", Conv = conv, SPrice = price, Barcode = barcode ?? "", IsUoM = isUoM });
}
