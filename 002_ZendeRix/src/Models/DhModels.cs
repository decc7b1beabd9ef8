/*
 * Plain data models for an order API, read and written as JSON with Newtonsoft.Json. Incoming
 * orders come in pages of DhOrder. Each DhOrder adds display values on top of the raw fields, and
 * change notifications reach bound views only through Status and PelbevanInvoice. Line items work
 * out quantity and price from `pricing`, and fall back to `original_pricing` when `pricing` has no
 * amounts. The update classes describe outgoing request bodies, and most of them leave out null
 * members so that only the fields that were set are sent.
 */
using Newtonsoft.Json;

namespace ZendeRix.Models;

/// Generic result so callers can distinguish "endpoint failed" from "no data".
public class DhApiResult<T>
{
    /// <summary>
    /// Fail leaves IsSuccess false and Data at its default, so read Data only after checking
    /// IsSuccess.
    /// </summary>
    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }
    public string Message { get; set; } = "";
    public T? Data { get; set; }

    /// <summary>
    /// StatusCode is 0 unless the caller passes one, which marks a failure that has no response
    /// code.
    /// </summary>
    public static DhApiResult<T> Fail(string message, int statusCode = 0) =>
        new() { IsSuccess = false, Message = message, StatusCode = statusCode };

    /// <summary>
    /// Ok defaults to 200 and sets Data even when data is itself empty, which keeps "no data" apart
    /// from a failure.
    /// </summary>
    public static DhApiResult<T> Ok(T data, int statusCode = 200) =>
        new() { IsSuccess = true, Data = data, StatusCode = statusCode };
}

public class DhToken
{
    [JsonProperty("access_token")] public string AccessToken { get; set; } = "";
    [JsonProperty("token_type")] public string TokenType { get; set; } = "";
    [JsonProperty("expires_in")] public int ExpiresIn { get; set; }   // seconds
}

/// <summary>
/// One page of orders with its paging counters; Orders starts as an empty list, so a body without
/// an `orders` key gives zero orders instead of null.
/// </summary>
public class DhOrdersPage
{
    [JsonProperty("page_number")] public int PageNumber { get; set; }
    [JsonProperty("page_size")]   public int PageSize { get; set; }
    [JsonProperty("total_pages")] public int TotalPages { get; set; }
    [JsonProperty("orders")] public List<DhOrder> Orders { get; set; } = new();
}

/// Status vocabulary in one place to compare against.
public static class DhStatus
{
    // Order statuses
    public const string Received       = "RECEIVED";
    /// <summary>
    /// Constants are upper case, but every comparison in this file ignores case.
    /// </summary>
    public const string ReadyForPickup = "READY_FOR_PICKUP";
    public const string Dispatched     = "DISPATCHED";
    public const string Cancelled      = "CANCELLED";
    public const string UpdateCart     = "UPDATE_CART";

    // The two fulfilment routes
    public const string VendorDelivery    = "VENDOR_DELIVERY";
    public const string LogisticsDelivery = "LOGISTICS_DELIVERY";

    /// <summary>
    /// A null status matches neither spelling, so this returns false.
    /// </summary>
    public static bool IsCancelled(string? status) =>
        string.Equals(status, Cancelled, StringComparison.OrdinalIgnoreCase)
        || string.Equals(status, "CANCELED", StringComparison.OrdinalIgnoreCase); // either spelling

    // Cancellation reason codes and their labels.
    public static readonly (string Code, string Label)[] CancelReasons = new[]
    {
        ("ITEM_UNAVAILABLE", "Item unavailable"),
        ("TOO_BUSY",         "Too busy"),
        ("CLOSED",           "Closed"),
    };
}

