using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.Models;

// The GalnoRio storefront API (Helper/GalnorioHelper.cs and its sync/credit services): the
// requests sent and the replies read, members named as those files read and write them.

/// <summary>The error body of a failed call.</summary>
public class GalnorioErrorEnvelope
{
    public string Error { get; set; } = "";
    public string Code { get; set; } = "";
}

// ── Sync events ───────────────────────────────────────────────────────────

/// <summary>GET sync/pull: the events waiting for this shop.</summary>
public class GalnorioPullResponse
{
    public List<GalnorioSyncEvent> Events { get; set; } = new();
}

/// <summary>POST sync/ack: the event ids handled.</summary>
public class GalnorioAckRequest
{
    public List<string> Ids { get; set; } = new();
}

/// <summary>One sync event: what changed (ORDER, PRODUCT, SERVICE_REQUEST ...), its id and its data.</summary>
public class GalnorioSyncEvent
{
    public string Id { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string EventType { get; set; } = "";
    /// <summary>TO_PELBEVAN or TO_GALNORIO.</summary>
    public string Direction { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? CreatedAt { get; set; }
    public JToken Payload { get; set; }

    /// <summary>The payload read as T (default when there is none or it does not fit).</summary>
    public T PayloadAs<T>() where T : class
    {
        if (Payload == null || Payload.Type == JTokenType.Null) return null;
        try { return Payload.ToObject<T>(); }
        catch { return null; }
    }
}

/// <summary>An order placed on GalnoRio (amounts as decimal text).</summary>
public class GalnorioOrderPayload
{
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string ParentOrderId { get; set; }
    public string Source { get; set; } = "";
    public string Status { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string BusinessName { get; set; } = "";
    public string BusinessAddress { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string PaymentStatus { get; set; } = "";
    public string Subtotal { get; set; } = "0";
    public string TaxTotal { get; set; } = "0";
    public string DeliveryFee { get; set; } = "0";
    public string Total { get; set; } = "0";
    public string QrCode { get; set; } = "";
    public string TableNumber { get; set; } = "";
    public string RoomNumber { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime? CreatedAt { get; set; }
    /// <summary>The delivery address as sent (its key names vary: address1/line1, city/place ...).</summary>
    public JObject DeliveryAddress { get; set; }
    public List<GalnorioOrderItem> Items { get; set; } = new();
}

/// <summary>One line of an order.</summary>
public class GalnorioOrderItem
{
    public string ProductId { get; set; } = "";
    public string PelbevanUid { get; set; } = "";
    public string VariantId { get; set; }
    public string Name { get; set; } = "";
    public double Quantity { get; set; }
    public string UnitPrice { get; set; } = "0";
    public string LineTotal { get; set; } = "0";
}

/// <summary>A product changed on GalnoRio.</summary>
public class GalnorioProductPayload
{
    public string Id { get; set; } = "";
    public string PelbevanUid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Price { get; set; } = "0";
    public double Stock { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>A service request (call waiter, bill, housekeeping ...) from a table or room.</summary>
public class GalnorioServiceRequestPayload
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Note { get; set; } = "";
    public string QrCode { get; set; } = "";
    public string TableNumber { get; set; } = "";
    public string RoomNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string CustomerPhone { get; set; } = "";
    public DateTime? CreatedAt { get; set; }
}

// ── QR codes ──────────────────────────────────────────────────────────────

/// <summary>GET qr-codes: the table/room QR codes of the shop.</summary>
public class GalnorioQrListResponse
{
    public List<GalnorioQrCode> Items { get; set; } = new();
}

/// <summary>One QR code: its kind (TABLE/ROOM), code and label.</summary>
public class GalnorioQrCode
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";

    /// <summary>The label, else the code.</summary>
    [JsonIgnore] public string Display => string.IsNullOrWhiteSpace(Label) ? Code : Label;
}

// ── Orders ────────────────────────────────────────────────────────────────

public class GalnorioAcceptOrderRequest
{
    public string PelbevanOrderId { get; set; }
}

public class GalnorioOrderAcceptResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
}

public class GalnorioRejectOrderRequest
{
    public string Reason { get; set; } = "";
}

public class GalnorioOrderRejectResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
}

public class GalnorioOrderStatusRequest
{
    public string Status { get; set; } = "";
    public string Note { get; set; }
}

public class GalnorioOrderStatusResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public string Status { get; set; } = "";
}

// ── Couriers ──────────────────────────────────────────────────────────────

public class GalnorioCourierListResponse
{
    public List<GalnorioCourier> Couriers { get; set; } = new();
}

/// <summary>A courier (delivery person) of the shop.</summary>
public class GalnorioCourier
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsActive { get; set; }

    public override string ToString() => Name;
}

public class GalnorioAssignCourierRequest
{
    public string CourierId { get; set; }
}

public class GalnorioAssignCourierResponse
{
    public bool Ok { get; set; }
    public string OrderId { get; set; } = "";
    public string CourierId { get; set; }
}

// ── Products ──────────────────────────────────────────────────────────────

/// <summary>A product sent to GalnoRio (created or updated by PelbevanUid).</summary>
public class GalnorioProductPushRequest
{
    public string Id { get; set; }
    public string PelbevanUid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Barcode { get; set; } = "";
    public double Price { get; set; }
    public double? Mrp { get; set; }
    public double? TaxPercent { get; set; }
    public double Stock { get; set; }
    public string Unit { get; set; } = "";
    public string CategoryId { get; set; }
    public List<string> Images { get; set; } = new();
    public bool IsActive { get; set; } = true;
}

public class GalnorioProductPushResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public string PelbevanUid { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Error { get; set; }
}

public class GalnorioBulkProductPushRequest
{
    public List<GalnorioProductPushRequest> Products { get; set; } = new();
}

public class GalnorioBulkProductPushResponse
{
    public List<GalnorioProductPushResponse> Results { get; set; } = new();
}

/// <summary>A product's stock: the level, or what came in and went out.</summary>
public class GalnorioProductStockPushRequest
{
    public string Id { get; set; }
    public string PelbevanUid { get; set; } = "";
    public double? Stock { get; set; }
    public double? Stock_in { get; set; }
    public double? Stock_out { get; set; }
}

public class GalnorioProductStockPushResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public string PelbevanUid { get; set; } = "";
    public double Stock { get; set; }
    public string Error { get; set; }
}

