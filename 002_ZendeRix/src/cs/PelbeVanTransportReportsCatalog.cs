/*
 * Builds the transport reports. MenuReports lists each report with its menu entry and whether it
 * is financial, and Operations and Financial hold its names in menu order. RunAsync ensures the
 * tables, builds one Query holding the day range, vehicle filter, cs value, branch condition and
 * distance unit, then dispatches on the report name to one builder. Each builder declares its
 * columns on a TransportReportResult, fills rows through Fill or from another transport module's
 * analysis, and adds a totals row. FleetCostsAsync also feeds the profit and cost-per-distance
 * reports through VehicleBooksAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Constants;

namespace ZendeRix.cs
{
    /// <summary>
    /// The transport reports: the catalogue behind the report menus and pages, and each report as a
    /// parameterised query over the transport tables for a period, optionally one vehicle.
    /// </summary>
    public static class PelbeVanTransportReports
    {
        /// <summary>One report as the menus show it: its menu entry, its name and what it tells.</summary>
        public sealed record ReportMenu(MenuUri Uri, string Report, string Description, bool IsFinancial);

        /// <summary>
        /// Each Report string must equal a case of the switch in RunAsync, which throws on any
        /// other name. Static initialisers run in declaration order, and Operations and Financial
        /// are built from this list, so it must stay declared above them.
        /// </summary>
        public static readonly IReadOnlyList<ReportMenu> MenuReports = new List<ReportMenu>
        {
            new(MenuUri.TransportRptDailyTrips, "Daily trips", "Trips, loads, distance, hours and freight per day.", false),
            new(MenuUri.TransportRptMonthlyTrips, "Monthly trips", "Trips, loads, distance, hours and freight per month.", false),
            new(MenuUri.TransportRptVehiclePerformance, "Vehicle performance", "What each vehicle did: trips, loads, distance, hours, weight and freight.", false),
            new(MenuUri.TransportRptDriverPerformance, "Driver performance", "What each driver did: trips, vehicles driven, loads, distance, hours and freight.", false),
            new(MenuUri.TransportRptItemLoad, "Item load", "The goods carried, per item and unit.", false),
            new(MenuUri.TransportRptRunningDistance, "Running distance", "Odometer readings, running and empty distance per vehicle.", false),
            new(MenuUri.TransportRptWorkingHours, "Working hours", "Working, idle and breakdown hours and hour-meter run per vehicle.", false),
            new(MenuUri.TransportRptPermitRegister, "Permit register", "Permits valid in the period, with the quantity used and left.", false),
            new(MenuUri.TransportRptFleetUtilisation, "Fleet utilisation", "Days worked, in the workshop and idle, and empty running per vehicle.", false),
            new(MenuUri.TransportRptOrdersReport, "Orders report", "Standing orders running in the period and what was delivered against them.", false),
            new(MenuUri.TransportRptCustomerSites, "Customer sites", "Trips, loads, weight and freight per customer and site.", false),
            new(MenuUri.TransportRptInternationalUse, "International use", "Cross-border trips per vehicle and route.", false),
            new(MenuUri.TransportRptExtraCharges, "Extra charges", "Trips that carry extra charges over the freight.", true),
            new(MenuUri.TransportRptVehicleExpenses, "Vehicle expenses", "Expenses booked against each vehicle, per category.", true),
            new(MenuUri.TransportRptOwnerSettlement, "Owner settlement", "Settlements with the owners of hired vehicles.", true),
            new(MenuUri.TransportRptOwnerTds, "Owner TDS", "Tax deducted at source on owner settlements, per owner.", true),
            new(MenuUri.TransportRptVehiclePnL, "Vehicle profit and loss", "Billed revenue less expenses and owner pay, per vehicle.", true),
            new(MenuUri.TransportRptCostPerDistance, "Cost per distance", "What each vehicle cost per unit of distance run.", true),
            new(MenuUri.TransportRptFuelEfficiency, "Fuel efficiency", "Fuel used between full-tank fills against the distance or hours run.", true),
            new(MenuUri.TransportRptMaintenance, "Maintenance", "Job cards opened in the period, with parts and outside work.", true),
            new(MenuUri.TransportRptTyreCost, "Tyre cost", "Tyres bought in the period, with their cost and retreading.", true),
            new(MenuUri.TransportRptDriverPay, "Driver pay", "Allowances and overtime earned by drivers and crew on completed trips.", true),
        };

        /// <summary>The operations reports, in menu order.</summary>
        public static readonly string[] Operations = MenuReports.Where(m => !m.IsFinancial).Select(m => m.Report).ToArray();

        /// <summary>The financial reports, in menu order.</summary>
        public static readonly string[] Financial = MenuReports.Where(m => m.IsFinancial).Select(m => m.Report).ToArray();

        /// <summary>
        /// Dates and numbers turned into text are formatted with the invariant culture, whatever
        /// the machine's culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Numeric cells are converted by PelbeVanTransport.D.
        /// </summary>
        static double D(object v) => PelbeVanTransport.D(v);

        // Text cells: dates read dd-MM-yyyy, nulls read "".
        static string T(object v) => v switch
        {
            null or DBNull => "",
            DateTime d => d.ToString("dd-MM-yyyy", Inv),
            _ => Convert.ToString(v, Inv) ?? ""
        };

        /// <summary>
        /// Runs one report over [from, to] (both days included). An empty <paramref name="vehicleId"/>
        /// means every vehicle. An unknown report name throws.
        /// </summary>
        public static async Task<TransportReportResult> RunAsync(string report, DateTime from, DateTime to, string vehicleId = "", string cs = "")
        {
            // The tables are ensured before any query runs. Both dates lose their time part, so a
            // trip on the last day is included however the caller set the clock.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            var q = new Query(from.Date, to.Date, vehicleId ?? "", cs);
            q.OutletAnd = await PelbeVanTransport.OutletAndAsync("t.`outlet_id`", true, cs);
            // The distance unit is read once per run and goes only into column headers; distances
            // are not converted.
            q.Unit = (await PelbeVanTransport.LoadSettingsAsync(cs)).DistanceUnit;
            // The match is exact and case-sensitive: "daily trips" falls to the throwing arm.
            return report switch
            {
                "Daily trips" => await TripsByAsync(report, "Date", "t.`trip_date`", q),
                "Monthly trips" => await TripsByAsync(report, "Month", "DATE_FORMAT(t.`trip_date`, '%Y-%m')", q),
                "Vehicle performance" => await VehiclePerformanceAsync(report, q),
                "Driver performance" => await DriverPerformanceAsync(report, q),
                "Item load" => await ItemLoadAsync(report, q),
                "Running distance" => await RunningDistanceAsync(report, q),
                "Working hours" => await WorkingHoursAsync(report, q),
                "Permit register" => await PermitRegisterAsync(report, q),
                "Fleet utilisation" => await FleetUtilisationAsync(report, q),
                "Orders report" => await OrdersAsync(report, q),
                "Customer sites" => await CustomerSitesAsync(report, q),
                "International use" => await InternationalAsync(report, q),
                "Extra charges" => await ExtraChargesAsync(report, q),
                "Vehicle expenses" => await VehicleExpensesAsync(report, q),
                "Owner settlement" => await OwnerSettlementAsync(report, q),
                "Owner TDS" => await OwnerTdsAsync(report, q),
                "Vehicle profit and loss" => await VehiclePnLAsync(report, q),
                "Cost per distance" => await CostPerDistanceAsync(report, q),
                "Fuel efficiency" => await FuelEfficiencyAsync(report, q),
                "Maintenance" => await MaintenanceAsync(report, q),
                "Tyre cost" => await TyreCostAsync(report, q),
                "Driver pay" => await DriverPayAsync(report, q),
                _ => throw new ArgumentException("There is no transport report named \"" + report + "\".", nameof(report))
            };
        }

        /// <summary>
        /// Per vehicle over [from, to]: its active expenses (those to be recovered from the owner left
        /// out — they are the owner's cost) and its hire charges (trip and charge lines of owner
        /// settlements not cancelled, by the trip's date). Vehicles with neither are left out.
        /// </summary>
        public static async Task<List<VehicleCost>> FleetCostsAsync(DateTime from, DateTime to, string cs = "")
        {
            // The expense dates are compared at day precision over the whole range, both ends
            // included.
            var p = new Dictionary<string, object?> { ["@f"] = from.Date, ["@t"] = to.Date };
            // vid is the SQL expression, from PelbeVanTransportExpense.Field, that reads an
            // expense's vehicle id; the query below groups on it.
            var vid = PelbeVanTransportExpense.Field("e", "VehicleId");
            // These are the vehicle expenses in force in the period, summed per vehicle. Rows
            // flagged RecoverFromOwner as 'true' are skipped because the owner bears them.
            var exp = (await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT {vid} AS vid, COALESCE(SUM(e.`Amount`),0) AS amt FROM `expence` e " +
                $"WHERE {PelbeVanTransportExpense.IsVehicleSql("e")} AND {PelbeVanTransportExpense.ActiveSql("e")} " +
                $"AND {PelbeVanTransportExpense.Field("e", "RecoverFromOwner")} <> 'true' " +
                "AND e.`Date` BETWEEN @f AND @t" + PelbeVanBranchScope.ReportAnd("e.`outlet_id`") + $" GROUP BY {vid};",
                r => (Id: PelbeVanDb.SafeStr(r, "vid"), Amount: D(r["amt"])), cs, p))
                .ToDictionary(x => x.Id, x => x.Amount);
            // Hire is summed from the Trip and Charge lines of owner settlements that are not
            // cancelled. It is dated by each line's ref_date, not by the settlement date.
            var hire = (await PelbeVanDb.MySQLSelectTAsync(
                "SELECT l.`vehicle_id` AS vid, COALESCE(SUM(l.`amount`),0) AS amt FROM `transport_owner_settlement_line` l " +
                "JOIN `transport_owner_settlement` s ON s.`settlement_no` = l.`settlement_no` " +
                "WHERE s.`status` <> 'Cancelled' AND l.`line_type` IN ('Trip','Charge') AND l.`ref_date` BETWEEN @f AND @t" +
                PelbeVanBranchScope.ReportAnd("s.`outlet_id`") + " GROUP BY l.`vehicle_id`;",
                r => (Id: PelbeVanDb.SafeStr(r, "vid"), Amount: D(r["amt"])), cs, p))
                .ToDictionary(x => x.Id, x => x.Amount);

            var list = new List<VehicleCost>();
            // Only vehicles that ListVehiclesAsync returns get a row; costs booked against any
            // other id are not listed.
            foreach (var v in await PelbeVanTransport.ListVehiclesAsync(true, cs))
            {
                // A vehicle missing from a dictionary reads 0. For example, a vehicle with 0
                // expenses and 1,250 hire is still listed.
                double e = exp.GetValueOrDefault(v.Id), h = hire.GetValueOrDefault(v.Id);
                if (e != 0 || h != 0)
                    list.Add(new VehicleCost(v.Id, v.VehicleNo, v.CostCentreId, Math.Round(e, 2), Math.Round(h, 2)));
            }
            return list;
        }

        // ── the reports ─────────────────────────────────────────────────────────────

        /// <summary>The period, the vehicle filter and the branch filter every trip query shares.</summary>
        private sealed class Query
        {
            public Query(DateTime from, DateTime to, string vehicleId, string cs)
            {
                From = from; To = to; VehicleId = vehicleId; Cs = cs;
                // Every query reads the same three parameters. @v is "" for all vehicles, and each
                // query tests it as (@v = '' OR ... = @v).
                P = new Dictionary<string, object?> { ["@f"] = from, ["@t"] = to, ["@v"] = vehicleId };
            }
            public DateTime From { get; }
            public DateTime To { get; }
            public string VehicleId { get; }
            public string Cs { get; }
            public Dictionary<string, object?> P { get; }
            /// <summary>
            /// RunAsync overwrites OutletAnd with the branch condition. The single-space default
            /// keeps TripWhere valid text without it.
            /// </summary>
            public string OutletAnd { get; set; } = " ";
            public string Unit { get; set; } = "KM";
            /// <summary>Trips of the period that are not cancelled, of the vehicle when one is given.</summary>
            public string TripWhere => " WHERE t.`trip_date` BETWEEN @f AND @t AND t.`status` <> 'Cancelled' AND (@v = '' OR t.`vehicle_id` = @v)" + OutletAnd;
        }

        /// <summary>
        /// Distance is clamped per trip, so a trip with start 12000 and end 0 adds 0 instead of
        /// -12000 to the sums.
        /// </summary>
        const string Dist = "GREATEST(t.`end_odo` - t.`start_odo`, 0)";

        /// <summary>Reads the query's columns, in order, into the result's columns.</summary>
        private static async Task Fill(TransportReportResult r, string sql, Query q)
        {
            // cols marks each declared column as numeric or text in declaration order. Fill reads
            // the reader by position, so each SELECT must list exactly the declared columns in the
            // same order; one column too few makes GetValue throw.
            var cols = r.Table.Columns.Cast<DataColumn>().Select(c => r.Numeric.Contains(c.ColumnName)).ToArray();
            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, rd =>
            {
                var v = new object[cols.Length];
                for (int i = 0; i < cols.Length; i++)
                    v[i] = cols[i] ? D(rd.GetValue(i)) : T(rd.GetValue(i));
                return v;
            }, q.Cs, q.P);
            foreach (var v in rows) r.Add(v);
        }

        /// <summary>
        /// expr becomes the group key k. The daily key is a date and the monthly key is 'yyyy-MM'
        /// text, and both sort chronologically in ORDER BY k.
        /// </summary>
        private static async Task<TransportReportResult> TripsByAsync(string title, string key, string expr, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col(key).Col("Trips", true).Col("Vehicles", true).Col("Loads", true).Col("Distance (" + q.Unit + ")", true)
                .Col("Hours", true).Col("Weight (kg)", true).Col("Freight", true).Col("Charges", true);
            await Fill(r, $"SELECT {expr} AS k, COUNT(*), COUNT(DISTINCT t.`vehicle_id`), SUM(t.`loads`), SUM({Dist}), SUM(t.`working_hours`), " +
                "SUM(t.`total_weight_kg`), SUM(t.`amount`), SUM(t.`charges_amount`) FROM `transport_trip` t" + q.TripWhere +
                " GROUP BY k ORDER BY k;", q);
            // AddTotal takes the columns kept out of the totals row, as the item load comment
            // shows. A vehicle working several days would otherwise be counted once per day.
            r.AddTotal("Vehicles");
            return r;
        }

        private static async Task<TransportReportResult> VehiclePerformanceAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Ownership").Col("Trips", true).Col("Days worked", true).Col("Loads", true)
                .Col("Distance (" + q.Unit + ")", true).Col("Hours", true).Col("Weight (kg)", true).Col("Freight", true)
                .Col("Distance per trip", true);
            // Distance per trip is computed in SQL; COUNT(*) is at least 1 in every group. For
            // example, trips of 120, 80 and 0 give 200 / 3 ≈ 66.67.
            await Fill(r, "SELECT t.`vehicle_no`, MAX(t.`ownership`), COUNT(*), COUNT(DISTINCT t.`trip_date`), SUM(t.`loads`), " +
                $"SUM({Dist}), SUM(t.`working_hours`), SUM(t.`total_weight_kg`), SUM(t.`amount`), SUM({Dist}) / COUNT(*) " +
                "FROM `transport_trip` t" + q.TripWhere + " GROUP BY t.`vehicle_id`, t.`vehicle_no` ORDER BY t.`vehicle_no`;", q);
            // An average per trip does not add up across vehicles, so it stays out of the total.
            r.AddTotal("Distance per trip");
            return r;
        }

        private static async Task<TransportReportResult> DriverPerformanceAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Driver").Col("Trips", true).Col("Days worked", true).Col("Vehicles", true).Col("Loads", true)
                .Col("Distance (" + q.Unit + ")", true).Col("Hours", true).Col("Weight (kg)", true).Col("Freight", true);
            // Trips without a driver name are shown as "(no driver)". Grouping on driver_id and
            // that name keeps same-named drivers with different ids apart.
            await Fill(r, "SELECT IF(t.`driver_name` = '', '(no driver)', t.`driver_name`) AS n, COUNT(*), COUNT(DISTINCT t.`trip_date`), " +
                $"COUNT(DISTINCT t.`vehicle_id`), SUM(t.`loads`), SUM({Dist}), SUM(t.`working_hours`), SUM(t.`total_weight_kg`), SUM(t.`amount`) " +
                "FROM `transport_trip` t" + q.TripWhere + " GROUP BY t.`driver_id`, n ORDER BY n;", q);
            r.AddTotal("Vehicles");
            return r;
        }

        private static async Task<TransportReportResult> ItemLoadAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Item").Col("Unit").Col("Trips", true).Col("Quantity", true).Col("Weight (kg)", true)
                .Col("Volume (m3)", true).Col("Sold value", true);
            // COUNT(DISTINCT trip_no) counts the trips carrying the item. Sold value counts only
            // Sell lines, at qty × rate rounded per line. The join to transport_trip lets
            // TripWhere filter the item lines.
            await Fill(r, "SELECT i.`item_name`, i.`unit`, COUNT(DISTINCT i.`trip_no`), SUM(i.`qty`), SUM(i.`weight_kg`), SUM(i.`volume_m3`), " +
                "SUM(IF(i.`line_type` = 'Sell', ROUND(i.`qty` * i.`rate`, 2), 0)) " +
                "FROM `transport_trip_item` i JOIN `transport_trip` t ON t.`trip_no` = i.`trip_no`" + q.TripWhere +
                " GROUP BY i.`item_name`, i.`unit` ORDER BY i.`item_name`, i.`unit`;", q);
            // Quantities in different units do not add up.
            r.AddTotal("Quantity");
            return r;
        }

        private static async Task<TransportReportResult> RunningDistanceAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Trips", true).Col("First reading", true).Col("Last reading", true)
                .Col("Running distance (" + q.Unit + ")", true).Col("Empty distance (" + q.Unit + ")", true)
                .Col("Loaded share %", true);
            // NULLIF turns zero start readings into NULL, which MIN skips, so an unread 0 does not
            // become the first reading. Loaded share is 100 × (running - empty) / running, floored
            // at 0 and 0 when nothing ran. For example, 500 run with 100 empty gives 80.
            await Fill(r, "SELECT t.`vehicle_no`, COUNT(*), MIN(NULLIF(t.`start_odo`, 0)), MAX(t.`end_odo`), " +
                $"SUM({Dist}), SUM(t.`empty_distance`), " +
                $"IF(SUM({Dist}) > 0, 100 * GREATEST(SUM({Dist}) - SUM(t.`empty_distance`), 0) / SUM({Dist}), 0) " +
                "FROM `transport_trip` t" + q.TripWhere + " GROUP BY t.`vehicle_id`, t.`vehicle_no` ORDER BY t.`vehicle_no`;", q);
            // Readings and a percentage are not additive, so they stay out of the total.
            r.AddTotal("First reading", "Last reading", "Loaded share %");
            return r;
        }

        private static async Task<TransportReportResult> WorkingHoursAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Trips", true).Col("Working hours", true).Col("Idle hours", true)
                .Col("Breakdown hours", true).Col("Hour meter run", true).Col("Client diesel (L)", true);
            // Hour-meter run counts only trips with an end reading, with end below start counted
            // as 0.
            await Fill(r, "SELECT t.`vehicle_no`, COUNT(*), SUM(t.`working_hours`), SUM(t.`idle_hours`), SUM(t.`breakdown_hours`), " +
                "SUM(IF(t.`hmr_end` > 0, GREATEST(t.`hmr_end` - t.`hmr_start`, 0), 0)), SUM(t.`client_diesel_l`) " +
                "FROM `transport_trip` t" + q.TripWhere + " GROUP BY t.`vehicle_id`, t.`vehicle_no` ORDER BY t.`vehicle_no`;", q);
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> PermitRegisterAsync(string title, Query q)
        {
            // This report is built from the permit list rather than through Fill, so only the
            // period overlap below narrows it.
            var r = new TransportReportResult { Title = title }
                .Col("Permit").Col("Type").Col("Source").Col("Material").Col("Unit").Col("Valid from").Col("Valid to")
                .Col("Allowed", true).Col("Used", true).Col("Balance", true).Col("Trips", true).Col("Royalty", true).Col("Status");
            // Permits whose validity overlaps the period; usage is what the permit has carried so far.
            foreach (var p in (await PelbeVanTransportPermits.ListAsync(true, "", q.Cs))
                         .Where(p => p.ValidFrom.Date <= q.To && (p.ValidTo == null || p.ValidTo.Value.Date >= q.From))
                         .OrderBy(p => p.ValidFrom).ThenBy(p => p.PermitNo, StringComparer.OrdinalIgnoreCase))
                r.Add(p.PermitNo, p.PermitType, p.Source, p.Material, p.Unit, T(p.ValidFrom), p.ValidTo is { } vt ? T(vt) : "",
                    p.QtyAllowed, p.QtyUsed, p.Balance, (double)p.Trips, Math.Round(p.QtyUsed * p.RoyaltyRate, 2), p.Alert.Length > 0 ? p.Alert : p.Status);
            r.AddTotal("Allowed", "Used", "Balance");
            return r;
        }

        private static async Task<TransportReportResult> FleetUtilisationAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Days", true).Col("Days worked", true).Col("Workshop days", true).Col("Idle days", true)
                .Col("Utilisation %", true).Col("Trips", true).Col("Distance (" + q.Unit + ")", true).Col("Empty distance (" + q.Unit + ")", true)
                .Col("Empty %", true).Col("Return loads", true).Col("Revenue per worked day", true);
            // Rows come from PelbeVanTransportUtilisation.AnalyseAsync for the same period and
            // vehicle. Counts are cast to double so they fill numeric cells.
            foreach (var u in await PelbeVanTransportUtilisation.AnalyseAsync(q.From, q.To, q.VehicleId, q.Cs))
                r.Add(u.VehicleNo, (double)u.Days, (double)u.WorkedDays, (double)u.WorkshopDays, (double)u.IdleDays, u.UtilisationPct,
                    (double)u.Trips, u.Distance, u.EmptyTotal, u.EmptyPct, (double)u.ReturnLoads, u.RevenuePerWorkedDay);
            // Day counts, percentages and the per-day revenue stay out of the total.
            r.AddTotal("Days", "Utilisation %", "Empty %", "Revenue per worked day");
            return r;
        }

        private static async Task<TransportReportResult> OrdersAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Order").Col("Customer").Col("Site").Col("Route").Col("Material").Col("Unit").Col("Starts").Col("Ends")
                .Col("Ordered", true).Col("Delivered", true).Col("Loads done", true).Col("Trips in period", true).Col("Status");
            // Trips of the period against each order number.
            var trips = (await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT t.`order_no` AS o, COUNT(*) AS c FROM `transport_trip` t" + q.TripWhere + " AND t.`order_no` <> '' GROUP BY t.`order_no`;",
                    rd => (No: PelbeVanDb.SafeStr(rd, "o"), Count: D(rd["c"])), q.Cs, q.P))
                .GroupBy(x => PelbeVanTransportOrders.IdOf(x.No)).ToDictionary(g => g.Key, g => g.Sum(x => x.Count));
            // Trip counts are first grouped through PelbeVanTransportOrders.IdOf, so order numbers
            // that resolve to one id are summed together. An order with no trips in the period
            // shows 0.
            foreach (var o in (await PelbeVanTransportOrders.ListAsync(true, "", q.Cs))
                         .Where(o => o.StartDate.Date <= q.To && (o.EndDate == null || o.EndDate.Value.Date >= q.From))
                         .OrderBy(o => o.Id))
                r.Add(o.OrderNo, o.CustomerName, o.Site, o.RouteText, o.MaterialName, o.Unit, T(o.StartDate), o.EndDate is { } e ? T(e) : "",
                    o.Qty, o.Delivered, (double)o.LoadsDone, trips.GetValueOrDefault(o.Id), o.Status);
            // Ordered and delivered quantities are in each order's own unit.
            r.AddTotal("Ordered", "Delivered");
            return r;
        }

        private static async Task<TransportReportResult> CustomerSitesAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Customer").Col("Site").Col("Trips", true).Col("Loads", true).Col("Weight (kg)", true)
                .Col("Distance (" + q.Unit + ")", true).Col("Freight", true).Col("Charges", true).Col("Material", true);
            // Rows are grouped by customer id, name and project site, so one customer shows once
            // per site.
            await Fill(r, "SELECT t.`customer_name`, t.`project_site`, COUNT(*), SUM(t.`loads`), SUM(t.`total_weight_kg`), " +
                $"SUM({Dist}), SUM(t.`amount`), SUM(t.`charges_amount`), SUM(t.`material_amount`) " +
                "FROM `transport_trip` t" + q.TripWhere + " GROUP BY t.`customer_id`, t.`customer_name`, t.`project_site` " +
                "ORDER BY t.`customer_name`, t.`project_site`;", q);
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> InternationalAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("From country").Col("To country").Col("Trips", true).Col("Days", true)
                .Col("Distance (" + q.Unit + ")", true).Col("Weight (kg)", true).Col("Freight", true);
            // A trip counts when either country is filled and the two differ. For example, origin
            // "" with destination "NP" is included, while "IN" to "IN" is not.
            await Fill(r, "SELECT t.`vehicle_no`, t.`origin_country`, t.`dest_country`, COUNT(*), COUNT(DISTINCT t.`trip_date`), " +
                $"SUM({Dist}), SUM(t.`total_weight_kg`), SUM(t.`amount`) FROM `transport_trip` t" + q.TripWhere +
                " AND (t.`origin_country` <> '' OR t.`dest_country` <> '') AND t.`origin_country` <> t.`dest_country` " +
                "GROUP BY t.`vehicle_id`, t.`vehicle_no`, t.`origin_country`, t.`dest_country` ORDER BY t.`vehicle_no`, t.`origin_country`, t.`dest_country`;", q);
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> ExtraChargesAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Trip").Col("Date").Col("Customer").Col("Vehicle").Col("Charges").Col("Freight", true).Col("Charges amount", true)
                .Col("Invoice");
            // Each charge's name and amount are kept in the trip's details, as the trip form saves them.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT t.`trip_no`, t.`trip_date`, t.`customer_name`, t.`vehicle_no`, t.`amount`, t.`charges_amount`, t.`billed_invoice`, " +
                "CASE WHEN JSON_VALID(t.`moredetails`) THEN JSON_EXTRACT(t.`moredetails`, '$.Charges') END AS ch " +
                "FROM `transport_trip` t" + q.TripWhere + " AND t.`charges_amount` <> 0 ORDER BY t.`trip_date`, t.`trip_no`;",
                rd => new object[]
                {
                    PelbeVanDb.SafeStr(rd, "trip_no"), T(rd["trip_date"]), PelbeVanDb.SafeStr(rd, "customer_name"),
                    PelbeVanDb.SafeStr(rd, "vehicle_no"), ChargeNames(PelbeVanDb.SafeStr(rd, "ch")),
                    D(rd["amount"]), D(rd["charges_amount"]), PelbeVanDb.SafeStr(rd, "billed_invoice")
                }, q.Cs, q.P);
            foreach (var v in rows) r.Add(v);
            r.AddTotal();
            return r;
        }

        /// <summary>"Loading 500 · Waiting 200" from the saved charges list; "" when it does not read.</summary>
        private static string ChargeNames(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return "";
            try
            {
                // The JSON must be an array of objects with Name and Amount; a missing name reads
                // "" and a missing amount reads 0. For example, 1234.5 prints as "1,234.5".
                return string.Join(" · ", (Newtonsoft.Json.Linq.JArray.Parse(json))
                    .Select(c => ((string?)c["Name"] ?? "") + " " + ((double?)c["Amount"] ?? 0).ToString("#,0.##", Inv)));
            }
            catch (Exception) { return ""; }
        }

        private static async Task<TransportReportResult> VehicleExpensesAsync(string title, Query q)
        {
            // The settings supply the display name for each category key.
            var s = await PelbeVanTransport.LoadSettingsAsync(q.Cs);
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Category").Col("Entries", true).Col("Litres", true).Col("Amount", true).Col("Recovered from owner", true);
            var vid = PelbeVanTransportExpense.Field("e", "VehicleId");
            var cat = PelbeVanTransportExpense.Field("e", "Category");
            var rec = PelbeVanTransportExpense.Field("e", "RecoverFromOwner");
            // SQL groups by vehicle id and raw category. Blank litres become NULL before the
            // DECIMAL cast, and the recovered column sums only amounts flagged 'true'.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT MAX({PelbeVanTransportExpense.Field("e", "VehicleNo")}) AS vno, {cat} AS cat, COUNT(DISTINCT e.`expid`) AS n, " +
                $"COALESCE(SUM(CAST(NULLIF({PelbeVanTransportExpense.Field("e", "Litres")}, '') AS DECIMAL(14,3))),0) AS lit, " +
                $"COALESCE(SUM(e.`Amount`),0) AS amt, COALESCE(SUM(IF({rec} = 'true', e.`Amount`, 0)),0) AS recov " +
                $"FROM `expence` e WHERE {PelbeVanTransportExpense.IsVehicleSql("e")} AND {PelbeVanTransportExpense.ActiveSql("e")} " +
                $"AND e.`Date` BETWEEN @f AND @t AND (@v = '' OR {vid} = @v)" + PelbeVanBranchScope.ReportAnd("e.`outlet_id`") +
                $" GROUP BY {vid}, {cat} ORDER BY vno, cat;",
                rd => (No: PelbeVanDb.SafeStr(rd, "vno"), Cat: PelbeVanDb.SafeStr(rd, "cat"), N: D(rd["n"]), Lit: D(rd["lit"]), Amt: D(rd["amt"]), Rec: D(rd["recov"])),
                q.Cs, q.P);
            // Fuel kept under the old Diesel key reads as Fuel.
            foreach (var g in rows.GroupBy(x => (x.No, Cat: TransportExpenseCategory.Normalize(x.Cat))))
                r.Add(g.Key.No, s.CategoryName(g.Key.Cat), g.Sum(x => x.N), g.Sum(x => x.Lit), g.Sum(x => x.Amt), g.Sum(x => x.Rec));
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> OwnerSettlementAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Settlement").Col("Date").Col("Owner").Col("Period").Col("Gross", true).Col("Deductions", true)
                .Col("GST", true).Col("TDS", true).Col("Net", true).Col("Voucher");
            // Settlements are chosen by settle date. The vehicle filter keeps a settlement with
            // any line for that vehicle, yet shows the whole settlement's amounts. GST is igst +
            // cgst + sgst.
            await Fill(r, "SELECT s.`settlement_no`, s.`settle_date`, s.`owner_name`, " +
                "CONCAT(COALESCE(DATE_FORMAT(s.`period_from`, '%d-%m-%Y'), ''), ' to ', COALESCE(DATE_FORMAT(s.`period_to`, '%d-%m-%Y'), '')), " +
                "s.`gross_amount`, s.`deduction_amount`, s.`igst` + s.`cgst` + s.`sgst`, s.`tds_amount`, s.`net_amount`, s.`jvno` " +
                "FROM `transport_owner_settlement` s WHERE s.`settle_date` BETWEEN @f AND @t AND s.`status` <> 'Cancelled' " +
                "AND (@v = '' OR EXISTS (SELECT 1 FROM `transport_owner_settlement_line` l WHERE l.`settlement_no` = s.`settlement_no` AND l.`vehicle_id` = @v))" +
                PelbeVanBranchScope.ReportAnd("s.`outlet_id`") + " ORDER BY s.`settle_date`, s.`settlement_no`;", q);
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> OwnerTdsAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Owner").Col("PAN").Col("Settlements", true).Col("Gross", true).Col("TDS base", true).Col("TDS", true).Col("Net paid", true);
            // One row per owner supplier id; owners whose TDS sums to zero in the period are
            // dropped by HAVING.
            await Fill(r, "SELECT MAX(s.`owner_name`), MAX(s.`tds_pan`), COUNT(*), SUM(s.`gross_amount`), SUM(s.`tds_base`), SUM(s.`tds_amount`), SUM(s.`net_amount`) " +
                "FROM `transport_owner_settlement` s WHERE s.`settle_date` BETWEEN @f AND @t AND s.`status` <> 'Cancelled' " +
                "AND (@v = '' OR EXISTS (SELECT 1 FROM `transport_owner_settlement_line` l WHERE l.`settlement_no` = s.`settlement_no` AND l.`vehicle_id` = @v))" +
                PelbeVanBranchScope.ReportAnd("s.`outlet_id`") + " GROUP BY s.`owner_supplier_id` HAVING SUM(s.`tds_amount`) <> 0 ORDER BY MAX(s.`owner_name`);", q);
            r.AddTotal();
            return r;
        }

        /// <summary>Per vehicle: trips, billed revenue, distance and the owner pay still accrued on completed hired trips.</summary>
        private static async Task<Dictionary<string, (string No, double Trips, double Revenue, double Distance, double Accrued)>> TripFiguresAsync(Query q)
        {
            // joy is the SQL condition from PelbeVanTransport.LiveBilledSql, which depends on
            // whether the sales table exists. Revenue sums billed_amount only on trips meeting it.
            string joy = PelbeVanTransport.LiveBilledSql("t", await PelbeVanTransport.HasSalesTableAsync(q.Cs));
            // Accrued counts owner_amount only on hired, completed trips not yet on a settlement
            // (settlement_no ''). Once settled, the amount is counted through FleetCostsAsync
            // instead.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT t.`vehicle_id` AS vid, MAX(t.`vehicle_no`) AS vno, COUNT(*) AS c, COALESCE(SUM(IF({joy}, t.`billed_amount`, 0)),0) AS rev, " +
                $"COALESCE(SUM({Dist}),0) AS dist, " +
                "COALESCE(SUM(IF(t.`ownership` = 'Hired' AND t.`status` = 'Completed' AND t.`settlement_no` = '', t.`owner_amount`, 0)),0) AS acc " +
                "FROM `transport_trip` t" + q.TripWhere + " GROUP BY t.`vehicle_id`;",
                rd => (Id: PelbeVanDb.SafeStr(rd, "vid"), No: PelbeVanDb.SafeStr(rd, "vno"), Trips: D(rd["c"]), Revenue: D(rd["rev"]),
                       Distance: D(rd["dist"]), Accrued: D(rd["acc"])), q.Cs, q.P);
            return rows.ToDictionary(x => x.Id, x => (x.No, x.Trips, x.Revenue, x.Distance, x.Accrued));
        }

        /// <summary>Each vehicle with trips or costs in the period, with its figures and costs.</summary>
        private static async Task<List<(string No, double Trips, double Revenue, double Distance, double Expenses, double OwnerCost)>> VehicleBooksAsync(Query q)
        {
            // Trip figures follow the vehicle filter in SQL. FleetCostsAsync covers every vehicle,
            // so the filter is applied to the merged ids below.
            var trips = await TripFiguresAsync(q);
            var costs = (await FleetCostsAsync(q.From, q.To, q.Cs)).ToDictionary(c => c.VehicleId);
            var list = new List<(string, double, double, double, double, double)>();
            foreach (var id in trips.Keys.Union(costs.Keys).Where(id => q.VehicleId.Length == 0 || id == q.VehicleId))
            {
                // A vehicle with costs but no trips gets the default tuple: null number and zero
                // figures. The vehicle number is therefore taken from the cost record first.
                trips.TryGetValue(id, out var t);
                costs.TryGetValue(id, out var c);
                // Owner pay is the accrued unsettled amount plus the settled hire charges, rounded
                // to 2 places.
                list.Add((c?.VehicleNo ?? t.No, t.Trips, Math.Round(t.Revenue, 2), Math.Round(t.Distance, 2),
                    c?.Expenses ?? 0, Math.Round(t.Accrued + (c?.HireCharges ?? 0), 2)));
            }
            return list.OrderBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static async Task<TransportReportResult> VehiclePnLAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Trips", true).Col("Revenue", true).Col("Expenses", true).Col("Owner pay", true).Col("Net profit", true)
                .Col("Margin %", true);
            // Revenue is what live invoices billed; owner pay is the settled hire plus what is still
            // accrued on completed hired trips — the same figures the dashboard sums.
            foreach (var v in await VehicleBooksAsync(q))
            {
                var net = Math.Round(v.Revenue - v.Expenses - v.OwnerCost, 2);
                // For example, revenue 10000, expenses 3000 and owner pay 4000 give net 3000 and
                // margin 30.0. A vehicle with no revenue shows margin 0.
                r.Add(v.No, v.Trips, v.Revenue, v.Expenses, v.OwnerCost, net, v.Revenue > 0 ? Math.Round(net * 100 / v.Revenue, 1) : 0d);
            }
            r.AddTotal("Margin %");
            return r;
        }

        private static async Task<TransportReportResult> CostPerDistanceAsync(string title, Query q)
        {
            var per = "Cost per " + q.Unit;
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("Trips", true).Col("Distance (" + q.Unit + ")", true).Col("Expenses", true).Col("Owner pay", true)
                .Col("Total cost", true).Col(per, true).Col("Revenue per " + q.Unit, true);
            foreach (var v in await VehicleBooksAsync(q))
            {
                var cost = Math.Round(v.Expenses + v.OwnerCost, 2);
                // For example, 4500 cost over 1500 distance gives 3.00 per unit. A vehicle with no
                // distance shows 0 for both rates.
                r.Add(v.No, v.Trips, v.Distance, v.Expenses, v.OwnerCost, cost,
                    v.Distance > 0 ? Math.Round(cost / v.Distance, 2) : 0d, v.Distance > 0 ? Math.Round(v.Revenue / v.Distance, 2) : 0d);
            }
            r.AddTotal(per, "Revenue per " + q.Unit);
            return r;
        }

        private static async Task<TransportReportResult> FuelEfficiencyAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Vehicle").Col("From").Col("To").Col("Fills", true).Col("Litres", true).Col("Distance (" + q.Unit + ")", true)
                .Col("Hours", true).Col("Basis").Col("Actual", true).Col("Expected", true).Col("Excess litres", true)
                .Col("Variance %", true).Col("Note");
            // Each row is one window from PelbeVanTransportFuel.AnalyseAsync, sorted by vehicle
            // number ignoring case and then by window start.
            foreach (var f in (await PelbeVanTransportFuel.AnalyseAsync(q.From, q.To, q.VehicleId, true, q.Cs))
                         .OrderBy(f => f.VehicleNo, StringComparer.OrdinalIgnoreCase).ThenBy(f => f.FromDate))
                r.Add(f.VehicleNo, T(f.FromDate), T(f.ToDate), (double)f.Fills, f.Litres, f.Distance, f.Hours, f.Basis,
                    f.Actual, f.Expected, f.ExcessLitres, f.VariancePct, f.Flagged ? ("Check · " + f.Note).TrimEnd(' ', '·') : f.Note);
            r.AddTotal("Actual", "Expected", "Variance %");
            return r;
        }

        private static async Task<TransportReportResult> MaintenanceAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Job").Col("Vehicle").Col("In").Col("Out").Col("Complaint").Col("Work done")
                .Col("Downtime days", true).Col("Parts", true).Col("Outside work", true).Col("Total", true).Col("Status");
            // Jobs are fetched from the period start, then kept only if opened on or before the
            // period end. They are listed by date in, then id.
            foreach (var j in (await PelbeVanTransportMaintenance.JobsAsync(q.From, q.VehicleId, q.Cs))
                         .Where(j => j.DateIn.Date >= q.From && j.DateIn.Date <= q.To)
                         .OrderBy(j => j.DateIn).ThenBy(j => j.Id))
                r.Add(j.JobNo, j.VehicleNo, T(j.DateIn), j.DateOut is { } o ? T(o) : "", j.Complaint, j.WorkDone, j.DowntimeDays,
                    j.PartsAmount, j.OutsideAmount, Math.Round(j.PartsAmount + j.OutsideAmount, 2), j.Status);
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> TyreCostAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Serial").Col("Brand").Col("Size").Col("Bought").Col("Vehicle").Col("Position").Col("Status")
                .Col("Cost", true).Col("Retreading", true).Col("Total", true);
            // The LEFT JOIN keeps tyres not on a known vehicle, with a blank vehicle cell. Tyres
            // are chosen by purchase date, not by fitting or use.
            await Fill(r, "SELECT y.`serial_no`, y.`brand`, y.`size`, y.`bought_date`, COALESCE(v.`vehicle_no`, ''), y.`position`, y.`status`, " +
                "y.`cost`, y.`retread_cost`, y.`cost` + y.`retread_cost` FROM `transport_tyre` y " +
                "LEFT JOIN `transport_vehicle` v ON v.`id` = y.`vehicle_id` " +
                "WHERE y.`bought_date` BETWEEN @f AND @t AND (@v = '' OR y.`vehicle_id` = @v) ORDER BY y.`bought_date`, y.`serial_no`;", q);
            r.AddTotal();
            return r;
        }

        private static async Task<TransportReportResult> DriverPayAsync(string title, Query q)
        {
            var r = new TransportReportResult { Title = title }
                .Col("Staff").Col("Trips", true).Col("Days", true).Col("Hours", true).Col("Overtime hours", true)
                .Col("Trip allowance", true).Col("Day allowance", true).Col("Overtime pay", true).Col("Crew trips", true)
                .Col("Crew allowance", true).Col("Total", true).Col("Owed", true);
            // Only the period and cs are passed to the payroll, so the vehicle filter does not
            // narrow this report; the note below says so on the report.
            foreach (var l in await PelbeVanTransportPayroll.ForPeriodAsync(q.From, q.To, q.Cs))
                r.Add(l.Name, (double)l.Trips, (double)l.Days, l.Hours, l.OvertimeHours, l.TripAllowance, l.DayAllowance, l.Overtime,
                    (double)l.CrewTrips, l.CrewAllowance, l.Total, l.Owed);
            r.Note = "Completed trips only, for every vehicle.";
            r.AddTotal();
            return r;
        }
    }
}