/// <summary>
/// Change events are raised only for Status, PelbevanInvoice and the values derived from them.
/// Setting any other property does not refresh bound views.
/// </summary>
public class DhOrder : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Raised only by the Status and PelbevanInvoice setters, for those properties and the values
    /// derived from them.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The null-conditional call means an order with no subscribers can still be changed.
    /// </summary>
    private void Raise(string name) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    [JsonProperty("order_id")]          public string OrderId { get; set; } = "";
    [JsonProperty("external_order_id")] public string ExternalOrderId { get; set; } = "";
    [JsonProperty("order_code")]        public string OrderCode { get; set; } = "";
    [JsonProperty("order_type")]        public string OrderType { get; set; } = "";
    [JsonProperty("transport_type")]    public string TransportType { get; set; } = "";
    [JsonProperty("isPreorder")]        public bool IsPreorder { get; set; }
    [JsonProperty("accepted_for")]      public DateTime? AcceptedFor { get; set; }
    [JsonProperty("promised_for")]      public DateTime? PromisedFor { get; set; }
    [JsonProperty("comment")]           public string Comment { get; set; } = "";
    [JsonProperty("promotion_status")]  public string PromotionStatus { get; set; } = "";

    // Also notifies the status-dependent views so they refresh with the status.
    private string _status = "";
    [JsonProperty("status")]
    public string Status
    {
        get => _status;
        set
        {
            // The comparison runs before null is turned into empty, so setting null on an order
            // that is already "" still stores "" and raises all four events.
            if (_status == value) return;
            _status = value ?? "";
            Raise(nameof(Status));
            // StatusDisplay, StatusOptions and IsOpen are computed from Status on each read, so
            // they are announced here; HandoverStatus also depends on TransportType and is not
            // announced.
            Raise(nameof(StatusDisplay));
            Raise(nameof(StatusOptions));
            Raise(nameof(IsOpen));
        }
    }

    /// <summary>
    /// Null unless the body carries a cancellation object.
    /// </summary>
    [JsonProperty("cancellation")]      public DhCancellation? Cancellation { get; set; }
    [JsonProperty("customer")]          public DhCustomer Customer { get; set; } = new();
    [JsonProperty("items")]             public List<DhOrderItem> Items { get; set; } = new();
    [JsonProperty("payment")]           public DhPayment Payment { get; set; } = new();
    [JsonProperty("client")]            public DhClient? Client { get; set; }
    /// <summary>
    /// Sys.CreatedAt is the first choice for OrderPlacedAt.
    /// </summary>
    [JsonProperty("sys")]               public DhSys? Sys { get; set; }     // platform timestamps

    /// <summary>
    /// Only an exact VENDOR_DELIVERY match, ignoring case, counts; LOGISTICS_DELIVERY, empty or any
    /// other value is treated as not vendor delivery.
    /// </summary>
    [JsonIgnore]
    public bool IsVendorDelivery =>
        string.Equals(TransportType, DhStatus.VendorDelivery, StringComparison.OrdinalIgnoreCase);

    /// The status the vendor sets once the order is handed over.
    [JsonIgnore]
    public string HandoverStatus => IsVendorDelivery
        ? DhStatus.Dispatched          // Mark out for delivery
        : DhStatus.ReadyForPickup;     // Confirm pickup

    /// Name of the platform the order came from; client-side only, never serialized.
    [JsonIgnore] public string PlatformName { get; set; } = "Platform";

    /// <summary>
    /// Only RECEIVED counts as open, so UPDATE_CART, READY_FOR_PICKUP and every other status give a
    /// closed order with no handover or cancel options.
    /// </summary>
    [JsonIgnore]
    public bool IsOpen => string.Equals(Status, DhStatus.Received, StringComparison.OrdinalIgnoreCase);

    /// The order number staff quote: the external id, or the order code when
    /// that is missing. `order_id` remains only for API calls.
    [JsonIgnore]
    public string DisplayNo =>
        string.IsNullOrWhiteSpace(ExternalOrderId) ? OrderCode : ExternalOrderId;

    /// <summary>
    /// Label upper-cases its input first, so "received" shows "Received". Null or empty shows
    /// "Unknown", and an unfamiliar code such as "UPDATE_CART" becomes "UPDATE CART", then "update
    /// cart", then "Update Cart".
    /// </summary>
    [JsonIgnore]
    public string StatusDisplay => Label(Status);

    [JsonIgnore]
    public string TransportDisplay
    {
        get
        {
            // Vendor delivery is checked first and wins whatever OrderType holds. Any other order
            // type that is not PICKUP is shown as the platform's rider, for example "Platform
            // rider" while PlatformName keeps its default.
            if (IsVendorDelivery) return "Own delivery";
            if (!string.Equals(OrderType, "PICKUP", StringComparison.OrdinalIgnoreCase))
                return PlatformName + " rider";
            return "Customer pickup";
        }
    }

    // True for values masked as nothing but asterisks.
    internal static bool IsMasked(string? s) =>
        !string.IsNullOrEmpty(s) && s.Trim('*', ' ').Length == 0;

    /// <summary>
    /// IsMasked counts any non-empty value made only of asterisks and spaces, so FirstName "Ana"
    /// with LastName "***" gives "Ana", and two masked parts give "".
    /// </summary>
    [JsonIgnore]
    public string CustomerName =>
        string.Join(" ", new[] { Customer.FirstName, Customer.LastName }
                         .Where(s => !string.IsNullOrWhiteSpace(s) && !IsMasked(s))).Trim();

    /// <summary>
    /// A masked number becomes "" instead of showing its asterisks.
    /// </summary>
    [JsonIgnore]
    public string CustomerPhone => IsMasked(Customer.PhoneNumber) ? "" : (Customer.PhoneNumber ?? "");

    /// <summary>
    /// Builds a new list on every read, keeping only lines whose own IsBilled is true.
    /// </summary>
    [JsonIgnore]
    public List<DhOrderItem> BilledItems =>
        Items.Where(i => i.IsBilled).ToList();
    /// <summary>
    /// Counts billed lines, not units; a line with quantity 3 counts once.
    /// </summary>
    [JsonIgnore]
    public int ItemCount => BilledItems.Count;

    /// When the order was placed, in local time: sys.created_at, falling back
    /// to accepted_for, then to promised_for.
    [JsonIgnore]
    public DateTime OrderPlacedAt
    {
        get
        {
            // Takes the first non-null of created_at, accepted_for and promised_for.
            DateTime? dt = Sys?.CreatedAt ?? AcceptedFor ?? PromisedFor;
            // ToLocalTime treats an Unspecified kind as UTC; with all three missing the result is
            // DateTime.MinValue, not null.
            return dt?.ToLocalTime() ?? DateTime.MinValue;
        }
    }

    /// <summary>
    /// Null stays null; otherwise converted the same way as OrderPlacedAt.
    /// </summary>
    [JsonIgnore]
    public DateTime? PromisedForLocal => PromisedFor?.ToLocalTime();

    /// The current status, plus the handover and cancel choices while the order is open.
    [JsonIgnore]
    public List<string> StatusOptions
    {
        get
        {
            // The current label always comes first, so a closed order yields a one-entry list.
            var o = new List<string> { StatusDisplay };
            if (IsOpen)
            {
                // For an open vendor-delivery order the list reads "Received", "Dispatched", then
                // one "Cancel — …" entry for each of the three reasons, five in all.
                o.Add(Label(HandoverStatus));
                o.AddRange(DhStatus.CancelReasons.Select(r => CancelLabel(r.Label)));
            }
            return o;
        }
    }

    /// <summary>
    /// StatusOptions builds its cancel entries with this, so calling it with a reason label
    /// reproduces the exact option text for comparison.
    /// </summary>
    public static string CancelLabel(string reasonLabel) => "Cancel — " + reasonLabel;

    /// Readable label for a raw status code; the raw value stays on the order
    /// for the API calls.
    public static string Label(string? status) => (status ?? "").ToUpperInvariant() switch
    {
        "RECEIVED"         => "Received",
        "READY_FOR_PICKUP" => "Ready for pickup",
        "DISPATCHED"       => "Dispatched",
        "CANCELLED"        => "Cancelled",
        "CANCELED"         => "Cancelled",
        ""                 => "Unknown",
        // Unfamiliar codes are title-cased rather than shown raw.
        var other           => System.Globalization.CultureInfo.InvariantCulture
                                   .TextInfo.ToTitleCase(other.Replace('_', ' ').ToLowerInvariant())
    };

    // Linked invoice number; empty until one is assigned.
    private string _pelbevanInvoice = "";
    /// <summary>
    /// Not read from or written to JSON; it is set on the client and notifies IsBilled and
    /// BilledText along with itself. A null value is stored as "".
    /// </summary>
    [JsonIgnore]
    public string PelbevanInvoice
    {
        get => _pelbevanInvoice;
        set { if (_pelbevanInvoice == value) return; _pelbevanInvoice = value ?? ""; Raise(nameof(PelbevanInvoice)); Raise(nameof(IsBilled)); Raise(nameof(BilledText)); }
    }
    /// <summary>
    /// Whitespace-only invoice numbers count as not billed. This order-level flag is separate from
    /// DhOrderItem.IsBilled.
    /// </summary>
    [JsonIgnore]
    public bool IsBilled => !string.IsNullOrWhiteSpace(PelbevanInvoice);
    /// <summary>
    /// Shows the invoice number itself when there is one.
    /// </summary>
    [JsonIgnore]
    public string BilledText => IsBilled ? PelbevanInvoice : "Not billed";
}

