/*
 * Maps the Shopify Admin REST resources to classes. JsonProperty binds each snake_case key, and a
 * status, message and errors envelope, in its generic form, also carries the resource read.
 * Product, variant and image ids are nullable and left out of the JSON when null, so one class
 * serves both for creating a resource and for reading it back. ShopifyOrder is observable: its
 * payment, fulfilment, cancel and close fields raise change notifications, and a new cancel or
 * close time also announces DerivedStatus. The order's display helpers and its invoice link are
 * JsonIgnore, so they never appear in serialised JSON.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.Models;

// The Shopify Admin REST API as Helper/ShopifySyncHelper.cs uses it (snake_case on the wire,
// like ShopifyShop/ShopifyLocation in ShopifyLink.cs).

/// <summary>The result of a Shopify call: "success" or "error", a message and Shopify's errors.</summary>
public class ShopifyApiResponse
{
    /// <summary>
    /// IsSuccess compares this ignoring case, so "SUCCESS" also counts; any other text, or null, is
    /// a failure.
    /// </summary>
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// Kept as a JToken so whatever shape Shopify sends (object, array or string) is held
    /// unchanged; null when there were none.
    /// </summary>
    public JToken Errors { get; set; }

    /// <summary>
    /// Derived from Status and excluded from serialisation, so a stored response holds no stale
    /// flag.
    /// </summary>
    [JsonIgnore]
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The result of a Shopify call with the resource read.</summary>
public class ShopifyApiResponse<T> : ShopifyApiResponse
{
    /// <summary>
    /// Stays default(T), null for a class, when the call failed or returned nothing.
    /// </summary>
    public T Data { get; set; }
}

/// <summary>A product with its variants and images.</summary>
public class ShopifyProduct
{
    /// <summary>
    /// A null id drops the key from the outgoing JSON, which is how a new product is sent without
    /// one.
    /// </summary>
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public long? Id { get; set; }
    [JsonProperty("title")] public string Title { get; set; } = "";
    [JsonProperty("body_html")] public string BodyHtml { get; set; } = "";
    [JsonProperty("vendor")] public string Vendor { get; set; } = "";
    [JsonProperty("product_type")] public string ProductType { get; set; } = "";
    [JsonProperty("tags")] public string Tags { get; set; } = "";
    /// <summary>active, draft or archived.</summary>
    [JsonProperty("status")] public string Status { get; set; } = "active";
    [JsonProperty("updated_at", NullValueHandling = NullValueHandling.Ignore)] public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Variants and images start as empty lists, so a new product can be filled by adding to them
    /// directly.
    /// </summary>
    [JsonProperty("variants")] public List<ShopifyVariant> Variants { get; set; } = new();
    [JsonProperty("images")] public List<ShopifyImage> Images { get; set; } = new();
}

/// <summary>A variant of a product (its SKU, price, stock item).</summary>
public class ShopifyVariant
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public long? Id { get; set; }
    [JsonProperty("product_id", NullValueHandling = NullValueHandling.Ignore)] public long? ProductId { get; set; }
    [JsonProperty("title")] public string Title { get; set; } = "";
    [JsonProperty("sku")] public string Sku { get; set; } = "";
    [JsonProperty("barcode")] public string Barcode { get; set; } = "";
    /// <summary>
    /// Price stays text on the wire ("19.99"), unlike the order amounts, which are read as doubles.
    /// </summary>
    [JsonProperty("price")] public string Price { get; set; } = "0";
    /// <summary>
    /// A null compare-at price, option or inventory setting is omitted rather than sent as null.
    /// </summary>
    [JsonProperty("compare_at_price", NullValueHandling = NullValueHandling.Ignore)] public string CompareAtPrice { get; set; }
    [JsonProperty("option1", NullValueHandling = NullValueHandling.Ignore)] public string Option1 { get; set; }
    [JsonProperty("inventory_management", NullValueHandling = NullValueHandling.Ignore)] public string InventoryManagement { get; set; }
    /// <summary>
    /// Links this variant to ShopifyInventoryLevel.InventoryItemId, where its stock per location is
    /// held.
    /// </summary>
    [JsonProperty("inventory_item_id", NullValueHandling = NullValueHandling.Ignore)] public long? InventoryItemId { get; set; }
    [JsonProperty("inventory_quantity", NullValueHandling = NullValueHandling.Ignore)] public int? InventoryQuantity { get; set; }
}

/// <summary>A product image: uploaded as Base64 (attachment, filename) and read back with its address.</summary>
public class ShopifyImage
{
    [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public long? Id { get; set; }
    /// <summary>
    /// Carries the Base64 content only when uploading; on read-back it is null and Src holds the
    /// image address.
    /// </summary>
    [JsonProperty("attachment", NullValueHandling = NullValueHandling.Ignore)] public string Attachment { get; set; }
    [JsonProperty("filename", NullValueHandling = NullValueHandling.Ignore)] public string Filename { get; set; }
    [JsonProperty("src", NullValueHandling = NullValueHandling.Ignore)] public string Src { get; set; }
}

/// <summary>The stock of an inventory item at a location.</summary>
public class ShopifyInventoryLevel
{
    /// <summary>
    /// Both ids are non-nullable, so they are always written, and a JSON null for either fails to
    /// read.
    /// </summary>
    [JsonProperty("inventory_item_id")] public long InventoryItemId { get; set; }
    [JsonProperty("location_id")] public long LocationId { get; set; }
    /// <summary>
    /// Nullable, so a level with no count reads as null instead of 0.
    /// </summary>
    [JsonProperty("available")] public int? Available { get; set; }
    [JsonProperty("updated_at")] public DateTime? UpdatedAt { get; set; }
}

/// <summary>The orders found and how many.</summary>
public class ShopifyOrdersListData
{
    /// <summary>
    /// These carry no JsonProperty, so they are written with their C# names.
    /// </summary>
    public List<ShopifyOrder> Orders { get; set; } = new();
    public int TotalOrders { get; set; }
}

/// <summary>An order: its number, amounts, payment and fulfilment state, customer and lines.</summary>
public partial class ShopifyOrder : ObservableObject
{
    [JsonProperty("id")] public long Id { get; set; }
    /// <summary>The order's name as shown ("#1001").</summary>
    [JsonProperty("name")] public string Name { get; set; } = "";
    /// <summary>
    /// The plain number, e.g. 1001 for the name "#1001".
    /// </summary>
    [JsonProperty("order_number")] public long OrderNumber { get; set; }
    [JsonProperty("email")] public string Email { get; set; } = "";
    [JsonProperty("phone")] public string Phone { get; set; } = "";
    [JsonProperty("currency")] public string Currency { get; set; } = "";
    /// <summary>
    /// Amounts are doubles, so they can be summed and shown without parsing text.
    /// </summary>
    [JsonProperty("total_price")] public double TotalPrice { get; set; }
    [JsonProperty("subtotal_price")] public double SubtotalPrice { get; set; }
    [JsonProperty("total_tax")] public double TotalTax { get; set; }
    [JsonProperty("total_discounts")] public double TotalDiscounts { get; set; }
    [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }

    /// <summary>
    /// Observable, so a list showing the order updates when payment or fulfilment state is changed
    /// in place.
    /// </summary>
    [JsonProperty("financial_status")][ObservableProperty] public partial string FinancialStatus { get; set; } = "";
    /// <summary>
    /// Has no default, so it stays null when the JSON holds none.
    /// </summary>
    [JsonProperty("fulfillment_status")][ObservableProperty] public partial string FulfillmentStatus { get; set; }
    [JsonProperty("cancelled_at")][ObservableProperty] public partial DateTime? CancelledAt { get; set; }
    [JsonProperty("closed_at")][ObservableProperty] public partial DateTime? ClosedAt { get; set; }

    [JsonProperty("customer")] public ShopifyCustomer Customer { get; set; }
    [JsonProperty("shipping_address")] public ShopifyAddress ShippingAddress { get; set; }
    [JsonProperty("line_items")] public List<ShopifyLineItem> LineItems { get; set; } = new();

    /// <summary>The PelbeVan invoice the order became ("" until converted; not Shopify's).</summary>
    [JsonIgnore][ObservableProperty] public partial string ConvertedInvoiceNo { get; set; } = "";

    /// <summary>open, closed or cancelled (ShopifyOrderStatus), from when the order was cancelled or closed.</summary>
    [JsonIgnore]
    public string DerivedStatus => CancelledAt.HasValue ? ShopifyOrderStatus.Cancelled
        : ClosedAt.HasValue ? ShopifyOrderStatus.Closed : ShopifyOrderStatus.Open;

    /// <summary>The phone to show: the order's, else the customer's, else the shipping address's.</summary>
    [JsonIgnore]
    public string CustomerDisplayPhone =>
        !string.IsNullOrWhiteSpace(Phone) ? Phone
        : !string.IsNullOrWhiteSpace(Customer?.Phone) ? Customer.Phone
        : ShippingAddress?.Phone ?? "";

    /// <summary>
    /// Adds up quantities rather than counting lines: lines of 2 and 3 give 5; a null list gives 0.
    /// No change notice is raised when lines change.
    /// </summary>
    [JsonIgnore] public double LineItemCount => LineItems?.Sum(x => x.Quantity) ?? 0;

    /// <summary>
    /// DerivedStatus checks CancelledAt first, so an order with both times set shows as cancelled.
    /// </summary>
    partial void OnCancelledAtChanged(DateTime? value) => OnPropertyChanged(nameof(DerivedStatus));
    partial void OnClosedAtChanged(DateTime? value) => OnPropertyChanged(nameof(DerivedStatus));

    /// <summary>
    /// Customer, address and line list are shared with the original, so edits to them show in both.
    /// </summary>
    public ShopifyOrder ShallowCopy() => (ShopifyOrder)MemberwiseClone();
}

/// <summary>
/// The customer's phone is the second choice for CustomerDisplayPhone, after the order's own.
/// </summary>
public class ShopifyCustomer
{
    [JsonProperty("id")] public long Id { get; set; }
    [JsonProperty("first_name")] public string FirstName { get; set; } = "";
    [JsonProperty("last_name")] public string LastName { get; set; } = "";
    [JsonProperty("email")] public string Email { get; set; } = "";
    [JsonProperty("phone")] public string Phone { get; set; } = "";
}

/// <summary>
/// Its phone is the last fallback for CustomerDisplayPhone.
/// </summary>
public class ShopifyAddress
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("phone")] public string Phone { get; set; } = "";
    [JsonProperty("address1")] public string Address1 { get; set; } = "";
    [JsonProperty("address2")] public string Address2 { get; set; } = "";
    [JsonProperty("city")] public string City { get; set; } = "";
    [JsonProperty("province")] public string Province { get; set; } = "";
    [JsonProperty("zip")] public string Zip { get; set; } = "";
    [JsonProperty("country")] public string Country { get; set; } = "";
}

/// <summary>One line of an order.</summary>
public class ShopifyLineItem
{
    [JsonProperty("id")] public long Id { get; set; }
    /// <summary>
    /// Nullable, so a line whose product or variant is JSON null still reads without a conversion
    /// error.
    /// </summary>
    [JsonProperty("product_id")] public long? ProductId { get; set; }
    [JsonProperty("variant_id")] public long? VariantId { get; set; }
    [JsonProperty("sku")] public string Sku { get; set; } = "";
    [JsonProperty("title")] public string Title { get; set; } = "";
    [JsonProperty("variant_title")] public string VariantTitle { get; set; } = "";
    /// <summary>
    /// A double and summed by ShopifyOrder.LineItemCount.
    /// </summary>
    [JsonProperty("quantity")] public double Quantity { get; set; }
    [JsonProperty("price")] public double Price { get; set; }
}
