using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs;

public static partial class PelbeVanTransport
{
    private static TransportTrip MapTrip(MySqlDataReader r)
    {
        DateTime? Dt(string c) => r[c] is DBNull ? null : Convert.ToDateTime(r[c], CultureInfo.InvariantCulture);
        // Any freight_mode other than exactly "Included" is read as "Separate". Points, Charges
        // and Crew each parse moredetails on their own.
        var trip = new TransportTrip
        {
            Id = Convert.ToInt64(r["id"], CultureInfo.InvariantCulture), TripNo = S(r, "trip_no"),
            TripDate = Convert.ToDateTime(r["trip_date"], CultureInfo.InvariantCulture), Status = S(r, "status"),
            CustomerId = S(r, "customer_id"), CustomerName = S(r, "customer_name"), ProjectSite = S(r, "project_site"),
            VehicleId = S(r, "vehicle_id"), VehicleNo = S(r, "vehicle_no"), Ownership = S(r, "ownership"), OwnerSupplierId = S(r, "owner_supplier_id"),
            DriverId = S(r, "driver_id"), DriverName = S(r, "driver_name"),
            LoadingLocation = S(r, "loading_location"), UnloadingLocation = S(r, "unloading_location"),
            OriginCountry = S(r, "origin_country"), DestCountry = S(r, "dest_country"),
            EwbNo = S(r, "ewb_no"), EwbDate = Dt("ewb_date"), EwbVehicle = S(r, "ewb_vehicle"),
            BayanNo = S(r, "bayan_no"), PermitNo = S(r, "permit_no"), PodReceived = D(r["pod_received"]) != 0, PodDate = Dt("pod_date"),
            PodBy = S(r, "pod_by"), PodFile = S(r, "pod_file"), UnloadedQty = D(r["unloaded_qty"]),
            SiteArrival = Dt("site_arrival"), SiteDeparture = Dt("site_departure"),
            ArriveReading = D(r["arrive_reading"]), DepartReading = D(r["depart_reading"]), Points = TransportStepPoint.Of(S(r, "moredetails")),
            Charges = ChargesOf(S(r, "moredetails")),
            Crew = TransportCrewMember.Of(S(r, "moredetails")),
            ContractId = (long)D(r["contract_id"]), HmrStart = D(r["hmr_start"]), HmrEnd = D(r["hmr_end"]),
            IdleHours = D(r["idle_hours"]), BreakdownHours = D(r["breakdown_hours"]),
            ClientDieselL = D(r["client_diesel_l"]), EmptyDistance = D(r["empty_distance"]),
            LinkedTrip = S(r, "linked_trip"), OrderNo = S(r, "order_no"),
            StartOdo = D(r["start_odo"]), EndOdo = D(r["end_odo"]), StartTime = Dt("start_time"), EndTime = Dt("end_time"),
            WorkingHours = D(r["working_hours"]), HoursManual = D(r["hours_manual"]) != 0,
            Loads = D(r["loads"]), TotalWeightKg = D(r["total_weight_kg"]), TotalVolumeM3 = D(r["total_volume_m3"]),
            FreightMode = S(r, "freight_mode") == "Included" ? "Included" : "Separate",
            LoadLocationId = S(r, "load_location_id"), LoadLocationName = S(r, "load_location_name"),
            ServiceUid = S(r, "service_uid"), ServiceName = S(r, "service_name"),
            BillingBasis = TransportBasis.Normalize(S(r, "billing_basis")), BillingUnit = S(r, "billing_unit"),
            BillQty = D(r["bill_qty"]), BillQtyManual = D(r["bill_qty_manual"]) != 0,
            Rate = D(r["rate"]), TaxPct = D(r["tax_pct"]), TaxInclusive = D(r["tax_inclusive"]) != 0,
            Amount = D(r["amount"]), MaterialAmount = D(r["material_amount"]), MinQty = D(r["min_qty"]), MinAmount = D(r["min_amount"]),
            MeasuredQty = D(r["measured_qty"]), RateCardId = (long)D(r["rate_card_id"]),
            OwnerBasis = TransportBasis.Normalize(S(r, "owner_basis")), OwnerUnit = S(r, "owner_unit"), OwnerQty = D(r["owner_qty"]),
            OwnerQtyManual = D(r["owner_qty_manual"]) != 0, OwnerRate = D(r["owner_rate"]), OwnerAmount = D(r["owner_amount"]),
            OwnerMinQty = D(r["owner_min_qty"]), OwnerMinAmount = D(r["owner_min_amount"]), OwnerMeasuredQty = D(r["owner_measured_qty"]),
            StockMoved = D(r["stock_moved"]) != 0, StockDoc = S(r, "stock_doc"),
            DeliveredLocationId = S(r, "delivered_location_id"), StockMoves = Convert.ToInt32(r["stock_moves"], CultureInfo.InvariantCulture),
            BilledInvoice = S(r, "billed_invoice"), BilledAmount = D(r["billed_amount"]),
            SettlementNo = S(r, "settlement_no"), CancelReason = S(r, "cancel_reason"), Notes = S(r, "notes"), UserName = S(r, "user_name"),
            IsBilled = D(r["is_billed"]) != 0,
        };
        // The outlet_id column is optional; a missing one leaves the outlet unset.
        try { trip.OutletId = r["outlet_id"] is DBNull ? 0 : Convert.ToInt32(r["outlet_id"], CultureInfo.InvariantCulture); } catch { }
        return trip;
    }