/// <summary>
/// Present only on orders that carry a cancellation object.
/// </summary>
public class DhCancellation
{
    [JsonProperty("cancelled_by")]    public string CancelledBy { get; set; } = "";
    [JsonProperty("reason")]          public string Reason { get; set; } = "";
    [JsonProperty("post_picked_up")]  public bool PostPickedUp { get; set; }
}

/// The platform's identity for the store the order belongs to.
public class DhClient
{
    /// <summary>
    /// All identifiers are kept as strings, whatever form they take in JSON.
    /// </summary>
    [JsonProperty("id")]                       public string Id { get; set; } = "";
    [JsonProperty("chain_id")]                 public string ChainId { get; set; } = "";
    [JsonProperty("external_partner_config_id")] public string ExternalPartnerConfigId { get; set; } = "";
    [JsonProperty("country_code")]             public string CountryCode { get; set; } = "";
    [JsonProperty("store_id")]                 public string StoreId { get; set; } = "";
    [JsonProperty("name")]                     public string Name { get; set; } = "";
}

/// <summary>
/// Name and phone fields may arrive masked; DhOrder's CustomerName and CustomerPhone filter them.
/// </summary>
public class DhCustomer
{
    [JsonProperty("_id")] public string Id { get; set; } = "";
    [JsonProperty("first_name")] public string FirstName { get; set; } = "";
    [JsonProperty("last_name")] public string LastName { get; set; } = "";
    [JsonProperty("phone_number")] public string PhoneNumber { get; set; } = "";
    [JsonProperty("national_id")] public string NationalId { get; set; } = "";
    [JsonProperty("tax_id")] public string TaxId { get; set; } = "";
    /// <summary>
    /// May be null, so callers must check it before using OneLine.
    /// </summary>
    [JsonProperty("delivery_address")] public DhAddress? DeliveryAddress { get; set; }
}

