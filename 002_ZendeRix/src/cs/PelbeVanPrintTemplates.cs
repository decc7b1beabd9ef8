using System.IO;
using ZendeRix.Models;

namespace ZendeRix.cs;

/// <summary>
/// One <c>bill_format/*.json</c> template slot.
/// </summary>
public sealed class PrintTemplateSlot
{
    /// <summary>
    /// Built through ToFileName, so it is either empty or ends in ".json".
    /// </summary>
    public string FileName { get; init; } = "";
    /// <summary>Display title shown in the cell.</summary>
    public string Title { get; init; } = "";
    /// <summary>Template types this slot may use.</summary>
    public string[] MarketTypes { get; init; } = System.Array.Empty<string>();
    /// <summary>Search text used to find a matching template.</summary>
    public string Search { get; init; } = "";
    /// <summary>Optional category; empty means any category.</summary>
    public string Category { get; init; } = "";
    /// <summary>Short explanation shown under the title (e.g. when this template is printed automatically).</summary>
    public string Description { get; init; } = "";
}

/// <summary>
/// Matching between the bill format settings (billform1..4, Estform, Orderform, Returnform) and the
/// <c>bill_format/*.json</c> template files.
///
/// - <see cref="ForSetting"/>: turn one raw setting value into a <see cref="PrintTemplateSlot"/>, classified
///   by which setting it is, not by its value.
/// - <see cref="Configured"/>: the 7 settings above, from <see cref="SettingsModel.MSet"/>.
/// - <see cref="Fixed"/>: print paths that are not configured through those settings.
/// - <see cref="Missing"/>: slots whose template file isn't present in a folder.
/// </summary>
public static class PrintTemplateSlots
{
    /// <summary>Template files for print paths that aren't configured through settings.</summary>
    public static readonly IReadOnlyList<PrintTemplateSlot> Fixed = new PrintTemplateSlot[]
    {
        // Restaurant
        Slot("Order", "Order slip (KOT)", search: "KOT",
            types: new[] { "KOT", "Order Slip", "Kitchen Order", "Order" },
            category: "Restaurant", description: "Kitchen / order ticket printed when an order is placed."),
        Slot("OrderCancel", "Order cancel slip", search: "Cancel",
            types: new[] { "KOT Cancel", "Order Cancel", "Cancel" },
            category: "Restaurant", description: "Cancel slip printed when an order line is removed."),
        Slot("DeliveryNote", "Delivery note", search: "Delivery note",
            types: new[] { "Delivery Note", "Delivery Challan", "Delivery" },
            category: "Sales", description: "Delivery challan printed from Invoice Report."),
        Slot("DeliveryOrder", "Delivery order", search: "Delivery order",
            types: new[] { "Delivery Order", "Delivery" },
            category: "Sales", description: "Delivery order printed from a bill or sales order."),

        // CRM
        Slot("newCust", "New customer", search: "Customer",
            types: new[] { "Customer", "New Customer" },
            category: "CRM", description: "Customer registration / welcome print."),

        // Finance
        Slot("Receipt", "Receipt voucher", search: "Receipt",
            types: new[] { "Receipt", "Receipt Voucher" },
            category: "Finance", description: "Receipt voucher (cash in)."),
        Slot("Payment", "Payment voucher", search: "Payment",
            types: new[] { "Payment", "Payment Voucher" },
            category: "Finance", description: "Payment voucher (cash out)."),
        Slot("Expense", "Expense", search: "Expense",
            types: new[] { "Expense", "Expense Voucher" },
            category: "Finance", description: "Expense entry print."),
        Slot("Credit Note", "Credit note", search: "Credit note",
            types: new[] { "Credit Note" },
            category: "Finance", description: "Credit note print."),
        Slot("Daily", "Daily close", search: "Daily close",
            types: new[] { "Day Close", "Daily Close", "Daily" },
            category: "Finance", description: "End-of-day cash close report."),
        Slot("Dayclosesummary", "Day close summary", search: "Day close",
            types: new[] { "Day Close Summary", "Day Close", "Daily" },
            category: "Finance", description: "Day close summary report."),
        Slot("MIS", "MIS report", search: "MIS",
            types: new[] { "MIS" },
            category: "Finance", description: "Management information / cashflow report."),
        Slot("VatPreview", "Tax preview", search: "VAT",
            types: new[] { "VAT Preview", "Tax Report", "VAT", "Tax" },
            category: "Tax", description: "Sales-tax preview print used by Tax Report."),

        // Stock
        Slot("StockTransfer", "Stock transfer", search: "Stock transfer",
            types: new[] { "Stock Transfer", "Transfer" },
            category: "Stock", description: "Stock-transfer slip between counters / outlets."),

        // Purchase
        Slot("Inventory", "Purchase", search: "Purchase",
            types: new[] { "Purchase", "Purchase Invoice", "Inventory" },
            category: "Purchase", description: "Purchase entry print."),
        Slot("PurchaseReturn", "Purchase return", search: "Purchase return",
            types: new[] { "Purchase Return" },
            category: "Purchase", description: "Purchase return print."),
        Slot("PurchaseReq", "Purchase request", search: "Purchase request",
            types: new[] { "Purchase Request", "Purchase Requisition" },
            category: "Purchase", description: "Purchase request print."),
        Slot("LPO", "Purchase order (LPO)", search: "Purchase order",
            types: new[] { "LPO", "Purchase Order" },
            category: "Purchase", description: "Purchase-order print sent to supplier."),
        Slot("GRN", "Goods receipt (GRN)", search: "GRN",
            types: new[] { "GRN", "Goods Receipt", "Good Receipt Note", "Goods Receipt Note" },
            category: "Purchase", description: "Goods receipt note print."),

        // CRM
        Slot("LoyaltyCard", "Loyalty card", search: "Loyalty",
            types: new[] { "Loyalty Card", "Card" },
            category: "CRM", description: "Loyalty card print."),
    };

