using MySqlConnector;

namespace ZendeRix.cs;

/// <summary>One truck’s work for the report window: how much of it was paid driving, how much empty, how many days it sat. Percentages live with the counts so the screen can’t quietly compute the metric a different way.</summary>
public sealed class VehicleUtilisation
{
    public string VehicleId { get; set; } = "";
    public string VehicleNo { get; set; } = "";
    public int Days { get; set; }                       // length of the window
    public int WorkedDays { get; set; }                 // days it turned a wheel
    public int WorkshopDays { get; set; }               // stationed on a job-card lift — maintenance, not idleness
    /// <summary>
    /// Clamped at 0. With 31 days, 20 worked and 4 in the workshop, idle is 7.
    /// </summary>
    public int IdleDays => Math.Max(0, Days - WorkedDays - WorkshopDays);
    /// <summary>
    /// Workshop days leave the denominator. With 31 days, 4 in the workshop and 20 worked, this is
    /// 20 × 100 / 27 = 74.1.
    /// </summary>
    public double UtilisationPct => (Days - WorkshopDays) <= 0 ? 0 : Math.Round(WorkedDays * 100.0 / (Days - WorkshopDays), 1); // a vehicle in for repair isn't one the yard is failing to use
    public int Trips { get; set; }
    public double Distance { get; set; }                // km paid for
    public double EmptyOnTrips { get; set; }            // km travelled with nothing on (a trip’s own empty_distance)
    public double GapDistance { get; set; }             // km between one trip ending and the next sheet starting — the truck moving with no job sheet to show for it
    public double EmptyTotal => Math.Round(EmptyOnTrips + GapDistance, 2);
    /// <summary>
    /// Paid km 900, gap 100 and trip-empty 50 give 150 × 100 / 1000 = 15.0.
    /// </summary>
    public double EmptyPct => Distance + GapDistance <= 0 ? 0 : Math.Round(EmptyTotal * 100.0 / (Distance + GapDistance), 1);
    public int ReturnLoads { get; set; }                // trips that carry a linked trip
    public double Revenue { get; set; }                 // what the trips billed
    public double RevenuePerWorkedDay => WorkedDays <= 0 ? 0 : Math.Round(Revenue / WorkedDays, 2);
    public double RevenuePerDay => Days <= 0 ? 0 : Math.Round(Revenue / Days, 2);
}

