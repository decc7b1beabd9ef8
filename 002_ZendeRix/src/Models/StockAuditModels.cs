using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models;

/// <summary>Shared formatting helpers so every screen prints numbers / timestamps the
/// same way — culture-specific decimals, trimmed timestamps, and a sign on variances.</summary>
public static class StockAuditFormat
{
    /// <summary>ISO timestamp → short display text; the year is shown only when it is not the current one.</summary>
    public static string When(string iso)
    {
        // Null or blank input gives an empty string.
        if (string.IsNullOrWhiteSpace(iso)) return "";
        // Text that cannot be parsed is shown unchanged. A value with an offset or "Z" is
        // converted to local time.
        if (!DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
            return iso;
        // Same-year timestamps drop the year to save space. Month names follow the user's culture.
        return dt.ToString(dt.Year == DateTime.Now.Year ? "dd MMM HH:mm" : "dd MMM yyyy HH:mm",
            System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>Quantity in the user's culture (`42.5`, or `42,5` on a comma-decimal locale).</summary>
    public static string Qty(double? q) => q.HasValue
        ? q.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
        : "";

    /// <summary>Quantity with an explicit sign — the figure that matters: over (+) / short (−).</summary>
    public static string Signed(double? q) => q.HasValue
        ? (q.Value > 0 ? "+" : "") + q.Value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture)
        : "";
}

/// <summary>Shape of the `progress` object returned by the stock-audit API.</summary>
public class StockAuditProgress
{
    [JsonProperty("scopeRows")]
    public int scopeItems { get; set; }
    [JsonProperty("countedScope")]
    public int countedItems { get; set; }
    [JsonProperty("countedOut")]
    public int outOfScopeItems { get; set; }
    [JsonProperty("remaining")]
    public int remainingItems { get; set; }
    [JsonProperty("lineCount")]
    public int lines { get; set; }
    public double scans { get; set; }
    public double countedQty { get; set; }

    // Variance counts — only present once the audit has been posted.
    [JsonProperty("match")]
    public int? matched { get; set; }
    public int? over { get; set; }

    /// <summary>
    /// The lines counted short; the API writes them as "under". This attribute is honoured by
    /// Newtonsoft.Json, not by System.Text.Json.
    /// </summary>
    [JsonProperty("under")]
    public int? shortage { get; set; }

    /// <summary>Whether the item list was loaded when the progress was read.</summary>
    [JsonProperty("catalogueLoaded")]
    public bool itemsLoaded { get; set; }

    /// <summary>
    /// Capped at 100 and 0 when the scope is empty. For example, 30 counted of 40 in scope gives
    /// 75.
    /// </summary>
    public double Percent => scopeItems > 0 ? Math.Min(100, 100.0 * countedItems / scopeItems) : 0;
    public bool HasOutOfScope => outOfScopeItems > 0;
}

public class StockAuditInfo
{
    public int id { get; set; }
    public string auditNo { get; set; } = "";
    public string name { get; set; } = "";
    public string locationId { get; set; } = "";
    public string locationName { get; set; } = "";
    public string status { get; set; } = "";
    public bool blind { get; set; }
    public List<string> departments { get; set; } = new();
    public string notes { get; set; } = "";
    [JsonProperty("createdByName")]
    public string createdBy { get; set; } = "";
    public string createdAt { get; set; } = "";
    [JsonProperty("closedByName")]
    public string closedBy { get; set; } = "";
    public string closedAt { get; set; } = "";
    [JsonProperty("adjNo")]
    public string adjustmentNo { get; set; } = "";
    public string postError { get; set; } = "";

    [JsonProperty("lines")]
    public int lineCount { get; set; }
    [JsonProperty("items")]
    public int itemCount { get; set; }
    [JsonProperty("scans")]
    public double scanCount { get; set; }

    // When set, system figures and variances are hidden.
    [JsonProperty("systemHidden")]
    public bool hideSystem { get; set; }

    /// <summary>
    /// No initializer, so this is null when the response has no progress object.
    /// </summary>
    public StockAuditProgress progress { get; set; }

    /// <summary>
    /// Status strings are compared exactly and are case-sensitive.
    /// </summary>
    public bool IsOpen => status == "Open";
    public bool IsPosting => status == "Posting";
    /// <summary>True only once the audit has been posted.</summary>
    public bool IsPosted => status == "Posted";
    public string CreatedText => StockAuditFormat.When(createdAt) + " · " + createdBy;
    public string ClosedText => closedAt.Length == 0 ? ""
                                : $"{status} {StockAuditFormat.When(closedAt)} · {closedBy}";
    /// <summary>
    /// An empty department list means the audit covers the whole location.
    /// </summary>
    public string ScopeText => departments.Count > 0 ? string.Join(", ", departments) : "All departments";
    /// <summary>
    /// For example, "SA-7 · Main Store · blind count" when blind is set.
    /// </summary>
    public string SubTitle => auditNo + " · " + locationName + (blind ? " · blind count" : "");
}

/// <summary>One counted row in the audit.</summary>
public class StockAuditLine
{
    public int id { get; set; }
    public string key { get; set; } = "";
    public string uid { get; set; } = "";
    public string variantId { get; set; } = "";
    public string batchNo { get; set; } = "";
    [JsonProperty("itemName")]
    public string name { get; set; } = "";
    public string label { get; set; } = "";
    public string code { get; set; } = "";
    public string unit { get; set; } = "";
    public double countedQty { get; set; }
    [JsonProperty("countedByName")]
    public string countedBy { get; set; } = "";
    public string firstAt { get; set; } = "";
    public string updatedAt { get; set; } = "";

    // Only present when the server exposes them.
    public double? systemQty { get; set; }
    [JsonProperty("differenceQty")]
    public double? variance { get; set; }
    public double? unitCost { get; set; }
    [JsonProperty("writeOffValue")]
    public double? varianceValue { get; set; }
    public int scans { get; set; }

    public string UpdatedText => StockAuditFormat.When(updatedAt);

    public string CountedText => StockAuditFormat.Qty(countedQty);
    public string SystemText => StockAuditFormat.Qty(systemQty);
    public string VarianceText => StockAuditFormat.Signed(variance);

    /// <summary>
    /// Differences below 1e-9 count as a match, so floating-point noise is not reported as over or
    /// short. A null variance gives "".
    /// </summary>
    public string VarianceKind => variance == null ? "" : Math.Abs(variance.Value) < 1e-9 ? "match"
                                : variance > 0 ? "over" : "short";
}

/// <summary>One in-scope item that has no counted line yet.</summary>
public class StockAuditRemainingItem
{
    public string uid { get; set; } = "";
    public string name { get; set; } = "";
    public string code { get; set; } = "";
    public string category { get; set; } = "";
    [JsonProperty("quantityin")]
    public string unit { get; set; } = "";
    [JsonProperty("stock")]
    public double? systemQty { get; set; }
    public string SystemText => StockAuditFormat.Qty(systemQty);
}

public class StockAuditRemaining
{
    [JsonProperty("count")]
    public int total { get; set; }
    /// <summary>Remaining items that still hold stock; null when the server does not report it.</summary>
    [JsonProperty("inStockCount")]
    public int? withStock { get; set; }

    /// <summary>Total stock held by those items.</summary>
    [JsonProperty("total")]
    public double? stockQty { get; set; }

    /// <summary>Set when the server could not compute the stock figures.</summary>
    public string stockError { get; set; }
    public List<StockAuditRemainingItem> items { get; set; } = new();
}

/// <summary>One row of the search-and-tap picker shown after a barcode scan.
/// `factor` is units per scan: a multi-pack count.</summary>
public class StockAuditCandidate
{
    public string key { get; set; } = "";
    public string uid { get; set; } = "";
    public string variantId { get; set; } = "";
    public string batchNo { get; set; } = "";
    public string name { get; set; } = "";
    public string label { get; set; } = "";
    public string code { get; set; } = "";
    public string unit { get; set; } = "";
    public string category { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when the server omits it. FactorText is empty only for exactly 1; for example,
    /// factor 6 with unit "pcs" gives "1 scan = 6 pcs".
    /// </summary>
    public double factor { get; set; } = 1;

    // Scope and system stock for this candidate.
    public bool inScope { get; set; }
    public bool stockItem { get; set; }
    public double? systemQty { get; set; }

    // Only when this audit already counted the exact row, so re-tapping turns the scan
    // into an edit instead of a silently overwritten second line.
    [JsonProperty("counted")]
    public double? countedQty { get; set; }
    public double? countedSystemQty { get; set; }
    public int? lineId { get; set; }

    public string SystemText => StockAuditFormat.Qty(systemQty);
    public string CountedText => countedQty == null ? "not counted" : StockAuditFormat.Qty(countedQty);
    public string FactorText => factor == 1 ? "" :
        "1 scan = " + StockAuditFormat.Qty(factor) + " " + unit;
    /// <summary>
    /// A non-stock item shows its warning whatever its scope.
    /// </summary>
    public string ScopeWarning => stockItem ? (inScope ? "" : "Outside this audit's departments") : "Not a stock item — nothing to count";
}

public class StockAuditLookup
{
    public string code { get; set; } = "";
    [JsonProperty("capped")]
    public int more { get; set; }

    /// <summary>Ranked exact-first. More than one entry is the signal to let the user pick.</summary>
    public List<StockAuditCandidate> candidates { get; set; } = new();
}

/// <summary>One hit from a typed item search.</summary>
public class StockAuditSearchHit
{
    public string uid { get; set; } = "";
    public string name { get; set; } = "";
    [JsonProperty("translate")]
    public string alias { get; set; } = "";
    public string code { get; set; } = "";
    public string category { get; set; } = "";
    public string unit { get; set; } = "";
}

public class StockAuditLocation
{
    public string id { get; set; } = "";
    [JsonProperty("location")]
    public string name { get; set; } = "";
    /// <summary>
    /// Controls that display items through ToString show the location name.
    /// </summary>
    public override string ToString() => name;
}

public partial class StockAuditDepartment : ObservableObject
{
    public string name { get; set; } = "";
    public int items { get; set; }

    /// <summary>
    /// The toolkit generates a public IsSelected property that raises change notifications, which
    /// is why the class is partial.
    /// </summary>
    [ObservableProperty]
    bool _isSelected;
}

/// <summary>What the signed-in user is allowed to do here.</summary>
public class StockAuditPowers
{
    [JsonProperty("post")]
    public bool canPost { get; set; }
    [JsonProperty("cost")]
    public bool showCost { get; set; }
    public bool narrationMandatory { get; set; }
}

public class StockAuditMeta
{
    public List<StockAuditLocation> locations { get; set; } = new();
    public List<StockAuditDepartment> departments { get; set; } = new();
    [JsonProperty("items")]
    public int stockItems { get; set; }
    [JsonProperty("permissions")]
    public StockAuditPowers powers { get; set; } = new();

    /// <summary>False whenever the item list could NOT be loaded — stockItems is then 0
    /// for a reason, and the UI must say that rather than quote a number.</summary>
    [JsonProperty("snapshotReady")]
    public bool itemsLoaded { get; set; }
}

/// <summary>One line of the post response's `summary.lines` — drives the per-line result
/// list so staff see "Tomato: system 10 → counted 0 → adjusted −10", including unscanned
/// items that were deliberately zeroed.</summary>
public class StockAuditResultLine
{
    public string uid { get; set; } = "";
    public string name { get; set; } = "";
    public string label { get; set; } = "";
    public string unit { get; set; } = "";
    public double systemQty { get; set; }
    public double countedQty { get; set; }
    public double variance { get; set; }
    public double? unitCost { get; set; }
    public double? varianceValue { get; set; }
    public string countedBy { get; set; } = "";
    public bool zeroed { get; set; }

    public string SystemText => StockAuditFormat.Qty(systemQty);
    /// <summary>
    /// Zeroed lines show "not counted" even though countedQty holds a number.
    /// </summary>
    public string CountedText => zeroed ? "not counted" : StockAuditFormat.Qty(countedQty);
    public string VarianceText => StockAuditFormat.Signed(variance);
    /// <summary>
    /// Uses the same 1e-9 tolerance as StockAuditLine. The variance here is never null.
    /// </summary>
    public string VarianceKind => Math.Abs(variance) < 1e-9 ? "match" : variance > 0 ? "over" : "short";
}

/// <summary>The post response's `summary.uncounted` — in-scope stock items without a count,
/// which the adjustment will set to zero.</summary>
public class StockAuditUncounted
{
    public int items { get; set; }
    public int withStock { get; set; }
    public double qty { get; set; }
    public double? value { get; set; }

    /// <summary>Server-side failure text when the value could not be computed.</summary>
    public string error { get; set; }

    /// <summary>Uncounted lines that are covered by another open overlapping audit.</summary>
    public int countedElsewhere { get; set; }
}

/// <summary>One open audit that shares scope with the audit being posted.</summary>
public class StockAuditOverlap
{
    public int id { get; set; }
    public string auditNo { get; set; } = "";
    public string name { get; set; } = "";
    public string status { get; set; } = "";
    public string createdBy { get; set; } = "";
    public string createdAt { get; set; } = "";
    public string closedAt { get; set; } = "";
    public int itemCount { get; set; }
    /// <summary>
    /// "Posting" also counts as open here, unlike StockAuditInfo.IsOpen, which accepts only "Open".
    /// </summary>
    public bool IsOpen => status is "Open" or "Posting";
}
