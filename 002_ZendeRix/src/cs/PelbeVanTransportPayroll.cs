using MySqlConnector;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.cs;

/// <summary>One staff member's settlement for a period - worked days and hours, trip allowances, crew trips and the money still owed.</summary>
public sealed class DriverPayLine
{
    public string StaffId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Trips { get; set; }
    public int Days { get; set; }
    public double Hours { get; set; }
    public double OvertimeHours { get; set; }
    public double TripAllowance { get; set; }
    public double DayAllowance { get; set; }
    public double Overtime { get; set; }
    public int CrewTrips { get; set; }
    public int CrewDays { get; set;}
    public double CrewAllowance { get; set; }
    public double Total => Math.Round(TripAllowance + DayAllowance + Overtime + CrewAllowance, 2);
    public double Owed { get; set; }
}

/// <summary>Driver settlement and the Payroll hand-off for the transport module. Completed trips only.</summary>
public static class PelbeVanTransportPayroll
{
    /// <summary>Total deductions are capped at this % of gross, as read by the last hand-off - 0 = no cap.</summary>
    public static double CapPct { get; private set; }

    /// <summary>The settlement for a period - worked days & hours from Completed transport trips per driver (one row per driver-trip-day), plus crew participation (staff crew only), plus the money owed. Empty when the module isn't set up.</summary>
    public static async Task<List<DriverPayLine>> ForPeriodAsync(DateTime from, DateTime to, string cs = "")
    {
        var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
        if (!await PelbeVanTransport.TablesExistAsync(cs))
            return new List<DriverPayLine>();
        // a driver on two trips the same day counts one settlement day but two trips - SUM over the day, then count days/trips over that per-day total
        const string Sql = "SELECT t.`driver_id`, MAX(t.`driver_name`) AS n, t.`trip_date`, COUNT(*) AS c, SUM(t.`working_hours`) AS h FROM `transport_trip` t WHERE t.`status` = 'Completed' AND t.`trip_date` BETWEEN @f AND @t AND t.`driver_id` <> '' AND t.`driver_id` NOT LIKE 'AG:%' GROUP BY t.`driver_id`, t.`trip_date`;";
        // One row per driver per trip date. Trips is the number of trips that day and Hours is
        // their summed working hours.
        static DayRow Map(MySqlDataReader r) => new(PelbeVanDb.SafeStr(r, "driver_id"), PelbeVanDb.SafeStr(r, "n"), Convert.ToDateTime(r["trip_date"]), (int)PelbeVanTransport.D(r["c"]), PelbeVanTransport.D(r["h"]));
        var days = await PelbeVanDb.MySQLSelectTAsync(Sql, Map, cs, new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date }) ?? new List<DayRow>();
        var res = new List<DriverPayLine>();
        // Each group holds one driver's day rows. The SQL already grouped by date, so g.Count()
        // gives distinct settlement days.
        foreach (var g in days.GroupBy(r => r.Id))
        {
            // overtime is the hours of each day beyond the regular day hours, summed over the days
            double ot = settings.DriverDayHours > 0 ? g.Sum(d => Math.Max(0, d.Hours - settings.DriverDayHours)) : 0;
            // Overtime is measured per day, not per trip. With 8 regular hours, days of 10 and 6
            // hours give 2 overtime hours, not 0.
            var line = new DriverPayLine { StaffId = g.Key, Name = g.First().Name, Trips = g.Sum(d => d.Trips), Days = g.Count(), Hours = Math.Round(g.Sum(d => d.Hours), 2), OvertimeHours = Math.Round(ot, 2) };
            line.TripAllowance = Math.Round(line.Trips * settings.DriverAllowancePerTrip, 2);
            line.DayAllowance = Math.Round(line.Days * settings.DriverAllowancePerDay, 2);
            line.Overtime = Math.Round(ot * settings.DriverOtRatePerHour, 2);
            res.Add(line);
        }
        // crew - completed trips whose moredetails JSON lists a crew
        const string cb = "SELECT t.`trip_date`, t.`moredetails` FROM `transport_trip` t WHERE t.`status` = 'Completed' AND t.`trip_date` BETWEEN @f AND @t AND JSON_VALID(t.`moredetails`) AND JSON_LENGTH(t.`moredetails`, '$.Crew') > 0;";
        static CrewTripRow MapC(MySqlDataReader r) => new(Convert.ToDateTime(r["trip_date"]), TransportCrewMember.Of(PelbeVanDb.SafeStr(r, "moredetails")));
        var crewTrips = await PelbeVanDb.MySQLSelectTAsync(cb, MapC, cs, new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date }) ?? new List<CrewTripRow>();
        // Only staff crew members are paid. A trip contributes one entry per listed member, so
        // crew trips count those entries and crew days count distinct dates.
        var byStaff = crewTrips.SelectMany(x => x.Crew.Where(m => m.IsStaff).Select(m => (x.Date, m))).GroupBy(x => x.m.StaffId);
        foreach (var g in byStaff)
        {
            // A driver who also rode as crew gets both amounts on one line. Crew-only staff get a
            // new line with zero driver fields.
            var line = res.FirstOrDefault(l => l.StaffId == g.Key);
            if (line is null) { line = new DriverPayLine { StaffId = g.Key, Name = g.First().m.Name }; res.Add(line); }
            line.CrewTrips = g.Count();
            line.CrewDays = g.Select(x => x.Date.Date).Distinct().Count();
            // For example, 3 crew trips over 2 dates at 100 per trip and 50 per day gives 3*100 +
            // 2*50 = 400.
            line.CrewAllowance = Math.Round(line.CrewTrips * settings.CrewAllowancePerTrip + line.CrewDays * settings.CrewAllowancePerDay, 2);
        }
        // A negative balance shows as zero owed. This is one balance lookup per line, awaited in
        // turn.
        foreach (var l in res) l.Owed = Math.Max(0, Math.Round(await PelbeVanFinanceHelper.GetAccountBalance(l.StaffId), 2)); // money outstanding before settling
        return res.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The current settlement totals per staff member for Payroll, and the deduction cap. Off = nothing published. Never throws - a transport problem must not break a Payroll run.</summary>
    public static async Task<Dictionary<string, double>> HandOffAsync(DateTime from, DateTime to, string cs = "")
    {
        var res = new Dictionary<string, double>(StringComparer.Ordinal);
        try
        {
            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
            var cap = settings.PayrollDeductionCapPct;
            // A cap outside 0 to 100 means no cap. It is stored before the hand-off switch is
            // checked, so the cap applies even when nothing is published. If settings fail to
            // load, the previous value stays.
            CapPct = cap is > 0 and <= 100 ? settings.PayrollDeductionCapPct : 0;
            if (!settings.PayrollHandOff) return res;
            foreach (var l in await ForPeriodAsync(from, to, cs))
                if (l.Total > 0) res[l.StaffId] = l.Total;
        }
        catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "Transport payroll hand-off"); }
        return res;
    }

    /// <summary>Apply the current deduction cap to a settled payroll row.</summary>
    public static void ApplyDeductionCap(StaffDb staff) => ApplyDeductionCap(staff, CapPct);

    /// <summary>(testable core) Trim the other deductions so total deductions do not exceed the given percentage of gross; the remaining deductions are left as they are.</summary>
    public static void ApplyDeductionCap(StaffDb staff, double capPct)
    {
        // A zero or negative cap, or a zero or negative gross, leaves the row untouched.
        if (capPct <= 0 || staff.GrossSal <= 0) return;
        // For example, gross 20000 at 25% allows 5000. Total deductions of 6200 are 1200 over, but
        // with Deduct at 800 only 800 is cut, leaving 5400, still above the cap.
        var allow = Math.Round(staff.GrossSal * capPct / 100, 2);
        var over = Math.Round(staff.TotalDeduct - allow, 2);
        if (over <= 0 || staff.Deduct <= 0) return;   // nothing over the cap or no other deduction to trim
        var cut = Math.Min(over, staff.Deduct);
        staff.Deduct = Math.Round(staff.Deduct - cut, 2);
        staff.TotalDeduct = Math.Round(staff.TotalDeduct - cut, 2);
    }

    /// <summary>One completed trip's date, crew list parsed.</summary>
    private sealed record CrewTripRow(DateTime Date, List<TransportCrewMember> Crew);

    /// <summary>
    /// One driver's totals for one trip date.
    /// </summary>
    private sealed record DayRow(string Id, string Name, DateTime Date, int Trips, double Hours);
}
