/*
 * Prices and posts a hired-vehicle owner's bill. OwnersAsync, EligibleTripsAsync and
 * RecoverableExpensesAsync feed the picking screen. PostAsync re-reads every ticked trip and
 * expense, adds charge shares and transit shortages, and computes GST and the FY-aware TDS through
 * TdsForAsync. It then reserves a number, saves header, lines and stamps as one SQL string, checks
 * the stamps, and posts the journal, calling RollbackAsync on any failure after the save.
 * ListAsync and GetAsync read bills back with the paid amounts from PaidAsync,
 * JournalMismatchAsync compares the stored journal with the bill, and CancelAsync releases trips,
 * expenses and advances while keeping the header as Cancelled.
 */
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Owner bills for hired vehicles. A bill has trip lines priced at the owner's own rate,
    /// the owner's charge shares, recoverable expense and transit shortage deductions, a GST and
    /// TDS block, and one journal. The header, the lines and the stamps on trips, expenses and
    /// advances are saved in one statement block. The counts are checked afterwards, and the bill
    /// is rolled back when they do not match.
    /// </summary>
    public static class PelbeVanTransportSettlement
    {
        /// <summary>
        /// Table names are spliced into every SQL string in this class, so a rename changes the
        /// schema and all queries together.
        /// </summary>
        public const string HeaderTable = "transport_owner_settlement";
        public const string LineTable = "transport_owner_settlement_line";
        /// <summary>
        /// Counter is the key passed to TakeNumberAsync for each branch; Code is the prefix passed
        /// to FormatNumberAsync when the sequence becomes a settlement number.
        /// </summary>
        public const string Counter = "transportsettle";
        public const string Code = "TST";

        /// <summary>
        /// Two CREATE statements in one string. The header's two unique keys (the settlement
        /// number, and branch plus seq_no) are the same pair that PostAsync's numbering loop checks
        /// before insert. Lines relate to the header only through settlement_no, with no foreign
        /// key, so RollbackAsync deletes both by that number.
        /// </summary>
        public const string CreateTablesSql =
            "CREATE TABLE IF NOT EXISTS `" + HeaderTable + "` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `settlement_no` varchar(45) NOT NULL," +
            "  `branch` varchar(20) NOT NULL DEFAULT ''," +
            "  `seq_no` int NOT NULL DEFAULT 0," +
            "  `settle_date` date NOT NULL," +
            "  `owner_supplier_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `owner_name` varchar(150) NOT NULL DEFAULT ''," +
            "  `period_from` date NULL," +
            "  `period_to` date NULL," +
            "  `gross_amount` double NOT NULL DEFAULT 0," +
            "  `deduction_amount` double NOT NULL DEFAULT 0," +
            "  `net_amount` double NOT NULL DEFAULT 0," +
            // The bill's GST and TDS block.
            "  `owner_gst` varchar(10) NOT NULL DEFAULT ''," +
            "  `gst_pct` double NOT NULL DEFAULT 0," +
            "  `gst_taxable` double NOT NULL DEFAULT 0," +
            "  `igst` double NOT NULL DEFAULT 0," +
            "  `cgst` double NOT NULL DEFAULT 0," +
            "  `sgst` double NOT NULL DEFAULT 0," +
            "  `tds_pct` double NOT NULL DEFAULT 0," +
            "  `tds_base` double NOT NULL DEFAULT 0," +
            "  `tds_amount` double NOT NULL DEFAULT 0," +
            "  `tds_note` varchar(200) NOT NULL DEFAULT ''," +
            "  `tds_pan` varchar(10) NOT NULL DEFAULT ''," +
            "  `jvno` varchar(45) NOT NULL DEFAULT ''," +
            "  `status` varchar(20) NOT NULL DEFAULT 'Posted'," +
            "  `cancel_reason` varchar(255) NOT NULL DEFAULT ''," +
            "  `notes` varchar(500) NOT NULL DEFAULT ''," +
            "  `user_name` varchar(80) NOT NULL DEFAULT ''," +
            "  `moredetails` json NULL," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `idx_transport_owner_settlement_outlet` (`outlet_id`, `settle_date`)," +
            "  UNIQUE KEY `uq_tos_no` (`settlement_no`)," +
            "  UNIQUE KEY `uq_tos_seq` (`branch`, `seq_no`)," +
            "  KEY `ix_tos_owner` (`owner_supplier_id`, `settle_date`)," +
            "  KEY `ix_tos_jv` (`jvno`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; " +
            "CREATE TABLE IF NOT EXISTS `" + LineTable + "` (" +
            "  `id` int NOT NULL AUTO_INCREMENT," +
            "  `settlement_no` varchar(45) NOT NULL," +
            "  `line_type` varchar(12) NOT NULL DEFAULT 'Trip'," +
            "  `ref_no` varchar(45) NOT NULL DEFAULT ''," +
            "  `ref_date` date NULL," +
            "  `vehicle_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `vehicle_no` varchar(30) NOT NULL DEFAULT ''," +
            "  `basis` varchar(12) NOT NULL DEFAULT ''," +
            "  `unit` varchar(20) NOT NULL DEFAULT ''," +
            "  `qty` double NOT NULL DEFAULT 0," +
            "  `rate` double NOT NULL DEFAULT 0," +
            "  `amount` double NOT NULL DEFAULT 0," +
            "  `ledger_id` varchar(45) NOT NULL DEFAULT ''," +
            "  `description` varchar(200) NOT NULL DEFAULT ''," +
            "  `outlet_id` int NOT NULL DEFAULT 1," +
            "  `created_by` int NULL," +
            "  `updated_by` int NULL," +
            "  `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP," +
            "  `updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
            "  PRIMARY KEY (`id`)," +
            "  KEY `idx_transport_owner_settlement_line_outlet` (`outlet_id`)," +
            "  KEY `ix_tosl_no` (`settlement_no`)," +
            "  KEY `ix_tosl_ref` (`ref_no`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb3 COLLATE=utf8mb3_unicode_ci; ";

        /// <summary>
        /// Ledger names looked up or created through EnsureLedgerAsync at posting time; the
        /// shortage name also labels the journal's shortage credits.
        /// </summary>
        public const string TdsLedgerName = "TDS Payable (194C)";
        public const string ShortageLedgerName = "Transit Shortage Recovered";

        /// <summary>
        /// Quoted as is in the narration of the TDS journal line.
        /// </summary>
        public const string TdsSection = "194C / 393 Sl. 6(i)";

        /// <summary>A single payment above this attracts TDS; below it none is due</summary>
        public const double TdsSingleLimit = 30_000.0;

        /// <summary>Transporter rule: no TDS while the aggregate stays inside this for the FY</summary>
        public const double TdsYearLimit = 1_00_000.0;

        /// <summary>
        /// Every numeric reader value in this class goes through this shorthand, so they all
        /// convert the same way as the rest of the transport module.
        /// </summary>
        private static double D(object v) => PelbeVanTransport.D(v);

        /// <summary>
        /// Owners of hired vehicles, those with completed, unsettled trips first.
        /// </summary>
        public static async Task<List<TransportPick>> OwnersAsync(string cs = "")
        {
            // Runs the module's table setup before reading, as the other list readers in this
            // class do.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // One row per owner of hired vehicles: c counts the owner's hired vehicles, and the
            // correlated subquery w counts Completed, unsettled hired trips. ORDER BY w > 0 DESC
            // lists owners with open work first, then by name. Example: w = 3 and c = 2 give the
            // label "3 trip(s) to settle · 2 vehicle(s)"; w = 0 gives "nothing to settle · 2
            // vehicle(s)". A null result becomes an empty list.
            return await PelbeVanDb.MySQLSelectTAsync(
                "SELECT v.`owner_supplier_id`, MAX(v.`owner_name`) AS n, COUNT(*) AS c, " +
                "(SELECT COUNT(*) FROM `" + PelbeVanTransport.TripTable + "` t WHERE t.`owner_supplier_id` = v.`owner_supplier_id` " +
                "AND t.`ownership` = 'Hired' AND t.`status` = 'Completed' AND t.`settlement_no` = '') AS w " +
                "FROM `" + PelbeVanTransport.VehicleTable + "` v WHERE v.`ownership` = 'Hired' AND v.`owner_supplier_id` <> '' " +
                "GROUP BY v.`owner_supplier_id` ORDER BY w > 0 DESC, n;",
                r => new TransportPick(PelbeVanDb.SafeStr(r, "owner_supplier_id"), PelbeVanDb.SafeStr(r, "n"),
                    (D(r["w"]) > 0 ? D(r["w"]).ToString("0") + " trip(s) to settle · " : "nothing to settle · ")
                    + D(r["c"]).ToString("0") + " vehicle(s)"), cs) ?? new List<TransportPick>();
        }

        /// <summary>Completed, not-settled trips for one owner in a date range, with their billed flag</summary>
        public static async Task<List<TransportTrip>> EligibleTripsAsync(string ownerId, DateTime from, DateTime to, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // billed is a SQL expression over alias t, built according to whether the sales table
            // exists; it is selected as is_billed so MapTrip can fill IsBilled.
            var billed = PelbeVanTransport.LiveBilledSql("t", await PelbeVanTransport.HasSalesTableAsync(cs));
            // The outlet condition text is appended directly after the date filter; false is
            // passed where ListAsync passes its report flag.
            var outlet = await PelbeVanTransport.OutletAndAsync("t.`outlet_id`", false, cs);
            // Both bounds are cut to dates and used in BETWEEN, so trips on the from day and on
            // the to day are both included.
            var p = new Dictionary<string, object?> { ["@o"] = ownerId, ["@f"] = from.Date, ["@t"] = to.Date };
            return await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT t.*, {billed} AS is_billed FROM `{PelbeVanTransport.TripTable}` t " +
                $"WHERE t.`owner_supplier_id` = @o AND t.`ownership` = 'Hired' AND t.`status` = 'Completed' " +
                $"AND t.`settlement_no` = '' AND t.`trip_date` BETWEEN @f AND @t{outlet} ORDER BY t.`trip_date`, t.`id`;",
                MapTrip, cs, p) ?? new List<TransportTrip>();
        }

        /// <summary>
        /// Maps a full trip row. Numeric flags such as owner_qty_manual, pod_received and is_billed
        /// become true for any non-zero value, and owner_basis is passed through
        /// TransportBasis.Normalize. The reader must carry an is_billed column, which the
        /// EligibleTripsAsync query adds.
        /// </summary>
        private static TransportTrip MapTrip(MySqlDataReader r) => new()
        {
            TripNo = PelbeVanDb.SafeStr(r, "trip_no"),
            TripDate = Convert.ToDateTime(r["trip_date"], CultureInfo.InvariantCulture),
            VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"), VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
            CustomerName = PelbeVanDb.SafeStr(r, "customer_name"), ProjectSite = PelbeVanDb.SafeStr(r, "project_site"),
            Ownership = PelbeVanDb.SafeStr(r, "ownership"), OwnerSupplierId = PelbeVanDb.SafeStr(r, "owner_supplier_id"),
            OwnerBasis = TransportBasis.Normalize(PelbeVanDb.SafeStr(r, "owner_basis")), OwnerUnit = PelbeVanDb.SafeStr(r, "owner_unit"),
            OwnerQty = D(r["owner_qty"]), OwnerRate = D(r["owner_rate"]), OwnerAmount = D(r["owner_amount"]),
            OwnerQtyManual = D(r["owner_qty_manual"]) != 0, OwnerMinQty = D(r["owner_min_qty"]),
            OwnerMinAmount = D(r["owner_min_amount"]), OwnerMeasuredQty = D(r["owner_measured_qty"]),
            PodReceived = D(r["pod_received"]) != 0, UnloadedQty = D(r["unloaded_qty"]),
            StartOdo = D(r["start_odo"]), EndOdo = D(r["end_odo"]), Loads = D(r["loads"]), WorkingHours = D(r["working_hours"]),
            Status = PelbeVanDb.SafeStr(r, "status"), SettlementNo = PelbeVanDb.SafeStr(r, "settlement_no"),
            IsBilled = D(r["is_billed"]) != 0
        };

        /// <summary>
        /// Expenses marked recoverable, unsettled, for one owner's fleet and date range.
        /// </summary>
        public static async Task<List<RecoverableExpense>> RecoverableExpensesAsync(string ownerId, DateTime from, DateTime to, string cs = "")
        {
            // Filtering is left to the expense module: date range, owner whose expenses are
            // recoverable, and at most 5000 rows.
            var rows = await PelbeVanTransportExpense.ListAsync(new PelbeVanTransportExpense.ExpenseFilter
            {
                From = from, To = to, RecoverableForOwner = ownerId, Limit = 5000
            }, cs);
            // Rows are sorted by date and copied into the settlement's own type, so the picker and
            // PostAsync work with the same shape.
            return rows.OrderBy(r => r.Date).Select(r => new RecoverableExpense
            {
                ExpId = r.ExpId, Date = r.Date, VehicleId = r.VehicleId, VehicleNo = r.VehicleNo,
                Category = r.Category, CategoryName = r.CategoryName, LedgerId = r.LedgerId, Amount = r.Amount, Notes = r.Notes
            }).ToList();
        }

        /// <summary>
        /// Posts the bill in ONE transactional statement block, then its journal.
        /// <para>
        /// <c>gross</c> is the sum of the trip lines and charge shares; the GST and the TDS are
        /// computed here from that gross.
        /// </para>
        /// </summary>
        public static async Task<(string Error, string SettlementNo)> PostAsync(
            string ownerId, DateTime settleDate, DateTime? periodFrom, DateTime? periodTo,
            IReadOnlyCollection<string> tripNos, IReadOnlyCollection<string> expIds,
            string notes, string user, string branch, IPelbeVanNumberSource numbers,
            OwnerGstChoice? gst = null, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);

            // Plain input checks run first, before any trip is read.
            if (string.IsNullOrWhiteSpace(ownerId)) return ("Pick the owner.", "");
            if (tripNos.Count == 0) return ("Tick at least one trip to settle.", "");
            // A non-empty message means the settlement date falls in a locked period; the post
            // stops before anything is read or written.
            var lockMsg = await PelbeVanTransport.PeriodLockErrorAsync(settleDate, "settlement", cs);
            if (lockMsg.Length > 0) return (lockMsg, "");
            // The name is read from the supplier master; an empty result means the id names no
            // supplier, and the post stops there.
            var ownerName = await PelbeVanDb.MySQLStringAsync("SELECT `Supplier` FROM `supplier` WHERE `SupplierId` = @s LIMIT 1;",
                new() { ["@s"] = ownerId }, cs) ?? "";
            if (ownerName.Length == 0) return ("The owner supplier was not found.", "");

            // 1. Re-read every ticked trip AT THE MOMENT OF POST and price it from its own
            //    fields. Nothing is taken on faith from what the user ticked.
            var trips = new List<(string TripNo, DateTime Date, string VehicleId, string VehicleNo, string Basis, string Unit, double Qty, double Rate, double Amount)>();
            // Builds parameters for an IN list: tripNos is de-duplicated and each number gets its
            // own name, so three ticked trips produce IN (@t0,@t1,@t2).
            var prms = new Dictionary<string, object?> { ["@o"] = ownerId };
            var tp = tripNos.Distinct().Select((n, i) => { prms["@t" + i] = n; return "@t" + i; }).ToList();
            // Reads each ticked trip again under the same open-trip conditions the picker used,
            // plus the owner. A trip that was settled, reopened or moved to another owner since
            // the screen loaded is simply not returned.
            await foreach (var t in PelbeVanDb.MySQLStreamAsync(
                "SELECT `trip_no`,`trip_date`,`vehicle_id`,`vehicle_no`,`owner_basis`,`owner_unit`,`owner_qty`,`owner_rate`,`owner_amount` " +
                $"FROM `{PelbeVanTransport.TripTable}` WHERE `trip_no` IN ({string.Join(",", tp)}) AND `owner_supplier_id` = @o " +
                "AND `ownership` = 'Hired' AND `status` = 'Completed' AND `settlement_no` = '';",
                r => (PelbeVanDb.SafeStr(r, "trip_no"), Convert.ToDateTime(r["trip_date"], CultureInfo.InvariantCulture),
                    PelbeVanDb.SafeStr(r, "vehicle_id"), PelbeVanDb.SafeStr(r, "vehicle_no"), PelbeVanDb.SafeStr(r, "owner_basis"),
                    PelbeVanDb.SafeStr(r, "owner_unit"), D(r["owner_qty"]), D(r["owner_rate"]), D(r["owner_amount"])), cs, prms))
                trips.Add(t);
            // The row count must equal the distinct ticked count. A single missing trip aborts the
            // whole bill instead of settling the rest.
            if (trips.Count != tripNos.Distinct().Count())
                return ("Some of the ticked trips are no longer open for settlement (settled, reopened or changed). Reload and try again.", "");
            // A trip priced at zero or below would add nothing to the bill, so the first such trip
            // is named and the post stops.
            if (trips.Any(t => t.Amount <= 0))
                return ("Trip " + trips.First(t => t.Amount <= 0).TripNo + " has no owner amount: set the owner's quantity and rate on the trip.", "");

            // The owner's expenses are REVALIDATED the same way: a ticked expense that
            // drifted out of recoverability is an abort, never a silent drop.
            var exps = new List<RecoverableExpense>();
            // Expenses are optional; with none ticked, exps stays empty and the deductions consist
            // of shortages only.
            if (expIds.Count > 0)
            {
                // The range stays one year inside DateTime's limits yet covers any real date, so
                // only the owner and recoverability decide which expenses are live.
                var live = await RecoverableExpensesAsync(ownerId, DateTime.MinValue.AddYears(1), DateTime.MaxValue.AddYears(-1), cs);
                exps = live.Where(e => expIds.Contains(e.ExpId)).ToList();
                // Any ticked id missing from the live list makes the counts differ; Distinct keeps
                // a repeated id from being counted twice.
                if (exps.Count != expIds.Distinct().Count())
                    return ("Some of the ticked expenses can no longer be recovered. Reload and try again.", "");
            }

            // Shortage and POD are settings questions, read once for the whole bill.
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            // Results gathered in the loop below: shortages to deduct, trips without a proof of
            // delivery, and each owner charge share to add to the bill.
            var shortages = new List<(string TripNo, DateTime Date, string VehicleId, string VehicleNo, PelbeVanTransportPapers.ShortageInfo S)>();
            var missingPod = new List<string>();
            var chargesAll = new List<(string TripNo, DateTime Date, string VehicleId, string VehicleNo, string Name, double Amount)>();
            foreach (var t in trips)
            {
                // The charge shares, the POD and the shortage come from the full trip.
                var tripFull = await PelbeVanTransport.GetTripAsync(t.TripNo, cs);
                // A trip that cannot be read in full contributes no charge shares, no POD check
                // and no shortage.
                if (tripFull != null)
                {
                    // Only charges with a positive owner share are carried to the bill.
                    foreach (var c in tripFull.Charges.Where(c => c.OwnerShare > 0))
                        chargesAll.Add((t.TripNo, t.Date, t.VehicleId, t.VehicleNo, c.Name, c.OwnerShare));

                    // The POD check runs over every trip before the post stops, so the message
                    // lists all trips lacking one, not just the first.
                    if (s.RequirePodForSettlement && !tripFull.PodReceived)
                        missingPod.Add(t.TripNo);

                    // Shortage valuation is delegated to the papers module; only a positive amount
                    // becomes a deduction.
                    var sh = PelbeVanTransportPapers.ShortageOf(tripFull, s);
                    if (sh.Amount > 0) shortages.Add((t.TripNo, t.Date, t.VehicleId, t.VehicleNo, sh));
                }
            }
            if (missingPod.Count > 0)
                return ("The proof of delivery is not in for: " + string.Join(", ", missingPod) + ". Record it on the trip first.", "");

            // 2. Totals. gross is the trip lines plus the owner's charge shares; the deductions
            //    are the recovered expenses plus the transit shortage.
            var shortageAmt = Math.Round(shortages.Sum(x => x.S.Amount), 2);
            // Example: trips of 12,000 and 8,000 plus a 500 owner charge share give gross 20,500.
            // A 1,000 recovered expense and a 250 shortage give deductions 1,250 and netBeforeDed
            // 19,250.
            var gross = Math.Round(trips.Sum(t => t.Amount) + chargesAll.Sum(c => c.Amount), 2);
            var deductions = Math.Round(exps.Sum(e => e.Amount) + shortageAmt, 2);
            var netBeforeDed = Math.Round(gross - deductions, 2);
            // Zero or negative pay is refused before any GST, TDS or numbering work.
            if (netBeforeDed <= 0)
                return ("The deductions are as large as the owner's pay: nothing would be payable.", "");

            // A null choice means no GST. Outside India the next line overrides the choice to no
            // GST, whatever was passed.
            if (gst == null) gst = OwnerGstChoice.NoGst;
            // Hire services bill GST in India only — the firm predicate, not the currency.
            if (Models.Sealed.PelbevanPref._govRules?.TaxCountryIndia != true) gst = OwnerGstChoice.NoGst;
            // RCM5 fixes the rate at 5%, FCM takes the rate the user entered, and any other mode
            // gives 0. An FCM rate must be above 0 and at most 28.
            var gstPct = gst.Mode == "RCM5" ? 5 : gst.Mode == "FCM" ? gst.Pct : 0;
            if (gst.Mode == "FCM" && (gstPct <= 0 || gstPct > 28))
                return ("Enter the GST rate on the owner's bill.", "");
            // GST is charged on gross, not on the net after deductions. Example: gross 20,500 at
            // 5% gives 1,025.
            var gstAmount = Math.Round(gross * gstPct / 100.0, 2);
            // The state lookup runs only when there is GST to split.
            var interState = gstAmount > 0 && await InterStateAsync(ownerId, cs);
            var igst = interState ? gstAmount : 0.0;
            // Intra-state GST is halved into CGST, and SGST is taken as the remainder, so the two
            // parts always add back to gstAmount even when halving leaves an odd paisa;
            // inter-state puts the whole amount in IGST.
            var cgst = interState ? 0.0 : Math.Round(gstAmount / 2.0, 2);
            var sgst = interState ? 0.0 : Math.Round(gstAmount - cgst, 2);
            // Under FCM the owner charges GST on his bill, so it is added to his pay. Under RCM5
            // nothing is added; the GST appears only in the journal, as input and as payable.
            if (gst.Mode == "FCM") netBeforeDed = Math.Round(netBeforeDed + gstAmount, 2);

            // TDS on the gross, never on the GST; FY-aware with the small-transporter declaration.
            var tds = await TdsForAsync(ownerId, settleDate, gross, s, cs);
            // TDS equal to or above the net pay is refused. Example: netBeforeDed 19,250 with TDS
            // of 205 leaves net 19,045.
            if (tds.Amount >= netBeforeDed)
                return ($"TDS of {tds.Amount:0.00} is more than the owner's net pay.", "");
            var net = Math.Round(netBeforeDed - tds.Amount, 2);

            // 3. The hire ledger and each vehicle's cost centre, resolved ONCE.
            var hireLedger = await PelbeVanTransport.HireChargesLedgerAsync(numbers, cs);
            // Maps each vehicle id from the trips and expenses to the cost centre stored on that
            // vehicle, or to empty when none is found; the journal lines read it with
            // GetValueOrDefault.
            var tripExpLedger = new Dictionary<string, string>();
            foreach (var vid in trips.Select(t => t.VehicleId).Concat(exps.Select(e => e.VehicleId)).Distinct())
            {
                // One lookup per distinct vehicle.
                var costCentreId = await PelbeVanDb.MySQLStringAsync("SELECT `cost_centre_id` FROM `" + PelbeVanTransport.VehicleTable + "` WHERE `id` = @v LIMIT 1;",
                    new() { ["@v"] = vid }, cs) ?? "";
                tripExpLedger[vid] = costCentreId;
            }

            // 4. Numbering with retry.
            var settlementNo = ""; long seqNo = 0; string jvNo = "";
            // Each try takes the next counter value, formats it, and checks both unique keys of
            // the header. A clash clears settlementNo, so the loop takes another number, up to six
            // tries.
            const int MaxInsertTries = 6;
            for (var tries = 0; tries < MaxInsertTries && settlementNo.Length == 0; tries++)
            {
                seqNo = await PelbeVanTransport.TakeNumberAsync(Counter, branch, cs);
                // A counter result of zero or less means this branch has no counter row, which
                // retrying cannot cure, so the post stops at once.
                if (seqNo <= 0) return ("There is no settlement counter: the `invoiceno` table has no row for this branch.", "");
                settlementNo = await PelbeVanTransport.FormatNumberAsync(Code, seqNo, branch ?? "", cs);
                // Checks the number and the branch/seq pair together, because a clash on either
                // unique key would make the header insert fail.
                var exists = await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `" + HeaderTable + "` WHERE `settlement_no` = @no OR (`branch` = @br AND `seq_no` = @seq) LIMIT 1;",
                    new() { ["@no"] = settlementNo, ["@br"] = branch ?? "", ["@seq"] = seqNo }, cs);
                if (exists == "1") settlementNo = "";
            }
            if (settlementNo.Length == 0)
                return ("Could not allocate a settlement number: the numbers after the counter are already used.", "");

            // One parameter bag serves the whole SQL string; per-line entries are added below with
            // the line index as suffix. The GST columns are filled only when gstAmount is above
            // zero, so a no-GST bill stores an empty mode, a zero rate and zero taxable. The
            // lengths given to Cut match the column sizes (150, 500, 80 and 200).
            var p = new Dictionary<string, object?>
            {
                ["@no"] = settlementNo, ["@br"] = branch ?? "", ["@seq"] = seqNo,
                ["@d"] = settleDate.Date, ["@o"] = ownerId, ["@on"] = PelbeVanTransport.Cut(ownerName, 150),
                ["@pf"] = periodFrom.HasValue ? periodFrom.Value.Date : DBNull.Value,
                ["@pt"] = periodTo.HasValue ? periodTo.Value.Date : DBNull.Value,
                ["@g"] = gross, ["@ded"] = deductions, ["@net"] = net, ["@notes"] = PelbeVanTransport.Cut(notes, 500),
                ["@by"] = PelbeVanTransport.Cut(user, 80),
                ["@og"] = gstAmount > 0 ? gst.Mode : "", ["@gp"] = gstAmount > 0 ? gstPct : 0.0,
                ["@gt"] = gstAmount > 0 ? gross : 0.0,
                ["@ig"] = igst, ["@cg"] = cgst, ["@sg"] = sgst,
                ["@tp"] = tds.Pct, ["@tb"] = tds.Base, ["@ta"] = tds.Amount,
                ["@tn"] = PelbeVanTransport.Cut(tds.Note, 200), ["@tpan"] = tds.Pan
            };
            // The string starts with the header insert and grows with one insert per line; nothing
            // runs until MySQLWorkAsync executes the whole string.
            var hdr = new StringBuilder("INSERT INTO `" + HeaderTable + "` (`settlement_no`,`branch`,`seq_no`,`settle_date`," +
                "`owner_supplier_id`,`owner_name`,`period_from`,`period_to`,`gross_amount`,`deduction_amount`,`net_amount`," +
                "`owner_gst`,`gst_pct`,`gst_taxable`,`igst`,`cgst`,`sgst`,`tds_pct`,`tds_base`,`tds_amount`,`tds_note`,`tds_pan`," +
                "`status`,`notes`,`user_name`) VALUES (@no,@br,@seq,@d,@o,@on,@pf,@pt,@g,@ded,@net,@og,@gp,@gt,@ig,@cg,@sg," +
                "@tp,@tb,@ta,@tn,@tpan,'Posted',@notes,@by); ");

            // The same index numbers the parameters of every line type, so trip lines use @r0, @r1
            // and so on, and later expense, charge and shortage lines continue the count without
            // clashing.
            var line = 0;
            foreach (var t in trips)
            {
                // Trip lines carry the basis, unit, quantity, rate and amount as re-read, all on
                // the hire ledger.
                hdr.Append("INSERT INTO `" + LineTable + "` (`settlement_no`,`line_type`,`ref_no`,`ref_date`,`vehicle_id`," +
                    $"`vehicle_no`,`basis`,`unit`,`qty`,`rate`,`amount`,`ledger_id`) VALUES (@no,'Trip',@r{line},@rd{line},@v{line}," +
                    $"@vn{line},@b{line},@u{line},@q{line},@rt{line},@a{line},@l{line}); ");
                p[$"@r{line}"] = t.TripNo; p[$"@rd{line}"] = t.Date.Date; p[$"@v{line}"] = t.VehicleId; p[$"@vn{line}"] = t.VehicleNo;
                p[$"@b{line}"] = t.Basis; p[$"@u{line}"] = t.Unit; p[$"@q{line}"] = t.Qty; p[$"@rt{line}"] = t.Rate; p[$"@a{line}"] = t.Amount;
                p[$"@l{line}"] = hireLedger;
                // The stamp only takes a trip that is still unsettled. If another settlement
                // stamped it first, this UPDATE changes no row, and the count check after the save
                // detects it.
                hdr.Append($"UPDATE `{PelbeVanTransport.TripTable}` SET `settlement_no` = @no WHERE `trip_no` = @r{line} " +
                    "AND `settlement_no` = ''; ");
                // The owner advances on this trip are claimed by SQL from the advances module,
                // inside the same string.
                hdr.Append(PelbeVanTransportAdvances.ClaimOwnerAdvancesSql($"@r{line}"));
                line++;
            }
            foreach (var e in exps)
            {
                // Stored NEGATIVE: the settlement's lines then sum to the net.
                hdr.Append("INSERT INTO `" + LineTable + "` (`settlement_no`,`line_type`,`ref_no`,`ref_date`,`vehicle_id`," +
                    $"`vehicle_no`,`amount`,`ledger_id`,`description`) VALUES (@no,'Deduction',@r{line},@rd{line},@v{line}," +
                    $"@vn{line},@a{line},@l{line},@ds{line}); ");
                p[$"@r{line}"] = e.ExpId; p[$"@rd{line}"] = e.Date.Date; p[$"@v{line}"] = e.VehicleId; p[$"@vn{line}"] = e.VehicleNo;
                // Each deduction keeps the expense's own ledger, which the journal later credits.
                p[$"@a{line}"] = -e.Amount; p[$"@l{line}"] = e.LedgerId;
                p[$"@ds{line}"] = PelbeVanTransport.Cut(e.CategoryName + " " + e.Notes, 200);
                // Claimed in the SAME statement block, so a deduction cannot be settled twice.
                hdr.Append(PelbeVanTransportExpense.MarkSettledSql($"@r{line}", true));
                line++;
            }
            // Charge lines have no quantity or rate; ref_no is the trip the charge came from.
            foreach (var c in chargesAll)
            {
                // Positive, on the hire ledger: the owner's share of a trip charge is added to his bill.
                hdr.Append("INSERT INTO `" + LineTable + "` (`settlement_no`,`line_type`,`ref_no`,`ref_date`,`vehicle_id`," +
                    $"`vehicle_no`,`amount`,`ledger_id`,`description`) VALUES (@no,'Charge',@r{line},@rd{line},@v{line}," +
                    $"@vn{line},@a{line},@l{line},@ds{line}); ");
                p[$"@r{line}"] = c.TripNo; p[$"@rd{line}"] = c.Date.Date; p[$"@v{line}"] = c.VehicleId; p[$"@vn{line}"] = c.VehicleNo;
                p[$"@a{line}"] = c.Amount; p[$"@l{line}"] = hireLedger;
                p[$"@ds{line}"] = PelbeVanTransport.Cut("Owner's share · " + c.Name, 200);
                line++;
            }
            // The shortage ledger is looked up or created only when some trip has a shortage, and
            // its id is reused by the journal lines.
            var shortLedger = "";
            if (shortages.Count > 0)
            {
                // The two numbers are passed through to EnsureLedgerAsync as given.
                shortLedger = await PelbeVanBooks.EnsureLedgerAsync(ShortageLedgerName, 12, 110, numbers, cs);
                foreach (var sh in shortages)
                {
                    // NEGATIVE, exactly like the other deductions.
                    hdr.Append("INSERT INTO `" + LineTable + "` (`settlement_no`,`line_type`,`ref_no`,`ref_date`,`vehicle_id`," +
                        $"`vehicle_no`,`unit`,`qty`,`rate`,`amount`,`ledger_id`,`description`) VALUES (@no,'Shortage',@r{line},@rd{line},@v{line}," +
                        $"@vn{line},@u{line},@q{line},@rt{line},@a{line},@l{line},@ds{line}); ");
                    p[$"@r{line}"] = sh.TripNo; p[$"@rd{line}"] = sh.Date.Date; p[$"@v{line}"] = sh.VehicleId; p[$"@vn{line}"] = sh.VehicleNo;
                    p[$"@u{line}"] = PelbeVanTransport.Cut(sh.S.Unit, 20); p[$"@q{line}"] = sh.S.Chargeable;
                    // Each shortage line records the chargeable quantity and the configured
                    // shortage rate next to the negative amount.
                    p[$"@rt{line}"] = s.ShortageRate; p[$"@a{line}"] = -sh.S.Amount; p[$"@l{line}"] = shortLedger;
                    p[$"@ds{line}"] = PelbeVanTransport.Cut("Transit shortage · " + sh.S.Text, 200);
                    line++;
                }
            }

            // The header, the lines and the stamps on trips, expenses and advances, in one block.
            bool okSave = await PelbeVanDb.MySQLWorkAsync(hdr.ToString(), p, "", cs);
            // A failed save returns here, before the verification and the journal.
            if (!okSave) return ("The settlement could not be saved.", "");

            // Verification: the trips carrying this number must equal the trips priced, and the
            // distinct expenses stamped with it in moredetails must equal the expenses deducted.
            var inserted = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `" + PelbeVanTransport.TripTable + "` WHERE `settlement_no` = @no;",
                new() { ["@no"] = settlementNo }, cs);
            var claimed = exps.Count == 0 ? 0 : ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(DISTINCT `expid`) FROM `expence` WHERE `moredetails`->>'$.Transport.SettlementNo' = @no;",
                new() { ["@no"] = settlementNo }, cs));
            // A shortfall means a concurrent post stamped some rows first. The partly taken bill
            // is removed by RollbackAsync before the error is returned.
            if (ZendeRixHelper.ConvertToInt(inserted) != trips.Count || claimed != exps.Count)
            {
                await RollbackAsync(settlementNo, cs);
                return ("Another settlement took some of these trips at the same moment. Reload and try again.", "");
            }

            // Journal: one per settlement. Any failure here rolls the settlement back.
            try
            {
                // Draws up to 50 journal numbers. A blank candidate ends the search, and a number
                // already present in journal is skipped.
                for (var jt = 0; jt < 50 && jvNo.Length == 0; jt++)
                {
                    var candidate = await numbers.NextJournalNoAsync();
                    if (string.IsNullOrWhiteSpace(candidate)) break;
                    var dup = await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `journal` WHERE `jvno` = @j LIMIT 1;", new() { ["@j"] = candidate }, cs);
                    if (dup != "1") jvNo = candidate;
                }
                // Thrown into the catch below, so the bill is rolled back exactly as for any other
                // journal failure.
                if (jvNo.Length == 0)
                    throw new InvalidOperationException("No free journal number: check the journal counter in Organization Rules.");

                var jl = new List<JournalLine>();
                // Debits: one hire line per vehicle, holding its trips and their charge shares,
                // tagged with that vehicle's cost centre.
                foreach (var g in trips.GroupBy(t => t.VehicleId))
                    jl.Add(new JournalLine(hireLedger, "Vehicle Hire Charges",
                        Math.Round(g.Sum(t => t.Amount) + chargesAll.Where(c => c.VehicleId == g.Key).Sum(c => c.Amount), 2), 0,
                        $"{settlementNo} · {g.First().VehicleNo} · {g.Count()} trip(s)",
                        tripExpLedger.GetValueOrDefault(g.Key, "")));
                // Credits: recovered expenses grouped by ledger and vehicle, each credited to the
                // expense's own ledger.
                foreach (var g in exps.GroupBy(e => (e.LedgerId, e.VehicleId)))
                    jl.Add(new JournalLine(g.Key.LedgerId, await PelbeVanBooks.LedgerNameAsync(g.Key.LedgerId, cs), 0, Math.Round(g.Sum(e => e.Amount), 2),
                        settlementNo + " · recovered from owner · " + g.First().VehicleNo, tripExpLedger.GetValueOrDefault(g.Key.VehicleId, "")));
                // Credits: shortages per vehicle on the shortage ledger, using the id resolved
                // when the lines were built.
                foreach (var g in shortages.GroupBy(x => x.VehicleId))
                    jl.Add(new JournalLine(shortLedger, ShortageLedgerName, 0, Math.Round(g.Sum(x => x.S.Amount), 2),
                        settlementNo + " · transit shortage · " + g.First().VehicleNo, tripExpLedger.GetValueOrDefault(g.Key, "")));

                // GST on the hire as input tax; under reverse charge the same amount is also
                // booked as payable.
                if (gstAmount > 0)
                {
                    var rel = gst.Mode == "RCM5" ? " on RCM" : "";
                    // Each GST head with a positive amount debits an input ledger. Under RCM5 the
                    // input name gets " on RCM", and a matching credit goes to an output payable
                    // ledger, so the owner's credit is unaffected.
                    foreach (var h in new[] { ("IGST", igst), ("CGST", cgst), ("SGST", sgst) })
                    {
                        if (h.Item2 <= 0) continue;
                        var name = "Input " + h.Item1 + rel;
                        jl.Add(new JournalLine(await PelbeVanBooks.EnsureLedgerAsync(name, 2, 12, numbers, cs), name, h.Item2, 0,
                            $"{settlementNo} · {gstPct:0.##}% GST on hire" + (gst.Mode == "RCM5" ? " (reverse charge)" : ""), ""));
                        if (gst.Mode == "RCM5")
                        {
                            var payable = "Output " + h.Item1 + " payable on RCM";
                            jl.Add(new JournalLine(await PelbeVanBooks.EnsureLedgerAsync(payable, 8, 52, numbers, cs), payable, 0, h.Item2,
                                settlementNo + " · GST payable under reverse charge", ""));
                        }
                    }
                }
                // A TDS credit is added only when tax was deducted, narrated with the rate, the
                // base and the section.
                if (tds.Amount > 0)
                    jl.Add(new JournalLine(await PelbeVanBooks.EnsureLedgerAsync(TdsLedgerName, 8, 52, numbers, cs), TdsLedgerName,
                        0, tds.Amount, $"{settlementNo} · TDS {tds.Pct:0.##}% on {tds.Base:0.00} ({TdsSection})", ""));
                // The owner is credited with net. Debits total gross plus GST; credits total
                // deductions, any RCM payable, TDS and net. Example under FCM: gross 20,500, GST
                // 1,025, deductions 1,250, TDS 205 give net 20,070; credits 1,250 + 205 + 20,070 =
                // 21,525, equal to the debits of 20,500 + 1,025.
                jl.Add(new JournalLine(ownerId, ownerName, 0, net, settlementNo + " · owner settlement", ""));
                // The period is added to the narration only when both ends are given.
                var narr = "Owner settlement " + settlementNo + " · " + ownerName + (periodFrom.HasValue && periodTo.HasValue ? $" · {periodFrom:dd-MM-yyyy} to {periodTo:dd-MM-yyyy}" : "");
                // A false result is turned into an exception, so the catch rolls the settlement
                // back.
                bool okJv = await PelbeVanBooks.PostJournalAsync(jvNo, settleDate, narr, jl, settlementNo, cs);
                if (!okJv) throw new InvalidOperationException("The journal could not be posted.");
            }
            catch (Exception ex)
            {
                // Any failure after the save, including ledger creation and journal numbering,
                // ends here and releases the stamped rows.
                await RollbackAsync(settlementNo, cs);
                return ("The settlement was not posted: " + ex.Message, "");
            }
            // jvno is written only after the journal has posted. Until then the header holds the
            // empty default, which JournalMismatchAsync reports as a missing journal.
            await PelbeVanDb.MySQLWorkAsync("UPDATE `" + HeaderTable + "` SET `jvno` = @jv WHERE `settlement_no` = @no;",
                new Dictionary<string, object?> { ["@jv"] = jvNo, ["@no"] = settlementNo }, "", cs);

            // The log entry is written only after success, with the net amount.
            await PelbeVanItemHelper.InsertUserLogs(settlementNo, net, "Owner Settlement", HeaderTable, "Owner Settlement", false, "");
            // Success is signalled by an empty error and the new settlement number.
            return ("", settlementNo);
        }

        /// <summary>
        /// Where the supply is, against the organisation's own GSTIN. Inter-state when the two
        /// GSTINs' two-digit state codes differ; with either GSTIN missing the answer is
        /// intra-state (which then books CGST/SGST).
        /// </summary>
        public static async Task<bool> InterStateAsync(string ownerId, string cs = "")
        {
            // The organisation's GSTIN is compared with the owner's GST value, which is
            // upper-cased and trimmed on both the SQL side and the C# side.
            var own = await PelbeVanGstReturns.OwnGstinAsync(cs);
            var buyer = ((await PelbeVanDb.MySQLStringAsync("SELECT UPPER(TRIM(`GST`)) FROM `supplier` WHERE `SupplierId` = @s LIMIT 1;",
                new() { ["@s"] = ownerId }, cs)) ?? "").Trim();
            // Only the first two characters are compared. Example: "27…" against "29…" is
            // inter-state, while "27…" against "27…", or either value shorter than two characters,
            // is intra-state.
            return own.Length >= 2 && buyer.Length >= 2 && own.Substring(0, 2) != buyer.Substring(0, 2);
        }

        /// <summary>
        /// The TDS block for one owner on one settlement date. FY-aware: the financial year's
        /// posted settlements so far plus this one are counted against the annual limit, and a
        /// small-transporter declaration for that FY suppresses it.
        /// </summary>
        public sealed record TdsCalc(double Pct, double Base, double Amount, string Note, string Pan = "")
        {
            /// <summary>
            /// None carries all zeros and an empty note, for bills where TDS does not apply at all.
            /// </summary>
            public static readonly TdsCalc None = new(0, 0, 0, "");
        }

        public static async Task<TdsCalc> TdsForAsync(string ownerId, DateTime date, double gross, TransportSettings s, string cs = "")
        {
            // No TDS block is built when owner deduction is switched off, the country is not
            // India, or gross is zero or less.
            if (!s.DeductTdsOnOwners || Models.Sealed.PelbevanPref._govRules?.TaxCountryIndia != true || gross <= 0) return TdsCalc.None;
            // An owner with no profile falls back to a default OwnerTdsProfile.
            var own = s.OwnerTds.GetValueOrDefault(ownerId) ?? new OwnerTdsProfile();
            var fyLabel = PelbeVanTransportInvoice.FinancialYear(date);
            // The declaration is matched by FY label. The result has zero tax but Base set to
            // gross, so this gross counts as covered when later settlements in the year compute
            // unpaid.
            if (own.HasPan && own.SmallTransporterYears.Contains(fyLabel))
                return new(0, gross, 0, $"No TDS: transporter with 10 or fewer goods carriages (PAN {own.Pan.ToUpperInvariant()}, declaration {fyLabel})", own.Pan.ToUpperInvariant());

            // The financial year runs April to March: a February settlement counts from the
            // previous year's 1 April, and a May settlement from this year's 1 April.
            int fyStartYear = date.Month >= 4 ? date.Year : date.Year - 1;
            var rn = new Dictionary<string, object?> { ["@o"] = ownerId, ["@f"] = new DateTime(fyStartYear, 4, 1), ["@t"] = new DateTime(fyStartYear + 1, 3, 31) };
            // before sums the gross of this owner's Posted settlements in the FY, and paid sums
            // their TDS bases. Cancelled bills drop out through the status filter, and the bill
            // being posted is not yet saved, so it is not included.
            var before = D(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(SUM(`gross_amount`),0) FROM `" + HeaderTable + "` WHERE `owner_supplier_id` = @o AND `status` = 'Posted' AND `settle_date` BETWEEN @f AND @t;", rn, cs));
            var paid = D(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(SUM(`tds_base`),0) FROM `" + HeaderTable + "` WHERE `owner_supplier_id` = @o AND `status` = 'Posted' AND `settle_date` BETWEEN @f AND @t;", rn, cs));
            // unpaid is the gross settled earlier this year that no TDS base has covered yet,
            // floored at zero.
            var unpaid = Math.Max(0, Math.Round(before - paid, 2));
            var cross = (before + gross) > TdsYearLimit;
            // Example: before 50,000 and gross 20,000 give a year total of 70,000, inside 100,000,
            // and gross is at most 30,000, so no TDS and base 0; that 20,000 then adds to unpaid
            // for later bills.
            if (gross <= TdsSingleLimit && !cross)
                return new(0, 0, 0, $"No TDS: under {TdsSingleLimit:#,0} and the year's total {before + gross:#,0.00} is under {TdsYearLimit:#,0}");

            // No PAN: 20%; individuals and HUFs 1%, everyone else 2%.
            double pct = !own.HasPan ? 20 : (own.Kind is "Individual" or "HUF" ? 1 : 2);
            // When the year limit is crossed, the earlier untaxed gross joins the base. Example:
            // before 80,000, all without TDS, and gross 25,000 give basis 105,000, and 1% for an
            // individual gives 1,050. A later bill that year finds unpaid 0, so its basis is its
            // own gross. A single 35,000 bill with nothing earlier does not cross the limit; its
            // basis is 35,000, and 2% gives 700.
            var basis = Math.Round(gross + (cross ? unpaid : 0.0), 2);
            // Rounded to whole rupees, with the midpoint going away from zero. Example: 12,345.50
            // at 2% is 246.91, stored as 247.
            var amt = Math.Round(basis * pct / 100.0, 0, MidpointRounding.AwayFromZero);
            var kindTxt = own.HasPan ? own.Kind : "no valid PAN";
            // The note mentions the earlier untaxed amount only when that amount was added to the
            // base.
            return new(pct, basis, amt, $"TDS {pct:0.##}% ({kindTxt}) on {basis:#,0.00}" + (cross && unpaid > 0 ? $", incl. {unpaid:#,0.00} settled earlier this year without TDS" : ""),
                own.HasPan ? own.Pan.ToUpperInvariant() : "");
        }

        /// <summary>Reverses a posting that failed mid-way: trips, expenses and advances released, lines and header deleted.</summary>
        private static async Task RollbackAsync(string no, string cs)
        {
            // Releases the same stamps as CancelAsync: the advance Reference goes back to the trip
            // number kept in moredetails. It then deletes the lines and the header, so the taken
            // number leaves no row behind.
            await PelbeVanDb.MySQLWorkAsync("UPDATE `" + PelbeVanTransport.TripTable + "` SET `settlement_no` = '' WHERE `settlement_no` = @no; " +
                "UPDATE `expence` SET `moredetails` = JSON_SET(`moredetails`, '$.Transport.SettlementNo', '') WHERE `moredetails`->>'$.Transport.SettlementNo' = @no; " +
                // The advance applications follow the claim they were stamped with.
                "UPDATE `acctransaction` a SET a.`Reference` = COALESCE(a.`moredetails`->>'$.Transport.TripNo',''), a.`PelbevanRef` = '' " +
                "WHERE a.`Type` = 'Payment' AND a.`Reference` = @no AND COALESCE(a.`moredetails`->>'$.Transport.Kind','') = 'Owner'; " +
                "DELETE FROM `" + LineTable + "` WHERE `settlement_no` = @no; DELETE FROM `" + HeaderTable + "` WHERE `settlement_no` = @no;",
                new Dictionary<string, object?> { ["@no"] = no }, "", cs);
        }

        /// <summary>SQL feeding the owners' settlement bills into the payment-allocation report.</summary>
        public static string DuesSql(string ownerId) =>
            "SELECT `settlement_no` AS 'InvoiceNo', CAST(`net_amount` AS DECIMAL(18,4)) AS 'Due' " +
            "FROM `" + HeaderTable + "` WHERE `owner_supplier_id` = '" + PelbeVanDb.MEs(ownerId) + "' AND `status` = 'Posted'";

        /// <summary>
        /// Payment voucher amounts allocated per settlement number for one owner.
        /// </summary>
        public static async Task<Dictionary<string, double>> PaidAsync(string ownerId, string cs = "")
        {
            // Keys compare by ordinal; a blank owner returns the empty map without querying.
            var map = new Dictionary<string, double>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(ownerId)) return map;
            // The allocation SQL receives this owner's bills from DuesSql as the dues and is
            // limited to Payment vouchers.
            var sql = PelbeVanFinanceHelper2.VoucherAllocationSql(PelbeVanDb.MEs(ownerId), DuesSql(ownerId), "AND a.`Type` = 'Payment' ");
            // Allocations are joined back to this owner's headers, summed per settlement number
            // and rounded to two places.
            await foreach (var (no, amt) in PelbeVanDb.MySQLStreamAsync(
                $"SELECT v.`InvoiceNo`, SUM(v.`Amt`) AS amt FROM ({sql}) v JOIN `" + HeaderTable + "` s ON s.`settlement_no` = v.`InvoiceNo` " +
                $"WHERE s.`owner_supplier_id` = '{PelbeVanDb.MEs(ownerId)}' GROUP BY v.`InvoiceNo`;",
                r => (PelbeVanDb.SafeStr(r, "InvoiceNo"), D(r["amt"])), cs))
                map[no] = Math.Round(amt, 2);
            return map;
        }

        /// <summary>Settlements in a range; <paramref name="ownerId"/> optional.</summary>
        public static async Task<List<OwnerSettlement>> ListAsync(DateTime from, DateTime to, string ownerId = "", bool report = false, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // An empty @o selects all owners through the (@o = '' OR …) condition below.
            var p = new Dictionary<string, object?> { ["@f"] = from.Date, ["@t"] = to.Date, ["@o"] = ownerId ?? "" };
            // The report flag is passed on to the outlet condition.
            var outlet = await PelbeVanTransport.OutletAndAsync("s.`outlet_id`", report, cs);
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT * FROM `" + HeaderTable + "` s WHERE s.`settle_date` BETWEEN @f AND @t " +
                "AND (@o = '' OR s.`owner_supplier_id` = @o)" + outlet + " ORDER BY s.`settle_date` DESC, s.`id` DESC;", Map, cs, p) ?? new List<OwnerSettlement>();
            // PaidAsync runs once per distinct owner rather than once per row; a bill with no
            // allocation gets 0.
            foreach (var owner in rows.Select(x => x.OwnerId).Distinct())
            {
                // Paid amounts are read per owner.
                var paid = await PaidAsync(owner, cs);
                foreach (var x in rows.Where(x => x.OwnerId == owner))
                    x.Paid = paid.GetValueOrDefault(x.SettlementNo, 0.0);
            }
            return rows;
        }

        /// <summary>
        /// Maps a header row; a NULL period bound becomes null.
        /// </summary>
        private static OwnerSettlement Map(MySqlDataReader r) => new()
        {
            Id = Convert.ToInt64(r["id"], CultureInfo.InvariantCulture),
            SettlementNo = PelbeVanDb.SafeStr(r, "settlement_no"),
            SettleDate = Convert.ToDateTime(r["settle_date"], CultureInfo.InvariantCulture),
            OwnerId = PelbeVanDb.SafeStr(r, "owner_supplier_id"), OwnerName = PelbeVanDb.SafeStr(r, "owner_name"),
            PeriodFrom = r["period_from"] is DBNull ? null : Convert.ToDateTime(r["period_from"], CultureInfo.InvariantCulture),
            PeriodTo = r["period_to"] is DBNull ? null : Convert.ToDateTime(r["period_to"], CultureInfo.InvariantCulture),
            Gross = D(r["gross_amount"]), Deductions = D(r["deduction_amount"]), Net = D(r["net_amount"]),
            JvNo = PelbeVanDb.SafeStr(r, "jvno"),
            OwnerGst = PelbeVanDb.SafeStr(r, "owner_gst"), GstPct = D(r["gst_pct"]), GstTaxable = D(r["gst_taxable"]),
            Igst = D(r["igst"]), Cgst = D(r["cgst"]), Sgst = D(r["sgst"]),
            TdsPct = D(r["tds_pct"]), TdsBase = D(r["tds_base"]), TdsAmount = D(r["tds_amount"]), TdsNote = PelbeVanDb.SafeStr(r, "tds_note"),
            TdsPan = PelbeVanDb.SafeStr(r, "tds_pan"),
            Status = PelbeVanDb.SafeStr(r, "status"), CancelReason = PelbeVanDb.SafeStr(r, "cancel_reason"),
            Notes = PelbeVanDb.SafeStr(r, "notes"), UserName = PelbeVanDb.SafeStr(r, "user_name")
        };

        /// <summary>One settlement with its lines.</summary>
        public static async Task<OwnerSettlement?> GetAsync(string no, string cs = "")
        {
            var p = new Dictionary<string, object?> { ["@no"] = no ?? "" };
            var rows = await PelbeVanDb.MySQLSelectTAsync<OwnerSettlement>("SELECT * FROM `" + HeaderTable + "` s WHERE s.`settlement_no` = @no LIMIT 1;", Map, cs, p);
            var h = rows?.FirstOrDefault();
            if (h == null) return null;
            // Lines come back in insertion order by id; a NULL ref_date becomes DateTime.MinValue.
            h.Lines = await PelbeVanDb.MySQLSelectTAsync("SELECT * FROM `" + LineTable + "` WHERE `settlement_no` = @no ORDER BY `id`;", r => new OwnerSettlementLine
            {
                LineType = PelbeVanDb.SafeStr(r, "line_type"), RefNo = PelbeVanDb.SafeStr(r, "ref_no"),
                RefDate = r["ref_date"] is DBNull ? DateTime.MinValue : Convert.ToDateTime(r["ref_date"], CultureInfo.InvariantCulture),
                VehicleId = PelbeVanDb.SafeStr(r, "vehicle_id"), VehicleNo = PelbeVanDb.SafeStr(r, "vehicle_no"),
                Basis = PelbeVanDb.SafeStr(r, "basis"), Unit = PelbeVanDb.SafeStr(r, "unit"), Qty = D(r["qty"]), Rate = D(r["rate"]),
                Amount = D(r["amount"]), LedgerId = PelbeVanDb.SafeStr(r, "ledger_id"), Description = PelbeVanDb.SafeStr(r, "description")
            }, cs, p) ?? new List<OwnerSettlementLine>();
            // Paid is filled for this one bill from the owner's allocation map.
            h.Paid = (await PaidAsync(h.OwnerId, cs)).GetValueOrDefault(h.SettlementNo, 0.0);
            return h;
        }

        /// <summary>
        /// Checks the stored journal against the settlement: empty when the journal still
        /// credits the owner with the settlement's net, otherwise a message saying what differs.
        /// </summary>
        public static async Task<string> JournalMismatchAsync(OwnerSettlement s, string cs = "")
        {
            // A cancelled bill has had its journal removed, so there is nothing to compare.
            if (s.IsCancelled) return "";
            // Sums the credits on the owner's lines under this jvno, ignoring disabled lines; a
            // value that cannot be parsed counts as 0.
            if (!double.TryParse(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(SUM(`Credit`),0) FROM `journal` WHERE `jvno` = @jv AND `ParticulerId` = @o AND COALESCE(`moredetails`->>'$.status','') <> 'disable';",
                    new() { ["@jv"] = s.JvNo, ["@o"] = s.OwnerId }, cs), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out var byJv)) byJv = 0;
            // An empty jvno, or no credit to the owner, is reported as a missing journal.
            if (string.IsNullOrEmpty(s.JvNo) || byJv == 0)
                return "Journal " + s.JvNo + " for this settlement is missing.";
            // The tolerance is one paisa. Example: a credit of 20,070.004 against net 20,070
            // passes; a credit of 20,000 is reported.
            return Math.Abs(byJv - s.Net) > 0.01
                ? $"Journal {s.JvNo} credits the owner {byJv:0.00}, not the settlement's {s.Net:0.00}: it was changed in Journal Entry."
                : "";
        }

        /// <summary>Cancels a settlement: journal removed, trips, recoverables and advances released.</summary>
        public static async Task<string> CancelAsync(string no, string reason, string cs = "")
        {
            // GetAsync also fills Paid, which the payment check below relies on.
            var s = await GetAsync(no, cs);
            if (s == null) return "Settlement " + no + " was not found.";
            // Cancelling a bill that is already cancelled returns success without doing anything.
            if (s.IsCancelled) return "";
            if (string.IsNullOrWhiteSpace(reason)) return "Give a reason for cancelling the settlement.";
            // Payments beyond the owner's own advance applications block the cancel.
            var paid = D(await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(SUM(`Amount`),0) FROM `acctransaction` WHERE `Type` = 'Payment' " +
                "AND `PelbevanRef` <> 'Disable' AND `Reference` = @no AND COALESCE(`moredetails`->>'$.Transport.Kind','') = 'Owner';",
                new() { ["@no"] = no }, cs));
            // Owner advance applications still referencing this bill are subtracted, because they
            // are released below rather than blocking. Example: Paid 5,000 with 5,000 from
            // advances leaves 0, so the cancel proceeds; Paid 5,000 with 3,000 from advances
            // leaves 2,000, which blocks it.
            if (s.Paid - paid > 0.005) return $"{s.Paid - paid:0.00} has been paid against {no}: cancel or change those payment vouchers first.";
            // The lock is checked on the settlement's own date.
            var lockMsg = await PelbeVanTransport.PeriodLockErrorAsync(s.SettleDate, "settlement", cs);
            if (lockMsg.Length > 0) return lockMsg;

            // The settlement's journal is removed WITH it. A journal carrying lines of another
            // voucher under the same number is never deleted wholesale.
            if (!string.IsNullOrEmpty(s.JvNo))
            {
                // Counts lines under this jvno whose moredetails Ref differs from the settlement
                // number; any such line stops the cancel before anything is deleted.
                var otherLines = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM `journal` WHERE `jvno` = @jv AND COALESCE(`moredetails`->>'$.Ref','') <> @no;",
                    new() { ["@jv"] = s.JvNo, ["@no"] = s.SettlementNo }, cs);
                if (otherLines != "0") return "Journal " + s.JvNo + " also holds lines of another voucher: remove this settlement's lines in Journal Entry, then cancel.";
                // The journal is removed before the status update below.
                if (!await PelbeVanBooks.DeleteJournalAsync(s.JvNo, cs))
                    return "The settlement's journal could not be removed.";
            }
            // The header is kept, with status Cancelled and the reason, and its lines stay. Trips,
            // expense stamps and owner advances are released by the same statements RollbackAsync
            // uses. The Posted filters in DuesSql and TdsForAsync then leave this bill out of dues
            // and FY totals.
            var ok = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `" + HeaderTable + "` SET `status` = 'Cancelled', `cancel_reason` = @r WHERE `settlement_no` = @no; " +
                "UPDATE `" + PelbeVanTransport.TripTable + "` SET `settlement_no` = '' WHERE `settlement_no` = @no; " +
                "UPDATE `expence` SET `moredetails` = JSON_SET(`moredetails`, '$.Transport.SettlementNo', '') WHERE `moredetails`->>'$.Transport.SettlementNo' = @no; " +
                // The owner's advances are released with the settlement: the reference goes back
                // to the trip the advance was stamped with.
                "UPDATE `acctransaction` a SET a.`Reference` = COALESCE(a.`moredetails`->>'$.Transport.TripNo',''), a.`PelbevanRef` = '' " +
                "WHERE a.`Type` = 'Payment' AND a.`Reference` = @no AND COALESCE(a.`moredetails`->>'$.Transport.Kind','') = 'Owner'; ",
                new Dictionary<string, object?> { ["@r"] = PelbeVanTransport.Cut(reason, 255), ["@no"] = no }, "", cs);
            // The cancel is logged only when the update succeeded.
            if (ok) await PelbeVanItemHelper.InsertUserLogs(no, s.Net, "Owner Settlement", HeaderTable, "Cancel", true, "");
            return ok ? "" : "The settlement could not be cancelled.";
        }
    }
}
