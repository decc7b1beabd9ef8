/*
 * Turns an Uber Eats order, relayed as JSON, into a bindable object for the counter. FromRelay
 * first reads the relay row's own fields, then, if an "order" object is present, takes state,
 * customer, first delivery, item lines and Uber's totals from it. Each line gets its price by
 * matching its cart_item_id against the payment breakdown. UeState names the state strings and the
 * refusal reasons. UeOrder raises PropertyChanged when State or PelbevanInvoice changes and when
 * CopyFrom refreshes an existing instance from a newly parsed one, so a bound view can keep the
 * same object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZendeRix.Models;

/// <summary>
/// One line the customer ordered.
/// </summary>
public sealed class UeOrderLine
{
    /// <summary>
    /// Used as the Sku when ExternalData is empty.
    /// </summary>
    public string ItemId { get; init; } = "";
    /// <summary>
    /// The id the store keeps for this item.
    /// </summary>
    public string ExternalData { get; init; } = "";
    public string CartItemId { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>
    /// FromRelay sets this to 1 when the quantity is missing, zero or negative, so UnitPrice
    /// normally divides.
    /// </summary>
    public double Quantity { get; init; }
    /// <summary>
    /// What this line cost in all - Uber's own figure.
    /// </summary>
    public double Total { get; init; }
    /// <summary>
    /// What one of this line costs - the total split over its quantity.
    /// </summary>
    public double UnitPrice => Quantity > 0 ? Math.Round(Total / Quantity, 4) : Total;
    public string Options { get; init; } = "";
    public string Instructions { get; init; } = "";
    /// <summary>
    /// False when no price_breakdown entry matched CartItemId; Total is then 0.
    /// </summary>
    public bool HasPrice { get; init; } = true;

    public string Sku => ExternalData.Length > 0 ? ExternalData : ItemId;
    /// <summary>
    /// Empty parts are dropped, e.g. Options "Large" with Instructions "extra hot" gives "Large ·
    /// Note: extra hot"; with both empty the result is "".
    /// </summary>
    public string Description => string.Join(" · ", new[] { Options, Instructions.Length > 0 ? "Note: " + Instructions : "" }.Where(s => s.Length > 0));
}

/// <summary>
/// Where an order stands at Uber.
/// </summary>
public static class UeState
{
    /// <summary>
    /// Compared with the relay's state strings exactly, case included.
    /// </summary>
    public const string Created = "CREATED";
    public const string Offered = "OFFERED";
    public const string Accepted = "ACCEPTED";
    public const string HandedOff = "HANDED_OFF";
    public const string Succeeded = "SUCCEEDED";
    public const string Failed = "FAILED";

    // Why an order was turned down - codes the API takes, with the word the
    // button shows.
    public static readonly (string Code, string Label)[] Reasons =
    {
        ("ITEM_ISSUE", "Item unavailable"),
        ("RESTAURANT_TOO_BUSY", "Too busy"),
        ("KITCHEN_CLOSED", "Kitchen closed"),
        ("STORE_CLOSED", "Store closed"),
        ("CUSTOMER_CALLED_TO_CANCEL", "Customer asked to cancel"),
        ("SPECIAL_INSTRUCTIONS", "Can't meet the special instructions"),
        ("OTHER", "Other"),
    };
}

/// <summary>
/// An Uber Eats order as the relay keeps it, shaped for the counter.
/// </summary>
public sealed class UeOrder : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raises one event per name, in the order given.
    /// </summary>
    void Raise(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public string OrderId { get; private set; } = "";
    public string StoreId { get; private set; } = "";
    public string StoreName { get; private set; } = "";
    public string DisplayId { get; private set; } = "";
    /// <summary>
    /// When this is non-empty and no state is known, StatusDisplay shows "Not read" instead of
    /// "Waiting".
    /// </summary>
    public string FetchError { get; private set; } = "";
    /// <summary>
    /// Falls back to DateTime.Now when the relay's receivedAt is missing or unparseable.
    /// </summary>
    public DateTime ReceivedAt { get; private set; }
    public DateTime PlacedAt { get; private set; }

    /// <summary>
    /// The relay's lifecycle state - CREATED, OFFERED, ACCEPTED, HANDED_OFF,
    /// SUCCEEDED, FAILED. Raising it redraws everything the state decides.
    /// </summary>
    private string _state = "";
    public string State
    {
        get => _state;
        // The setter is private, and FromRelay writes _state directly, so parsing raises nothing;
        // within this file only CopyFrom goes through this setter and its events.
        private set { _state = value; Raise(nameof(State), nameof(StatusDisplay), nameof(NeedsAnswer), nameof(IsAccepted), nameof(IsClosed), nameof(CanMarkReady)); }
    }
    public string Status { get; private set; } = "";
    public string PreparationStatus { get; private set; } = "";
    public string FulfillmentType { get; private set; } = "";
    public string FailureReason { get; private set; } = "";
    public DateTime? ReadyForPickupAt { get; private set; }

    public string CustomerName { get; private set; } = "";
    public string CustomerPhone { get; private set; } = "";
    public string PhonePin { get; private set; } = "";

    public string CourierName { get; private set; } = "";
    public string DeliveryStatus { get; private set; } = "";
    public string DeliveryAddress { get; private set; } = "";

    public string SpecialInstructions { get; private set; } = "";
    public List<UeOrderLine> Lines { get; private set; } = new List<UeOrderLine>();

    // Totals as Uber set the order - never recomputed.
    public double OrderTotal { get; private set; }
    public double ItemsTotal { get; private set; }
    public double Promotions { get; private set; }
    public double Fees { get; private set; }
    public double Tips { get; private set; }
    public double CashDue { get; private set; }
    public string Currency { get; private set; } = "";
    // CREATED/OFFERED: still waiting for an answer.
    public bool NeedsAnswer => State is UeState.Created or UeState.Offered;
    public bool IsAccepted => State == UeState.Accepted;
    // Out with the courier, done, or failed - nothing left to do here.
    public bool IsClosed => State is UeState.HandedOff or UeState.Succeeded or UeState.Failed;

    /// <summary>
    /// Ready can be marked only on an accepted order that is not yet READY_FOR_HANDOFF.
    /// </summary>
    public bool CanMarkReady => IsAccepted && PreparationStatus != "READY_FOR_HANDOFF";

    public bool IsCancelled => State == UeState.Failed;
    public bool IsOwnDelivery => FulfillmentType == "DELIVERY_BY_MERCHANT";

    public string StatusDisplay
    {
        get
        {
            switch (State)
            {
                case UeState.Created:
                case UeState.Offered:
                    return "New";
                case UeState.Accepted:
                    return PreparationStatus == "READY_FOR_HANDOFF" ? "Ready" : "Accepted";
                case UeState.HandedOff:
                    return "Handed off";
                case UeState.Succeeded:
                    return "Completed";
                case UeState.Failed:
                    // A refused order says who refused it - a POS denial is a
                    // problem to fix, not a customer cancelling.
                    return FailureReason switch
                    {
                        "POS_DENIED" => "Denied",
                        "ACCEPT_TIMED_OUT" => "Timed out",
                        _ => "Cancelled",
                    };
                // No state yet: the order was relayed but its state is still unknown.
                case "":
                    return FetchError.Length > 0 ? "Not read" : "Waiting";
                default:
                    // Unknown states are shown title-cased, e.g. "IN_PROGRESS" becomes "In
                    // Progress".
                    return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(State.Replace('_', ' ').ToLowerInvariant());
            }
        }
    }

    public string FulfillmentDisplay
    {
        get
        {
            switch (FulfillmentType)
            {
                case "DELIVERY_BY_UBER": return "Uber courier";
                case "DELIVERY_BY_MERCHANT": return "Own delivery";
                case "PICKUP": return "Customer pickup";
                case "DINE_IN": return "Dine in";
                case "": return "";
                // An unrecognised fulfillment type is shown as the raw code.
                default: return FulfillmentType;
            }
        }
    }

    public int ItemCount => Lines.Count;

    /// <summary>
    /// At most three lines are named, then a count, e.g. "2× Burger, 1× Fries, 1× Cola +1" for four
    /// lines.
    /// </summary>
    public string ItemsSummary => string.Join(", ", Lines.Take(3).Select(l => $"{l.Quantity:0.##}× {l.Title}")) + (Lines.Count > 3 ? $" +{Lines.Count - 3}" : "");

    // What the Pelbevan account logged this order as, once the till has kept it.
    // Empty until then.
    private string _pelbevanInvoice = "";
    public string PelbevanInvoice
    {
        get => _pelbevanInvoice;
        // A null is stored as "", and a change also redraws IsBilled and BilledText.
        set { if (_pelbevanInvoice == value) return; _pelbevanInvoice = value ?? ""; Raise(nameof(PelbevanInvoice), nameof(IsBilled), nameof(BilledText)); }
    }
    public bool IsBilled => PelbevanInvoice.Length > 0;
    public string BilledText => IsBilled ? PelbevanInvoice : "Not billed";

    /// <summary>
    /// Copies every parsed field except OrderId, ReceivedAt and PelbevanInvoice, so the invoice
    /// link survives a refresh; Lines is assigned by reference. State is set last through its
    /// setter, which raises the state-dependent names, and the Raise call after it covers the rest
    /// that a view may show.
    /// </summary>
    public void CopyFrom(UeOrder o)
    {
        StoreId = o.StoreId; StoreName = o.StoreName; DisplayId = o.DisplayId; FetchError = o.FetchError;
        PlacedAt = o.PlacedAt; Status = o.Status; PreparationStatus = o.PreparationStatus;
        FulfillmentType = o.FulfillmentType; FailureReason = o.FailureReason;
        CustomerName = o.CustomerName; CustomerPhone = o.CustomerPhone; PhonePin = o.PhonePin;
        CourierName = o.CourierName; DeliveryStatus = o.DeliveryStatus; DeliveryAddress = o.DeliveryAddress;
        SpecialInstructions = o.SpecialInstructions; ReadyForPickupAt = o.ReadyForPickupAt;
        Lines = o.Lines; OrderTotal = o.OrderTotal; ItemsTotal = o.ItemsTotal; Promotions = o.Promotions;
        Fees = o.Fees; Tips = o.Tips; CashDue = o.CashDue; Currency = o.Currency; State = o.State;
        Raise(nameof(StatusDisplay), nameof(FulfillmentDisplay), nameof(Lines), nameof(OrderTotal),
            nameof(CourierName), nameof(ReadyForPickupAt), nameof(CanMarkReady), nameof(DisplayId), nameof(ItemsSummary));
    }

    /// <summary>
    /// A JSON string is unwrapped; other scalars become their JSON text (42 gives "42"); a null
    /// node, an object or an array gives "".
    /// </summary>
    static string Str(JsonNode n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString().Trim('"')) : "";
    /// <summary>
    /// Accepts a number or a numeric string in invariant culture ("12.5" gives 12.5); anything else
    /// gives 0.
    /// </summary>
    static double Num(JsonNode n) => n is JsonValue v && double.TryParse(v.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0;

    /// <summary>
    /// A time without an offset is taken as UTC; the result is converted to local time, and an
    /// unparseable or missing value gives null.
    /// </summary>
    static DateTime? Time(JsonNode n)
        => DateTime.TryParse(Str(n), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime() : null;

    // Money comes as a gross figure, an amount in e5 units, or net plus tax.
    internal static double Money(JsonNode n)
    {
        // gross is checked first, then amount_e5, then net; a missing node or none of these gives
        // 0.
        if (n == null) return 0;
        if (n["gross"] != null) return Money(n["gross"]);
        // amount_e5 is scaled by 100000, so 1250000 gives 12.5.
        if (n["amount_e5"] != null) return Num(n["amount_e5"]) / 100000d;
        // net and tax each go through Money, so either can be in any of these forms; a missing tax
        // adds 0.
        if (n["net"] != null) return Money(n["net"]) + Money(n["tax"]);
        return 0;
    }

    // Options come nested - a modifier's own modifiers - so the lot of them is
    // walked, and only the ones the customer actually selected are shown.
    const int MaxModifierDepth = 3;
    static string Options(JsonNode groups, int depth = 0)
    {
        // Depth starts at 0, so at most four nested levels are read; deeper groups, or a node that
        // is not an array, give "".
        if (groups is not JsonArray arr || depth > MaxModifierDepth) return "";
        var parts = new List<string>();
        foreach (var g in arr)
        {
            foreach (var m in g?["selected_items"] as JsonArray ?? new JsonArray())
            {
                var qty = Num(m?["quantity"]?["amount"]);
                var name = Str(m?["title"]);
                // An unnamed selection is skipped together with its nested choices.
                if (name.Length == 0) continue;
                var within = Options(m?["selected_modifier_groups"], depth + 1);
                // A quantity above 1 gets a prefix and nested choices go in brackets, e.g. "2×
                // Cheese (Extra)"; a quantity of 1 or none shows just the name.
                parts.Add((qty > 1 ? $"{qty:0.##}× " : "") + name + (within.Length > 0 ? " (" + within + ")" : ""));
            }
            // Modifiers the customer chose against - Uber sends these too.
            foreach (var r in g?["removed_items"] as JsonArray ?? new JsonArray())
            {
                var name = Str(r?["title"]);
                // Each removed item is listed as "no " plus its title, e.g. "no Onion".
                if (name != null && name.Length > 0) parts.Add("no " + name);
            }
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// One relayed order, parsed.
    /// </summary>
    public static UeOrder FromRelay(JsonNode row)
    {
        var o = new UeOrder
        {
            OrderId = Str(row["orderId"]),
            StoreId = Str(row["storeId"]),
            DisplayId = Str(row["displayId"]),
            FetchError = Str(row["fetchError"]),
            ReceivedAt = Time(row["receivedAt"]) ?? DateTime.Now,
        };
        // Writes the field, not State, so building the order raises no events.
        o._state = Str(row["state"]);
        o.FulfillmentType = Str(row["fulfillmentType"]);
        o.PlacedAt = Time(row["placedAt"]) ?? o.ReceivedAt;

        var j = row["order"];
        // Without an "order" object only the relay's own fields are set; Lines stays empty and
        // every total stays 0.
        if (j is null) return o;

        // The order's display id, state, fulfillment type and created time replace the relay's
        // values only when present and non-empty.
        if (Str(j["display_id"]) is { Length: > 0 } did) o.DisplayId = did;
        o._state = Str(j["state"]) is { Length: > 0 } ws ? ws : o._state;
        o.Status = Str(j["status"]);
        o.PreparationStatus = Str(j["preparation_status"]);
        if (Str(j["fulfillment_type"]) is { Length: > 0 } ft) o.FulfillmentType = ft;
        o.FailureReason = Str(j["failure_info"]?["reason"]);
        o.StoreName = Str(j["store"]?["name"]);
        if (Time(j["created_time"]) is { } created) o.PlacedAt = created;

        o.ReadyForPickupAt = Time(j["preparation_time"]?["ready_for_pickup_time"]);

        // The primary customer, or the first one listed.
        var customers = j["customers"] as JsonArray;
        // The customer flagged as primary is used; otherwise the first one listed.
        var primary = customers?.FirstOrDefault(c => c?["is_primary_customer"]?.GetValue<bool>() == true)
                      ?? customers?.FirstOrDefault();
        if (primary != null)
        {
            var name = Str(primary["name"]?["display_name"]);
            // display_name is preferred; otherwise first and last name are joined and trimmed, so
            // a missing part leaves no stray space.
            o.CustomerName = name.Length > 0 ? name : (Str(primary["name"]?["first_name"]) + " " + Str(primary["name"]?["last_name"])).Trim();
            o.CustomerPhone = Str(primary["contact"]?["phone"]?["number"]);
            o.PhonePin = Str(primary["contact"]?["phone"]?["pin_code"]);
        }

        // Only the first delivery is read.
        var delivery = (j["deliveries"] as JsonArray)?.FirstOrDefault();
        if (delivery != null)
        {
            o.CourierName = Str(delivery["delivery_partner"]?["name"]?["display_name"]);
            o.DeliveryStatus = Str(delivery["status"]);
            var loc = delivery["location"];
            // The non-empty address parts are joined with ", "; if all are empty the plain
            // "address" field is used, and delivery instructions are appended after " · ".
            o.DeliveryAddress = string.Join(", ", new[] {
                Str(loc?["street_address_line_one"]), Str(loc?["street_address_line_two"]),
                Str(loc?["unit_number"]), Str(loc?["city"]), Str(loc?["postal_code"])
            }.Where(s => s.Length > 0));
            if (o.DeliveryAddress.Length == 0) o.DeliveryAddress = Str(loc?["address"]);
            var ins = Str(delivery["instructions"]);
            if (ins.Length > 0) o.DeliveryAddress += (o.DeliveryAddress.Length > 0 ? " · " : "") + ins;
        }

        // Item charges by line, from the payment detail.
        var pay = j["payment"]?["payment_detail"];
        // Keys ignore case, and charges for the same cart_item_id are summed; entries without an
        // id are skipped.
        var lineTotals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var pb in pay?["item_charges"]?["price_breakdown"] as JsonArray ?? new JsonArray())
        {
            var id = Str(pb?["cart_item_id"]);
            if (id.Length == 0) continue;
            lineTotals[id] = lineTotals.GetValueOrDefault(id) + Money(pb?["total"]);
        }

        var lines = new List<UeOrderLine>();
        var notes = new List<string>();
        foreach (var cart in j["carts"] as JsonArray ?? new JsonArray())
        {
            if (Str(cart?["special_instructions"]) is { Length: > 0 } note) notes.Add(note);
            foreach (var it in cart?["items"] as JsonArray ?? new JsonArray())
            {
                var id = Str(it?["cart_item_id"]);
                var qty = Num(it?["quantity"]?["amount"]);
                lines.Add(new UeOrderLine
                {
                    CartItemId = id,
                    ItemId = Str(it?["id"]),
                    ExternalData = Str(it?["external_data"]),
                    Title = Str(it?["title"]),
                    Quantity = qty > 0 ? qty : 1,
                    Options = Options(it?["selected_modifier_groups"]),
                    Instructions = Str(it?["customer_request"]?["special_instructions"]),
                    Total = Math.Round(lineTotals.GetValueOrDefault(id), 2),
                    HasPrice = lineTotals.ContainsKey(id),
                });
            }
        }
        o.Lines = lines;
        // The special instructions of every cart are joined into one string.
        o.SpecialInstructions = string.Join(" · ", notes);

        // The order's total and what's in it - taken as Uber sent them, never
        // recomputed from line prices.
        o.OrderTotal = Money(pay?["order_total"]);
        o.ItemsTotal = Money(pay?["item_charges"]?["total"]);
        // Taken as an absolute value, so promotions always read as a positive discount whatever
        // sign Uber sends.
        o.Promotions = Math.Abs(Money(pay?["promotions"]?["total"]));
        o.Fees = Money(pay?["fees"]?["total"]);
        o.Tips = Money(pay?["tips"]?["total"]);
        o.CashDue = Money(pay?["cash_amount_due"]);
        // payment_detail's currency_code is preferred, with the order total's gross currency_code
        // as the fallback.
        o.Currency = Str(pay?["currency_code"]) is { Length: > 0 } cur ? cur : Str(pay?["order_total"]?["gross"]?["currency_code"]);

        return o;
    }
}