    /// <summary>
    /// Bill format settings this class understands (classified by setting name via
    /// <see cref="SettingValue"/>/<see cref="ForSetting"/>, not by value).
    /// </summary>
    public static readonly string[] ConfigurableKeys = new[]
    {
        "billform1", "billform2", "billform3", "billform4",
        "Estform", "Orderform", "Returnform",
    };

    /// <summary>The raw settings value for one of <see cref="ConfigurableKeys"/>; <c>null</c> for any other key.</summary>
    public static string? SettingValue(SettingsModel.MSet s, string key) => key switch
    {
        "billform1" => s.billform1,
        "billform2" => s.billform2,
        "billform3" => s.billform3,
        "billform4" => s.billform4,
        "Estform" => s.Estform,
        "Orderform" => s.Orderform,
        "Returnform" => s.Returnform,
        _ => null
    };

    /// <summary>
    /// Build the <see cref="PrintTemplateSlot"/> for one of <see cref="ConfigurableKeys"/> from its raw settings value.
    /// Classified by which setting <paramref name="key"/> this is; <see cref="PrintTemplateSlot.FileName"/> is
    /// <paramref name="raw"/> with ".json" appended when missing. <c>null</c> for a key not listed in
    /// <see cref="ConfigurableKeys"/>.
    /// </summary>
    public static PrintTemplateSlot? ForSetting(string key, string? raw)
    {
        // All four sale-bill slots share this one array instance.
        var invoiceTypes = new[] { "Invoice", "Tax Invoice", "Sales" };
        // Any key not in ConfigurableKeys yields null, which Configured skips.
        return key switch
        {
            "billform1" => Slot(raw ?? "", "Sale bill 1", search: "Invoice", types: invoiceTypes),
            "billform2" => Slot(raw ?? "", "Sale bill 2", search: "Invoice", types: invoiceTypes),
            "billform3" => Slot(raw ?? "", "Sale bill 3", search: "Invoice", types: invoiceTypes),
            "billform4" => Slot(raw ?? "", "Sale bill 4", search: "Invoice", types: invoiceTypes),
            "Estform" => Slot(raw ?? "", "Estimate", search: "Estimate", types: new[] { "Estimate", "Quotation" }),
            "Orderform" => Slot(raw ?? "", "Sales order", search: "Order", types: new[] { "Order", "Sales Order" }),
            "Returnform" => Slot(raw ?? "", "Sales return", search: "Return", types: new[] { "Sales Return", "Return", "Credit Note" }),
            _ => null
        };
    }

    /// <summary>The trimmed value with ".json" appended when missing; empty stays empty.</summary>
    public static string ToFileName(string raw)
    {
        // A null value becomes "", and surrounding spaces are dropped before the extension check.
        var t = (raw ?? "").Trim();
        // Blank input stays "" rather than becoming ".json", which lets Configured drop unset
        // settings.
        if (t.Length == 0) return t;
        // The check ignores case, so "Bill.JSON" is kept as is, while " KOT " becomes "KOT.json"
        // and "Credit Note" becomes "Credit Note.json".
        return t.EndsWith(".json", System.StringComparison.OrdinalIgnoreCase) ? t : t + ".json";
    }

    /// <summary>
    /// An empty types array falls back to a single entry holding the title.
    /// </summary>
    private static PrintTemplateSlot Slot(string file, string title, string search, string[] types, string category = "", string description = "") => new()
    {
        FileName = ToFileName(file),
        Title = title,
        Search = search,
        MarketTypes = types.Length > 0 ? types : new[] { title },
        Category = category,
        Description = description,
    };

    /// <summary>Configured settings (<see cref="ConfigurableKeys"/>) with a non-empty file name, each classified by <see cref="ForSetting"/>.</summary>
    public static IEnumerable<PrintTemplateSlot> Configured(SettingsModel.MSet s)
    {
        // Null settings yield nothing, so Missing then checks only the Fixed slots.
        if (s is null) yield break;
        foreach (var key in ConfigurableKeys)
        {
            var slot = ForSetting(key, SettingValue(s, key));
            // A setting that is null or blank produces an empty FileName and is skipped.
            if (slot is not null && slot.FileName.Length > 0) yield return slot;
        }
    }

    /// <summary><see cref="Configured"/> + <see cref="Fixed"/>, deduped by file name, that aren't present under <paramref name="printFolder"/>. Empty when everything's already installed.</summary>
    public static List<PrintTemplateSlot> Missing(string printFolder, SettingsModel.MSet settings)
    {
        var missing = new List<PrintTemplateSlot>();
        // File names are compared ignoring case. Configured slots come before Fixed, so an
        // Orderform of "order" gives "order.json", and its "Sales order" slot wins over the Fixed
        // "Order.json" slot.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slot in Configured(settings).Concat(Fixed))
        {
            if (!seen.Add(slot.FileName)) continue;
            // File.Exists returns false when the folder itself is missing, so then every slot is
            // reported.
            if (!File.Exists(Path.Combine(printFolder, slot.FileName))) missing.Add(slot);
        }
        // Configured slots come first, in ConfigurableKeys order, followed by the Fixed slots in
        // their listed order.
        return missing;
    }
}
