/*
 * Keeps machine-hire contracts in the transport_hire_contract table and turns a contract's
 * completed work logs into priced invoice lines. PrepareAsync loads a contract and its logs from
 * the start of the month the period opens in. It also checks which of the contract's mobilisation,
 * demobilisation and monthly charges still sit on live invoices, then hands everything to Compute,
 * which prices the period with no database access. FillAsync copies the lines into an invoice,
 * tagging each row with its kind, a run id built from the contract number and dates, and, for hire
 * rows, the log numbers. After the invoice is saved, SyncRunsAsync reads those tags back to record
 * which invoice holds each contract's one-offs and months, and spreads each run's value over its
 * logs by hours; BuildLogTables and BuiltInLogSheet print the same bill's days as a daily log
 * sheet.
 */
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// 🚜 Time-based vehicle hire — rented-in equipment (compactors, graders)
    /// paid by the time put to work rather than tyres moved.
    /// </summary>
    public static class HireBasis
    {
        /// <summary>
        /// Compute compares RateBasis against these exact strings, which is why Map and SaveAsync
        /// pass it through Normalize first.
        /// </summary>
        public const string Hour = "Hour", Day = "Day", Month = "Month";

        /// <summary>
        /// Normalize searches this array in order and the first case-insensitive match after
        /// trimming wins: " day " becomes Day, while null, blank or "Weekly" fall back to Hour.
        /// </summary>
        public static readonly string[] All = { Hour, Day, Month };

        /// <summary>A canonical basis — anything unrecognised is per hour, the
        /// commonest shape.</summary>
        public static string Normalize(string b) =>
            All.FirstOrDefault(x => x.Equals((b ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? Hour;

        /// <summary>The unit of the work done under a basis.</summary>
        public static string UnitOf(string b) =>
            Normalize(b) switch { Day => "days", Month => "month", _ => "hrs" };
    }

    /// <summary>
    /// Holds one contract row as read by Map and written by SaveAsync; the Months map and the two
    /// invoice fields record which invoices already carry its monthly and one-off charges.
    /// </summary>
    public sealed class TransportHireContract
    {
        public long Id { get; set; }

        /// <summary>
        /// Display number derived from Id and zero-padded to four digits: Id 7 gives HC-0007, Id
        /// 12345 gives HC-12345, and an unsaved contract shows New. ContractIdOfRun parses this HC-
        /// prefix back out of run ids, so the two formats must stay in step.
        /// </summary>
        public string ContractNo => Id > 0 ? $"HC-{Id:0000}" : "New";

        /// <summary>
        /// Matched exactly against a log's CustomerId in MismatchWith and against the customer_id
        /// column in ForTripAsync; CustomerName is looked up from the customer table on save when
        /// left blank.
        /// </summary>
        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string Site { get; set; } = "";

        /// <summary>Optional: which machine.</summary>
        public string VehicleId { get; set; } = "";
        /// <summary>
        /// Overwritten on every save from the vehicle record, so it follows the machine's current
        /// number rather than whatever the form sent.
        /// </summary>
        public string VehicleNo { get; set; } = "";

        /// <summary>
        /// Both bounds are whole dates and inclusive; a null ValidTo means open-ended, which the
        /// overlap check in SaveAsync treats as running without end.
        /// </summary>
        public DateTime ValidFrom { get; set; } = DateTime.Today;
        public DateTime? ValidTo { get; set; }

        /// <summary>Unit of work the rate is quoted on: <see cref="HireBasis"/>.</summary>
        public string RateBasis { get; set; } = HireBasis.Hour;

        /// <summary>The quoted rate, per <see cref="RateBasis"/>.</summary>
        public double Rate { get; set; }

        /// <summary>Hires arrive with or without their operator.</summary>
        public bool Operated { get; set; } = true;

        /// <summary>Diesel is supplied by the client.</summary>
        public bool DieselByClient { get; set; }

        /// <summary>Hours in a shift.</summary>
        public double DayHours { get; set; } = 8;

        /// <summary>Minimum hours a day (0 = none).</summary>
        public double MinHoursDay { get; set; }

        /// <summary>Quantity guaranteed a month (0 = none).</summary>
        public double GuaranteedQty { get; set; }

        /// <summary>Overtime rate per hour (0 = none).</summary>
        public double OtRate { get; set; }

        /// <summary>Idle/standby rate per hour (0 = none).</summary>
        public double IdleRate { get; set; }

        /// <summary>Breakdown/maintenance days allowed in a month.</summary>
        public double BreakdownDays { get; set; }

        /// <summary>One-off mobilisation and demobilisation charges (0 = none).</summary>
        public double MobAmount { get; set; }
        /// <summary>
        /// Each one-off is charged by Compute only while the invoice named in MobInvoice or
        /// DemobInvoice is not live; demobilisation is also held back until the contract's end
        /// falls within the asked range or the caller asks for it.
        /// </summary>
        public double DemobAmount { get; set; }
        /// <summary>
        /// Set and cleared only by SyncRunsAsync from the saved invoice rows; the UPDATE in
        /// SaveAsync does not write these two, so editing a contract leaves them as they are.
        /// </summary>
        public string MobInvoice { get; set; } = "";
        public string DemobInvoice { get; set; } = "";

        /// <summary>
        /// SaveAsync stores only Closed or Active, turning any other text into Active; CloseAsync
        /// is the other writer of this field.
        /// </summary>
        public string Status { get; set; } = "Active";
        public string Notes { get; set; } = "";

        public bool IsActive => Status == "Active";

        /// <summary>Per-month entries, keyed by month.</summary>
        public Dictionary<string, string> Months { get; set; } =
            new(StringComparer.Ordinal);

        // ── derived display ──

        public string ValidityText =>
            $"from {ValidFrom:dd-MM-yyyy}" + (ValidTo is { } d ? $" to {d:dd-MM-yyyy}" : "");

        /// <summary>
        /// Hour gives hrs, Day gives days, Month gives month, and an unrecognised basis falls to
        /// hrs through Normalize.
        /// </summary>
        public string Unit => HireBasis.UnitOf(RateBasis);

        /// <summary>
        /// Builds the one-line terms summary printed as Terms on the log sheet, adding a segment
        /// only for each term that is set. Rate 1500 on Hour, operated, with 200 guaranteed gives
        /// "1,500 per hour · with operator · 200 hrs a month guaranteed" in an English culture,
        /// since these numbers use the current culture's separators.
        /// </summary>
        public string RateText
        {
            get
            {
                // Lower-casing the basis gives "per hour", "per day" or "per month".
                var t = $"{Rate:#,0.##} per {RateBasis.ToLowerInvariant()}";
                if (Operated) t += " · with operator";
                else t += " · bare";
                // The guarantee is shown only for Hour and Day bases, in their unit; Compute
                // likewise never uses GuaranteedQty in a Month contract's line quantity.
                if (RateBasis != HireBasis.Month && GuaranteedQty > 0) t += $" · {GuaranteedQty:0.##} {Unit} a month guaranteed";
                if (MinHoursDay > 0) t += $" · min {MinHoursDay:0.##} h a day";
                if (OtRate > 0) t += $" · OT {OtRate:#,0.##}/h";
                if (IdleRate > 0) t += $" · idle {IdleRate:#,0.##}/h";
                if (BreakdownDays > 0) t += $" · {BreakdownDays:0.##} breakdown day(s) allowed";
                if (MobAmount > 0) t += $" · mob {MobAmount:#,0.##}";
                if (DemobAmount > 0) t += $" · demob {DemobAmount:#,0.##}";
                if (DieselByClient) t += " · diesel by client";
                return t;
            }
        }

        /// <summary>Contract number, vehicle and, if any, site.</summary>
        public string Title => ContractNo + " · " + VehicleNo + (Site.Length > 0 ? " · " + Site : "");
    }

    /// <summary>One line of a hire bill.</summary>
    public sealed record HireBillLine(string Kind, string Text, double Qty, string Unit, double Rate)
    {
        /// <summary>
        /// Rounded to two places per line, so HireBill.Total is a sum of rounded amounts: 12.5 hrs
        /// at 350 gives 4375, and 0.9333 month at 60000 gives 55998.
        /// </summary>
        public double Amount => Math.Round(Qty * Rate, 2);

        /// <summary>The quantity as printed — "12.5 hrs", not "12.50000".</summary>
        public string QtyText => $"{Qty:0.##} {Unit}";
    }

    /// <summary>
    /// One day's working-hours record for a hired machine.
    /// </summary>
    public sealed class HireDay
    {
        /// <summary>
        /// Compute groups logs by TripDate.Date, so every log of one calendar date lands in one
        /// HireDay.
        /// </summary>
        public DateTime Date { get; set; }
        /// <summary>
        /// Worked, Idle, Breakdown and Diesel are the day's log sums, each rounded to two places by
        /// Compute.
        /// </summary>
        public double Worked { get; set; }
        public double Idle { get; set; }
        /// <summary>Breakdown/maintenance hours.</summary>
        public double Breakdown { get; set; }
        /// <summary>
        /// Litres of the client's diesel from the day's logs; it is reported in the bill's notes
        /// and on the sheet, never charged.
        /// </summary>
        public double Diesel { get; set; }
        /// <summary>
        /// Empty for a day with no logs, which Compute still adds so the sheet shows every date of
        /// the period.
        /// </summary>
        public List<TransportTrip> Logs { get; set; } = new();

        /// <summary>A day with breakdown hours and no working hours.</summary>
        public bool BreakdownDay => Breakdown > 0 && Worked <= 0;

        /// <summary>A day with log entries that isn't a breakdown day.</summary>
        public bool OnSite => Logs.Count > 0 && !BreakdownDay;

        /// <summary>
        /// Normal, Overtime and TopUp are set only by Compute: Normal is Worked capped at the
        /// contract's DayHours, Overtime is the excess, and TopUp lifts the day to the daily
        /// minimum. With DayHours 8 and 10 hours worked, Normal is 8 and Overtime 2.
        /// </summary>
        public double Normal { get; set; }
        public double Overtime { get; set; }
        public double TopUp { get; set; }
    }

    /// <summary>
    /// One machine's bill for one period — its lines, days, logs and the total.
    /// </summary>
    public sealed class HireBill
    {
        /// <summary>
        /// Defaults keep a bill that carries only an Error safe to read; Compute fills From and To
        /// with the period clipped to the contract's validity, not the dates asked for.
        /// </summary>
        public TransportHireContract Contract { get; set; } = new();
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        /// <summary>
        /// Only lines with a positive rounded quantity and a positive rate are added, so a
        /// guarantee already met leaves no line at all.
        /// </summary>
        public List<HireBillLine> Lines { get; set; } = new();
        /// <summary>
        /// Days holds one entry per calendar date of the clipped period, including already-billed
        /// and empty days, while Logs holds only the unbilled logs priced in this run.
        /// </summary>
        public List<HireDay> Days { get; set; } = new();
        public List<TransportTrip> Logs { get; set; } = new();
        /// <summary>
        /// Shown to the user; PrepareAsync puts its open-log warning first, and FillAsync copies
        /// any note starting with "Diesel" onto the order note.
        /// </summary>
        public List<string> Notes { get; set; } = new();
        /// <summary>
        /// Non-empty when nothing could be priced, such as a missing contract or a period outside
        /// the contract's dates.
        /// </summary>
        public string Error { get; set; } = "";

        /// <summary>
        /// Sum of each line's already-rounded Amount, rounded again to absorb floating-point drift.
        /// </summary>
        public double Total => Math.Round(Lines.Sum(l => l.Amount), 2);

        /// <summary>
        /// Ties invoice rows to this contract and clipped period; FillAsync stores it in each row
        /// and SyncRunsAsync groups the saved rows by it.
        /// </summary>
        public string RunId => PelbeVanTransportHire.RunId(Contract, From, To);
    }

    /// <summary>Transport hire contracts — a machine under hire from ONE customer for a period,
    /// at an hour, day or month rate, billed from the customer's transport_trip logs that are
    /// tied to the contract.</summary>
    public static class PelbeVanTransportHire {

        /// <summary>
        /// Concatenated straight into every query here, since a table name can't be passed as a SQL
        /// parameter.
        /// </summary>
        public const string Table = "transport_hire_contract";

        // moredetails->>'$.trip_kind' values a hire bill's line items carry
        public const string KindHire = "hire";
        public const string KindMob = "mob";
        public const string KindDemob = "demob";
        /// <summary>
        /// Month lines carry their month in the kind itself, as month:yyyy-MM, and SyncRunsAsync
        /// strips this prefix to recover the key stored in Months.
        /// </summary>
        public const string KindMonth = "month:"; // 'month:yyyy-MM' — one charge per contract per month

        /// <summary>
        /// Every name here must be a key of the dictionary BuildLogTables builds, or its lookups
        /// throw; the built-in layout refers to these same names.
        /// </summary>
        private static readonly string[] HeaderColumns = { "DocTitle", "ShopName", "ShopDetails",
            "CosName", "Contract", "Machine", "Period", "Terms", "TotalHours", "TotalIdle",
            "TotalBreakdown", "TotalDiesel", "FooterLine" };

        /// <summary>
        /// Column names for each day row; the same names are the Value of each table column in
        /// BuiltInLogSheet.
        /// </summary>
        private static readonly string[] LineColumns = { "slno", "Date", "TripNo", "HmrStart",
            "HmrEnd", "Hours", "Idle", "Breakdown", "Diesel", "Remarks", "Sign" };

        /// <summary>
        /// Map reads these columns by name; moredetails holds the Months map as JSON, and the two
        /// indexes serve the per-customer listing and the per-vehicle date lookups.
        /// </summary>
        public const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS `transport_hire_contract` ("
          + "  `id` int NOT NULL AUTO_INCREMENT,"
          + "  `customer_id` varchar(45) NOT NULL DEFAULT '',"
          + "  `customer_name` varchar(150) NOT NULL DEFAULT '',"
          + "  `site` varchar(150) NOT NULL DEFAULT '',"
          + "  `vehicle_id` varchar(45) NOT NULL DEFAULT '',"
          + "  `vehicle_no` varchar(30) NOT NULL DEFAULT '',"
          + "  `valid_from` date NOT NULL,"
          + "  `valid_to` date NULL,"
          + "  `rate_basis` varchar(10) NOT NULL DEFAULT 'Hour',"   // Hour | Day | Month
          + "  `rate` double NOT NULL DEFAULT 0,"
          + "  `operated` tinyint NOT NULL DEFAULT 1,"              // machine with operator
          + "  `diesel_by_client` tinyint NOT NULL DEFAULT 0,"      // diesel supplied by the client
          + "  `day_hours` double NOT NULL DEFAULT 8,"              // standard hours in a day
          + "  `min_hours_day` double NOT NULL DEFAULT 0,"          // guaranteed hours a day
          + "  `guaranteed_qty` double NOT NULL DEFAULT 0,"         // guaranteed days (Day) / hours (Hour) a month
          + "  `ot_rate` double NOT NULL DEFAULT 0,"                // 0 = derived from the rate
          + "  `idle_rate` double NOT NULL DEFAULT 0,"
          + "  `breakdown_days` double NOT NULL DEFAULT 0,"         // allowed per month
          + "  `mob_amount` double NOT NULL DEFAULT 0,"
          + "  `demob_amount` double NOT NULL DEFAULT 0,"
          + "  `mob_invoice` varchar(45) NOT NULL DEFAULT '',"      // invoices holding each one-off —
          + "  `demob_invoice` varchar(45) NOT NULL DEFAULT '',"    // re-attached from the invoice
          + "  `status` varchar(10) NOT NULL DEFAULT 'Active',"
          + "  `notes` varchar(300) NOT NULL DEFAULT '',"
          + "  `moredetails` json NULL,"                            // Months: { 'yyyy-MM' → InvoiceNo }
          + "  `outlet_id` int NOT NULL DEFAULT 0,"
          + "  `created_by` int NULL,"
          + "  `updated_by` int NULL,"
          + "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP,"
          + "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,"
          + "  PRIMARY KEY (`id`),"
          + "  KEY `ix_thc_customer` (`customer_id`, `status`),"
          + "  KEY `ix_thc_vehicle` (`vehicle_id`, `valid_from`)"
          + ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        /// <summary>
        /// Used for parsing ids and for printing numbers and month keys, so these don't vary with
        /// the machine's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// A quantity at or below this after rounding to four places counts as zero and produces no
        /// bill line.
        /// </summary>
        const double Eps = 0.0001;

        /// <summary>
        /// Colours used by the built-in log sheet layout.
        /// </summary>
        private const string Accent = "#1F6FB2";
        private const string Ink = "#1D2433";
        private const string Muted = "#6B7280";
        private const string Soft = "#4A5368";

        // ---------------------------------------------------------------- reads

        static TransportHireContract Map(MySqlConnector.MySqlDataReader r) {
            // Builds a contract from one row: a NULL valid_to becomes an open-ended contract, an
            // unknown rate_basis becomes Hour, and the two flags are true for any non-zero stored
            // value.
            var c = new TransportHireContract {
                Id = Convert.ToInt64(r["id"], Inv),
                CustomerId = PelbeVanDb.SafeStr(r, "customer_id"),
                CustomerName = PelbeVanDb.SafeStr(r, "customer_name"),
                Site = PelbeVanDb.SafeStr(r, "site"),
                VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"),
                VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
                ValidFrom = Convert.ToDateTime(r["valid_from"], Inv),
                ValidTo = r["valid_to"] is DBNull ? null : Convert.ToDateTime(r["valid_to"], Inv),
                RateBasis = HireBasis.Normalize(PelbeVanDb.SafeStr(r, "rate_basis")),
                Rate = PelbeVanTransport.D(r["rate"]),
                Operated = PelbeVanTransport.D(r["operated"]) != 0,
                DieselByClient = PelbeVanTransport.D(r["diesel_by_client"]) != 0,
                DayHours = PelbeVanTransport.D(r["day_hours"]),
                MinHoursDay = PelbeVanTransport.D(r["min_hours_day"]),
                GuaranteedQty = PelbeVanTransport.D(r["guaranteed_qty"]),
                OtRate = PelbeVanTransport.D(r["ot_rate"]),
                IdleRate = PelbeVanTransport.D(r["idle_rate"]),
                BreakdownDays = PelbeVanTransport.D(r["breakdown_days"]),
                MobAmount = PelbeVanTransport.D(r["mob_amount"]),
                DemobAmount = PelbeVanTransport.D(r["demob_amount"]),
                MobInvoice = PelbeVanDb.SafeStr(r, "mob_invoice"),
                DemobInvoice = PelbeVanDb.SafeStr(r, "demob_invoice"),
                Status = PelbeVanDb.SafeStr(r, "status"),
                Notes = PelbeVanDb.SafeStr(r, "notes"),
            };
            // Months is parsed separately from the JSON column; a missing or unreadable value
            // gives an empty map, so every month is then treated as unbilled.
            c.Months = MonthsOf(PelbeVanDb.SafeStr(r, "moredetails"));
            return c;
        }

        /// <summary>
        /// Reads the Months object of the moredetails JSON as a map of month key to invoice number.
        /// </summary>
        static Dictionary<string, string> MonthsOf(string moredetails) {
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            // The substring test skips parsing for rows that plainly have no Months entry.
            if (string.IsNullOrWhiteSpace(moredetails) || !moredetails.Contains("Months", StringComparison.Ordinal))
                return d;
            try {
                // Only a JSON object under Months is read; a string, array or null there gives an
                // empty map, and a null value inside becomes an empty invoice number.
                if (Newtonsoft.Json.Linq.JObject.Parse(moredetails)["Months"] is Newtonsoft.Json.Linq.JObject o)
                    foreach (var kv in o)
                        d[kv.Key] = kv.Value?.ToString() ?? "";
            } catch { }
            // Parse throws before anything is added, so invalid JSON leaves the map empty.
            return d;
        }

        /// <summary>
        /// Lists contracts, optionally for one customer and optionally only active ones; the
        /// blank-customer default returns every customer's contracts.
        /// </summary>
        public static async Task<List<TransportHireContract>> ListAsync(string customerId = "", bool includeClosed = true, string cs = "") {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            var p = new Dictionary<string, object?> { ["@c"] = customerId ?? "" };
            // The ORDER BY puts active contracts first, because the comparison is 1 for them, then
            // the latest start date, then the highest id.
            return await PelbeVanDb.MySQLSelectTAsync<TransportHireContract>(
                "SELECT * FROM `" + Table + "` WHERE 1=1"
                + (string.IsNullOrEmpty(customerId) ? "" : " AND `customer_id` = @c")
                + (includeClosed ? "" : " AND `status` = 'Active'")
                + " ORDER BY `status` = 'Active' DESC, `valid_from` DESC, `id` DESC;",
                Map, cs, p) ?? new List<TransportHireContract>();
        }

        /// <summary>
        /// Non-positive ids return null without touching the database, so an unsaved contract with
        /// Id 0 is never looked up.
        /// </summary>
        public static async Task<TransportHireContract?> GetAsync(long id, string cs = "") {
            if (id <= 0) return null;
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // At most one row can match the primary key, and a null result list is treated as no
            // row.
            return (await PelbeVanDb.MySQLSelectTAsync<TransportHireContract>(
                "SELECT * FROM `" + Table + "` WHERE `id` = @id;", Map, cs,
                new Dictionary<string, object?> { ["@id"] = id }) ?? new List<TransportHireContract>()).FirstOrDefault();
        }

        /// <summary>The active contracts covering a trip's date, if the customer was on hire with
        /// that machine then. Used to validate the link and to default it for a new log.</summary>
        public static async Task<List<TransportHireContract>> ForTripAsync(string customerId, string vehicleId, DateTime date, string cs = "") {
            // A blank customer or vehicle can't match any contract, so the query is skipped.
            if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(vehicleId))
                return new List<TransportHireContract>();
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // Both ends of the validity range are inclusive, a NULL end is open, and closed
            // contracts never match; the latest start comes first, so a caller defaulting a new
            // log gets the most recent contract.
            return await PelbeVanDb.MySQLSelectTAsync<TransportHireContract>(
                "SELECT * FROM `" + Table + "` WHERE `customer_id` = @c AND `vehicle_id` = @v"
                + " AND `status` = 'Active' AND `valid_from` <= @d AND (`valid_to` IS NULL OR `valid_to` >= @d)"
                + " ORDER BY `valid_from` DESC;",
                Map, cs, new Dictionary<string, object?> { ["@c"] = customerId, ["@v"] = vehicleId, ["@d"] = date.Date }) ?? new List<TransportHireContract>();
        }

        /// <summary>Why this contract can't take a log, or "" when it can — the form warns with it.</summary>
        public static string MismatchWith(TransportHireContract c, TransportTrip t) {
            // Checks run customer, then vehicle, then dates, and only the first failure is
            // reported; ids are compared exactly and case-sensitively.
            if (c.CustomerId != t.CustomerId)
                return $"Hire contract {c.ContractNo} is with {c.CustomerName}, not this trip's customer.";
            if (c.VehicleId != t.VehicleId)
                return $"Hire contract {c.ContractNo} is for {c.VehicleNo}, not this vehicle.";
            // Time of day is ignored on both sides, so a log dated on the contract's last day is
            // accepted.
            if (t.TripDate.Date < c.ValidFrom.Date || (c.ValidTo.HasValue && t.TripDate.Date > c.ValidTo.Value.Date))
                return $"Hire contract {c.ContractNo} runs {c.ValidityText}; this log is dated {t.TripDate:dd-MM-yyyy}.";
            return "";
        }

        // ---------------------------------------------------------------- writes

        public static async Task<string> SaveAsync(TransportHireContract c, string cs = "") {
            // Validates and saves a contract, returning "" on success or a message for the form.
            // Every check runs before any write, so a rejected contract leaves the table
            // unchanged; on success c.Id, VehicleNo, CustomerName and RateBasis hold what was
            // stored.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            if (string.IsNullOrWhiteSpace(c.CustomerId)) return "Pick the customer.";
            if (string.IsNullOrWhiteSpace(c.VehicleId)) return "Pick the machine.";
            // Normalised before the checks, so the stored basis is always one of HireBasis.All.
            c.RateBasis = HireBasis.Normalize(c.RateBasis);
            if (c.Rate <= 0) return "Enter the hire rate.";
            if (c.ValidTo.HasValue && c.ValidTo.Value.Date < c.ValidFrom.Date) return "The contract ends before it starts.";
            // Zero is allowed for all of these and switches the term off; only the rate itself
            // must be positive.
            if (new[] { c.DayHours, c.MinHoursDay, c.GuaranteedQty, c.OtRate, c.IdleRate, c.BreakdownDays, c.MobAmount, c.DemobAmount }.Any(x => x < 0))
                return "Hours, rates and amounts can't be negative.";
            if (c.DayHours > 24 || c.MinHoursDay > 24) return "A day has at most 24 hours.";
            // With DayHours 0 there is no daily cap, so the minimum isn't compared against it.
            if (c.DayHours > 0 && c.MinHoursDay > c.DayHours)
                return "The daily minimum is more than the day's normal hours.";

            var v = await PelbeVanTransport.GetVehicleAsync(c.VehicleId, cs);
            if (v == null) return "The machine no longer exists.";
            // The vehicle number is refreshed from the vehicle record on every save.
            c.VehicleNo = v.VehicleNo;
            if (string.IsNullOrWhiteSpace(c.CustomerName))
                c.CustomerName = await PelbeVanDb.MySQLStringAsync("SELECT `Name` FROM `customer` WHERE `id` = @c LIMIT 1;",
                    new Dictionary<string, object?> { ["@c"] = c.CustomerId }, cs) ?? "";

            // The same machine can't be on two open contracts at once — it can be in only one
            // place, so an overlap is almost certainly a mistake rather than a plan.
            var clash = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `" + Table + "` WHERE `vehicle_id` = @v AND `status` = 'Active' AND `id` <> @id"
                + " AND `valid_from` <= COALESCE(@to, '9999-12-31') AND COALESCE(`valid_to`, '9999-12-31') >= @from LIMIT 1;",
                new Dictionary<string, object?> { ["@v"] = c.VehicleId, ["@id"] = c.Id, ["@from"] = c.ValidFrom.Date,
                    ["@to"] = c.ValidTo.HasValue ? c.ValidTo.Value.Date : (object)DBNull.Value }, cs);
            // The query finds another active contract on this machine whose range overlaps, where
            // each starts on or before the other's end and a missing end counts as far future.
            // Excluding the contract's own id lets an edit keep its dates, closed contracts never
            // clash, and a non-numeric result is ignored.
            if (!string.IsNullOrEmpty(clash) && long.TryParse(clash, out var cid))
                return $"{c.VehicleNo} is already on hire contract HC-{cid:0000} for these dates. Close it first or change the dates.";

            // Text fields are trimmed and cut to their column widths, and Status is forced to
            // Closed or Active.
            var p = new Dictionary<string, object?> {
                ["@id"] = c.Id, ["@c"] = c.CustomerId, ["@cn"] = PelbeVanTransport.Cut(c.CustomerName, 150),
                ["@s"] = PelbeVanTransport.Cut(Trim(c.Site), 150), ["@v"] = c.VehicleId,
                ["@vn"] = PelbeVanTransport.Cut(c.VehicleNo, 30), ["@vf"] = c.ValidFrom.Date,
                ["@vt"] = c.ValidTo.HasValue ? c.ValidTo.Value.Date : (object)DBNull.Value, ["@b"] = c.RateBasis,
                ["@r"] = c.Rate, ["@op"] = c.Operated ? 1 : 0, ["@dc"] = c.DieselByClient ? 1 : 0,
                ["@dh"] = c.DayHours, ["@mh"] = c.MinHoursDay, ["@g"] = c.GuaranteedQty, ["@ot"] = c.OtRate,
                ["@ir"] = c.IdleRate, ["@bd"] = c.BreakdownDays, ["@mob"] = c.MobAmount, ["@dmob"] = c.DemobAmount,
                ["@st"] = c.Status == "Closed" ? "Closed" : "Active", ["@n"] = PelbeVanTransport.Cut(Trim(c.Notes), 300),
            };
            // A new contract is first inserted with only its start date to get an id, then filled
            // by the same UPDATE used for edits, so both paths write identical columns.
            if (c.Id == 0) {
                var id = await PelbeVanDb.MySQLStringAsync(
                    "INSERT INTO `" + Table + "` (`valid_from`) VALUES (@vf); SELECT LAST_INSERT_ID();", p, cs);
                if (!long.TryParse(id ?? "", out var newId) || newId <= 0) return "The contract could not be saved.";
                c.Id = newId;
                // Repointing @id at the new row is what makes the UPDATE below hit it rather than
                // id 0.
                p["@id"] = newId;
            }
            if (!await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `" + Table + "` SET `customer_id`=@c,`customer_name`=@cn,`site`=@s,`vehicle_id`=@v,`vehicle_no`=@vn,`valid_from`=@vf,"
                    + "`valid_to`=@vt,`rate_basis`=@b,`rate`=@r,`operated`=@op,`diesel_by_client`=@dc,`day_hours`=@dh,"
                    + "`min_hours_day`=@mh,`guaranteed_qty`=@g,`ot_rate`=@ot,`idle_rate`=@ir,`breakdown_days`=@bd,"
                    + "`mob_amount`=@mob,`demob_amount`=@dmob,`status`=@st,`notes`=@n WHERE `id`=@id;", p, "", cs))
                return "The contract could not be saved.";
            // Records the contract number and rate in the user log, only after the UPDATE has
            // succeeded.
            await PelbeVanItemHelper.InsertUserLogs(c.ContractNo, c.Rate, "Hire contract", Table, "Hire contract", true, "", "", "", "");
            return "";
        }

        /// <summary>
        /// Ends a contract on lastDay by setting it Closed with that date as valid_to; it refuses a
        /// day before the start, and names the first non-cancelled log dated later when one exists.
        /// </summary>
        public static async Task<string> CloseAsync(long id, DateTime lastDay, string cs = "") {
            var c = await GetAsync(id, cs);
            if (c == null) return "The contract no longer exists.";
            if (lastDay.Date < c.ValidFrom.Date) return "The contract can't end before it starts.";
            // Logs after the last day would be billed under a contract that has ended.
            var later = await PelbeVanDb.MySQLStringAsync(
                "SELECT `trip_no` FROM `transport_trip` WHERE `contract_id` = @id AND `status` <> 'Cancelled' AND `trip_date` > @d LIMIT 1;",
                new Dictionary<string, object?> { ["@id"] = id, ["@d"] = lastDay.Date }, cs);
            if (!string.IsNullOrEmpty(later))
                return $"Log {later} is dated after {lastDay:dd-MM-yyyy}. Move or cancel it first.";
            return await PelbeVanDb.MySQLWorkAsync("UPDATE `" + Table + "` SET `status` = 'Closed', `valid_to` = @d WHERE `id` = @id;",
                new Dictionary<string, object?> { ["@id"] = id, ["@d"] = lastDay.Date }, "", cs) ? "" : "The contract could not be closed.";
        }

        // ---------------------------------------------------------------- billing

        public static string RunId(TransportHireContract c, DateTime from, DateTime to)
            => c.ContractNo + "|" + from.ToString("yyyyMMdd") + "-" + to.ToString("yyyyMMdd");

        /// <summary>
        /// Recovers the contract id from a run id such as "HC-0012|…": the part before the first
        /// '|' must start with HC- and the rest must parse as an integer, giving 12. Null, "New|…"
        /// or anything else gives 0, which callers filter out.
        /// </summary>
        public static long ContractIdOfRun(string? run) {
            var head = (run ?? "").Split('|')[0];
            return head.StartsWith("HC-", StringComparison.Ordinal) && long.TryParse(head.Substring(3), NumberStyles.Integer, Inv, out var id) ? id : 0;
        }

        /// <summary>
        /// True when a non-disabled row of sales_items, or of the sales table when it exists,
        /// carries this invoice number. A blank number is never live, so a contract with no
        /// recorded invoice counts as unbilled, and disabling the invoice makes its charges
        /// billable again.
        /// </summary>
        static async Task<bool> InvoiceLiveAsync(string invoiceNo, string cs) {
            if (string.IsNullOrWhiteSpace(invoiceNo)) return false;
            var p = new Dictionary<string, object?> { ["@i"] = invoiceNo };
            var live = "SELECT 1 FROM `{0}` WHERE `InvoiceNo` = @i AND COALESCE(`BillStatus`,'') <> 'Disable' LIMIT 1;";
            if (await PelbeVanDb.MySQLStringAsync(string.Format(live, "sales_items"), p, cs) == "1") return true;
            return await PelbeVanTransport.HasSalesTableAsync(cs)
                   && await PelbeVanDb.MySQLStringAsync(string.Format(live, "sales"), p, cs) == "1";
        }

        /// <summary>
        /// Gathers everything Compute needs for one contract and period, then prefixes a note about
        /// open logs. Logs are read through the date asked for, and Compute clips the end to the
        /// contract's ValidTo.
        /// </summary>
        public static async Task<HireBill> PrepareAsync(long contractId, DateTime from, DateTime to, bool includeDemob = false, string cs = "") {
            var c = await GetAsync(contractId, cs);
            if (c == null) return new HireBill { Error = "The contract no longer exists." };

            // Bill only from the start of the contract, even if an earlier date range was asked for.
            var pFrom = from.Date < c.ValidFrom.Date ? c.ValidFrom.Date : from.Date;

            // A month carries the breakdown allowance, so the logs are read from the
            // start of the month the period opens in; Compute only charges what's inside the period.
            var src = await PelbeVanTransport.SearchTripsAsync(new TripFilter {
                ContractId = c.Id, From = new DateTime(pFrom.Year, pFrom.Month, 1), To = to, Limit = 2000 }, cs);
            var logs = src.Where(t => t.Status == "Completed").ToList(); // Open / Cancelled are never billed
            // Open logs aren't priced but are listed so the user can complete them; at most five
            // numbers are named, with an ellipsis beyond that.
            var open = src.Where(t => t.Status == "Open" && t.TripDate.Date >= from.Date).ToList();

            var mobBilled = await InvoiceLiveAsync(c.MobInvoice, cs);
            var demobBilled = await InvoiceLiveAsync(c.DemobInvoice, cs);
            // A month counts as billed only while the invoice recorded for it in Months is still
            // live.
            var billedMonths = new HashSet<string>(StringComparer.Ordinal);
            // Grouping by invoice number checks each distinct invoice once, however many months it
            // holds.
            foreach (var g in c.Months.GroupBy(kv => kv.Value))
                if (await InvoiceLiveAsync(g.Key, cs))
                    foreach (var kv in g) billedMonths.Add(kv.Key);

            // Compute receives the unclipped range and does its own clipping.
            var bill = Compute(c, logs, from, to, billedMonths, mobBilled, demobBilled, includeDemob);
            if (open.Count > 0)
                bill.Notes.Insert(0, $"{open.Count} log(s) in this period are still open ("
                    + $"{string.Join(", ", open.Take(5).Select(t => t.TripNo))}{(open.Count > 5 ? " …" : "")}): complete them to bill their hours.");
            return bill;
        }

        /// <summary>Prices a period of a contract from its logs: hours or days at the contract's
        /// rates, monthly hire and guarantees, and the one-off amounts. db-free.</summary>
        public static HireBill Compute(TransportHireContract c, IReadOnlyList<TransportTrip> logs, DateTime from, DateTime to,
                                       ISet<string> billedMonths, bool mobBilled, bool demobBilled, bool includeDemob) {
            // Works in three passes: it clips the period to the contract, summarises the logs per
            // day, then adds lines for hire, overtime, each month's hire or guarantee, and the
            // one-offs. Because it reads no database, a bill can be recomputed from any list of
            // logs and billed-state flags.
            var bill = new HireBill { Contract = c };
            var pFrom = from.Date < c.ValidFrom.Date ? c.ValidFrom.Date : from.Date;
            // A contract ending inside the asked range is priced only up to its end; one starting
            // after the asked end gives pTo before pFrom and the error below.
            var pTo = c.ValidTo.HasValue && c.ValidTo.Value.Date < to.Date ? c.ValidTo.Value.Date : to.Date;
            bill.From = pFrom; bill.To = pTo;
            if (pTo < pFrom) { bill.Error = c.ContractNo + " does not run in this period (" + c.ValidityText + ")."; return bill; }

            // The contract's logs up to the end of the period; cancelled ones are left out.
            var src = logs.Where(t => t.ContractId == c.Id && t.Status != "Cancelled" && t.TripDate.Date >= c.ValidFrom.Date && t.TripDate.Date <= pTo).ToList();
            // Unbilled, dated from the start of the period on.
            var unbilled = src.Where(t => !t.IsBilled && t.TripDate.Date >= pFrom).ToList();
            // Sorting by date then log number gives the bill and the invoice a stable order.
            var logsSorted = unbilled.OrderBy(t => t.TripDate).ThenBy(t => t.TripNo).ToList();
            bill.Logs = logsSorted;            // FillAsync ties the hours lines to exactly these

            // A DayHours of 0 means no daily cap, so every worked hour is Normal and none is
            // overtime.
            var cap = c.DayHours > 0 ? c.DayHours : double.MaxValue;
            HireDay Summarise(DateTime date, List<TransportTrip> l) {
                var d = new HireDay { Date = date, Logs = l };
                // Each day's totals are summed over all its logs and rounded to two places before
                // Normal and Overtime are derived.
                d.Worked = Math.Round(l.Sum(t => t.WorkingHours), 2);
                d.Idle = Math.Round(l.Sum(t => t.IdleHours), 2);
                d.Breakdown = Math.Round(l.Sum(t => t.BreakdownHours), 2);
                d.Diesel = Math.Round(l.Sum(t => t.ClientDieselL), 2);
                // With DayHours 8, 10 worked hours give Normal 8 and Overtime 2, while 6 hours
                // give Normal 6 and no overtime.
                d.Normal = Math.Min(d.Worked, cap);
                d.Overtime = Math.Round(d.Worked - d.Normal, 2);
                // Top-up below the contract's daily minimum, except on a breakdown day.
                if (c.MinHoursDay > 0 && !d.BreakdownDay)
                    d.TopUp = Math.Round(Math.Max(0, c.MinHoursDay - d.Breakdown - d.Idle - d.Normal), 2);
                return d;
            }
            // Groups logs by calendar date into one summarised HireDay each; dates without logs
            // get no entry.
            Dictionary<DateTime, HireDay> Days(IEnumerable<TransportTrip> src)
                => src.GroupBy(t => t.TripDate.Date).ToDictionary(g => g.Key, g => Summarise(g.Key, g.ToList()));

            // Only the unbilled logs from pFrom on are charged as hire, top-up, idle and overtime
            // hours.
            var unbilledList = Days(logsSorted).Values.ToList();           // what is charged
            // byDate also covers already-billed logs from the contract's start, so the sheet shows
            // every day's work and the monthly guarantee counts hours billed in earlier runs.
            var byDate = Days(src);
            // Every date of the period appears in the sheet, with or without logs.
            for (var day = pFrom; day <= pTo; day = day.AddDays(1))
                bill.Days.Add(byDate.TryGetValue(day, out var hd) ? hd : new HireDay { Date = day });

            // period, head and desc prefix every line's text; head is built the same way as
            // TransportHireContract.Title.
            var period = $"{pFrom:dd-MM-yyyy} to {pTo:dd-MM-yyyy}";
            var head = c.ContractNo + " · " + c.VehicleNo + (c.Site.Length > 0 ? " · " + c.Site : "");
            var desc = c.Operated ? "with operator" : "bare machine";
            // Overtime is paid at its own rate when the contract sets one; otherwise at the hourly
            // rate, or the day rate spread over the day's hours.
            var otRate = c.OtRate > 0 ? c.OtRate : c.RateBasis == "Hour" ? c.Rate
                       : (c.RateBasis == "Day" && c.DayHours > 0) ? Math.Round(c.Rate / c.DayHours, 2) : 0;

            // Adds a line unless the quantity, rounded to four places, is at most Eps or the rate
            // isn't positive. This drops zero-hour lines, a guarantee already exceeded, idle hours
            // with no idle rate, and overtime on a Month contract with no OtRate. The text is the
            // contract heading plus the detail, cut to 200 characters.
            void Line(string kind, string text, double qty, string unit, double rate) {
                qty = Math.Round(qty, 4);
                if (qty <= Eps || rate <= 0) return;
                bill.Lines.Add(new HireBillLine(kind, PelbeVanTransport.Cut(head + " · " + text, 200), qty, unit, rate));
            }

            // Month contracts get no per-day line here and are charged only through the month
            // lines below. Day contracts bill one day per unbilled on-site day however many hours
            // were worked, and overtime applies on every basis: a Day rate of 4000 with DayHours 8
            // and no OtRate pays 4000 / 8 = 500 an hour.
            switch (c.RateBasis) {
                case "Day":
                    Line(KindHire, $"{period} · hire days ({desc})", unbilledList.Count(d => d.OnSite), "days", c.Rate);
                    break;
                case "Hour":
                    // On Hour contracts normal, top-up and idle hours are separate lines, the idle
                    // ones at IdleRate, so each shows apart on the invoice.
                    Line(KindHire, $"{period} · working hours ({desc})", unbilledList.Sum(d => d.Normal), "hrs", c.Rate);
                    Line(KindHire, $"{period} · daily minimum {c.MinHoursDay:0.##} h (top-up)", unbilledList.Sum(d => d.TopUp), "hrs", c.Rate);
                    Line(KindHire, $"{period} · idle / standby hours", unbilledList.Sum(d => d.Idle), "hrs", c.IdleRate);
                    break;
            }
            Line(KindHire, $"{period} · overtime hours", unbilledList.Sum(d => d.Overtime), "hrs", otRate);

            // ---- guarantees, per calendar month the period touches
            for (var m = new DateTime(pFrom.Year, pFrom.Month, 1); m <= pTo; m = m.AddMonths(1)) {
                // Each calendar month touched by the period is clipped to the contract's validity
                // to give effStart to effEnd; a month the contract doesn't reach is skipped.
                var monthEnd = m.AddMonths(1).AddDays(-1);
                var effStart = m < c.ValidFrom.Date ? c.ValidFrom.Date : m;
                var effEnd = c.ValidTo.HasValue && c.ValidTo.Value.Date < monthEnd ? c.ValidTo.Value.Date : monthEnd;
                if (effEnd < effStart) continue;
                // mKey is both the Months key and part of the line kind, while mLabel is only for
                // text; both use the invariant culture.
                var mKey = m.ToString("yyyy-MM", Inv);
                var mLabel = m.ToString("MMM yyyy", Inv);

                // Only Month contracts and contracts with a guarantee get month lines, and a month
                // already on a live invoice is never charged again.
                if ((c.RateBasis == "Month" || c.GuaranteedQty > 0) && !billedMonths.Contains(mKey)) {
                    // A month is settled only by a run whose end reaches the month's effective
                    // end; a period stopping earlier leaves it to a later run and says so in
                    // Notes.
                    if (effEnd > pTo) {
                        bill.Notes.Add(c.RateBasis == "Month"
                            ? $"{mLabel}'s monthly hire is billed with the period that reaches {effEnd:dd-MM-yyyy}."
                            : $"{mLabel}'s guarantee is settled with the period that reaches {effEnd:dd-MM-yyyy}.");
                        continue;
                    }
                    // Month charges are prorated by calendar days, with spanDays counting the
                    // contract days inside the month, both ends included.
                    var daysInMonth = DateTime.DaysInMonth(m.Year, m.Month);
                    var spanDays = (effEnd - effStart).Days + 1;
                    // leg takes its days from byDate, so it covers billed and unbilled logs alike
                    // within the month's effective span.
                    var leg = byDate.Values.Where(d => d.Date >= effStart && d.Date <= effEnd).ToList();
                    // Only breakdown days beyond the monthly allowance reduce the month: 3
                    // breakdown days with BreakdownDays 1 give 2, and any count within the
                    // allowance gives 0.
                    var breakdownDays = Math.Max(0, leg.Count(d => d.BreakdownDay) - c.BreakdownDays);
                    var tag = KindMonth + mKey;
                    switch (c.RateBasis) {
                        case "Month":
                            // The quantity is the fraction of a month charged: a full 30-day month
                            // with 2 excess breakdown days gives (30 − 2) / 30 ≈ 0.9333 month at
                            // the monthly rate.
                            Line(tag, $"monthly hire {mLabel} ({desc}, {spanDays} of {daysInMonth} days"
                                + (breakdownDays > 0 ? $", less {breakdownDays:0.##} breakdown day(s)" : "") + ")",
                                (spanDays - breakdownDays) / daysInMonth, "month", c.Rate);
                            break;
                        case "Day": {
                            // The guarantee is prorated the same way: GuaranteedQty 26 over a full
                            // 30-day month with no excess breakdown gives 26, so 20 days on site
                            // leaves a 6-day line, and meeting or beating it leaves none.
                            var guaranteed = (c.GuaranteedQty * spanDays - breakdownDays * c.GuaranteedQty) / daysInMonth;
                            var onSite = leg.Count(d => d.OnSite);
                            Line(tag, $"guaranteed days {mLabel} ({guaranteed:0.##} guaranteed, {onSite} on site)",
                                guaranteed - onSite, "days", c.Rate);
                            break;
                        }
                        default: {
                            // Hour guarantees compare against the month's normal, top-up and
                            // overtime hours, not idle. GuaranteedQty 200 over 15 of 30 days
                            // guarantees 100 hours, so 80 hours billed leaves a 20-hour line at
                            // the hourly rate.
                            var guaranteed = (c.GuaranteedQty * spanDays - breakdownDays * c.GuaranteedQty) / daysInMonth;
                            var billed = leg.Sum(d => d.Normal + d.TopUp + d.Overtime);
                            Line(tag, $"guaranteed hours {mLabel} ({guaranteed:0.##} h guaranteed, {billed:0.##} h billed)",
                                guaranteed - billed, "hrs", c.Rate);
                            break;
                        }
                    }
                }
            }

            // ---- one-off amounts
            if (c.MobAmount > 0 && !mobBilled) Line(KindMob, "mobilisation", 1, "job", c.MobAmount);
            // Demobilisation is due when the caller asks for it or the contract's end falls on or
            // before the asked end; mobilisation is charged whenever no live invoice holds it.
            var demobDue = includeDemob || (c.ValidTo.HasValue && c.ValidTo.Value.Date <= to.Date);
            if (c.DemobAmount > 0 && !demobBilled && demobDue) Line(KindDemob, "demobilisation", 1, "job", c.DemobAmount);

            // Counts breakdown days across the whole sheet, billed or not, for the note.
            var breakdownCount = bill.Days.Count(d => d.BreakdownDay);
            if (breakdownCount > 0)
                bill.Notes.Add($"{breakdownCount} breakdown day(s) in the period; {c.BreakdownDays:0.##} a month are allowed.");
            // Diesel is reported, not charged, and sums only the unbilled days.
            var diesel = unbilledList.Sum(d => d.Diesel);
            if (diesel > 0) bill.Notes.Add($"Diesel supplied by the client: {diesel:#,0.##} L.");
            // Month and one-off lines can still appear when no logs remain.
            if (logsSorted.Count == 0) bill.Notes.Add("No completed logs left to bill in this period.");
            return bill;
        }

        /// <summary>
        /// Appends one invoice row per bill line, each a copy of the machine's service item with
        /// the line's quantity, rate and text. The kind, run id and log numbers stored in each
        /// row's moreDetails are what SyncRunsAsync later reads back from the saved invoice. It
        /// returns "" or a message, adding nothing when the vehicle or its service item is missing.
        /// </summary>
        public static async Task<string> FillAsync(InvoiceMainDatas invoice, HireBill bill, string cs = "") {
            var v = await PelbeVanTransport.GetVehicleAsync(bill.Contract.VehicleId, cs);
            if (v == null) return "The machine no longer exists.";
            // The service item is looked up in the in-memory item list by the vehicle's
            // ServiceUid.
            var svc = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == v.ServiceUid);
            if (svc == null) return $"{v.VehicleNo}'s service is disabled or missing from the item list.";

            // The trips behind the hours lines, which the invoice's value is later shared over.
            var trips = string.Join(",", bill.Logs.Select(t => t.TripNo));
            foreach (var line in bill.Lines) {
                // Each iteration loads a fresh copy of the service item into the invoice's working
                // row, overrides its fields, then commits it to the list.
                await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoice, false, svc.ShallowCopy(true));
                var d = invoice._InvoiceData;
                d.qty = line.Qty;
                d.price = line.Rate;
                d.moreDetails.trip_kind = line.Kind;
                d.moreDetails.hire_run = bill.RunId;
                // Only hire-kind rows carry the log numbers; month and one-off rows leave them
                // empty.
                d.moreDetails.hire_trips = line.Kind == KindHire ? trips : "";
                d.moreDetails.descri = line.Text;
                await PelbeVanInvoiceHelper.InvoiceDataToList(invoice);
            }
            // The client's diesel goes on the order note.
            if (bill.Notes.Count > 0) {
                // Only notes starting with "Diesel" are copied, appended after any existing note
                // text, with blank pieces dropped.
                if (bill.Notes.Any(n => n.StartsWith("Diesel", StringComparison.Ordinal)))
                    invoice.Orderx.ordernote = string.Join("\n", new[] { invoice.Orderx.ordernote ?? "" }
                        .Concat(bill.Notes.Where(n => n.StartsWith("Diesel", StringComparison.Ordinal)))
                        .Where(x => x.Trim().Length > 0));
            }
            return "";
        }

        /// <summary>
        /// One saved invoice row with a hire run: its run id, kind, log numbers and pre-tax value.
        /// </summary>
        sealed record RunLine(string Run, string Kind, string Trips, double V);
        /// <summary>
        /// A log number with its working plus idle hours, the weight used when sharing a run's
        /// value.
        /// </summary>
        sealed record TripHours(string No, double H);

        /// <summary>After an invoice is saved, re-attaches the hire one-offs and months its rows
        /// carry to their contracts, and shares each hire run's value over its trips by hours.</summary>
        internal static async Task<List<(string TripNo, double Value)>> SyncRunsAsync(string invoiceNo, string table, string cs) {
            // Works in three steps over the saved invoice's non-disabled rows that carry a hire
            // run: it repoints contracts' mobilisation and demobilisation invoices, rewrites their
            // Months maps, and returns each log's share of its run's value. The first two steps
            // first drop what points at this invoice and then set what its rows carry now, so
            // removed rows release their contracts.
            var res = new List<(string, double)>();
            var p = new Dictionary<string, object?> { ["@inv"] = invoiceNo };
            // The value taken is GTotal minus TaxAmd per row, and rows with no hire_run are left
            // out.
            var lines = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `moredetails`->>'$.hire_run' AS run, COALESCE(`moredetails`->>'$.trip_kind','') AS kind,"
                + " COALESCE(`moredetails`->>'$.hire_trips','') AS trips, `GTotal` - `TaxAmd` AS v"
                + " FROM `" + table + "` WHERE `InvoiceNo` = @inv AND COALESCE(`BillStatus`,'') <> 'Disable'"
                + " AND COALESCE(`moredetails`->>'$.hire_run','') <> '';",
                r => new RunLine(PelbeVanDb.SafeStr(r, "run"), PelbeVanDb.SafeStr(r, "kind"), PelbeVanDb.SafeStr(r, "trips"), PelbeVanTransport.D(r["v"])),
                cs, p) ?? new List<RunLine>();
            // Contracts whose mobilisation / demobilisation lines are on this invoice point at it;
            // the others let go of it.
            var mobIds = lines.Where(l => l.Kind == KindMob).Select(l => ContractIdOfRun(l.Run)).Where(x => x > 0).Distinct().ToList();
            var demobIds = lines.Where(l => l.Kind == KindDemob).Select(l => ContractIdOfRun(l.Run)).Where(x => x > 0).Distinct().ToList();
            // Order matters: first this invoice is cleared from contracts no longer on it, with
            // Nin excluding those that are, then it is set on those that are. The ids come from
            // ContractIdOfRun as numbers, so they are joined directly into the IN lists.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `" + Table + "` SET `mob_invoice` = '' WHERE `mob_invoice` = @inv" + Nin(mobIds) + "; "
                + "UPDATE `" + Table + "` SET `demob_invoice` = '' WHERE `demob_invoice` = @inv" + Nin(demobIds) + "; "
                + (mobIds.Count > 0 ? "UPDATE `" + Table + "` SET `mob_invoice` = @inv WHERE `id` IN (" + string.Join(",", mobIds) + "); " : "")
                + (demobIds.Count > 0 ? "UPDATE `" + Table + "` SET `demob_invoice` = @inv WHERE `id` IN (" + string.Join(",", demobIds) + "); " : ""),
                p, "", cs);

            // ---- months: Months["yyyy-MM"] points at this invoice for every month line it
            // carries; months it no longer carries are dropped from the contract.
            var monthLines = lines.Where(l => l.Kind.StartsWith(KindMonth, StringComparison.Ordinal))
                .Select(l => (Id: ContractIdOfRun(l.Run), Month: l.Kind.Substring(KindMonth.Length))).Where(x => x.Id > 0).Distinct().ToList();
            // The pool is every contract whose Months already names this invoice plus every
            // contract with a month line on it, so dropped and new months are both handled.
            var monthIds = monthLines.Select(x => x.Id).Distinct().ToList();
            var pool = await PelbeVanDb.MySQLSelectTAsync<TransportHireContract>(
                "SELECT * FROM `" + Table + "` WHERE (JSON_VALID(`moredetails`) AND JSON_SEARCH(`moredetails`, 'one', @inv, NULL, '$.Months') IS NOT NULL)"
                + (monthIds.Count > 0 ? " OR `id` IN (" + string.Join(",", monthIds) + ")" : "") + ";", Map, cs, p) ?? new List<TransportHireContract>();
            foreach (var c in pool) {
                // Entries pointing at this invoice are removed first, then the months the invoice
                // carries now are set, while months held by other invoices are kept.
                var months = c.Months.Where(kv => kv.Value != invoiceNo).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                foreach (var ml in monthLines.Where(x => x.Id == c.Id)) months[ml.Month] = invoiceNo;
                // JSON_SET replaces only the Months key, keeping the rest of moredetails, and
                // starts from an empty object when the stored value isn't valid JSON.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `" + Table + "` SET `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`)"
                    + " THEN `moredetails` ELSE JSON_OBJECT() END, '$.Months', CAST(@m AS JSON)) WHERE `id` = @id;",
                    new Dictionary<string, object?> { ["@m"] = JsonConvert.SerializeObject(months), ["@id"] = c.Id }, "", cs);
            }

            // ---- each hire line's value shared over its logs, weighted by hours, rounding the
            // remainder onto the last log so the shares sum to the line exactly.
            foreach (var run in lines.GroupBy(l => l.Run)) {
                // All log numbers listed by the run's rows, split on commas, trimmed and
                // de-duplicated; a run whose rows list none, such as month or one-off rows alone,
                // is skipped.
                var trips = run.SelectMany(l => l.Trips.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Distinct(StringComparer.Ordinal).ToList();
                if (trips.Count == 0) continue;
                // total sums the values of every row carrying this run, whatever its kind.
                var total = Math.Round(run.Sum(l => l.V), 2);
                var q = new Dictionary<string, object?>(); var ph = new List<string>();
                // Each log number becomes its own parameter, @t0, @t1 and so on.
                for (var i = 0; i < trips.Count; i++) { ph.Add("@t" + i); q["@t" + i] = trips[i]; }
                var hours = (await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `trip_no`, `working_hours` + `idle_hours` AS h FROM `transport_trip` WHERE `trip_no` IN (" + string.Join(",", ph) + ");",
                    r => new TripHours(PelbeVanDb.SafeStr(r, "trip_no"), PelbeVanTransport.D(r["h"])), cs, q) ?? new List<TripHours>())
                    .ToDictionary(x => x.No, x => x.H, StringComparer.Ordinal);
                // Weights are working plus idle hours, with negative or unknown logs weighted
                // zero.
                var sum = trips.Sum(t => hours.TryGetValue(t, out var h) ? Math.Max(0, h) : 0);
                var given = 0d;
                for (var i = 0; i < trips.Count; i++) {
                    // Every log but the last gets its rounded weighted share and the last takes
                    // the remainder: 1000 over logs of 3, 5 and 2 hours gives 300, 500, then 1000
                    // − 800 = 200. With no hours at all the split is even, so 100 over three logs
                    // gives 33.33, 33.33 and 33.34.
                    var share = i == trips.Count - 1 ? Math.Round(total - given, 2)
                        : Math.Round(sum > 0 ? total * (hours.TryGetValue(trips[i], out var h) ? Math.Max(0, h) : 0) / sum : total / trips.Count, 2);
                    given += share;
                    res.Add((trips[i], share));
                }
            }
            // A log listed under two runs gets one entry per run.
            return res;
        }

        // ---------------------------------------------------------------- print

        /// <summary>The daily HMR log as a renderer table pair — a letterhead header and one row
        /// per day. db- and file-free.</summary>
        public static (DataTable Lines, DataTable Header) BuildLogTables(HireBill bill, DeliveryPrintCompany company) {
            // Builds a Header table with one row of letterhead and totals and a Lines table with
            // one row per entry of bill.Days, each line row also carrying every header column.
            var c = bill.Contract;
            // The shop's address lines plus its phone become the multi-line ShopDetails field.
            var ship = new List<string>(company.AddressLines);
            if (company.Phone.Length > 0) ship.Add("Ph: " + company.Phone);

            // Zero and negative quantities print blank so empty days stay clear; positive ones
            // print with up to two decimals.
            string Q(double x) => x > 0 ? x.ToString("0.##", Inv) : "";

            // Totals sum every day of the sheet, including logs billed in earlier runs, unlike the
            // bill's priced lines.
            var h = new Dictionary<string, string> {
                ["DocTitle"] = "EQUIPMENT LOG SHEET", ["ShopName"] = company.Name, ["ShopDetails"] = string.Join("\n", ship),
                ["CosName"] = c.CustomerName, ["Contract"] = c.ContractNo + (c.Site.Length > 0 ? " · " + c.Site : ""),
                ["Machine"] = c.VehicleNo + (c.Operated ? " · with operator" : " · bare"),
                ["Period"] = $"{bill.From:dd-MM-yyyy} to {bill.To:dd-MM-yyyy}", ["Terms"] = c.RateText,
                ["TotalHours"] = bill.Days.Sum(d => d.Worked).ToString("0.##", Inv),
                ["TotalIdle"] = bill.Days.Sum(d => d.Idle).ToString("0.##", Inv),
                ["TotalBreakdown"] = bill.Days.Sum(d => d.Breakdown).ToString("0.##", Inv),
                ["TotalDiesel"] = bill.Days.Sum(d => d.Diesel).ToString("0.##", Inv),
                ["FooterLine"] = "Hours as per the hour meter (HMR). Signed daily by the client's site engineer.",
            };
            var header = new DataTable("Header");
            foreach (var col in HeaderColumns) header.Columns.Add(col, typeof(string));
            var hr = header.NewRow();
            foreach (var col in HeaderColumns) hr[col] = h[col];
            header.Rows.Add(hr);

            var lines = new DataTable("Lines");
            foreach (var col in LineColumns) lines.Columns.Add(col, typeof(string));
            // Header columns are repeated on every line row, so header fields are also readable
            // from each row.
            foreach (var col in HeaderColumns) lines.Columns.Add(col, typeof(string));
            var slno = 1;
            // Every date of the period gets a numbered row, including days with no logs.
            foreach (var d in bill.Days) {
                var r = lines.NewRow();
                r["slno"] = (slno++).ToString(Inv);
                r["Date"] = d.Date.ToString("dd-MM-yyyy ddd", Inv);
                r["TripNo"] = string.Join(", ", d.Logs.Select(t => t.TripNo));
                // Hour meter start/end: the lowest start and the highest end of the day's logs
                // that have readings; blank when none has.
                var withHmr = d.Logs.Where(t => t.HasHourMeter).ToList();
                r["HmrStart"] = withHmr.Count == 0 ? "" : withHmr.Min(t => t.HmrStart).ToString("0.#", Inv);
                r["HmrEnd"] = withHmr.Count == 0 ? "" : withHmr.Max(t => t.HmrEnd).ToString("0.#", Inv);
                r["Hours"] = Q(d.Worked);
                r["Idle"] = Q(d.Idle);
                r["Breakdown"] = Q(d.Breakdown);
                r["Diesel"] = Q(d.Diesel);
                // The non-blank notes of the day's logs, joined with semicolons.
                r["Remarks"] = string.Join("; ", d.Logs.Select(t => t.Notes).Where(x => !string.IsNullOrWhiteSpace(x)));
                // Left blank for the client's handwritten signature.
                r["Sign"] = "";
                foreach (var col in HeaderColumns) r[col] = h[col];
                lines.Rows.Add(r);
            }
            return (lines, header);
        }

        /// <summary>The full log sheet, A4 fixed size: the letterhead from the shop's settings, one
        /// row per day with the hour meter readings, breakdowns and the client's diesel, and
        /// footer totals. Falls back to the built-in layout when no saved template is usable.</summary>
        public static async Task<byte[]> RenderLogSheetAsync(HireBill bill, string cs = "") {
            // Uses the saved template named LogTemplateName when it is valid JSON containing a
            // Data section; a failed fetch or unusable template falls back to BuiltInLogSheet. The
            // layout, both tables and an empty Customer table go to the PDF renderer.
            var json = "";
            try { json = await PelbeVanPrintHelper.GetPrintData(LogTemplateName); } catch { }
            if (!ZendeRixHelper.IsValidJson(json) || !json.Contains("\"Data\"", StringComparison.Ordinal))
                json = BuiltInLogSheet();
            var tables = BuildLogTables(bill, DeliveryPrintCompany.FromSettings(SettingsModel._PelbevanSet));
            return await PrintBulid.RenderTablesPdfAsync(json, tables.Lines, tables.Header, new DataTable("Customer"));
        }

        /// <summary>
        /// Builds the fallback layout as JSON: a list of positioned elements, 718 wide inside the
        /// margins, added in drawing order.
        /// </summary>
        public static string BuiltInLogSheet() {
            var data = new List<Dictionary<string, object?>>();
            // Each element's label is its type plus its 1-based position in the list, such as
            // fixed3, so labels stay unique.
            void Field(string type, int x, int y, int w, int h, Action<Dictionary<string, object?>>? more = null) {
                var e = new Dictionary<string, object?> { ["datatype"] = type, ["x"] = x, ["y"] = y, ["w"] = w, ["h"] = h,
                    ["font"] = "Arial", ["label"] = type + (data.Count + 1) };
                more?.Invoke(e);
                data.Add(e);
            }
            // Fix places literal text from data, while Stat names a header column in data instead;
            // both pass the last flag through as lastPage.
            void Fix(string text, int x, int y, int w, int h, int size, string style = "Normal", string align = "left", string color = "#1D2433", bool last = false)
                => Field("fixed", x, y, w, h, e => { e["data"] = text; e["fontsize"] = size; e["fontstyle"] = style; e["a"] = align; e["color"] = color; if (last) e["lastPage"] = true; });
            void Stat(string field, int x, int y, int w, int h, int size, string style = "Normal", string align = "left", string color = "#1D2433", bool last = false)
                => Field("static", x, y, w, h, e => { e["dt"] = "2"; e["data"] = field; e["fontsize"] = size; e["fontstyle"] = style; e["a"] = align; e["color"] = color; if (last) e["lastPage"] = true; });
            // Painted first so the text that follows sits on top of it.
            void Rect(int x, int y, int w, int h, string fill, string stroke = "", int pen = 0, bool last = false)
                => Field("rectangle", x, y, w, h, e => { e["fillColor"] = fill; e["color"] = stroke.Length > 0 ? stroke : fill; e["pensize"] = pen; if (last) e["lastPage"] = true; });

            // ---- letterhead: the shop's own name and address, never hardcoded ----
            Stat("ShopName", 0, 0, 420, 24, 17, "Bold");
            // Shop name and address sit on the left, with the document title, contract and period
            // right-aligned beside them.
            Stat("ShopDetails", 0, 26, 420, 56, 8, "Normal", "left", Soft);
            Stat("DocTitle", 300, 0, 418, 26, 18, "Bold", "right", Accent);
            Stat("Contract", 318, 30, 400, 14, 10, "Bold", "right", Ink);
            Stat("Period", 318, 46, 400, 14, 9, "Normal", "right", Muted);
            // A 3-pixel accent rule under the letterhead.
            Rect(0, 86, 718, 3, Accent);

            Fix("CLIENT", 0, 96, 200, 12, 8, "Bold", "left", Muted);
            Stat("CosName", 0, 109, 360, 18, 12, "Bold");
            Fix("MACHINE", 380, 96, 200, 12, 8, "Bold", "left", Muted);
            Stat("Machine", 380, 109, 338, 18, 11, "Bold");
            // The contract's terms line from RateText, full width.
            Stat("Terms", 0, 130, 718, 14, 8, "Normal", "left", Soft);

            // ---- one row per site day ----
            var cols = new List<(string Header, string Value, string Align, double W)> {
                ("#", "slno", "center", 4), ("Date", "Date", "left", 13), ("Log", "TripNo", "left", 11),
                ("HMR start", "HmrStart", "right", 9), ("HMR end", "HmrEnd", "right", 9), ("Hours", "Hours", "right", 7),
                ("Idle", "Idle", "right", 6), ("B/down", "Breakdown", "right", 7), ("Diesel L", "Diesel", "right", 7),
                ("Remarks", "Remarks", "left", 14), ("Client sign", "Sign", "left", 13) };
            // The table's own headers are blank; the header band is drawn over its top instead.
            Field("table", 0, 164, 718, 760, e => {
                // Column widths are the percentages in cols, which add up to 100.
                e["dt"] = "1"; e["fontsize"] = 8; e["border"] = 1; e["color"] = "#3A4252";
                e["tableColumns"] = cols.Select(c => new Dictionary<string, object?> { ["Header"] = "", ["Value"] = c.Value,
                    ["Align"] = c.Align, ["Width"] = c.W, ["PaddingLeft"] = 3, ["PaddingRight"] = 3 }).ToList();
            });
            // The dark header band is added after the table, so it draws over the table's top
            // edge, and the white column headings come after it.
            Rect(0, 150, 718, 22, Ink);
            double cum = 0;
            foreach (var c in cols) {
                // Each heading's x is the running width total as a share of 718: the Date column
                // starts at round(718 × 4 / 100) = 29 and is round(718 × 13 / 100) = 93 wide, with
                // its text inset 3 on each side.
                var x = (int)Math.Round(718.0 * cum / 100); var w = (int)Math.Round(718.0 * c.W / 100);
                Fix(c.Header, x + 3, 155, w - 6, 13, 7, "Bold", c.Align, "#FFFFFF"); cum += c.W;
            }

            // ---- totals and the sign-off lines ----
            const int foot = 932;
            // The totals row, the sign-off lines and the footer line are all flagged lastPage.
            Fix("Hours", 0, foot, 60, 14, 9, "Normal", "left", Muted, last: true);
            Stat("TotalHours", 60, foot, 70, 14, 10, "Bold", "left", Ink, true);
            Fix("Idle", 140, foot, 50, 14, 9, "Normal", "left", Muted, true);
            Stat("TotalIdle", 190, foot, 60, 14, 10, "Bold", "left", Ink, true);
            Fix("Breakdown", 260, foot, 80, 14, 9, "Normal", "left", Muted, true);
            Stat("TotalBreakdown", 340, foot, 60, 14, 10, "Bold", "left", Ink, true);
            Fix("Diesel L", 410, foot, 70, 14, 9, "Normal", "left", Muted, true);
            Stat("TotalDiesel", 480, foot, 70, 14, 10, "Bold", "left", Ink, true);
            // 1-pixel rules 70 below the totals serve as signature lines, with captions just under
            // them.
            Rect(0, foot + 70, 220, 1, "#9AA1B0", last: true);
            Fix("Operator", 0, foot + 74, 220, 12, 8, "Normal", "left", Muted, true);
            Rect(498, foot + 70, 220, 1, "#9AA1B0", last: true);
            Fix("Client's site engineer", 498, foot + 74, 220, 12, 8, "Normal", "right", Muted, true);
            Stat("FooterLine", 0, foot + 100, 718, 12, 7, "Normal", "center", "#9AA1B0", true);

            // Page size is given as A4 in millimetres and in pixels at 96 per inch, 210 mm ≈ 794
            // and 297 mm ≈ 1123, with 10 on each margin.
            return JsonConvert.SerializeObject(new Dictionary<string, object?> {
                ["Template"] = LogDocumentType, ["PageType"] = "fixedsize", ["PageSize"] = "A4", ["PageOrientation"] = "Portrait",
                ["Rows"] = 1, ["fontsize"] = 10, ["PageWidthMM"] = 210, ["PageHeightMM"] = 297,
                ["PageWidth"] = 794, ["PageHeight"] = 1123, ["marginLeft"] = 10, ["marginRight"] = 10, ["marginTop"] = 10, ["marginBottom"] = 10, ["Data"] = data }, Formatting.Indented);
        }

        /// <summary>
        /// Name of the saved print template RenderLogSheetAsync looks for; LogDocumentType is
        /// written into the built-in layout's Template field.
        /// </summary>
        public const string LogTemplateName = "TransportHireLogSheet";
        public const string LogDocumentType = "Transport_HireLog";

        /// <summary>
        /// Null-tolerant trim used on site and notes before saving.
        /// </summary>
        internal static string Trim(string x) => (x ?? "").Trim();
        /// <summary>
        /// Builds an " AND id NOT IN (…)" clause, or nothing for an empty list, so an empty list
        /// leaves the clear in SyncRunsAsync unrestricted.
        /// </summary>
        internal static string Nin(List<long> ids) => ids.Count == 0 ? "" : " AND `id` NOT IN (" + string.Join(",", ids) + ")";
    }
}