public class DhAddress
{
    [JsonProperty("apartment")] public string Apartment { get; set; } = "";
    [JsonProperty("block")] public string Block { get; set; } = "";
    [JsonProperty("building")] public string Building { get; set; } = "";
    [JsonProperty("city")] public string City { get; set; } = "";
    [JsonProperty("company")] public string Company { get; set; } = "";
    [JsonProperty("country")] public string Country { get; set; } = "";
    [JsonProperty("entrance")] public string Entrance { get; set; } = "";
    [JsonProperty("floor")] public string Floor { get; set; } = "";
    [JsonProperty("formattedAddress")] public string FormattedAddress { get; set; } = "";
    [JsonProperty("instructions")] public string Instructions { get; set; } = "";
    [JsonProperty("intercom")] public string Intercom { get; set; } = "";
    /// <summary>
    /// Coordinates read as 0 when absent, which cannot be told apart from a real zero.
    /// </summary>
    [JsonProperty("latitude")] public double Latitude { get; set; }
    [JsonProperty("longitude")] public double Longitude { get; set; }
    [JsonProperty("number")] public string Number { get; set; } = "";
    [JsonProperty("street")] public string Street { get; set; } = "";
    [JsonProperty("suburb")] public string Suburb { get; set; } = "";
    [JsonProperty("zipcode")] public string Zipcode { get; set; } = "";