    /// <summary>A trip's <c>Charges</c> stashed inside <c>moredetails</c> JSON. Empty when none or unparseable.</summary>
    internal static List<TripCharge> ChargesOf(string moredetails)
    {
        // The cheap ordinal text check skips JSON parsing when the word Charges is absent. It is
        // case-sensitive, matching the key read below.
        if (string.IsNullOrWhiteSpace(moredetails) || !moredetails.Contains("Charges", StringComparison.Ordinal))
            return new List<TripCharge>();
        // Malformed JSON or a Charges value of the wrong shape yields an empty list instead of an
        // exception.
        try { return JObject.Parse(moredetails)["Charges"]?.ToObject<List<TripCharge>>() ?? new List<TripCharge>(); }
        catch { return new List<TripCharge>(); }
    }

    private static async Task<string> TripSelectAsync(string cs)
    {
        var hasSales = await HasSalesTableAsync(cs);
        // is_billed is worked out per query from the live billed test rather than read from a
        // stored column.
        return "SELECT t.*, " + LiveBilledSql("t", hasSales) + " AS is_billed FROM `transport_trip` t ";
    }

    // ── Reads ───────────────────────────────────────────────────────
    public static async Task<List<TransportTrip>> SearchTripsAsync(TripFilter f, string cs = "")
    {
        await EnsureTablesAsync(cs);
        var hasSales = await HasSalesTableAsync(cs);
        var p = new Dictionary<string, object>();
        var w = new StringBuilder("WHERE 1=1");
        if (f.From.HasValue) { w.Append(" AND t.`trip_date` >= @f"); p["@f"] = f.From.Value.Date; }
        if (f.To.HasValue) { w.Append(" AND t.`trip_date` <= @t"); p["@t"] = f.To.Value.Date; }
        if (!string.IsNullOrEmpty(f.VehicleId)) { w.Append(" AND t.`vehicle_id` = @v"); p["@v"] = f.VehicleId; }
        if (!string.IsNullOrWhiteSpace(f.CustomerId)) { w.Append(" AND t.`customer_id` = @c"); p["@c"] = f.CustomerId; }
        if (!string.IsNullOrWhiteSpace(f.DriverId)) { w.Append(" AND t.`driver_id` = @d"); p["@d"] = f.DriverId; }
        // A negative ContractId skips this filter. Zero matches only trips whose contract_id is 0,
        // which is what UnbilledTripsAsync asks for.
        if (f.ContractId >= 0) { w.Append(" AND t.`contract_id` = @hc"); p["@hc"] = f.ContractId; }
        switch (f.Status)
        {
            // Completed and Unbilled mean the same thing: completed and not billed. Billed uses
            // the live billed test whatever the status. Any other status adds no condition.
            case "Open": case "Cancelled": w.Append(" AND t.`status` = @st"); p["@st"] = f.Status; break;
            case "Completed": case "Unbilled":
                w.Append(" AND t.`status` = 'Completed' AND NOT " + LiveBilledSql("t", hasSales)); break;
            case "Billed": w.Append(" AND " + LiveBilledSql("t", hasSales)); break;
        }
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            // The invoice number must match exactly, while the other fields match as substrings.
            w.Append(" AND (t.`trip_no` LIKE @q OR t.`vehicle_no` LIKE @q OR t.`customer_name` LIKE @q OR t.`project_site` LIKE @q OR t.`driver_name` LIKE @q OR t.`billed_invoice` = @qe)");
            p["@q"] = "%" + f.Search.Trim() + "%"; p["@qe"] = f.Search.Trim();
        }
        // The outlet clause is appended last so it applies on top of every other filter.
        w.Append(await OutletAndAsync("t.`outlet_id`", false, cs));
        // Page size is kept between 1 and 2000, and a negative offset becomes 0.
        p["@lim"] = Math.Clamp(f.Limit, 1, 2000); p["@off"] = Math.Max(0, f.Offset);
        return await PelbeVanDb.MySQLSelectTAsync<TransportTrip>(
            await TripSelectAsync(cs) + w + " ORDER BY t.`trip_date` DESC, t.`id` DESC LIMIT @lim OFFSET @off;", MapTrip, cs, p)
            ?? new List<TransportTrip>();
    }

    public static async Task<Dictionary<string, int>> TripCountsAsync(DateTime from, DateTime to, string cs = "")
    {
        await EnsureTablesAsync(cs);
        var hasSales = await HasSalesTableAsync(cs);
        // All keys are preset to zero, so callers can index every bucket even when no row comes
        // back.
        var counts = new Dictionary<string, int> { ["All"] = 0, ["Open"] = 0, ["Unbilled"] = 0, ["Billed"] = 0, ["Cancelled"] = 0 };
        // Billed is counted whatever the status, so the buckets need not add up to All. BETWEEN
        // includes both end dates.
        await foreach (var (a, o, u, b, c) in PelbeVanDb.MySQLStreamAsync(
            "SELECT COUNT(*) a, SUM(t.`status`='Open') o, SUM(t.`status`='Completed' AND NOT " + LiveBilledSql("t", hasSales) + ") u, " +
            "SUM(" + LiveBilledSql("t", hasSales) + ") b, SUM(t.`status`='Cancelled') c FROM `transport_trip` t WHERE t.`trip_date` BETWEEN @f AND @t" +
            await OutletAndAsync("t.`outlet_id`", false, cs) + ";",
            r => (D(r["a"]), D(r["o"]), D(r["u"]), D(r["b"]), D(r["c"])), cs, new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date }))
        { counts["All"] = (int)a; counts["Open"] = (int)o; counts["Unbilled"] = (int)u; counts["Billed"] = (int)b; counts["Cancelled"] = (int)c; }
        return counts;
    }

    public static async Task<TransportTrip?> GetTripAsync(string tripNo, string cs = "")
    {
        await EnsureTablesAsync(cs);
        // A null trip number is searched as the empty string.
        var p = new Dictionary<string, object> { ["@no"] = tripNo ?? "" };
        var res = await PelbeVanDb.MySQLSelectTAsync<TransportTrip>(await TripSelectAsync(cs) + "WHERE t.`trip_no` = @no LIMIT 1;", MapTrip, cs, p);
        var trip = res is null ? null : res.FirstOrDefault();
        if (trip is null) return null;
        trip.Items = await LinesAsync(new[] { trip.TripNo }, cs);
        return trip;
    }

    public static async Task<List<TransportTripItem>> LinesAsync(IReadOnlyCollection<string> tripNos, string cs = "")
    {
        var res = new List<TransportTripItem>();
        // Duplicates are dropped and numbers are sent in batches of 200, which keeps each IN list
        // to at most 200 parameters.
        foreach (var chunk in tripNos.Distinct().Chunk(200))
        {
            var w = new Dictionary<string, object>(); var names = new List<string>();
            for (int i = 0; i < chunk.Length; i++) { names.Add("@n" + i); w["@n" + i] = chunk[i]; }
            res.AddRange(await PelbeVanDb.MySQLSelectTAsync<TransportTripItem>(
                "SELECT * FROM `transport_trip_item` WHERE `trip_no` IN (" + string.Join(",", names) + ") ORDER BY `trip_no`, `line_no`, `id`;",
                r => new TransportTripItem
                {
                    LineNo = Convert.ToInt32(r["line_no"], CultureInfo.InvariantCulture), LineType = S(r, "line_type") == "Sell" ? "Sell" : "Carry",
                    ItemUid = S(r, "item_uid"), ItemName = S(r, "item_name"), Unit = S(r, "unit"), Qty = D(r["qty"]), Rate = D(r["rate"]),
                    RateInclusive = D(r["rate_inclusive"]) != 0, TaxPct = D(r["tax_pct"]), WeightKg = D(r["weight_kg"]), VolumeM3 = D(r["volume_m3"]),
                    BillQty = D(r["bill_qty"]), BillQtyManual = D(r["bill_qty_manual"]) != 0, Notes = S(r, "notes"), Trip = S(r, "trip_no"),
                }, cs, w) ?? new List<TransportTripItem>());
        }
        return res;
    }

    /// <summary>Active (non-cancelled) trips carrying any of the given order numbers, each
    /// with its items.</summary>
    public static async Task<List<TransportTrip>> SearchTripsByOrdersAsync(IReadOnlyList<string> orderNos, string cs = "")
    {
        // An empty list returns early because an empty IN () is not valid SQL.
        if (orderNos.Count == 0) return new List<TransportTrip>();
        var p = new Dictionary<string, object>(); var names = new List<string>();
        for (int i = 0; i < orderNos.Count; i++) { names.Add("@o" + i); p["@o" + i] = orderNos[i]; }
        var trips = await PelbeVanDb.MySQLSelectTAsync<TransportTrip>(
                await TripSelectAsync(cs) + "WHERE t.`order_no` IN (" + string.Join(",", names) + ") AND t.`status` <> 'Cancelled';",
                MapTrip, cs, p) ?? new List<TransportTrip>();
        // Trips with no lines get an empty list from the lookup rather than null.
        var byTrip = (await LinesAsync(trips.ConvertAll(t => t.TripNo), cs)).ToLookup(l => l.Trip);
        foreach (var t in trips) t.Items = byTrip[t.TripNo].ToList();
        return trips;
    }

    /// <summary>Completed, not-yet-billed trips for a customer, with items attached.</summary>
    public static async Task<List<TransportTrip>> UnbilledTripsAsync(string customerId, DateTime? from, DateTime? to,
        string vehicleId = "", string cs = "")
    {
        var trips = await SearchTripsAsync(new TripFilter
        {
            CustomerId = customerId, From = from, To = to, VehicleId = vehicleId, Status = "Unbilled", ContractId = 0, Limit = 2000,
        }, cs);
        // This filter runs after the 2000-row cap, so fewer trips may come back than were
        // unbilled.
        if ((await LoadSettingsAsync(cs)).RequirePodForBilling)
            trips = trips.Where(t => t.PodReceived).ToList(); // no bill without the POD
        var byTrip = (await LinesAsync(trips.ConvertAll(t => t.TripNo), cs)).ToLookup(l => l.Trip);
        foreach (var t in trips) t.Items = byTrip[t.TripNo].ToList();
        return trips;
    }

    /// <summary>Customers with un-billed completed trips in a span, with trip count and amount.</summary>
    public static async Task<List<TransportPick>> CustomersWithUnbilledAsync(DateTime from, DateTime to, string cs = "")
    {
        await EnsureTablesAsync(cs);
        var billed = LiveBilledSql("t", await HasSalesTableAsync(cs));
        const string sql =
            "SELECT t.`customer_id`, MAX(t.`customer_name`) AS n, COUNT(*) AS c, SUM(t.`amount` + t.`material_amount`) AS a " +
            "FROM `transport_trip` t WHERE t.`status` = 'Completed' AND t.`trip_date` BETWEEN @f AND @t " +
            "AND t.`customer_id` <> '' AND t.`contract_id` = 0 AND NOT {0}{1} GROUP BY t.`customer_id` ORDER BY n;";
        return await PelbeVanDb.MySQLSelectTAsync<TransportPick>(
            string.Format(sql, billed, await OutletAndAsync("t.`outlet_id`", false, cs)),
            r => new TransportPick(S(r, "customer_id"), S(r, "n"), $"{D(r["c"]):0} trips · {D(r["a"]):#,##0.00}"),
            cs, new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date }) ?? new List<TransportPick>();
    }

    /// <summary>
    /// Take one running number for <paramref name="column"/> on the <c>invoiceno</c> row of
    /// <paramref name="globalPref"/> and advance it. When a named row yields nothing, the empty row is tried once.
    /// </summary>
    internal static async Task<long> TakeNumberAsync(string column, string globalPref, string cs)
    {
        // Backticks are doubled so the column name stays inside its quoted identifier.
        column = (column ?? "").Replace("`", "``");
        long number = await Claim(globalPref ?? "");
        // Zero means the named row's value did not parse as an integer. In that case the shared
        // empty-prefix row is claimed instead, once only.
        if (number == 0 && !string.IsNullOrEmpty(globalPref))
            number = await Claim(""); // try the empty row once
        return number;

        async Task<long> Claim(string gp)
        {
            // This first read is there for its side effect: it seeds the row when it is missing,
            // so the UPDATE below has a row to advance. Its result is not used.
            var start = await ReadAsync(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture), gp);
            // The derived table reads the current value under FOR UPDATE and writes current + 1
            // back. Concurrent callers on the same row therefore queue, and each gets a distinct
            // number when it reads the row again afterwards.
            await RunAsync("UPDATE `invoiceno` a, (SELECT `" + column + "` AS cur FROM `invoiceno` WHERE `global_pref` = @g FOR UPDATE) x " +
                "SET a.`" + column + "` = x.cur + 1 WHERE a.`global_pref` = @g2;",
                new() { ["@g"] = gp, ["@g2"] = gp });
            var end = await ReadAsync(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture), gp);
            return long.TryParse(end, NumberStyles.Integer, CultureInfo.InvariantCulture, out var e) ? e : 0;
        }

        async Task<string> ReadAsync(string year, string gp)
        {
            var v = await PelbeVanDb.MySQLStringAsync("SELECT `" + column + "` FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;", new() { ["@gp"] = gp ?? "" }, cs);
            // A missing row is seeded with the org's InvoiceNoE in the transport, hiring and
            // service columns alike. The UPDATE then adds one, so a seed of 100 makes 101 the
            // first number taken. A missing or unparseable setting seeds 0.
            if (v is null) // no row for this branch — seed one from the org's number scheme
            {
                v = "0";
                try
                {
                    // Only the InvoiceNoE key of the invNoF object is used for seeding.
                    var json = await PelbeVanDb.MySQLStringAsync("SELECT JSON_EXTRACT(`moredetails`, '$.invNoF') FROM `pelbevan_pref` WHERE `mode` = 'OrgRules' ORDER BY `id` DESC LIMIT 1;", cs, false);
                    if (!string.IsNullOrWhiteSpace(json)) v = (int.TryParse(JToken.Parse(json)["InvoiceNoE"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var e) ? e : 0).ToString();
                }
                catch { }
                await RunAsync("INSERT INTO `invoiceno` (`global_pref`, `year`, `transport`, `hiring`, `service`) VALUES (@gp, @y, @v, @v, @v);",
                    new() { ["@gp"] = gp ?? "", ["@y"] = year, ["@v"] = v });
            }
            return v;
        }
    }

    /// <summary>Format a taken running number with the org number scheme (from <c>pelbevan_pref.mode = 'OrgRules'</c>):
    /// <c>[Pref][code][number@MinDigits][Suff]</c> plus the separator (GpSep, default <c>-</c>) and the branch
    /// placed before it or, with GpPos <c>last</c>, after it when a branch is set.</summary>
    internal static async Task<string> FormatNumberAsync(string code, long number, string branch, string cs)
    {
        var pre = "";
        var suf = "";
        var sep = "-";
        var pos = "";
        var md = 0;
        try
        {
            var json = await PelbeVanDb.MySQLStringAsync("SELECT JSON_EXTRACT(`moredetails`, '$.invNoF') FROM `pelbevan_pref` WHERE `mode` = 'OrgRules' ORDER BY `id` DESC LIMIT 1;", cs, false);
            if (!string.IsNullOrWhiteSpace(json) && JToken.Parse(json) is JObject d)
            {
                pre = N("Pref" + code); suf = N("Suff" + code); pos = N("GpPos");
                // A non-string GpSep falls back to "-", but an empty string is kept, which joins
                // the branch with no separator.
                sep = d["GpSep"]?.Type == JTokenType.String ? (string)d["GpSep"]! : "-";
                // If MinDigits is missing or not an integer, md stays 0 and no padding is done.
                int.TryParse(d["MinDigits"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out md);

                string N(string k) => d[k]?.Type == JTokenType.String ? (string)d[k]! : "";
            }
        }
        catch { }
        var digits = number.ToString(CultureInfo.InvariantCulture);
        // Padding is capped at 12 digits, and a MinDigits of zero or less leaves the number
        // unpadded. Example: Pref "A", code "TR", MinDigits 5, number 42 and branch "DXB" give
        // "DXB-ATR00042". With GpPos "last" they give "ATR00042-DXB".
        if (md > 0) digits = digits.PadLeft(Math.Clamp(md, 0, 12), '0');
        var n = pre + code + digits + suf;
        if (!string.IsNullOrEmpty(branch)) n = pos == "last" ? n + sep + branch : branch + sep + n;
        return n;
    }

    /// <summary>The number the next save would take — shown before Save. Takes no lock and falls back
    /// to the empty row when the branch row has no value.</summary>
    public static async Task<string> PreviewNumberAsync(string column, string code, string branch = "", string cs = "")
    {
        await EnsureTablesAsync(cs);
        column = (column ?? "").Replace("`", "``");
        var v = await PelbeVanDb.MySQLStringAsync("SELECT `" + column + "` FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;", new() { ["@gp"] = branch ?? "" }, cs);
        // Null or empty on a branch row falls back to the empty-prefix row, which does not match
        // the fallback rule in TakeNumberAsync.
        if (string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(branch))
            v = await PelbeVanDb.MySQLStringAsync("SELECT `" + column + "` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1;", cs, false);
        // An empty or unparseable value counts as 0, so the preview shows 1. Adding one mirrors
        // the increment in TakeNumberAsync. Because no lock is taken, a concurrent save can take
        // the previewed number first.
        long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cur);
        return await FormatNumberAsync(code, cur + 1, branch ?? "", cs);
    }
}
