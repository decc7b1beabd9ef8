using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models;

/// <summary>
/// One Flipkart shipment (seller API v3 shipments): its order and shipment ids, state, buyer,
/// amount and lines.
/// </summary>
public partial class FlipkartShipment : ObservableObject
{
    [ObservableProperty] public partial string ShipmentId { get; set; } = "";
    [ObservableProperty] public partial string OrderId { get; set; } = "";
    [ObservableProperty] public partial string ShipmentStatus { get; set; } = "";
    public DateTime? OrderDate { get; set; }
    public DateTime? DispatchByDate { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerDisplayPhone { get; set; } = "";
    public string BuyerEmail { get; set; } = "";
    public string PaymentType { get; set; } = "";
    public double TotalPrice { get; set; }
    public int LineItemCount { get; set; }
    public List<FlipkartShipmentLine> OrderItems { get; set; } = new();

    public FlipkartShipment ShallowCopy() => (FlipkartShipment)MemberwiseClone();
}

/// <summary>One line of a Flipkart shipment.</summary>
public class FlipkartShipmentLine
{
    public string OrderItemId { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Title { get; set; } = "";
    public double Quantity { get; set; }
    public double SellingPrice { get; set; }
    public double TotalPrice { get; set; }
    public string Status { get; set; } = "";
}

/// <summary>POST v3/shipments/filter: the shipments found and how many.</summary>
public class FlipkartShipmentsSearchData
{
    public List<FlipkartShipment> Shipments { get; set; } = new();
    public int TotalCount { get; set; }
    public bool HasMore { get; set; }
    public string NextPageUrl { get; set; } = "";
}

/// <summary>PUT listings/v3/update: one listing's price, stock and state.</summary>
public class FlipkartListingUpdateRequest
{
    public string Sku { get; set; } = "";
    public string ListingStatus { get; set; } = "ACTIVE";
    public double Mrp { get; set; }
    public double SellingPrice { get; set; }
    public int Stock { get; set; }
    public string LocationId { get; set; } = "";
}
