using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PelbeVanTransport
    {
        // Freight trips that appear on more than one live (not disabled, not return) invoice.
        public static async Task<System.Collections.Generic.List<string>> DoubleBilledTripsAsync(string cs = "")
        {
            // When TablesExistAsync reports false, this returns an empty list without running the
            // query.
            if (!await TablesExistAsync(cs)) return new System.Collections.Generic.List<string>();
            // Grouping by trip and counting distinct invoice numbers means one trip on two lines
            // of the same invoice is not flagged. A missing trip_kind counts as freight, and a
            // NULL BillStatus counts as live. A NULL invoicetype drops the row, because the
            // comparison yields NULL. At most 50 trips come back.
            return await PelbeVanDb.MySQLSelectTAsync("SELECT `moredetails`->>'$.trip_no' AS trip FROM `sales_items` WHERE COALESCE(`moredetails`->>'$.trip_no','') <> '' AND COALESCE(`BillStatus`,'') <> 'Disable' AND COALESCE(`moredetails`->>'$.trip_kind','freight') = 'freight' AND `invoicetype` <> 'Return' GROUP BY 1 HAVING COUNT(DISTINCT `InvoiceNo`) > 1 LIMIT 50;", r => S(r, "trip"), cs, null) ?? new System.Collections.Generic.List<string>();
        }

        public static async Task<Dictionary<string, double>> SummaryAsync(DateTime from, DateTime to, string cs = "")
        {
            // The schema is ensured before any of the queries below run.
            await EnsureTablesAsync(cs);
            // Every key starts at 0, so callers can read any key even when no trips match.
            var y = new Dictionary<string, double> { ["Vehicles"] = 0, ["ActiveVehicles"] = 0, ["Trips"] = 0, ["Loads"] = 0, ["Distance"] = 0, ["Hours"] = 0, ["Revenue"] = 0, ["Unbilled"] = 0, ["DeliveredNotInvoiced"] = 0, ["Expenses"] = 0, ["OwnerCost"] = 0, ["NetProfit"] = 0 };
            // The result selects which form of the live-billed test LiveBilledSql builds.
            var bayHas = await HasSalesTableAsync(cs);
            // The time of day is dropped from both bounds, and BETWEEN includes both ends.
            var p = new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date };
            // This counts every Active vehicle, regardless of period or outlet. ActiveVehicles,
            // set below, counts only distinct vehicles with trips in the period.
            y["Vehicles"] = D(await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `transport_vehicle` WHERE `status` = 'Active';", cs));
            // joy is repeated three times in the query below and refers to the alias t. o is
            // appended straight after the status test, so it has to be empty or start with its own
            // AND.
            string joy = LiveBilledSql("t", bayHas), o = await OutletAndAsync("t.`outlet_id`", true, cs);
            // No GROUP BY, so this returns exactly one row and the loop body runs once. GREATEST
            // clamps a negative odometer difference to 0: start 1200, end 1150 adds 0 km. Revenue
            // counts only trips passing the live-billed test. Unbilled and DeliveredNotInvoiced
            // count only trips failing it.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync("SELECT COUNT(*) AS trips, COUNT(DISTINCT t.`vehicle_id`) AS veh, COALESCE(SUM(t.`loads`),0) AS loads, COALESCE(SUM(GREATEST(t.`end_odo` - t.`start_odo`, 0)),0) AS dist, COALESCE(SUM(t.`working_hours`),0) AS hrs, COALESCE(SUM(IF(" + joy + ", t.`billed_amount`, 0)),0) AS rev, COALESCE(SUM(IF(t.`status` = 'Completed' AND NOT " + joy + ", t.`amount` + t.`material_amount`, 0)),0) AS unb, COALESCE(SUM(IF(t.`stock_moved` = 1 AND NOT " + joy + ", t.`material_amount`, 0)),0) AS dni, COALESCE(SUM(IF(t.`ownership` = 'Hired' AND t.`status` = 'Completed' AND t.`settlement_no` = '', t.`owner_amount`, 0)),0) AS accrued FROM `transport_trip` t WHERE t.`trip_date` BETWEEN @f AND @t AND t.`status` <> 'Cancelled'" + o + ";", new Func<MySqlConnector.MySqlDataReader, (double, double, double, double, double, double, double, double, double)>(r => (D(r["trips"]), D(r["veh"]), D(r["loads"]), D(r["dist"]), D(r["hrs"]), D(r["rev"]), D(r["unb"]), D(r["dni"]), D(r["accrued"]))), cs, p))
            {
                // The tuple items follow the column order of the query.
                y["Trips"] = r.Item1; y["ActiveVehicles"] = r.Item2; y["Loads"] = r.Item3;
                y["Distance"] = r.Item4; y["Hours"] = r.Item5; y["Revenue"] = r.Item6;
                // OwnerCost holds only the accrued owner amount here; hire charges are added
                // below.
                y["Unbilled"] = r.Item7; y["DeliveredNotInvoiced"] = r.Item8; y["OwnerCost"] = r.Item9;
            }
            var fc = await PelbeVanTransportReports.FleetCostsAsync(from, to, cs);
            y["Expenses"] = Math.Round(fc.Sum(c => c.Expenses), 2);
            // OwnerCost is the accrued unsettled hired-trip amounts plus the hire charges from
            // fleet costs: 1500 + 2500.4 gives 4000.4.
            y["OwnerCost"] = Math.Round(y["OwnerCost"] + fc.Sum(c => c.HireCharges), 2);
            // This uses the already rounded figures. Unbilled and DeliveredNotInvoiced take no
            // part: Revenue 10000 − Expenses 3200.5 − OwnerCost 4000.4 gives 2799.1.
            y["NetProfit"] = Math.Round(y["Revenue"] - y["Expenses"] - y["OwnerCost"], 2);
            return y;
        }

        public static readonly string[] AllTables = { "transport_vehicle", "transport_trip", "transport_trip_item",
            "transport_owner_settlement", "transport_owner_settlement_line",
            "transport_document", "transport_rate_card", "transport_weighment", "transport_permit",
            "transport_hire_contract", "transport_file", "transport_toll",
            "transport_service_plan", "transport_job", "transport_tyre", "transport_order", "transport_site" };

        // Per-connection "schema ready" memo.
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _ready = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
        // Connections found without the transport tables, with the time until which that verdict holds.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _absentUntil = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Initial and maximum count of 1 admit one holder at a time.
        /// </summary>
        private static readonly SemaphoreSlim _ensureLock = new SemaphoreSlim(1, 1);

        // Additive columns for tables that may already exist: table, column and column definition.
        private static readonly (string table, string column, string def)[] LateColumns = {
            ("transport_vehicle", "min_qty", "double NOT NULL DEFAULT 0 AFTER `default_rate`"),
            ("transport_file", "stored_file", "varchar(200) NOT NULL DEFAULT '' AFTER `content`"),
            ("transport_file", "stored_on", "varchar(64) NOT NULL DEFAULT '' AFTER `stored_file`"),
            ("transport_vehicle", "min_amount", "double NOT NULL DEFAULT 0 AFTER `min_qty`"),
            ("transport_vehicle", "owner_min_qty", "double NOT NULL DEFAULT 0 AFTER `owner_rate`"),
            ("transport_vehicle", "owner_min_amount", "double NOT NULL DEFAULT 0 AFTER `owner_min_qty`"),
            ("transport_vehicle", "stored_tare_kg", "double NOT NULL DEFAULT 0 AFTER `cost_centre_id`"),
            ("transport_vehicle", "tare_date", "date NULL AFTER `stored_tare_kg`"),
            ("transport_vehicle", "expected_kmpl", "double NOT NULL DEFAULT 0 AFTER `tare_date`"),
            ("transport_vehicle", "expected_lph", "double NOT NULL DEFAULT 0 AFTER `expected_kmpl`"),
            ("transport_vehicle", "asset_id", "int NOT NULL DEFAULT 0 AFTER `expected_lph`"),
            ("transport_trip", "min_qty", "double NOT NULL DEFAULT 0 AFTER `tax_inclusive`"),
            ("transport_trip", "min_amount", "double NOT NULL DEFAULT 0 AFTER `min_qty`"),
            ("transport_trip", "measured_qty", "double NOT NULL DEFAULT 0 AFTER `min_amount`"),
            ("transport_trip", "owner_min_qty", "double NOT NULL DEFAULT 0 AFTER `owner_rate`"),
            ("transport_trip", "owner_min_amount", "double NOT NULL DEFAULT 0 AFTER `owner_min_qty`"),
            ("transport_trip", "owner_measured_qty", "double NOT NULL DEFAULT 0 AFTER `owner_min_amount`"),
            ("transport_trip", "origin_country", "varchar(60) NOT NULL DEFAULT '' AFTER `unloading_location`"),
            ("transport_trip", "dest_country", "varchar(60) NOT NULL DEFAULT '' AFTER `origin_country`"),
            ("transport_trip", "ewb_no", "varchar(20) NOT NULL DEFAULT '' AFTER `dest_country`"),
            ("transport_trip", "ewb_date", "datetime NULL AFTER `ewb_no`"),
            ("transport_order", "planned_loads", "double NOT NULL DEFAULT 0 AFTER `loads_per_day`"),
            ("transport_order", "load_qty", "double NOT NULL DEFAULT 0 AFTER `planned_loads`"),
            ("transport_order", "permit_no", "varchar(60) NOT NULL DEFAULT '' AFTER `load_qty`"),
            ("transport_trip", "driver_key", "varchar(32) NOT NULL DEFAULT '', ADD KEY `ix_tt_driver_key` (`driver_key`)"),
            ("transport_trip", "ewb_vehicle", "varchar(30) NOT NULL DEFAULT '' AFTER `ewb_date`"),
            ("transport_trip", "bayan_no", "varchar(40) NOT NULL DEFAULT '' AFTER `ewb_vehicle`"),
            ("transport_trip", "permit_no", "varchar(60) NOT NULL DEFAULT '' AFTER `bayan_no`"),
            ("transport_trip", "rate_card_id", "int NOT NULL DEFAULT 0 AFTER `tax_inclusive`"),
            ("transport_trip", "pod_received", "tinyint NOT NULL DEFAULT 0 AFTER `permit_no`"),
            ("transport_trip", "pod_date", "datetime NULL AFTER `pod_received`"),
            ("transport_trip", "pod_by", "varchar(100) NOT NULL DEFAULT '' AFTER `pod_date`"),
            ("transport_trip", "pod_file", "varchar(300) NOT NULL DEFAULT '' AFTER `pod_by`"),
            ("transport_trip", "unloaded_qty", "double NOT NULL DEFAULT 0 AFTER `pod_file`"),
            ("transport_trip", "site_arrival", "datetime NULL AFTER `unloaded_qty`"),
            ("transport_trip", "site_departure", "datetime NULL AFTER `site_arrival`"),
            ("transport_trip", "charges_amount", "double NOT NULL DEFAULT 0 AFTER `site_departure`"),
            ("transport_trip", "contract_id", "int NOT NULL DEFAULT 0 AFTER `charges_amount`"),
            ("transport_trip", "hmr_start", "double NOT NULL DEFAULT 0 AFTER `contract_id`"),
            ("transport_trip", "hmr_end", "double NOT NULL DEFAULT 0 AFTER `hmr_start`"),
            ("transport_trip", "idle_hours", "double NOT NULL DEFAULT 0 AFTER `hmr_end`"),
            ("transport_trip", "breakdown_hours", "double NOT NULL DEFAULT 0 AFTER `idle_hours`"),
            ("transport_trip", "client_diesel_l", "double NOT NULL DEFAULT 0 AFTER `breakdown_hours`"),
            ("transport_trip", "empty_distance", "double NOT NULL DEFAULT 0 AFTER `client_diesel_l`"),
            ("transport_trip", "linked_trip", "varchar(30) NOT NULL DEFAULT '' AFTER `empty_distance`"),
            ("transport_trip", "order_no", "varchar(20) NOT NULL DEFAULT '' AFTER `linked_trip`"),
            ("transport_owner_settlement", "owner_gst", "varchar(10) NOT NULL DEFAULT '' AFTER `net_amount`"),
            ("transport_owner_settlement", "gst_pct", "double NOT NULL DEFAULT 0 AFTER `owner_gst`"),
            ("transport_owner_settlement", "gst_taxable", "double NOT NULL DEFAULT 0 AFTER `gst_pct`"),
            ("transport_owner_settlement", "igst", "double NOT NULL DEFAULT 0 AFTER `gst_taxable`"),
            ("transport_owner_settlement", "cgst", "double NOT NULL DEFAULT 0 AFTER `igst`"),
            ("transport_owner_settlement", "sgst", "double NOT NULL DEFAULT 0 AFTER `cgst`"),
            ("transport_owner_settlement", "tds_pct", "double NOT NULL DEFAULT 0 AFTER `sgst`"),
            ("transport_owner_settlement", "tds_base", "double NOT NULL DEFAULT 0 AFTER `tds_pct`"),
            ("transport_owner_settlement", "tds_amount", "double NOT NULL DEFAULT 0 AFTER `tds_base`"),
            ("transport_owner_settlement", "tds_note", "varchar(200) NOT NULL DEFAULT '' AFTER `tds_amount`"),
            ("transport_owner_settlement", "tds_pan", "varchar(10) NOT NULL DEFAULT '' AFTER `tds_note`"),
            ("transport_trip", "arrive_reading", "double NOT NULL DEFAULT 0 AFTER `site_departure`"),
            ("transport_trip", "depart_reading", "double NOT NULL DEFAULT 0 AFTER `arrive_reading`")
        };

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _countersReady = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        // --- read-only introspection, memoized per connection ---------------------------------
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _hasSales = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _hasOutlet = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        // The distance unit shown on transport screens.
        public static string ShownDistanceUnit { get; private set; } = "KM";
        /// <summary>
        /// A missing value or text that does not parse gives 0. Parsing uses the invariant culture
        /// without thousands separators, so "1.5" gives 1.5 while "1,234" gives 0.
        /// </summary>
        static double NumberField(string k, ref PelbeVanTransport.jfa a) { double b; return a.sd[k] != null && double.TryParse(a.sd[k].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b) ? b : 0; }
        /// <summary>
        /// This uses grouping commas and at most two decimals, with no trailing zeros: 1234567.891
        /// gives "1,234,567.89" and 1234.5 gives "1,234.5".
        /// </summary>
        internal static string FormatAmount(double x) { return x.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Only string tokens are returned. A missing key, a number or a boolean gives "".
        /// </summary>
        private static string TextField(string k, ref PelbeVanTransport.JsonFieldScope a) { return a.f[k] != null && a.f[k].Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)a.f[k] ?? "" : ""; }
        private static string AppendTripItemsSql(System.Text.StringBuilder sql, ref PelbeVanTransport.jet a)
        {
            // Deleting first makes the saved lines replace the whole set. An empty Items list
            // leaves the trip with no lines.
            sql.Append("DELETE FROM `transport_trip_item` WHERE `trip_no` = @no; ");
            // This is a zero-based suffix that keeps parameter names unique per row. The stored
            // line_no comes from it.LineNo instead.
            int line = 0;
            // Text is cut to 45, 200, 20 and 200 characters. Flags are stored as 1 or 0, and
            // line_type is "Sell" or "Carry". @no is not set here; the caller supplies it.
            foreach (var it in a.t.Items) { sql.Append($"INSERT INTO `transport_trip_item` (`trip_no`,`line_no`,`line_type`,`item_uid`,`item_name`,`unit`,`qty`,`rate`,`rate_inclusive`,`tax_pct`,`weight_kg`,`volume_m3`,`bill_qty`,`bill_qty_manual`,`notes`) VALUES (@no,@ln{line},@lt{line},@iu{line},@in{line},@un{line},@q{line},@r{line},@ri{line},@tx{line},@w{line},@vl{line},@bq{line},@bm{line},@nt{line}); "); a.p[$"@ln{line}"] = it.LineNo; a.p[$"@lt{line}"] = it.IsSell ? "Sell" : "Carry"; a.p[$"@iu{line}"] = Cut(it.ItemUid, 45); a.p[$"@in{line}"] = Cut(it.ItemName, 200); a.p[$"@un{line}"] = Cut(it.Unit, 20); a.p[$"@q{line}"] = it.Qty; a.p[$"@r{line}"] = it.Rate; a.p[$"@ri{line}"] = it.RateInclusive ? 1 : 0; a.p[$"@tx{line}"] = it.TaxPct; a.p[$"@w{line}"] = it.WeightKg; a.p[$"@vl{line}"] = it.VolumeM3; a.p[$"@bq{line}"] = it.BillQty; a.p[$"@bm{line}"] = it.BillQtyManual ? 1 : 0; a.p[$"@nt{line}"] = Cut(it.Notes, 200); ++line; }
            // The result includes anything already in the builder before this call.
            return sql.ToString();
        }

        public sealed record MeterBounds(double Floor, string FloorFrom, double Ceiling, string CeilingFrom);

        private sealed record MeterRow(string TripNo, DateTime Date, double R);

        private sealed record TripValue(string Trip, double Value);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct JsonFieldScope
        {
            public Newtonsoft.Json.Linq.JObject f;
        }
    }
}
