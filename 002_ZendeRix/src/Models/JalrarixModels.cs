using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models;

// The PelneNex website (Jalrarix) API used by Helper/PelneNexSync.cs and the PelneNex order
// screens: results, products with their variants, orders and the price/product requests.

/// <summary>The result of a website call: whether it worked, the message and the data.</summary>
public class JalrarixApiResult
{
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>The result of a website call with typed data.</summary>
public class JalrarixApiResult<T> : JalrarixApiResult
{
    public T Data { get; set; }

    public static JalrarixApiResult<T> Fail(string message, int statusCode = 0) =>
        new() { IsSuccess = false, Message = message ?? "", StatusCode = statusCode };

    public static JalrarixApiResult<T> Ok(T data, int statusCode = 200) =>
        new() { IsSuccess = true, Data = data, StatusCode = statusCode };
}

/// <summary>A website product and its variants (sizes/flavours, each with its SKU and prices).</summary>
public partial class JalrarixProduct
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string BrandName { get; set; } = "";
    public string Category { get; set; } = "";
    public List<string> Images { get; set; } = new();
    public List<JalrarixVariant> Variants { get; set; } = new();

    /// <summary>The id of the product's brand (a JalrarixBrand.Id; "" when it has none).</summary>
    public string BrandId { get; set; } = "";

    /// <summary>True for a gift box (the website's giftboxes listing), false for a plain product.</summary>
    public bool IsGiftbox { get; set; }
}

/// <summary>One variant of a website product.</summary>
public class JalrarixVariant
{
    public string VariantId { get; set; }
    public string Sku { get; set; } = "";
    public string Size { get; set; }
    public string Flavour { get; set; }
    public double OfferPrice { get; set; }
    public double ActualPrice { get; set; }
    public double Stock { get; set; }
    public string ImageUrl { get; set; }
}

/// <summary>A product sent to the website (created or updated by its variants' SKUs).</summary>
public class JalrarixProductUpsertRequest
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public List<JalrarixVariant> Variants { get; set; } = new();
}

/// <summary>The prices of a SKU: the offer (selling) price and the actual price (MRP).</summary>
public class JalrarixPriceUpdateRequest
{
    public double OfferPrice { get; set; }
    public double ActualPrice { get; set; }
}

/// <summary>A website order: customer, shipping, lines, amounts, payment and status.</summary>
public partial class JalrarixOrder : ObservableObject
{
    [ObservableProperty] public partial string OrderId { get; set; } = "";
    [ObservableProperty] public partial string Status { get; set; } = "";
    public DateTime? OrderPlacedAt { get; set; }
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public JalrarixCustomer Customer { get; set; } = new();
    public JalrarixAddress Shipping { get; set; } = new();
    public List<JalrarixOrderItem> Items { get; set; } = new();
    public double Discount { get; set; }
    public double ShippingCharge { get; set; }
    public double OtherCharges { get; set; }
    public double Total { get; set; }
    public string Currency { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string PaymentReference { get; set; } = "";
    public string TrackingNumber { get; set; } = "";
    /// <summary>The PelbeVan invoice the order became ("" until added).</summary>
    [ObservableProperty] public partial string PelbevanInvoice { get; set; } = "";

    [JsonIgnore] public int ItemCount => Items?.Count ?? 0;
}

/// <summary>The customer of a website order.</summary>
public class JalrarixCustomer
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
}

/// <summary>A shipping address of a website order.</summary>
public class JalrarixAddress
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Pincode { get; set; } = "";
    public string Country { get; set; } = "";

    /// <summary>The address on one line, blank parts left out.</summary>
    [JsonIgnore]
    public string OneLine => string.Join(", ", new[] { Name, Address, City, State, Pincode, Country }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
}

/// <summary>One line of a website order.</summary>
public class JalrarixOrderItem
{
    public string ProductId { get; set; } = "";
    public string VariantId { get; set; }
    public string Name { get; set; } = "";
    public string Variant { get; set; } = "";
    public string Sku { get; set; }
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double Total { get; set; }
}