    /// Single-line address: `formattedAddress`, or — when that is empty or
    /// masked — the individual fields joined, skipping masked parts.
    [JsonIgnore]
    public string OneLine
    {
        get
        {
            // The formatted address is used unless it is blank or made only of asterisks and
            // spaces.
            if (!string.IsNullOrWhiteSpace(FormattedAddress) && !DhOrder.IsMasked(FormattedAddress))
                return FormattedAddress;

            // Parts are joined in building, number, street, block, suburb, city, zipcode order.
            // Any part containing a '*' is dropped, which is stricter than IsMasked: Number "12",
            // Street "Main St" and City "**" give "12, Main St". All parts empty gives "".
            return string.Join(", ", new[] { Building, Number, Street, Block, Suburb, City, Zipcode }
                .Select(p => (p ?? "").Trim())
                .Where(p => p.Length > 0 && !p.Contains('*')));
        }
    }
}

public class DhOrderItem
{
    [JsonProperty("_id")] public string Id { get; set; } = "";
    [JsonProperty("sku")] public string Sku { get; set; } = "";
    /// <summary>
    /// One line can list several barcodes.
    /// </summary>
    [JsonProperty("barcode")] public List<string> Barcode { get; set; } = new();
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("instructions")] public string Instructions { get; set; } = "";
    [JsonProperty("image_url")] public string ImageUrl { get; set; } = "";

    /// Item-level status, separate from the order's.
    [JsonProperty("status")] public string Status { get; set; } = "";

    /// Fallback pricing used when `pricing` carries no amounts.
    [JsonProperty("original_pricing")] public DhPricing OriginalPricing { get; set; } = new();

    /// <summary>
    /// Null when the key is missing.
    /// </summary>
    [JsonProperty("replaced_id")] public string? ReplacedId { get; set; }
    /// <summary>
    /// A missing `pricing` object leaves a fresh DhPricing with no amounts, so every computed value
    /// then reads `original_pricing`.
    /// </summary>
    [JsonProperty("pricing")] public DhPricing Pricing { get; set; } = new();
    [JsonProperty("container_deposit")] public double ContainerDeposit { get; set; }
    [JsonProperty("promotion")] public List<DhItemPromotion>? Promotion { get; set; }

    /// False for NOT_FOUND and REPLACED lines and for lines with no quantity.
    [JsonIgnore]
    public bool IsBilled => !(Status ?? "").Equals("NOT_FOUND", StringComparison.OrdinalIgnoreCase)
                            && !(Status ?? "").Equals("REPLACED", StringComparison.OrdinalIgnoreCase)
                            && Quantity > 0;

    /// `pricing` when it carries amounts, otherwise `original_pricing`.
    private DhPricing Effective => Pricing.HasAmounts ? Pricing : OriginalPricing;

    /// Weight-priced lines read the weight first, others the quantity first;
    /// 1 when neither is given.
    [JsonIgnore]
    public bool ByWeight => string.Equals(Effective.PricingType, "KG", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A sent 0 is not null and is not replaced by the fallback, so it yields quantity 0 and
    /// IsBilled false. A KG line with weight 0.75 gives 0.75; a UNIT line with no quantity but
    /// weight 2 gives 2; neither set gives 1.
    /// </summary>
    [JsonIgnore]
    public double Quantity => ByWeight
        ? (Effective.Weight ?? Effective.Quantity ?? 1)
        : (Effective.Quantity ?? Effective.Weight ?? 1);
    /// <summary>
    /// A positive unit price is used as it is. Otherwise the total is divided by quantity and
    /// rounded to 4 places, so a 9.00 total over 3 gives 3. TotalPrice works the other way round:
    /// unit 2.5 times quantity 0.4 with no given total gives 1.00.
    /// </summary>
    [JsonIgnore]
    public double UnitPrice => Effective.UnitPrice > 0
        ? Effective.UnitPrice
        : (Quantity > 0 ? Math.Round(Effective.TotalPrice / Quantity, 4) : Effective.TotalPrice);
    /// The given line total is authoritative; otherwise unit price times quantity.
    [JsonIgnore]
    public double TotalPrice => Effective.TotalPrice > 0 ? Effective.TotalPrice
        : Math.Round(UnitPrice * Quantity, 2);

    /// The line's own status label for the picking list.
    [JsonIgnore]
    public string StatusDisplay => string.IsNullOrWhiteSpace(Status) ? "" : DhOrder.Label(Status);
}

