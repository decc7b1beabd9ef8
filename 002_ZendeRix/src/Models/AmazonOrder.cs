using Newtonsoft.Json;

namespace ZendeRix.Models;

/// <summary>
/// An Amazon order as the Selling Partner Orders API returns it (names as in its JSON): id, dates,
/// status, total, item counts, buyer and shipping address, and its lines once they are read.
/// </summary>
public class AmazonOrder
{
    public string AmazonOrderId { get; set; } = "";
    public string PurchaseDate { get; set; } = "";
    public string LastUpdateDate { get; set; } = "";
    public string OrderStatus { get; set; } = "";
    public string FulfillmentChannel { get; set; } = "";
    public string SalesChannel { get; set; } = "";
    public string MarketplaceId { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public AmazonMoney? OrderTotal { get; set; }
    public int NumberOfItemsShipped { get; set; }
    public int NumberOfItemsUnshipped { get; set; }
    public AmazonBuyerInfo BuyerInfo { get; set; } = new();
    public AmazonAddress ShippingAddress { get; set; } = new();
    public List<AmazonOrderItem> Items { get; set; } = new();

    /// <summary>The order total as a number (0 when Amazon sent none).</summary>
    [JsonIgnore] public double TotalAmount => OrderTotal?.Value ?? 0;
    /// <summary>The units ordered, shipped or not.</summary>
    [JsonIgnore] public int LineItemCount => NumberOfItemsShipped + NumberOfItemsUnshipped;
    [JsonIgnore] public string BuyerEmail => BuyerInfo?.BuyerEmail ?? "";
    [JsonIgnore] public string BuyerPhone => ShippingAddress?.Phone ?? "";

    public AmazonOrder ShallowCopy() => (AmazonOrder)MemberwiseClone();
}

/// <summary>An amount with its currency (Amount is text in the API).</summary>
public class AmazonMoney
{
    public string CurrencyCode { get; set; } = "";
    public string Amount { get; set; } = "";

    [JsonIgnore]
    public double Value => double.TryParse(Amount, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
}

public class AmazonBuyerInfo
{
    public string BuyerEmail { get; set; } = "";
    public string BuyerName { get; set; } = "";
}

public class AmazonAddress
{
    public string Name { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string AddressLine2 { get; set; } = "";
    public string City { get; set; } = "";
    public string StateOrRegion { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string Phone { get; set; } = "";
}

/// <summary>One line of an Amazon order.</summary>
public class AmazonOrderItem
{
    public string ASIN { get; set; } = "";
    public string SellerSKU { get; set; } = "";
    public string OrderItemId { get; set; } = "";
    public string Title { get; set; } = "";
    public int QuantityOrdered { get; set; }
    public int QuantityShipped { get; set; }
    public AmazonMoney? ItemPrice { get; set; }
}

/// <summary>The orders a search found and how many there are.</summary>
public class AmazonOrdersResponse
{
    public List<AmazonOrder> Orders { get; set; } = new();
    public int TotalOrders { get; set; }
}

/// <summary>The result of an Amazon call: whether it worked, the message and the data.</summary>
public class AmazonApiResult<T>
{
    public bool IsSuccess { get; set; }
    public string Message { get; set; } = "";
    public T? Data { get; set; }

    public static AmazonApiResult<T> Ok(T data, string message = "") => new() { IsSuccess = true, Data = data, Message = message ?? "" };
    public static AmazonApiResult<T> Fail(string message) => new() { IsSuccess = false, Message = message ?? "" };
}
