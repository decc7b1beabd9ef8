using Newtonsoft.Json;

namespace ZendeRix.Models;

/// <summary>
/// The outlet's status on the Delivery Hero platform (GET/PUT .../vendors/{id}/status): OPEN,
/// CLOSED, CLOSED_UNTIL ..., with the reason and reopening time of a closure.
/// </summary>
public class DhVendorStatus
{
    [JsonProperty("status")] public string Status { get; set; } = "";
    [JsonProperty("closed_reason")] public string ClosedReason { get; set; } = "";
    [JsonProperty("closed_until")] public DateTime? ClosedUntil { get; set; }

    [JsonIgnore] public bool IsOpen => string.Equals(Status, "OPEN", StringComparison.OrdinalIgnoreCase);

    /// <summary>The status as shown: "OPEN", or e.g. "CLOSED_UNTIL 14:30 (busy)".</summary>
    [JsonIgnore]
    public string Display
    {
        get
        {
            var s = Status ?? "";
            if (ClosedUntil.HasValue) s += " " + ClosedUntil.Value.ToLocalTime().ToString("HH:mm");
            if (!IsOpen && !string.IsNullOrWhiteSpace(ClosedReason)) s += " (" + ClosedReason + ")";
            return s.Trim();
        }
    }
}

/// <summary>A catalog upload job the platform started (one per batch).</summary>
public class DhJob
{
    [JsonProperty("job_id")] public string JobId { get; set; } = "";
    [JsonProperty("status")] public string Status { get; set; } = "";
}

/// <summary>PUT .../catalog: the products of one batch.</summary>
public class DhCatalogUpdate
{
    [JsonProperty("products")] public List<DhCatalogProduct> Products { get; set; } = new();
}

/// <summary>One product of the outlet's catalog.</summary>
public class DhCatalogProduct
{
    [JsonProperty("sku")] public string Sku { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("price")] public decimal Price { get; set; }
    [JsonProperty("active")] public bool Active { get; set; } = true;
    [JsonProperty("category")] public string Category { get; set; } = "";
    [JsonProperty("image_url", NullValueHandling = NullValueHandling.Ignore)] public string ImageUrl { get; set; }
}