/// <summary>
/// Shared by `pricing` and `original_pricing` on each item.
/// </summary>
public class DhPricing
{
    // null = not sent.
    [JsonProperty("quantity")] public double? Quantity { get; set; }
    /// <summary>
    /// Nullable like Quantity, so DhOrderItem can tell "not sent" from 0 when it picks quantity.
    /// </summary>
    [JsonProperty("weight")] public double? Weight { get; set; }
    [JsonProperty("weighted_pieces")] public int? WeightedPieces { get; set; }
    /// <summary>
    /// Stays "UNIT" when the key is absent, so only an explicit KG makes a line weight-priced.
    /// </summary>
    [JsonProperty("pricing_type")] public string PricingType { get; set; } = "UNIT";
    [JsonProperty("unit_price")] public double UnitPrice { get; set; }
    [JsonProperty("total_price")] public double TotalPrice { get; set; }
    [JsonProperty("list_price")] public double ListPrice { get; set; }
    /// <summary>
    /// Read as sent; nothing in this file applies it to prices.
    /// </summary>
    [JsonProperty("vat_percent")] public double VatPercent { get; set; }
    [JsonProperty("min_quantity")] public double MinQuantity { get; set; }
    [JsonProperty("max_quantity")] public double MaxQuantity { get; set; }

    /// True when any of unit price, total price, quantity or weight is positive.
    [JsonIgnore]
    public bool HasAmounts => UnitPrice > 0 || TotalPrice > 0 || (Quantity ?? 0) > 0 || (Weight ?? 0) > 0;
}

/// <summary>
/// Null on items with no `promotion` key; the list itself is nullable.
/// </summary>
public class DhItemPromotion
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("discount_amount")] public double DiscountAmount { get; set; }
    [JsonProperty("type")] public string Type { get; set; } = "";
}

/// <summary>
/// Order-level money figures as sent.
/// </summary>
public class DhPayment
{
    [JsonProperty("type")] public string Type { get; set; } = "";
    [JsonProperty("sub_total")] public double SubTotal { get; set; }
    [JsonProperty("order_total")] public double OrderTotal { get; set; }
    /// Signed; negative for a discount.
    [JsonProperty("discount")] public double Discount { get; set; }
    /// <summary>
    /// Itemised discounts, alongside the single Discount total; null when not sent.
    /// </summary>
    [JsonProperty("discounts")] public List<DhNamedAmount>? Discounts { get; set; }
    [JsonProperty("delivery_fee")] public double DeliveryFee { get; set; }
    [JsonProperty("service_fee")] public double ServiceFee { get; set; }
    [JsonProperty("container_charge")] public double ContainerCharge { get; set; }
    [JsonProperty("difference_to_minimum")] public double DifferenceToMinimum { get; set; }
    /// <summary>
    /// Taken as given, not recomputed from items.
    /// </summary>
    [JsonProperty("total_taxes")] public double TotalTaxes { get; set; }