public class GalnorioBulkProductStockPushRequest
{
    public List<GalnorioProductStockPushRequest> Stocks { get; set; } = new();
}

public class GalnorioBulkProductStockPushResponse
{
    public List<GalnorioProductStockPushResponse> Results { get; set; } = new();
}

public class GalnorioProductActivePushRequest
{
    public string Id { get; set; }
    public string PelbevanUid { get; set; }
    public bool IsActive { get; set; }
}

public class GalnorioProductActivePushResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public bool IsActive { get; set; }
    public string Error { get; set; }
}

/// <summary>GET products: one page of the shop's products and the cursor of the next.</summary>
public class GalnorioProductListResponse
{
    public List<GalnorioProductListItem> Products { get; set; } = new();
    public string NextCursor { get; set; }
}

/// <summary>A product as GalnoRio lists it (prices as decimal text).</summary>
public class GalnorioProductListItem
{
    public string Id { get; set; } = "";
    public string PelbevanProductId { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; }
    public string ImageUrl { get; set; } = "";
    public string Price { get; set; } = "0";
    public string Mrp { get; set; }
    public string TaxPercent { get; set; } = "0";
    public double Stock { get; set; }
    public bool IsActive { get; set; }
    public bool AllowOutOfStockSale { get; set; }
    public string CategoryName { get; set; }
    public string MainCategoryName { get; set; }
    public string SubCategoryName { get; set; }
    public List<GalnorioProductListVariant> Variants { get; set; }
}

/// <summary>A variant of a listed product.</summary>
public class GalnorioProductListVariant
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

// ── Categories and images ─────────────────────────────────────────────────

/// <summary>A category sent to GalnoRio: a department or a category under one.</summary>
public class GalnorioCategoryPushRequest
{
    public string GalnorioId { get; set; }
    public string Name { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Level { get; set; } = "";
    public string ImageUrl { get; set; }
    public string ParentGalnorioId { get; set; }
    public string ParentDepartmentSlug { get; set; }
}

public class GalnorioCategoryPushResponse
{
    public bool Ok { get; set; }
    public string Id { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Error { get; set; }
}

public class GalnorioImageUploadRequest
{
    public string ImageBase64 { get; set; } = "";
    public string Kind { get; set; } = "product";
}

public class GalnorioImageUploadResponse
{
    public string Url { get; set; } = "";
}

// ── Credit (customer ledgers shown on GalnoRio) ───────────────────────────

/// <summary>The credit accounts sent in one push.</summary>
public class GalnorioCreditPushRequest
{
    public List<GalnorioCreditAccountPush> Accounts { get; set; } = new();
}

/// <summary>One customer's credit account: balance, limit, opening and the documents since.</summary>
public class GalnorioCreditAccountPush
{
    public string PelbevanCustomerId { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public double OpeningBalance { get; set; }
    public string OpeningAsOf { get; set; }
    public double Balance { get; set; }
    public double? CreditLimit { get; set; }
    public bool FullReplace { get; set; }
    public List<GalnorioCreditEntryPush> Entries { get; set; } = new();
    public GalnorioCreditCheckpoint Checkpoint { get; set; }
}

/// <summary>One ledger document of a credit account.</summary>
public class GalnorioCreditEntryPush
{
    public string PelbevanEntryId { get; set; } = "";
    public string EntryDate { get; set; } = "";
    public string DocType { get; set; } = "";
    public string DocNo { get; set; } = "";
    public string Particulars { get; set; }
    public double Debit { get; set; }
    public double Credit { get; set; }
}

/// <summary>Counts and sums of the documents of an account, so both sides can check they agree.</summary>
public class GalnorioCreditCheckpoint
{
    public int DocCount { get; set; }
    public double DebitSum { get; set; }
    public double CreditSum { get; set; }
}

public class GalnorioCreditPushResponse
{
    public List<GalnorioCreditPushResult> Results { get; set; } = new();
}

/// <summary>What became of one account of a credit push.</summary>
public class GalnorioCreditPushResult
{
    public string PelbevanCustomerId { get; set; } = "";
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    /// <summary>GalnoRio's copy no longer agrees with the checkpoint: send the whole ledger again.</summary>
    public bool ResyncRequired { get; set; }
    public string Error { get; set; }
}

public class GalnorioCreditDisableResponse
{
    public bool Ok { get; set; }
    public string PelbevanCustomerId { get; set; } = "";
}
