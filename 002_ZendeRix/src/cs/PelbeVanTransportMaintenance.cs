/*
 * Keeps a vehicle fleet's maintenance records in three MySQL tables: recurring service plans, shop
 * job cards and a tyre register. Service and tyre mileage both come from ReadingsAsync, which
 * takes the highest odometer and hour-meter values a vehicle has on its trips and its expense
 * lines. A job card is created and edited while open through SaveJobAsync. CloseJobAsync then
 * takes the card's parts out of stock, posts its parts and outside-work expenses, rolls its listed
 * plans over, and stamps on the card what it posted. ReopenJobAsync reads those stamps back to
 * undo that one close. Tyres move between Store, Fitted and Scrapped through FitTyreAsync,
 * RemoveTyreAsync and RetreadTyreAsync, and each move appends an event to the tyre's JSON history.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// What the vehicles cost to keep alive: the <see cref="TransportServicePlan">services</see> that are
    /// due, the <see cref="TransportJob">shop visits</see> (and whose parts and outside bill they brought in),
    /// and the <see cref="TransportTyre">tyres</see> with a mileage of their own.
    /// </summary>
    public static class PelbeVanTransportMaintenance
    {
        /// <summary>
        /// Table names, gathered in Tables. The SQL strings below spell the same names out
        /// literally, so renaming a table means changing both places.
        /// </summary>
        public const string PlanTable = "transport_service_plan";
        public const string JobTable = "transport_job";
        public const string TyreTable = "transport_tyre";

        /// <summary>A job card's parts are booked as one expense against this costing ledger, created on
        /// first use under Stocks in hand.</summary>
        public const string PartsLedgerName = "Parts issued from own stock";

        /// <summary>
        /// Creates each of the three tables only when it is missing, so running it again leaves
        /// existing rows alone. Each table has a JSON moredetails column for the lists its columns
        /// don't hold (job parts and plan ids, tyre events), plus an outlet_id and the audit
        /// columns. The unique key on the tyre serial backs up SaveTyreAsync's duplicate check
        /// inside the database.
        /// </summary>
        public const string CreateTablesSql =
            "CREATE TABLE IF NOT EXISTS `transport_service_plan` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `task` varchar(100) NOT NULL DEFAULT ''," +
            "  `every_km` double NOT NULL DEFAULT 0," +
            "  `every_hours` double NOT NULL DEFAULT 0," +
            "  `every_days` int NOT NULL DEFAULT 0," +
            "  `last_date` date NULL," +
            "  `last_odo` double NOT NULL DEFAULT 0," +
            "  `last_hmr` double NOT NULL DEFAULT 0," +
            "  `active` tinyint NOT NULL DEFAULT 1," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_tsp_vehicle` (`vehicle_id`, `active`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +
            "CREATE TABLE IF NOT EXISTS `transport_job` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `date_in` datetime NOT NULL," +
            "  `date_out` datetime NULL," +
            "  `odo` double NOT NULL DEFAULT 0," +
            "  `hmr` double NOT NULL DEFAULT 0," +
            "  `complaint` varchar(300) NOT NULL DEFAULT ''," +
            "  `work_done` varchar(600) NOT NULL DEFAULT ''," +
            "  `outside_amount` double NOT NULL DEFAULT 0," +
            "  `outside_paid_from` varchar(45) NOT NULL DEFAULT ''," +
            "  `outside_bill_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `parts_amount` double NOT NULL DEFAULT 0," +
            "  `parts_expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `outside_expid` varchar(45) NOT NULL DEFAULT ''," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Open'," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `ix_tj_vehicle` (`vehicle_id`, `date_in`)," +
            "  KEY `idx_transport_job_outlet` (`outlet_id`, `date_in`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +
            "CREATE TABLE IF NOT EXISTS `transport_tyre` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `serial_no` varchar(60) NOT NULL," +
            "  `brand` varchar(60) NOT NULL DEFAULT ''," +
            "  `size` varchar(40) NOT NULL DEFAULT ''," +
            "  `cost` double NOT NULL DEFAULT 0," +
            "  `retread_cost` double NOT NULL DEFAULT 0," +
            "  `bought_date` date NOT NULL," +
            "  `status` varchar(10) NOT NULL DEFAULT 'Store'," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `position` varchar(20) NOT NULL DEFAULT ''," +
            "  `fitted_odo` double NOT NULL DEFAULT 0," +
            "  `run_before` double NOT NULL DEFAULT 0," +
            "  `notes` varchar(300) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 0," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  UNIQUE KEY `uq_tty_serial` (`serial_no`)," +
            "  KEY `ix_tty_vehicle` (`vehicle_id`, `status`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        /// <summary>
        /// The three table names in one array, for code that works over all of them.
        /// </summary>
        public static readonly string[] Tables = new[] { PlanTable, JobTable, TyreTable };

        /// <summary>
        /// Invariant culture for the Convert calls in the mappers, so ids, counts and dates are
        /// read the same way whatever the server's locale.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Shorthand for PelbeVanTransport.D, used for every double column and every scalar query
        /// result below.
        /// </summary>
        static double D(object v) => PelbeVanTransport.D(v);

        /// <summary>The running totals to measure service and tyre mileage by: a vehicle's highest odometer
        /// and engine-hours reading across its trips and its expense lines, whichever is higher.</summary>
        public static async Task<(double Odo, double Hmr)> ReadingsAsync(string vehicleId, string cs = "")
        {
            // Trip readings come first. The two expense queries below can only raise these values
            // through Math.Max, never lower them.
            var odo = await PelbeVanTransport.LastEndOdoAsync(vehicleId, "", cs);
            var hmr = await PelbeVanTransport.LastEndHmrAsync(vehicleId, "", cs);
            // Both expense queries share this one vehicle parameter.
            var p = new Dictionary<string, object> { ["@v"] = vehicleId };
            // The odometer is read through the expression that PelbeVanTransportExpense.Field
            // builds and is cast to a decimal, so MAX compares numbers rather than text. COALESCE
            // gives 0 when the vehicle has no active expense lines.
            odo = Math.Max(odo,
                D(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COALESCE(MAX(CAST({PelbeVanTransportExpense.Field("e", "Odometer")} AS DECIMAL(14,2))), 0) " +
                    $"FROM `expence` e WHERE {PelbeVanTransportExpense.Field("e", "VehicleId")} = @v AND " +
                    $"{PelbeVanTransportExpense.ActiveSql("e")};", p, cs)));
            // Engine hours are read the same way, except that NULLIF turns an empty hour-meter
            // value into NULL so the cast and MAX skip it.
            hmr = Math.Max(hmr,
                D(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COALESCE(MAX(CAST(NULLIF({PelbeVanTransportExpense.Field("e", "HourMeter")}, '') " +
                    $"AS DECIMAL(14,2))), 0) FROM `expence` e WHERE {PelbeVanTransportExpense.Field("e", "VehicleId")} = @v AND " +
                    $"{PelbeVanTransportExpense.ActiveSql("e")};", p, cs)));
            // Example: trips end at 48,200 km and an expense line records 48,350 km, so 48,350 is
            // returned. A vehicle with no readings anywhere gives (0, 0), and DueAsync treats that
            // as having no reading at all.
            return (odo, hmr);
        }

        // ------- service plan --------------------------------------------------------------------------

        static TransportServicePlan MapPlan(MySqlDataReader r) => new TransportServicePlan
        {
            Id = Convert.ToInt64(r["id"], Inv),
            VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"),
            VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
            Task = PelbeVanDb.SafeStr(r, "task"),
            EveryDistance = D(r["every_km"]),
            EveryHours = D(r["every_hours"]),
            EveryDays = Convert.ToInt32(r["every_days"], Inv),
            LastDate = r["last_date"] is DBNull ? null : Convert.ToDateTime(r["last_date"], Inv),
            LastOdo = D(r["last_odo"]),
            LastHmr = D(r["last_hmr"]),
            Active = D(r["active"]) != 0
        };

        /// <summary>Every active plan, or one vehicle's.</summary>
        public static async Task<List<TransportServicePlan>> PlansAsync(string vehicleId = "", string cs = "")
        {
            // The tables are created if needed before the first read. The LEFT JOIN compares both
            // ids under CollateUnicode, and a plan whose vehicle row is missing still appears,
            // with an empty vehicle_no. Removed plans (active 0) never appear here.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            return await PelbeVanDb.MySQLSelectTAsync(
                       "SELECT p.*, COALESCE(v.`vehicle_no`, '') AS vehicle_no FROM `transport_service_plan` p " +
                       "LEFT JOIN `transport_vehicle` v ON " + PelbeVanDb.CollateUnicode("v.`id`") + " = " + PelbeVanDb.CollateUnicode("p.`vehicle_id`") + " " +
                       "WHERE p.`active` = 1" + (string.IsNullOrEmpty(vehicleId) ? "" : " AND p.`vehicle_id` = @v") + " " +
                       "ORDER BY vehicle_no, p.`task`;", MapPlan, cs,
                       new Dictionary<string, object> { ["@v"] = vehicleId ?? "" }) ?? new List<TransportServicePlan>();
        }

        /// <summary>
        /// Returns an empty string on success or a message to show the user. Id 0 inserts a new
        /// plan; any other id updates that row.
        /// </summary>
        public static async Task<string> SavePlanAsync(TransportServicePlan p, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            if (string.IsNullOrWhiteSpace(p.VehicleId)) return "Pick the vehicle.";
            if (string.IsNullOrWhiteSpace(p.Task)) return "Name the service (e.g. Engine oil and filter).";
            // At least one interval must be positive. The two checks differ only in their message:
            // a plan with all zeros gets this one, while a plan with one positive and one negative
            // interval passes here and is stopped by the next check.
            if (p.EveryDistance <= 0 && p.EveryHours <= 0 && p.EveryDays <= 0)
                return "Give how often: a distance, engine hours or days.";
            if (p.EveryDistance < 0 || p.EveryHours < 0 || p.EveryDays < 0) return "The intervals can't be negative.";
            // The task is trimmed and cut to its 100-character column. A missing last date is
            // stored as NULL, which DueAsync counts as due today.
            var b = new Dictionary<string, object>
            {
                ["@id"] = p.Id,
                ["@v"] = p.VehicleId,
                ["@t"] = PelbeVanTransport.Cut(p.Task.Trim(), 100),
                ["@km"] = p.EveryDistance,
                ["@h"] = p.EveryHours,
                ["@d"] = p.EveryDays,
                ["@ld"] = p.LastDate?.Date ?? (object)DBNull.Value,
                ["@lo"] = p.LastOdo,
                ["@lh"] = p.LastHmr
            };
            // The vehicle is written only on insert, so editing a plan can't move it to another
            // vehicle.
            var ok = p.Id == 0
                ? await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `transport_service_plan` (`vehicle_id`,`task`,`every_km`,`every_hours`,`every_days`,`last_date`,`last_odo`,`last_hmr`) " +
                    "VALUES (@v,@t,@km,@h,@d,@ld,@lo,@lh);", b, "", cs)
                : await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_service_plan` SET `task`=@t,`every_km`=@km,`every_hours`=@h,`every_days`=@d,`last_date`=@ld,`last_odo`=@lo,`last_hmr`=@lh " +
                    "WHERE `id`=@id;", b, "", cs);
            return ok ? "" : "The service could not be saved.";
        }

        public static async Task<string> RemovePlanAsync(long id, string cs = "")
        {
            // Removal only clears active, so PlansAsync and DueAsync stop showing the plan. The
            // row itself stays, so job cards that list its id still point to an existing row.
            const string Sql = "UPDATE `transport_service_plan` SET `active` = 0 WHERE `id` = @id;";
            var p = new Dictionary<string, object> { ["@id"] = id };
            return await PelbeVanDb.MySQLWorkAsync(Sql, p, "", cs) ? "" : "The service could not be removed.";
        }

        /// <summary>Every plan measured against the vehicle's mileage: what's left of each interval (and how
        /// far past it), and whether it's <see cref="TransportServicePlan.IsDue">due</see>.</summary>
        public static async Task<List<TransportServicePlan>> DueAsync(string vehicleId = "", bool dueOnly = false, string cs = "")
        {
            // Warning margins come from settings. A plan becomes due once what is left of its
            // interval is at or under the margin, not only when the interval runs out.
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            var plans = await PlansAsync(vehicleId, cs);
            var readings = new Dictionary<string, (double Odo, double Hmr)>();
            foreach (var p in plans)
            {
                // Readings are fetched once per vehicle and cached, since several plans can share
                // one vehicle.
                if (!readings.TryGetValue(p.VehicleId, out var r)) readings[p.VehicleId] = r = await ReadingsAsync(p.VehicleId, cs);
                p.CurrentOdo = r.Odo;
                p.CurrentHmr = r.Hmr;
                var parts = new List<string>();
                bool due = false, overdue = false;
                // A distance interval counts only when the vehicle has an odometer reading;
                // without one, this part is skipped rather than reporting the whole interval as
                // left. Example: last done at 50,000 km, every 10,000 km, now at 59,200 km leaves
                // 800 km. With a 1,000 km warning that is due but not overdue.
                if (p.EveryDistance > 0 && r.Odo > 0)
                {
                    var left = p.LastOdo + p.EveryDistance - r.Odo;
                    parts.Add(left < 0 ? $"{-left:#,0} km over" : $"{left:#,0} km left");
                    due |= left <= s.ServiceWarnDistance;
                    overdue |= left < 0;
                }
                // Engine hours work the same way as distance, but are shown to one decimal place.
                if (p.EveryHours > 0 && r.Hmr > 0)
                {
                    var left = p.LastHmr + p.EveryHours - r.Hmr;
                    parts.Add(left < 0 ? $"{-left:#,0.#} h over" : $"{left:#,0.#} h left");
                    due |= left <= s.ServiceWarnHours;
                    overdue |= left < 0;
                }
                if (p.EveryDays > 0)
                {
                    // With no last date, the interval is taken as ending today, so left is 0. That
                    // shows as left, is due under any warning of zero or more days, and is not
                    // overdue.
                    var last = p.LastDate ?? DateTime.Today.AddDays(-p.EveryDays);
                    // Both dates sit at midnight, so Days is a whole count. A plan last done 85
                    // days ago on a 90-day interval has 5 days left.
                    var left = (last.AddDays(p.EveryDays) - DateTime.Today).Days;
                    parts.Add(left < 0 ? TransportDays.Text(-left) + " over" : TransportDays.Text(left) + " left");
                    due |= left <= s.ServiceWarnDays;
                    overdue |= left < 0;
                }
                // A single due or overdue interval marks the whole plan. DueText joins the parts
                // in the order distance, hours, days, skipping any interval that is unset.
                p.IsDue = due;
                p.IsOverdue = overdue;
                p.DueText = string.Join(" · ", parts);
            }
            // dueOnly keeps the due plans. Overdue plans are included as well, because a negative
            // left is also at or under any warning of zero or more.
            return dueOnly ? plans.Where(p => p.IsDue).ToList() : plans;
        }

        // ------- job cards -----------------------------------------------------------------------------

        static TransportJob MapJob(MySqlDataReader r)
        {
            // vehicle_no here is the copy that SaveJobAsync stores on the card, not a join.
            var j = new TransportJob
            {
                Id = Convert.ToInt64(r["id"], Inv),
                VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"),
                VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
                DateIn = Convert.ToDateTime(r["date_in"], Inv),
                DateOut = r["date_out"] is DBNull ? null : Convert.ToDateTime(r["date_out"], Inv),
                Odo = D(r["odo"]),
                Hmr = D(r["hmr"]),
                Complaint = PelbeVanDb.SafeStr(r, "complaint"),
                WorkDone = PelbeVanDb.SafeStr(r, "work_done"),
                OutsideAmount = D(r["outside_amount"]),
                OutsidePaidFromId = PelbeVanDb.SafeStr(r, "outside_paid_from"),
                OutsideBillNo = PelbeVanDb.SafeStr(r, "outside_bill_no"),
                Status = PelbeVanDb.SafeStr(r, "status"),
                PartsExpId = PelbeVanDb.SafeStr(r, "parts_expid"),
                OutsideExpId = PelbeVanDb.SafeStr(r, "outside_expid")
            };
            try
            {
                var more = PelbeVanDb.SafeStr(r, "moredetails");
                if (more.Length > 0)
                {
                    // A missing Parts or PlanIds key gives an empty list. An empty moredetails
                    // column leaves both lists as the TransportJob object starts them.
                    var jo = JObject.Parse(more);
                    j.Parts = jo["Parts"]?.ToObject<List<JobPart>>() ?? new List<JobPart>();
                    j.PlanIds = jo["PlanIds"]?.ToObject<List<long>>() ?? new List<long>();
                }
            }
            catch
            {
                // Bad JSON leaves the card without its parts, not unopenable.
            }
            return j;
        }

        /// <summary>Open job cards first, then everything back to
        /// <paramref name="from"/> (default a year), in a branch.</summary>
        public static async Task<List<TransportJob>> JobsAsync(DateTime? from = null, string vehicleId = "", string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // Open cards are listed whatever their date in; closed cards only from @f onward.
            // Sorting on status = 'Open' DESC puts the open cards first, newest date in first
            // within each group, and LIMIT 500 caps the list. The outlet filter comes from
            // PelbeVanBranchScope.And.
            var p = new Dictionary<string, object> { ["@f"] = (from ?? DateTime.Today.AddYears(-1)).Date, ["@v"] = vehicleId ?? "" };
            return await PelbeVanDb.MySQLSelectTAsync(
                       "SELECT * FROM `transport_job` WHERE (`status` = 'Open' OR `date_in` >= @f)" +
                       (string.IsNullOrEmpty(vehicleId) ? "" : " AND `vehicle_id` = @v") + PelbeVanBranchScope.And("`outlet_id`") +
                       " ORDER BY `status` = 'Open' DESC, `date_in` DESC LIMIT 500;", MapJob, cs, p)
                   ?? new List<TransportJob>();
        }

        public static async Task<TransportJob> GetJobAsync(long id, string cs = "")
        {
            const string Sql = "SELECT * FROM `transport_job` WHERE `id` = @id;";
            // The id is the primary key, so the list holds at most one card. A null result means
            // the card is gone.
            return (await PelbeVanDb.MySQLSelectTAsync(Sql, MapJob, cs, new Dictionary<string, object> { ["@id"] = id }) ?? new List<TransportJob>()).FirstOrDefault();
        }

        /// <summary>Creates an open job card (<see cref="TransportJob.Id"/> 0) or saves an open one's
        /// diagnosis as it goes. The parts and the outside bill are booked by <see cref="CloseJobAsync"/>.</summary>
        public static async Task<string> SaveJobAsync(TransportJob j, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // An existing card is checked as it is stored, not as it was passed in. This stops a
            // closed card from being edited through a stale copy that still says Open.
            if (j.Id > 0)
            {
                var was = await GetJobAsync(j.Id, cs);
                if (was != null && !was.IsOpen) return j.JobNo + " is closed: reopen it to change it.";
            }
            // The vehicle number is copied from the vehicle record onto both the card and the
            // passed object, and JobsAsync reads that stored copy.
            var v = await PelbeVanTransport.GetVehicleAsync(j.VehicleId, cs);
            if (v == null) return "Pick the vehicle.";
            // Each part needs an item and a positive quantity. Prices are not checked here,
            // because CloseJobAsync costs the parts as of the close date.
            if (j.Parts.Any(p => p.Qty <= 0 || string.IsNullOrWhiteSpace(p.ItemUid))) return "Every part needs an item and a quantity.";
            if (j.OutsideAmount < 0) return "The outside work amount can't be negative.";
            j.VehicleNo = v.VehicleNo;
            // Parts and serviced plan ids are written into moredetails as one compact JSON object
            // that replaces what was stored before.
            var more = new JObject { ["Parts"] = JArray.FromObject(j.Parts), ["PlanIds"] = JArray.FromObject(j.PlanIds) };
            var p = new Dictionary<string, object>
            {
                ["@id"] = j.Id,
                ["@v"] = v.Id,
                ["@vn"] = v.VehicleNo,
                ["@di"] = j.DateIn,
                ["@o"] = j.Odo,
                ["@h"] = j.Hmr,
                ["@c"] = PelbeVanTransport.Cut(j.Complaint, 300),
                ["@w"] = PelbeVanTransport.Cut(j.WorkDone, 600),
                ["@oa"] = j.OutsideAmount,
                ["@op"] = PelbeVanTransport.Cut(j.OutsidePaidFromId, 45),
                ["@ob"] = PelbeVanTransport.Cut(j.OutsideBillNo, 45),
                ["@pa"] = j.PartsAmount,
                ["@md"] = more.ToString(Formatting.None)
            };
            // A new card is first inserted with only its date in, and LAST_INSERT_ID in the same
            // command returns its id. The single UPDATE below then writes every field, for new and
            // existing cards alike.
            if (j.Id == 0)
            {
                var last = await PelbeVanDb.MySQLStringAsync("INSERT INTO `transport_job` (`date_in`) VALUES (@di); SELECT LAST_INSERT_ID();", p, cs);
                // A missing or non-positive id means the insert gave nothing back, and nothing
                // else is written.
                if (!long.TryParse(last ?? "", out var id) || id <= 0) return "The job card could not be saved.";
                j.Id = id;
                p["@id"] = id;
            }
            const string Sql =
                "UPDATE `transport_job` SET `vehicle_id`=@v,`vehicle_no`=@vn,`date_in`=@di,`odo`=@o,`hmr`=@h,`complaint`=@c,`work_done`=@w,`outside_amount`=@oa,`outside_paid_from`=@op,`outside_bill_no`=@ob,`parts_amount`=@pa,`moredetails`=@md " +
                "WHERE `id` = @id;";
            // status, date_out and the expense ids are never written here; within this class only
            // CloseJobAsync and ReopenJobAsync change them.
            return await PelbeVanDb.MySQLWorkAsync(Sql, p, "", cs) ? "" : "The job card could not be saved.";
        }

        /// <summary>Closes the card: prices the parts, takes them out of the main stock as one stock-out
        /// document, books the parts as an expense from <see cref="PartsLedgerName"/> and the outside bill
        /// from what it was paid from, and rolls the serviced plans over to the work date and reading.
        /// A locked period won't take it.</summary>
        public static async Task<string> CloseJobAsync(long id, DateTime dateOut, string userId,
            IPelbeVanTransportNumbers numbers, bool enforceStock = true, string cs = "")
        {
            // The card is re-read, so the close uses the parts, amounts and plan ids as stored by
            // SaveJobAsync.
            var j = await GetJobAsync(id, cs);
            if (j == null) return "The job card no longer exists.";
            if (!j.IsOpen) return j.JobNo + " is already closed.";
            // Every check here runs before anything is written. A closed card, a date out before
            // the date in, an outside amount with no account to pay it from, or a locked period
            // each return a message and change nothing.
            if (dateOut < j.DateIn) return "The vehicle can't leave before it came in.";
            if (j.OutsideAmount > 0 && string.IsNullOrWhiteSpace(j.OutsidePaidFromId))
                return "Pick what the outside work was paid from.";
            var locked = await PelbeVanTransport.PeriodLockErrorAsync(dateOut, "job card", cs);
            if (locked.Length > 0) return locked;

            // stockDoc stays empty when the card has no parts, and the outside-expense rollback
            // skips removing a document when it is empty.
            var stockDoc = "";
            if (j.Parts.Count > 0)
            {
                var own = await PelbeVanVanStock.StockAtAsync("", j.Parts.Select(p => p.ItemUid).Distinct(), cs);
                if (enforceStock)
                    foreach (var g in j.Parts.GroupBy(p => p.ItemUid))
                    {
                        // Lines for the same item are added together before the check, with a
                        // 0.0001 rounding margin. Lines of 1.5 and 2 need 3.5, so 3.49995 on hand
                        // passes and 3.4 is refused. Passing enforceStock false skips the check
                        // entirely.
                        var have = own.TryGetValue(g.Key, out var q) ? q : 0;
                        if (have + 0.0001 < g.Sum(p => p.Qty))
                            return $"Only {have:0.##} of \"{g.First().ItemName}\" is in the main stock.";
                    }
                // Cost the parts as of the close date.
                foreach (var p in j.Parts) p.UnitCost = await PelbeVanTransportFuel.UnitCostAsync(p.ItemUid, dateOut, cs);
                // The document number is drawn only after every check has passed, and all part
                // lines are written under this one number.
                stockDoc = await numbers.NextStockAdjustNoAsync();
                var first = true;
                foreach (var p in j.Parts)
                {
                    if (!await PelbeVanTransportFuel.WriteStockOutAsync(stockDoc, p.ItemUid, p.ItemName, p.Qty, p.UnitCost,
                            p.Amount, "", dateOut, j.JobNo + " · " + j.VehicleNo, cs, first))
                    {
                        // If any line fails, the whole document is removed, so lines already
                        // written are not left behind.
                        await PelbeVanTransportFuel.RemoveStockDocAsync(stockDoc, cs);
                        return "The parts could not be taken out of stock.";
                    }
                    first = false;
                }
            }
            // Which expense lines this close posted, stamped on the card so reopening it undoes this
            // close and no other.
            var partsExp = "";
            var outsideExp = "";
            if (j.Parts.Count > 0 && j.PartsAmount > 0)
            {
                // The parts expense is paid from the ledger id returned here. It carries the stock
                // document number and uses the job number as its bill number.
                var ledger = await PelbeVanBooks.EnsureLedgerAsync(PartsLedgerName, PelbeVanAccountGroup.StocksInHand,
                    PelbeVanAccountGroup.DirectExpenses, numbers, cs);
                var (e1, exid) = await PelbeVanTransportExpense.SaveAsync(new TransportExpenseInput
                {
                    Date = dateOut.Date, VehicleId = j.VehicleId, Category = "Maintenance",
                    Amount = j.PartsAmount, PaidFromId = ledger, PaidFromName = PartsLedgerName,
                    BillNo = j.JobNo, Odometer = j.Odo, StockDoc = stockDoc,
                    Notes = PelbeVanTransport.Cut(j.JobNo + " parts: " + string.Join(", ", j.Parts.Select(p => $"{p.ItemName} × {p.Qty:0.##}")), 300)
                }, userId, numbers, cs);
                // If the parts expense fails, the stock-out is undone, so nothing from this close
                // remains.
                if (e1.Length > 0) { await PelbeVanTransportFuel.RemoveStockDocAsync(stockDoc, cs); return e1; }
                partsExp = exid;
            }
            if (j.OutsideAmount > 0)
            {
                var (e1, exid) = await PelbeVanTransportExpense.SaveAsync(new TransportExpenseInput
                {
                    Date = dateOut.Date, VehicleId = j.VehicleId, Category = "Repairs",
                    Amount = j.OutsideAmount, PaidFromId = j.OutsidePaidFromId,
                    BillNo = j.OutsideBillNo, Odometer = j.Odo,
                    Notes = PelbeVanTransport.Cut(j.JobNo + " outside work · " + j.WorkDone, 300)
                }, userId, numbers, cs);
                // If the outside expense fails, both earlier steps are undone: the parts expense
                // is disabled first, then the stock document is removed.
                if (e1.Length > 0)
                {
                    if (partsExp.Length > 0) await PelbeVanTransportExpense.DisableAsync(partsExp, cs);
                    if (stockDoc.Length > 0) await PelbeVanTransportFuel.RemoveStockDocAsync(stockDoc, cs);
                    return e1;
                }
                outsideExp = exid;
            }
            // Roll the serviced plans over to the work date (and the reading) so their clocks restart.
            var svcd = (await PlansAsync(j.VehicleId, cs)).Where(p => j.PlanIds.Contains(p.Id)).ToList();
            // The plans as they were, so reopening puts them back rather than leaving this close's roll.
            var before = JArray.FromObject(svcd.Select(p => new { p.Id, p.LastDate, p.LastOdo, p.LastHmr }));
            // Only active plans of this vehicle whose ids are on the card are rolled; other ids
            // are ignored. Each plan gets the close date, and the card's reading replaces the
            // plan's only when it is positive. Example: a card at 0 km keeps a plan's 50,000 km
            // but still restarts its day count.
            foreach (var p in svcd)
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_service_plan` SET `last_date` = @d, `last_odo` = @o, `last_hmr` = @h WHERE `id` = @id;",
                    new Dictionary<string, object>
                    {
                        ["@d"] = dateOut.Date,
                        ["@o"] = j.Odo > 0 ? j.Odo : p.LastOdo,
                        ["@h"] = j.Hmr > 0 ? j.Hmr : p.LastHmr,
                        ["@id"] = p.Id
                    }, "", cs);
            // The parts are written back with the unit costs set above, and the plan snapshot is
            // stored beside them as PlansBefore. JSON_SET leaves the other keys, such as PlanIds,
            // in place.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_job` SET `status` = 'Closed', `date_out` = @o, `parts_amount` = @pa, `parts_expid` = @pe, `outside_expid` = @oe, " +
                "`moredetails` = JSON_SET(JSON_SET(`moredetails`, '$.Parts', CAST(@parts AS JSON)), '$.PlansBefore', CAST(@before AS JSON)) WHERE `id` = @id;",
                new Dictionary<string, object>
                {
                    ["@o"] = dateOut,
                    ["@pa"] = j.PartsAmount,
                    ["@pe"] = partsExp,
                    ["@oe"] = outsideExp,
                    ["@id"] = j.Id,
                    ["@parts"] = JsonConvert.SerializeObject(j.Parts),
                    ["@before"] = before.ToString(Formatting.None)
                }, "", cs);
            // The log entry uses the job number, with parts plus outside work as its amount.
            await PelbeVanItemHelper.InsertUserLogs(j.JobNo, j.PartsAmount + j.OutsideAmount, "Job card", JobTable, "Close",
                true, "", "", "", "");
            return "";
        }

        /// <summary>Reopens a closed card: voids the expense lines the close posted and puts the serviced
        /// plans back where they were.</summary>
        public static async Task<string> ReopenJobAsync(long id, string cs = "")
        {
            var j = await GetJobAsync(id, cs);
            if (j == null) return "The job card no longer exists.";
            // Reopening a card that is already open is a no-op that reports success.
            if (j.IsOpen) return "";
            // Only the expense ids this close stamped are voided. A line that is already gone
            // counts as voided, but any other error stops here, before the plans or the status
            // change.
            foreach (var exid in new[] { j.PartsExpId, j.OutsideExpId }.Where(x => x.Length > 0))
            {
                var e = await PelbeVanTransportExpense.DisableAsync(exid, cs);
                if (e.Length > 0 && !e.Contains("not found")) return e;
            }
            // ->> returns the stored array as plain JSON text. A card closed without a snapshot
            // gives '[]', so no plan changes.
            var before = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(`moredetails`->>'$.PlansBefore', '[]') FROM `transport_job` WHERE `id` = @id;", new Dictionary<string, object> { ["@id"] = id }, cs)
                ?? "[]";
            try
            {
                // Each saved plan is put back exactly as it was, including a NULL last date. A
                // missing LastOdo or LastHmr becomes 0.
                foreach (var p in JArray.Parse(before))
                    await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `transport_service_plan` SET `last_date` = @d, `last_odo` = @o, `last_hmr` = @h WHERE `id` = @id;",
                        new Dictionary<string, object>
                        {
                            ["@d"] = p["LastDate"]?.Type == JTokenType.Null ? (object)DBNull.Value : p["LastDate"].ToObject<DateTime>(),
                            ["@o"] = p["LastOdo"]?.ToObject<double>() ?? 0,
                            ["@h"] = p["LastHmr"]?.ToObject<double>() ?? 0,
                            ["@id"] = p["Id"].ToObject<long>()
                        }, "", cs);
            }
            catch
            {
                // A bad put-back list leaves the plans as they are: the card still reopens.
            }
            // The card goes back to Open with no expense ids, so a later close posts fresh lines.
            // parts_amount and the stored parts stay as the last close wrote them.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_job` SET `status` = 'Open', `date_out` = NULL, `parts_expid` = '', `outside_expid` = '' WHERE `id` = @id;",
                new Dictionary<string, object> { ["@id"] = id }, "", cs);
            return "";
        }

        // ------- tyre register -------------------------------------------------------------------------

        static TransportTyre MapTyre(MySqlDataReader r)
        {
            // vehicle_no comes from the query, not the tyre table: TyresAsync joins it, and
            // TyreAsync supplies an empty one.
            var t = new TransportTyre
            {
                Id = Convert.ToInt64(r["id"], Inv),
                SerialNo = PelbeVanDb.SafeStr(r, "serial_no"),
                Brand = PelbeVanDb.SafeStr(r, "brand"),
                Size = PelbeVanDb.SafeStr(r, "size"),
                Cost = D(r["cost"]),
                RetreadCost = D(r["retread_cost"]),
                BoughtDate = Convert.ToDateTime(r["bought_date"], Inv),
                Status = PelbeVanDb.SafeStr(r, "status"),
                VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"),
                VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
                Position = PelbeVanDb.SafeStr(r, "position"),
                FittedOdo = D(r["fitted_odo"]),
                RunBefore = D(r["run_before"]),
                Notes = PelbeVanDb.SafeStr(r, "notes")
            };
            // A bad or empty moredetails leaves Events as the object starts it, so the tyre still
            // loads.
            try
            {
                var more = PelbeVanDb.SafeStr(r, "moredetails");
                if (more.Length > 0) t.Events = JObject.Parse(more)["Events"]?.ToObject<List<TyreEvent>>() ?? new List<TyreEvent>();
            }
            catch
            {
            }
            return t;
        }

        /// <summary>The register: every tyre ever bought, with its vehicle, position, and current mileage
        /// (from the vehicle's odometer now) while it's on.</summary>
        public static async Task<List<TransportTyre>> TyresAsync(string vehicleId = "", bool withScrapped = true, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // Fitted tyres sort first, then by vehicle number, position and serial. Passing
            // withScrapped false drops scrapped tyres.
            var list = await PelbeVanDb.MySQLSelectTAsync(
                           "SELECT t.*, COALESCE(v.`vehicle_no`, '') AS vehicle_no FROM `transport_tyre` t " +
                           "LEFT JOIN `transport_vehicle` v ON " + PelbeVanDb.CollateUnicode("v.`id`") + " = " + PelbeVanDb.CollateUnicode("t.`vehicle_id`") + " WHERE 1=1" +
                           (string.IsNullOrEmpty(vehicleId) ? "" : " AND t.`vehicle_id` = @v") +
                           (withScrapped ? "" : " AND t.`status` <> 'Scrapped'") + " ORDER BY t.`status` = 'Fitted' DESC, vehicle_no, t.`position`, t.`serial_no`;",
                           MapTyre, cs, new Dictionary<string, object> { ["@v"] = vehicleId ?? "" })
                       ?? new List<TransportTyre>();
            // The current odometer is looked up only for fitted tyres, once per vehicle. Tyres in
            // the store or scrapped keep CurrentOdo at its default.
            var odo = new Dictionary<string, double>();
            foreach (var t in list.Where(t => t.Status == "Fitted"))
            {
                if (!odo.TryGetValue(t.VehicleId, out var o)) odo[t.VehicleId] = o = (await ReadingsAsync(t.VehicleId, cs)).Odo;
                t.CurrentOdo = o;
            }
            return list;
        }

        static async Task<TransportTyre> TyreAsync(long id, string cs)
        {
            // Loads one tyre without the vehicle join. It supplies an empty vehicle_no so the row
            // has the column MapTyre reads.
            const string Sql =
                "SELECT t.*, '' AS vehicle_no FROM `transport_tyre` t WHERE t.`id` = @id;";
            return (await PelbeVanDb.MySQLSelectTAsync(Sql, MapTyre, cs, new Dictionary<string, object> { ["@id"] = id }) ?? new List<TransportTyre>()).FirstOrDefault();
        }

        /// <summary>Adds a tyre to the store (<see cref="TransportTyre.Id"/> 0) or edits its serial,
        /// brand, size, cost and bought date.</summary>
        public static async Task<string> SaveTyreAsync(TransportTyre t, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            if (string.IsNullOrWhiteSpace(t.SerialNo)) return "Enter the tyre's serial number.";
            if (t.Cost < 0) return "The cost can't be negative.";
            // The serial is trimmed and upper-cased, so " ab12 " and "AB12" count as the same tyre
            // for the duplicate check and the unique key.
            var p = new Dictionary<string, object>
            {
                ["@id"] = t.Id,
                ["@s"] = PelbeVanTransport.Cut(t.SerialNo.Trim().ToUpperInvariant(), 60),
                ["@b"] = PelbeVanTransport.Cut(t.Brand, 60),
                ["@z"] = PelbeVanTransport.Cut(t.Size, 40),
                ["@c"] = t.Cost,
                ["@d"] = t.BoughtDate.Date,
                ["@n"] = PelbeVanTransport.Cut(t.Notes, 300)
            };
            // Excluding the tyre's own id lets an edit keep its serial. For a new tyre (id 0), any
            // match is a duplicate.
            if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_tyre` WHERE `serial_no` = @s AND `id` <> @id LIMIT 1;", p, cs) == "1")
                return $"Tyre {p["@s"]} is already on the register.";
            // Only the descriptive fields are saved here. Status, vehicle, position, mileage and
            // retread cost change only through the fit, remove and retread calls. A new tyre takes
            // the Store status from the column default and starts with an empty Events list.
            var ok = t.Id == 0
                ? await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `transport_tyre` (`serial_no`,`brand`,`size`,`cost`,`bought_date`,`notes`,`moredetails`) " +
                    "VALUES (@s,@b,@z,@c,@d,@n,'{\"Events\":[]}');", p, "", cs)
                : await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_tyre` SET `serial_no`=@s,`brand`=@b,`size`=@z,`cost`=@c,`bought_date`=@d,`notes`=@n WHERE `id`=@id;",
                    p, "", cs);
            // The new id is looked up by the serial just inserted, and the unique key makes that a
            // single row.
            if (ok && t.Id == 0) t.Id = (long)D(await PelbeVanDb.MySQLStringAsync("SELECT `id` FROM `transport_tyre` WHERE `serial_no` = @s;", p, cs));
            return ok ? "" : "The tyre could not be saved.";
        }

        static async Task<bool> WriteTyreAsync(TransportTyre t, TyreEvent e, string cs)
        {
            // The event is added in memory and the whole list is written back. Every caller loads
            // the tyre just beforehand, so the stored history is what gets extended.
            t.Events.Add(e);
            // JSON_VALID falls back to an empty object when moredetails is NULL or invalid, so
            // Events can still be set.
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_tyre` SET `status`=@st,`vehicle_id`=@v,`position`=@p,`fitted_odo`=@fo,`run_before`=@rb,`retread_cost`=@rc," +
                "`moredetails`=JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Events', CAST(@ev AS JSON)) WHERE `id`=@id;",
                new Dictionary<string, object>
                {
                    ["@st"] = t.Status,
                    ["@v"] = t.VehicleId,
                    ["@p"] = t.Position,
                    ["@fo"] = t.FittedOdo,
                    ["@rb"] = t.RunBefore,
                    ["@rc"] = t.RetreadCost,
                    ["@ev"] = JsonConvert.SerializeObject(t.Events),
                    ["@id"] = t.Id
                }, "", cs);
        }

        /// <summary>Fits a store tyre to a position (its mileage clock starts at the vehicle's current
        /// odometer if <paramref name="odo"/> is 0). It must be in the store, and the position free.</summary>
        public static async Task<string> FitTyreAsync(long id, string vehicleId, string position, double odo, DateTime date, string cs = "")
        {
            var t = await TyreAsync(id, cs);
            if (t == null) return "The tyre no longer exists.";
            // Only a store tyre can be fitted. A fitted tyre must come off first, and a scrapped
            // one stays off for good.
            if (t.Status != "Store") return $"Tyre {t.SerialNo} is {t.Status.ToLowerInvariant()}: remove it first.";
            var v = await PelbeVanTransport.GetVehicleAsync(vehicleId, cs);
            if (v == null) return "Pick the vehicle.";
            if (string.IsNullOrWhiteSpace(position)) return "Enter the position (e.g. FL, RR2).";
            // Positions are trimmed and upper-cased, so "fl" and "FL" clash in the check below.
            position = PelbeVanTransport.Cut(position.Trim().ToUpperInvariant(), 20);
            // Only one fitted tyre is allowed per vehicle position, and the serial found is named
            // in the message.
            var taken = await PelbeVanDb.MySQLStringAsync(
                "SELECT `serial_no` FROM `transport_tyre` WHERE `vehicle_id` = @v AND `position` = @p AND `status` = 'Fitted' LIMIT 1;",
                new Dictionary<string, object> { ["@v"] = v.Id, ["@p"] = position }, cs);
            if (taken != null && taken.Length > 0) return $"Tyre {taken} is on {v.VehicleNo} {position}: remove it first.";
            // A zero or negative reading means the vehicle's current odometer from ReadingsAsync
            // is used instead.
            if (odo <= 0) odo = (await ReadingsAsync(v.Id, cs)).Odo;
            t.Status = "Fitted";
            t.VehicleId = v.Id;
            t.Position = position;
            // RunBefore is left unchanged, so a refitted tyre keeps the distance it covered in
            // earlier fittings.
            t.FittedOdo = odo;
            return await WriteTyreAsync(t, new TyreEvent(date.Date, "Fitted", v.VehicleNo, position, odo, 0, 0), cs)
                ? "" : "The tyre could not be fitted.";
        }

        /// <summary>Takes a fitted tyre off (its distance added on to <see cref="TransportTyre.RunBefore"/>)
        /// and puts it back in the store; scrapping a worn-out tyre stops it being fitted again.</summary>
        public static async Task<string> RemoveTyreAsync(long id, double odo, DateTime date, bool scrap, string cs = "")
        {
            var t = await TyreAsync(id, cs);
            if (t == null) return "The tyre no longer exists.";
            if (t.Status != "Fitted") return "Tyre " + t.SerialNo + " is not fitted.";
            // As when fitting, a zero or negative reading falls back to the vehicle's current
            // odometer.
            if (odo <= 0) odo = (await ReadingsAsync(t.VehicleId, cs)).Odo;
            // A reading below the fitted one would give a negative run, so it is refused.
            if (odo < t.FittedOdo) return $"The reading is below the one it was fitted at ({t.FittedOdo:#,0}).";
            var vehicle = (await PelbeVanTransport.GetVehicleAsync(t.VehicleId, cs))?.VehicleNo ?? "";
            // Example: a tyre fitted at 40,000 km and removed at 52,500 km adds 12,500 km to
            // RunBefore. The event records both the reading and that run.
            var run = odo - t.FittedOdo;
            t.RunBefore += run;
            var ev = new TyreEvent(date.Date, scrap ? "Removed and scrapped" : "Removed", vehicle, t.Position, odo, run, 0);
            // A scrapped tyre can't be fitted or retreaded again, since both need Store. Clearing
            // the vehicle, position and fitted reading frees the position for FitTyreAsync.
            t.Status = scrap ? "Scrapped" : "Store";
            t.VehicleId = "";
            t.Position = "";
            t.FittedOdo = 0;
            return await WriteTyreAsync(t, ev, cs) ? "" : "The tyre could not be removed.";
        }

        /// <summary>Sends a store tyre to be retreaded, adding its cost on to the tyre's retread cost.</summary>
        public static async Task<string> RetreadTyreAsync(long id, double cost, DateTime date, string cs = "")
        {
            var t = await TyreAsync(id, cs);
            if (t == null) return "The tyre no longer exists.";
            // Only a store tyre can go for retreading, and the costs add up: retreads of 4,000 and
            // 3,500 leave RetreadCost at 7,500.
            if (t.Status != "Store") return "Retread a tyre that is in the store.";
            if (cost <= 0) return "Enter the retread cost.";
            t.RetreadCost += cost;
            return await WriteTyreAsync(t, new TyreEvent(date.Date, "Retreaded", "", "", 0, 0, cost), cs)
                ? "" : "The retread could not be saved.";
        }
    }
}