    /// Cash to collect from the customer at handover.
    [JsonProperty("collect_at_pickup")] public double? CollectAtPickup { get; set; }

    /// Extra fees keyed by name.
    [JsonProperty("additional_fees")] public Dictionary<string, double>? AdditionalFees { get; set; }

    /// Magnitude of the discount, however it is signed.
    [JsonIgnore]
    public double DiscountAmount => Math.Abs(Discount);
    /// <summary>
    /// A null dictionary sums to 0; fees of 1.5 and 2 give 3.5.
    /// </summary>
    [JsonIgnore]
    public double AdditionalFeesTotal => AdditionalFees?.Values.Sum() ?? 0;
    /// Amount to collect from the customer (never negative).
    [JsonIgnore]
    public double CashToCollect => Math.Max(0, CollectAtPickup ?? 0);
}

/// <summary>
/// Name and amount pair used for itemised discounts.
/// </summary>
public class DhNamedAmount
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("value")] public double Value { get; set; }
}

/// Platform-supplied timestamps.
public class DhSys
{
    /// <summary>
    /// Null when absent, which moves OrderPlacedAt on to accepted_for.
    /// </summary>
    [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonProperty("updated_at")] public DateTime? UpdatedAt { get; set; }
    [JsonProperty("created_by")] public string CreatedBy { get; set; } = "";
    [JsonProperty("updated_by")] public string UpdatedBy { get; set; } = "";
}

/// Body of an order update or cancellation.
public class DhOrderUpdate
{
    /// <summary>
    /// Sent on status changes; Items is always written, as [] when nothing is listed.
    /// </summary>
    [JsonProperty("order_id")]     public string OrderId { get; set; } = "";
    [JsonProperty("status")]       public string Status { get; set; } = "";
    /// <summary>
    /// Left out of the body when null, so a plain status update carries no `cancellation` key.
    /// </summary>
    [JsonProperty("cancellation", NullValueHandling = NullValueHandling.Ignore)]
    public DhCancellationUpdate? Cancellation { get; set; }
    [JsonProperty("items")]        public List<DhOrderItemUpdate> Items { get; set; } = new();
}

public class DhCancellationUpdate
{
    /// <summary>
    /// Should be one of the codes in DhStatus.CancelReasons.
    /// </summary>
    [JsonProperty("reason")] public string Reason { get; set; } = "";   // ITEM_UNAVAILABLE | TOO_BUSY | CLOSED
}

public class DhOrderItemUpdate
{
    /// <summary>
    /// Each of these ids is written only when set.
    /// </summary>
    [JsonProperty("_id", NullValueHandling = NullValueHandling.Ignore)]
    public string? Id { get; set; }
    [JsonProperty("sku", NullValueHandling = NullValueHandling.Ignore)]
    public string? Sku { get; set; }
    [JsonProperty("replaced_id", NullValueHandling = NullValueHandling.Ignore)]
    public string? ReplacedId { get; set; }
    /// <summary>
    /// Defaults to IN_CART when the caller gives no status.
    /// </summary>
    [JsonProperty("status")] public string Status { get; set; } = "IN_CART";   // IN_CART | NOT_FOUND
    [JsonProperty("pricing")] public DhPricingUpdate Pricing { get; set; } = new();
}

public class DhPricingUpdate
{
    /// <summary>
    /// Null members are left out, so only the values that were set reach the body.
    /// </summary>
    [JsonProperty("pricing_type", NullValueHandling = NullValueHandling.Ignore)]
    public string? PricingType { get; set; }    // UNIT | KG
    [JsonProperty("quantity", NullValueHandling = NullValueHandling.Ignore)]
    public double? Quantity { get; set; }
    [JsonProperty("weight",   NullValueHandling = NullValueHandling.Ignore)]
    public double? Weight { get; set; }
    [JsonProperty("unit_price", NullValueHandling = NullValueHandling.Ignore)]
    public double? UnitPrice { get; set; }
}