public static class PelbeVanTransportUtilisation
{
    /// <summary>Utilisation by vehicle over [from, to]. Feeds the Transport Utilisation report.</summary>
    public static async Task<List<VehicleUtilisation>> AnalyseAsync(DateTime from, DateTime to, string vehicleId = "", string cs = "")
    {
        await PelbeVanTransport.EnsureTablesAsync(cs);
        // Inclusive of both ends, so the 1st to the 31st gives 31. A `to` earlier than `from`
        // still gives 1, which keeps every per-day division off zero.
        var days = Math.Max(1, (to.Date - from.Date).Days + 1);
        bool hasSales = await PelbeVanTransport.HasSalesTableAsync(cs);
        // A null vehicle id becomes "", which makes the `@v = ''` test match every vehicle.
        var ps = new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date, ["@v"] = vehicleId ?? "" };
        string billed = PelbeVanTransport.LiveBilledSql("t", hasSales);
        string outletAnd = await PelbeVanTransport.OutletAndAsync("t.`outlet_id`", true, cs);
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT t.`vehicle_id`, t.`vehicle_no`, t.`trip_date`, t.`start_time`, t.`id`, t.`start_odo`, t.`end_odo`, t.`empty_distance`, t.`linked_trip`, "
          + $"IF({billed}, t.`billed_amount`, 0) AS billed FROM `transport_trip` t WHERE t.`trip_date` BETWEEN @f AND @t AND t.`status` <> 'Cancelled' AND (@v = '' OR t.`vehicle_id` = @v){outletAnd};",
            (MySqlDataReader r) => new TripRow(PelbeVanDb.SafeStr(r, "vehicle_id"), PelbeVanDb.SafeStr(r, "vehicle_no"), Convert.ToDateTime(r["trip_date"]),
                r["start_time"] is DBNull ? null : Convert.ToDateTime(r["start_time"]), Convert.ToInt64(r["id"]),
                PelbeVanTransport.D(r["start_odo"]), PelbeVanTransport.D(r["end_odo"]), PelbeVanTransport.D(r["empty_distance"]), PelbeVanDb.SafeStr(r, "linked_trip"), PelbeVanTransport.D(r["billed"])),
            cs, ps) ?? new List<TripRow>();

        // Work time, not just the days a job sheet exists. A truck can sit on a job-card lift for
        // days while it is being worked on; counting that as idle would report the vehicle as
        // available when the yard wouldn't have put it out.
        var shop = new Dictionary<string, HashSet<DateTime>>();
        // The lookup starts 60 days before the window so a lift that began earlier still marks its
        // days inside it.
        foreach (var j in await PelbeVanTransportMaintenance.JobsAsync(from.Date.AddDays(-60), vehicleId, cs))
        {
            // A job with no DateOut is still open and counts through today.
            var end = (j.DateOut ?? DateTime.Now).Date;
            for (var d = j.DateIn.Date; d <= end; d = d.AddDays(1))
            {
                if (d < from.Date || d > to.Date) continue;
                // The set drops a day covered by two overlapping jobs, so it is counted once.
                if (!shop.TryGetValue(j.VehicleId, out var set)) shop[j.VehicleId] = set = new HashSet<DateTime>();
                set.Add(d);
            }
        }

        // The report is built from the vehicle list, not from the trips. A vehicle with no trips
        // still gets a row of zeros, and trips for a vehicle missing from the list are dropped.
        var vehicles = (await PelbeVanTransport.ListVehiclesAsync(false, cs))
            .Where(v => string.IsNullOrEmpty(vehicleId) || v.Id == vehicleId).ToList();

        var list = new List<VehicleUtilisation>();
        // Index once, outside the loop, instead of filtering all trips per vehicle.
        var byVehicle = rows.ToLookup(t => t.VehicleId);
        foreach (var v in vehicles)
        {
            // The gap sum below needs sheets in driving order. A trip with no start time sorts at
            // midnight of its date, and the id breaks any remaining tie.
            var trips = byVehicle[v.Id].OrderBy(t => t.Date).ThenBy(t => t.Start ?? t.Date).ThenBy(t => t.Id).ToList();
            // Several trips on one date count as one worked day.
            var worked = new HashSet<DateTime>(trips.Select(t => t.Date.Date));

            // A trip whose end reading is below its start adds 0 km rather than a negative
            // distance.
            var itm = new VehicleUtilisation
            {
                VehicleId = v.Id, VehicleNo = v.VehicleNo,
                Days = days, WorkedDays = worked.Count,
                WorkshopDays = shop.TryGetValue(v.Id, out var wdSet) ? wdSet.Count(d => !worked.Contains(d)) : 0,   // only days with no sheet — a lift day that also ran keeps those KM
                Trips = trips.Count,
                Distance = Math.Round(trips.Sum(t => Math.Max(0, t.EndOdo - t.StartOdo)), 2),
                EmptyOnTrips = Math.Round(trips.Sum(t => t.Empty), 2),
                // A trip that points at another trip through linked_trip counts as a return load.
                ReturnLoads = trips.Count(t => t.Linked.Length > 0),
                Revenue = Math.Round(trips.Sum(t => t.Billed), 2),
            };
            // Gap from one sheet's end to the next's start, only where the earlier sheet has an end reading.
            double gap = 0;
            // Only a forward jump counts. With the previous end at 12,400 and the next start at
            // 12,460, 60 km is added. An end reading of 0 counts as missing.
            for (int i = 1; i < trips.Count; i++)
                if (trips[i - 1].EndOdo > 0 && trips[i].StartOdo > trips[i - 1].EndOdo)
                    gap += trips[i].StartOdo - trips[i - 1].EndOdo;
            itm.GapDistance = Math.Round(gap, 2);
            list.Add(itm);
        }
        // Highest utilisation comes first, and ties sort by vehicle number ignoring case.
        return list.OrderByDescending(x => x.UtilisationPct).ThenBy(x => x.VehicleNo, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The numbers one trip is measured against. <c>Start</c> is <c>null</c> when the
    /// trip has no start time.</summary>
    private sealed record TripRow(string VehicleId, string VehicleNo, DateTime Date, DateTime? Start, long Id,
        double StartOdo, double EndOdo, double Empty, string Linked, double Billed);
}
