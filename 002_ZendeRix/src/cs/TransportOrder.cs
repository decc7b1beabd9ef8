using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>One from→plant / plant→to line on an order — lets one order cover round trips
/// and loops that face different ways (rock crusher → plant 1 → plant 2 → back to crusher).
/// Routes are counted independently: every route can expect its planned loads each day.</summary>
public sealed class TransportRoute
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>Loads planned per day on this route (trips/day the customer reserves).</summary>
    public double Planned { get; set; }
    /// <summary>Cached for display — not serialized.</summary>
    [JsonIgnore] public int LoadsDone { get; set; }
    /// <summary>Loads booked on this route today (cached for display).</summary>
    [JsonIgnore] public int LoadsToday { get; set; }
    /// <summary>
    /// Empty ends are shown as placeholders so a half-filled route still reads as from → to.
    /// </summary>
    [JsonIgnore] public string Text => (From.Length > 0 ? From : "(from)") + " → " + (To.Length > 0 ? To : "(to)");
    /// <summary>Progress of this route towards today's plan (0–100).</summary>
    [JsonIgnore] public double ProgressPct => Planned > 0 ? Math.Min(100, LoadsDone * 100.0 / Planned) : 0;
    /// <summary>
    /// Example: Planned 4 and LoadsDone 1 gives "1 of 4 loads · 3 to go". At 4 or more it shows "·
    /// done".
    /// </summary>
    [JsonIgnore] public string ProgressText => Planned > 0
        ? $"{LoadsDone} of {Planned:0} loads" + (LoadsDone < Planned ? $" · {Planned - LoadsDone:0} to go" : " · done")
        : $"{LoadsDone} load(s)";
    /// <summary>Case/space-insensitive from→to match.</summary>
    public bool Matches(string from, string to)
        => Same(From, from) && Same(To, to);
    /// <summary>
    /// Trims ends, collapses inner runs of spaces and treats null as empty before comparing, so "
    /// Plant  1 " matches "plant 1".
    /// </summary>
    private static bool Same(string a, string b)
        => string.Equals(string.Join(" ", (a ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            string.Join(" ", (b ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)),
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>A recurring transport booking for a customer: carry their goods along agreed routes
/// on a Road Permit, at a set load size, a few loads a day. Trips are recorded against it and
/// the fleet can see, at a glance, what's left and what's still to come.</summary>
public sealed class TransportOrder
{
    public long Id { get; set; }
    /// <summary>
    /// Ids are padded to four digits: 7 gives "TO-0007", 12345 gives "TO-12345". Unsaved orders (Id
    /// 0 or below) show "New".
    /// </summary>
    public string OrderNo => Id > 0 ? $"TO-{Id:0000}" : "New";
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string Site { get; set; } = "";
    // Primary route — kept flat for the common single-route order.
    public string FromPlace { get; set; } = "";
    public string ToPlace { get; set; } = "";
    /// <summary>Every route on the order. Empty = legacy single-route: FromPlace/ToPlace apply.</summary>
    public List<TransportRoute> Routes { get; set; } = new();
    /// <summary>
    /// False both for legacy orders with no Routes and for a single route.
    /// </summary>
    public bool HasManyRoutes => Routes.Count > 1;
    /// <summary>Route #i, or a copy of the primary for legacy orders. (i)=0 is the primary.</summary>
    public TransportRoute RouteAt(int i)
        => i < 0 || i >= Routes.Count
            ? (Routes.FirstOrDefault() ?? new TransportRoute { From = FromPlace, To = ToPlace })
            : Routes[i];
    /// <summary>
    /// Legacy orders with no Routes give an empty string here; FromPlace and ToPlace are not used.
    /// </summary>
    public string RouteText => Routes.Count switch
    {
        0 => "",
        1 => Routes[0].Text,
        _ => $"{Routes[0].Text} +{Routes.Count - 1} route(s)",
    };
    public string MaterialUid { get; set; } = "";
    public string MaterialName { get; set; } = "";
    public string Unit { get; set; } = "MT"; // MT / CUM / TRIP
    /// <summary>When true we sell/deliver the material at MaterialRate (we produced it);
    /// when false it is the customer's own goods and we charge for transport only.</summary>
    public bool SellMaterial { get; set; }
    public double MaterialRate { get; set; }
    public double Qty { get; set; }           // total agreed (0 = open-ended)
    /// <summary>Cap on loads a day. Loads are counted per route (every route can do this
    /// many) — so 4/day on a two-route round trip means four out AND four back.</summary>
    public double LoadsPerDay { get; set; }
    public string PermitNo { get; set; } = "";
    public string PermitText { get; set; } = "";
    public System.DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime? EndDate { get; set; }
    /// <summary>7-char mask Mon..Sun, '1' = run this weekday.</summary>
    public string Weekdays { get; set; } = "1111110";
    public string Status { get; set; } = "Active"; // Active / Closed / Hold

    /// <summary>Nominal load capacity this contract moves per trip.</summary>
    public double LoadQty { get; set; }
    /// <summary>Planned loads per day (per route). Unlike LoadsPerDay — a cap — this is the target the
    /// customer reserves; when set it drives the daily load planning and the load-by shortfall.</summary>
    public double PlannedLoads { get; set; }
    public string Notes { get; set; } = "";
    public string ConvertNote { get; set; } = "";

    // ---- cached fields ----
    public double Delivered { get; set; }
    public int LoadsDone { get; set; }
    /// <summary>Loads booked against this order today — cached for display.</summary>
    public int LoadsToday { get; set; }
    /// <summary>
    /// Case-sensitive match, so only the exact text "Active" counts.
    /// </summary>
    public bool IsActive => Status == "Active";
    /// <summary>Scheduled progress (0–100): loads delivered against the planned loads per day.
    /// Falls back to material delivered against the contract quantity.</summary>
    public double ProgressPct
        => PlannedLoads > 0 ? Math.Min(100, LoadsDone * 100.0 / PlannedLoads)
        : Qty > 0 ? Math.Min(100, Delivered * 100.0 / Qty)
        : 0;
    public string RemainingText
    {
        get
        {
            // PlannedLoads, when set, takes precedence over Qty, so a quantity contract with a
            // load target reports loads, not material left.
            if (PlannedLoads > 0)
                return LoadsDone >= PlannedLoads ? "All planned loads done" : $"{PlannedLoads - LoadsDone:0} load(s) to go";
            // Balance is rounded to 3 decimals and floored at 0, so Qty 10 with Delivered 9.9996
            // gives 0 and reads "All delivered".
            if (Qty > 0) return Balance > 0 ? $"{Balance:#,0.##} {Unit} left" : "All delivered";
            return LoadsPerDay > 0 ? $"{LoadsPerDay:0} load(s) a day, {DaysText}" : "Open-ended";
        }
    }
    public string DoneText
        => PlannedLoads > 0 ? $"{LoadsDone} of {PlannedLoads:0} loads"
         : Qty > 0 ? $"{Delivered:#,0.##} of {Qty:#,0.##} {Unit}" : $"{LoadsDone} load(s)";
    public string Title => OrderNo + " · " + CustomerName + (Site.Length > 0 ? " · " + Site : "");
    public string WhatText => (MaterialName.Length > 0 ? MaterialName : "Any goods")
        + (SellMaterial ? " (sold)" : "") + (RouteText.Length > 0 ? " · " + RouteText : "");
    public string ProgressText =>
        (Qty > 0 ? $"{Delivered:#,0.##} of {Qty:#,0.##} {Unit} · {Balance:#,0.##} left"
                 : $"{Delivered:#,0.##} {Unit} so far")
        + (PlannedLoads > 0 ? $" · {LoadsDone} of {PlannedLoads:0} load(s)" : $" · {LoadsDone} load(s)")
        + (PermitText.Length > 0 ? " · " + PermitText : "")
        + (LoadsPerDay > 0 ? $" · today {LoadsToday}/{LoadsPerDay:0}" : "")
        + (ConvertNote.Length > 0 ? " · " + ConvertNote : "");

    /// <summary>Remaining quantity against the agreed total (0 when open-ended).</summary>
    public double Balance => Qty > 0 ? Math.Max(0, Math.Round(Qty - Delivered, 3)) : 0;

    /// <summary>Is this order scheduled to run on <c>d</c> (within its date range and weekday mask)?</summary>
    public bool RunsOn(DateTime d)
    {
        // Only the date part is compared, so StartDate and EndDate are both inclusive whatever
        // their time of day.
        if (d.Date < StartDate.Date) return false;
        if (EndDate.HasValue && d.Date > EndDate.Value.Date) return false;
        // A mask that is not exactly seven characters means the order never runs, on any date.
        if (Weekdays.Length != 7) return false;
        // DayOfWeek counts Sunday as 0, so adding 6 mod 7 shifts the week to start on Monday:
        // Sunday (0) becomes 6 and Monday (1) becomes 0, matching the Mon..Sun mask.
        int idx = ((int)d.DayOfWeek + 6) % 7; // Mon=0..Sun=6
        return Weekdays[idx] == '1';
    }

    public string DaysText
    {
        get
        {
            string[] names = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            // An invalid mask yields no names, so this text comes out empty rather than throwing.
            var parts = Enumerable.Range(0, 7).Where(i => Weekdays.Length == 7 && Weekdays[i] == '1').Select(i => names[i]).ToList();
            return parts.Count == 7 ? "every day" : string.Join(" ", parts);
        }
    }

    /// <summary>Loads still to book today (0 if not active, not running today, or already done).</summary>
    public int TodayLeft => !IsActive || !RunsOn(DateTime.Today)
        ? 0 : HasManyRoutes
            ? Routes.Sum(r => Math.Max(0, (int)Math.Round(LoadsPerDay) - r.LoadsToday))
            : Math.Max(0, (int)Math.Round(LoadsPerDay) - LoadsToday);
}

/// <summary>A recorded trip against an order.</summary>
public sealed record TransportTripBrief(string TripNo, DateTime Date, string VehicleNo, string Customer, string Site, string Status, string OrderNo)
{
    /// <summary>
    /// Invariant culture keeps the dd-MM-yyyy layout the same on every machine locale.
    /// </summary>
    public string DateText => Date.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
