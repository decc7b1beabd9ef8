using System.Globalization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs
{
    public static class PelbeVanPeriodLock
    {
        public const string Table = "pelbevan_period_lock";
        private const string TriggerPrefix = "pelbevan_pl_";

        /// <summary>
        /// Part of every SIGNAL message.
        /// </summary>
        public const string ErrorMarker = "PelbeVan period lock";

        internal const string CreateTableSql =
            "CREATE TABLE IF NOT EXISTS `" + Table + "` (" +
            "`id` tinyint NOT NULL, `lock_date` date NULL, `set_by` int NULL, `set_at` datetime NULL, " +
            "`note` varchar(200) NOT NULL DEFAULT '', PRIMARY KEY (`id`)" +
            ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;";

        private static string Check(string row, string dateCol, string exempt) =>
            $"IF @pelbevan_uid IS NOT NULL AND DATE({row}.`{dateCol}`) <= (SELECT `lock_date` FROM `{Table}` WHERE `id` = 1)" +
            (string.IsNullOrEmpty(exempt) ? "" : " AND NOT (" + exempt.Replace("{ROW}", row) + ")") + " THEN " +
            $"SET @pelbevan_pl_msg = CONCAT('{ErrorMarker}: the books are locked up to ', " +
            $"DATE_FORMAT((SELECT `lock_date` FROM `{Table}` WHERE `id` = 1), '%d-%m-%Y'), " +
            "'. Entries on or before that date cannot be added, changed or removed.'); " +
            "SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = @pelbevan_pl_msg; END IF;";

        private static readonly (string Table, string DateCol, string Exempt)[] Locked =
        {
            ("sales_items",      "Date",         "OLD.`invoicetype` = 'PayLater'"),
            ("inventory",        "Date",         ""),
            ("acctransaction",   "date",         "{ROW}.`PelbevanRef` IN ('OBContra','Opening')"),
            ("expence",          "Date",         ""),
            ("journal",          "Date",         ""),
            ("stocktransfer",    "transferdate", ""),
        };

        /// <summary>
        /// Creates <see cref="Table"/> when absent, then installs any of the period-lock triggers that
        /// are missing on the tables the database has.  Returns false if the table or any trigger could
        /// not be created.
        /// </summary>
        internal static async Task<bool> EnsureAsync(MySqlConnection c, Func<MySqlConnection, string, Task<bool>> exec)
        {
            bool ok = await exec(c, CreateTableSql);

            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var cmd = new MySqlCommand(
                "SELECT TRIGGER_NAME FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME LIKE '"
                + TriggerPrefix.Replace("_", "\\_") + "%';", c))
            {
                await using (var r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync()) { have.Add(r.GetString(0)); }
                }
            }

            await using (var cmd = new MySqlCommand(
                "SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE();", c))
            {
                await using (var r = await cmd.ExecuteReaderAsync())
                {
                    while (await r.ReadAsync()) { names.Add(r.GetString(0)); }
                }
            }

            foreach (var (t, dateCol, exempt) in Locked)
            {
                // Tables this database lacks get no triggers.
                if (!names.Contains(t)) { continue; }

                // OLD.`invoicetype = 'PayLater'` only exists in a statement that has an OLD row.
                var oldExempt = exempt.StartsWith("OLD.", StringComparison.Ordinal) ? "" : exempt;
                var triggers = new[]
                {
                    ($"{TriggerPrefix}bi_{t}", $"CREATE TRIGGER `{TriggerPrefix}bi_{t}` BEFORE INSERT ON `{t}` FOR EACH ROW BEGIN {Check("NEW", dateCol, oldExempt)} END"),
                    ($"{TriggerPrefix}bu_{t}", $"CREATE TRIGGER `{TriggerPrefix}bu_{t}` BEFORE UPDATE ON `{t}` FOR EACH ROW BEGIN {Check("OLD", dateCol, exempt)} {Check("NEW", dateCol, exempt)} END"),
                    ($"{TriggerPrefix}bd_{t}", $"CREATE TRIGGER `{TriggerPrefix}bd_{t}` BEFORE DELETE ON `{t}` FOR EACH ROW BEGIN {Check("OLD", dateCol, exempt.Replace("{ROW}", "OLD"))} END"),
                };
                foreach (var x in triggers)
                {
                    // Existing triggers are matched by name only, so a changed trigger body is not
                    // applied to a database that already has the trigger.
                    if (have.Contains(x.Item1)) { continue; }
                    // A failed trigger does not stop the rest; it only makes the overall result
                    // false.
                    if (!await exec(c, x.Item2)) { ok = false; }
                }
            }
            return ok;
        }

        /// <summary>
        /// Returns null when there is no row, the date is NULL, or the text does not parse.
        /// </summary>
        public static async Task<DateTime?> GetAsync(string cs = "") =>
            DateTime.TryParseExact(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT DATE_FORMAT(`lock_date`, '%Y-%m-%d') FROM `{Table}` WHERE `id` = 1;", cs, false)
                , "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
                ? d : (DateTime?)null;

        /// <summary>null unlocks.</summary>
        public static async Task<bool> SetAsync(DateTime? lockDate, int? userId, string note = "", string cs = "")
        {
            // Only the date part is stored; a null lockDate writes NULL, which turns the check
            // off.
            var ld = lockDate.HasValue ? $"'{lockDate.Value:yyyy-MM-dd}'" : "NULL";
            var uid = userId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "NULL";
            return await PelbeVanDb.MySQLWorkAsync(
                $"INSERT INTO `{Table}` (`id`, `lock_date`, `set_by`, `set_at`, `note`) " +
                $"VALUES (1, {ld}, {uid}, NOW(), '{PelbeVanDb.MEs(note)}') " +
                $"ON DUPLICATE KEY UPDATE `lock_date` = {ld}, `set_by` = {uid}, `set_at` = NOW(), `note` = '{PelbeVanDb.MEs(note)}';",
                "", cs);
        }

        /// <summary>
        /// Matches on ErrorMarker text, so the SIGNAL message must keep containing it. Triggers
        /// already installed keep the text they were created with, because EnsureAsync skips
        /// existing names.
        /// </summary>
        public static bool IsLockError(string error) =>
            !string.IsNullOrEmpty(error) && error.Contains(ErrorMarker, StringComparison.Ordinal);
    }

    public static class PelbevanPrefWatermarks
    {
        /// <summary>
        /// A scope wins only for keys it contains; a key mapped to null reads as "".
        /// </summary>
        public static async Task<string> GetAsync(string mode) =>
            _scope.Value is { } s && s.TryGetValue(mode, out var v)
                ? v ?? string.Empty
                : await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = '" + PelbeVanDb.MEs(mode) + "'", "", false);

        /// <summary>
        /// Reads a batch of pelbevan_pref keys in ONE query.  Every key resolves to a string ("" when unset,
        /// to match GetAsync); null when no key was given or the read failed.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, string>> ReadAsync(params string[] modes)
        {
            if (modes == null || modes.Length == 0) { return null; }

            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Duplicate keys collapse to one entry, and keys with no stored row stay "". For
            // example, ReadAsync("a","b") with only "a" stored gives {a: stored value, b: ""}.
            foreach (var m in modes) { values[m] = string.Empty; }

            try
            {
                var keys = System.String.Join(",", modes.Select(m => "'" + PelbeVanDb.MEs(m) + "'"));

                await foreach (var r in PelbeVanDb.MySQLStreamAsync<(string Mode, string Value)>(
                    "SELECT `mode`, COALESCE(`moredetails`, '') AS `v` FROM `pelbevan_pref` WHERE `mode` IN (" + keys + ");",
                    reader => (reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                               reader.IsDBNull(1) ? string.Empty : reader.GetString(1)),
                    "", null))
                {
                    if (!string.IsNullOrEmpty(r.Mode))
                    {
                        values[r.Mode] = r.Value ?? string.Empty;
                    }
                }
            }
            catch
            {
                // Any failure discards partial results, so the caller never gets a half-filled
                // batch.
                return null;
            }
            return values;
        }

        /// <summary>
        /// Installs the given values for the current ExecutionContext (async-descendant only); the
        /// returned scope restores whatever was in effect — including an even outer scope — and a null
        /// or empty set scopes to a no-op.
        /// </summary>
        public static IDisposable BeginScope(IReadOnlyDictionary<string, string> values)
        {
            if (values == null || values.Count == 0) { return NoScope.Instance; }
            var previous = _scope.Value;
            // The new dictionary replaces the outer scope instead of merging with it, so keys
            // missing from it fall through to the database, not to the outer scope. AsyncLocal
            // makes the change visible to this flow and to async calls started after it, never to
            // the caller.
            _scope.Value = values;
            return new Scope(previous);
        }

        private static readonly AsyncLocal<IReadOnlyDictionary<string, string>> _scope =
            new AsyncLocal<IReadOnlyDictionary<string, string>>();

        /// <summary>Restores the previous values on dispose, so the scope can be nested.</summary>
        private sealed class Scope : IDisposable
        {
            private readonly IReadOnlyDictionary<string, string> _previous;
            private bool _disposed;

            public Scope(IReadOnlyDictionary<string, string> previous) { _previous = previous; }

            public void Dispose()
            {
                // A second Dispose must not restore again, or it would undo a scope opened later.
                if (_disposed) { return; }
                _disposed = true;
                _scope.Value = _previous;
            }
        }

        private sealed class NoScope : IDisposable
        {
            public static readonly NoScope Instance = new NoScope();
            private NoScope() { }
            public void Dispose() { }
        }
    }

    /// <summary>
    /// A vehicle on the company's own fleet — or a hired (market) one, which
    /// additionally has an owner (a supplier) and a per-trip cost.
    /// </summary>
    public sealed class TransportVehicle
    {
        public string Id { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string VehicleType { get; set; } = "";            // tipper, JCB, TC…
        public string Ownership { get; set; } = "Own";           // Own | Hired
        public string OwnerSupplierId { get; set; } = "";       // empty = this company
        public string OwnerName { get; set; } = "";
        public string DriverId { get; set; } = "";               // D000001 staff / AG:… agent
        public string DriverName { get; set; } = "";
        public double Capacity { get; set; }
        public string CapacityUnit { get; set; } = "MT";
        /// <summary>What is carried — picked from Items or a Department
        /// Service. The code identifies the item; the name is what shows.</summary>
        public string ServiceUid { get; set; } = "";
        public string ServiceName { get; set; } = "";
        public string BillingBasis { get; set; } = "Trip";       // Trip | Distance | Load | Hour | Weight | Volume
        public string BillingUnit { get; set; } = "";            // Distance: km/miles — Hour: hours/days
        public double DefaultRate { get; set; }
        /// <summary>
        /// Json.NET skips it, so it is not kept across a save and reload.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore] public string RateText { get; set; } = "";
        public double MinQty { get; set; }                       // the measure never bills below this
        public double MinAmount { get; set; }                    // nor below this
        public double OpeningOdo { get; set; }
        public double StoredTareKg { get; set; }                 // empty-body weight
        public string OwnerBasis { get; set; } = "Trip";         // Trip | Distance | Load | Hour | Weight | Volume
        public string OwnerUnit { get; set; } = "";              // Distance: km/mile — Hour: hour/day
        public double OwnerRate { get; set; }
        public double OwnerMinQty { get; set; }                  // never pay less than this measure
        public double OwnerMinAmount { get; set; }               // nor below this
        public double ExpectedKmpl { get; set; }                 // expected mileage for the odometer report — 0 leaves the row unjudged
        public double ExpectedLph { get; set; }                  // expected litres an hour
        public string CostCentreId { get; set; } = "";
        public int AssetId { get; set; }
        public bool KeepAsAsset { get; set; }
        public DateTime? AssetDate { get; set; }
        public string AssetAcqMode { get; set; } = "paid";       // paid | loan | capitalise
        public string AssetPaidFromId { get; set; } = "";       // the party charged for a "paid" purchase
        public double AssetCost { get; set; }
        public double AssetSalvage { get; set; }
        public string AssetMethod { get; set; } = "WDV";
        public double AssetRate { get; set; } = 15;
        public string AssetText { get; set; } = "";
        public bool AssetLocked { get; set; }
        public string Status { get; set; } = "Active";
        public string Notes { get; set; } = "";
        public List<TransportCrewMember> Crew { get; set; } = new();
        /// <summary>The tare is true from this date on — kept so editing the
        /// figure doesn't rewrite the past.</summary>
        public DateTime? TareDate { get; set; }

        /// <summary>
        /// Exact, case-sensitive match, so any other value, including "hired", is treated as own.
        /// </summary>
        public bool IsHired => Ownership == "Hired";
        public bool IsActive => Status == "Active";
        public string Display => string.IsNullOrWhiteSpace(VehicleType) ? VehicleNo : VehicleNo + " · " + VehicleType;
        public string OwnershipText => IsHired ? "Hired · " + OwnerName : "Own";
        public TransportVehicle Copy()
        {
            var copy = (TransportVehicle)MemberwiseClone();
            // MemberwiseClone would leave the copy sharing this vehicle's Crew list, so the copy
            // gets its own list of copied members. Editing the copy's crew then leaves this
            // vehicle untouched. The other members are strings and values.
            copy.Crew = Crew.Select(m => m.Copy()).ToList();
            return copy;
        }

        /// <summary>
        /// The picker shows the vehicle number, plus the type when one is set.
        /// </summary>
        public override string ToString() => Display;   // the picker draws this
    }


    /// <summary>One item of a consignment — goods carried, or goods billed.</summary>
    public sealed class TransportTripItem
    {
        public string Trip { get; set; } = "";
        public int LineNo { get; set; }
        public string LineType { get; set; } = "Carry";
        public string ItemUid { get; set; } = "";
        public string ItemName { get; set; } = "";
        public double Qty { get; set; }                 // sell lines only
        public string Unit { get; set; } = "";
        public double Rate { get; set; }
        public bool RateInclusive { get; set; }
        public double TaxPct { get; set; }
        public double WeightKg { get; set; }
        public double VolumeM3 { get; set; }
        public double BillQty { get; set; }
        public bool BillQtyManual { get; set; }
        public string Notes { get; set; } = "";

        public bool IsSell => LineType == "Sell";
        /// <summary>
        /// Only sell lines carry a value; carried goods are 0. Qty × Rate is rounded to two places,
        /// so 4 × 12.5 gives 50.
        /// </summary>
        public double Value => IsSell ? Math.Round(Qty * Rate, 2) : 0;
    }


    public sealed class TransportTrip
    {
        public long Id { get; set; }
        public string TripNo { get; set; } = "";
        /// <summary>
        /// Takes the date on which the object is created.
        /// </summary>
        public DateTime TripDate { get; set; } = DateTime.Today;
        public string Status { get; set; } = "Open";
        public string CustomerId { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public long ContractId { get; set; }
        public string ProjectSite { get; set; } = "";
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string Ownership { get; set; } = "Own";
        public string OwnerSupplierId { get; set; } = "";
        public string DriverId { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string LoadingLocation { get; set; } = "";
        public string UnloadingLocation { get; set; } = "";
        /// The countries a cross-border leg leaves and enters — empty for a
        /// domestic trip.
        public string OriginCountry { get; set; } = "";
        public string DestCountry { get; set; } = "";
        public string EwbNo { get; set; } = "";
        public DateTime? EwbDate { get; set; }
        public string EwbVehicle { get; set; } = "";
        public string BayanNo { get; set; } = "";
        public string PermitNo { get; set; } = "";
        public bool PodReceived { get; set; }
        public DateTime? PodDate { get; set; }
        public string PodBy { get; set; } = "";
        public string PodFile { get; set; } = "";
        public double UnloadedQty { get; set; }
        /// The trip this one is linked to.
        public string LinkedTrip { get; set; } = "";
        /// The customer's own order or reference number — empty is fine.
        public string OrderNo { get; set; } = "";
        public DateTime? SiteArrival { get; set; }
        public DateTime? SiteDeparture { get; set; }
        /// <summary>What the charges add up to.</summary>
        public double ChargesAmount => Math.Round(Charges.Sum(c => c.Amount), 2);
        /// <summary>The ordered steps of a trip
        /// (start → reached → left → end); for showing where a trip has got to.</summary>
        public static readonly (string Key, string Name)[] StepNames =
            { ("start", "Start"), ("arrive", "Reached site"), ("depart", "Left site"), ("end", "End") };

        /// <summary>
        /// Keyed by the StepNames keys. The stop text and the latest map link read only those keys,
        /// in StepNames order, so a point stored under any other key never shows.
        /// </summary>
        public Dictionary<string, TransportStepPoint> Points { get; set; } = new();
        public bool HasPoints => Points.Count > 0;
        /// <summary>Map link of the most recent stop — "" if none.</summary>
        public string LastPointUrl => Enumerable.Reverse(StepNames)
            .Select(s => Points.GetValueOrDefault(s.Key))
            .FirstOrDefault(p => p != null)?.MapUrl ?? "";

        /// <summary>
        /// Times are 24-hour and culture-independent, joined in step order whatever order the
        /// points were added, e.g. "Start 08:15 · Reached site 09:40".
        /// </summary>
        public string PointsText => string.Join(" · ",
            StepNames.Where(s => Points.ContainsKey(s.Key))
                     .Select(s => s.Name + " " + Points[s.Key].At.ToString("HH:mm", CultureInfo.InvariantCulture)));
        public double StartOdo { get; set; }
        public double EndOdo { get; set; }
        /// Meter readings on arriving at and leaving the site.
        public double ArriveReading { get; set; }
        public double DepartReading { get; set; }
        public double HmrStart { get; set; }
        public double HmrEnd { get; set; }
        /// <summary>
        /// A zero end reading counts as no hour meter, as does an end reading below the start.
        /// </summary>
        public bool HasHourMeter => HmrEnd > 0 && HmrEnd >= HmrStart;
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public double WorkingHours { get; set; }
        public bool HoursManual { get; set; }
        public double IdleHours { get; set; }
        public double BreakdownHours { get; set; }
        public double ClientDieselL { get; set; }
        /// <summary>
        /// 0 unless both times are set and departure is after arrival. Arrival 09:00 and departure
        /// 11:30 give 2.5.
        /// </summary>
        public double SiteHours => SiteArrival is { } a && SiteDeparture is { } d && d > a
            ? Math.Round((d - a).TotalHours, 2) : 0;
        public double TotalWeightKg { get; set; }
        public double TotalVolumeM3 { get; set; }
        /// <summary>Number of loads carried on the trip.</summary>
        public double Loads { get; set; } = 1;
        /// The work done, in the unit the rate card quotes.
        public double BillQty { get; set; }
        public bool BillQtyManual { get; set; }
        public double EmptyDistance { get; set; }
        public string DeliveredLocationId { get; set; } = "";
        public string BilledInvoice { get; set; } = "";


        public long RateCardId { get; set; }
        /// How the trip's turnover is read — see TransportBasis.
        public string FreightMode { get; set; } = "Separate";
        public string LoadLocationId { get; set; } = "";
        public string LoadLocationName { get; set; } = "";

        public double Rate { get; set; }
        public double TaxPct { get; set; }
        public bool TaxInclusive { get; set; }
        public double MinQty { get; set; }
        public double MinAmount { get; set; }
        public double MeasuredQty { get; set; }
        public double Amount { get; set; }
        public bool IsBilled { get; set; }
        public string SettlementNo { get; set; } = "";
        public double BilledAmount { get; set; }
        /// What the material sold on the trip billed.
        public double MaterialAmount { get; set; }
        /// The outlet the material sold from; 0 when none.
        public int OutletId { get; set; }
        /// Goods-movement document of the sold lines.
        public string StockDoc { get; set; } = "";
        public bool StockMoved { get; set; }
        public int StockMoves { get; set; }
        /// The measure and amount the owner's payout prices against.
        public double OwnerQty { get; set; }
        public bool OwnerQtyManual { get; set; }
        public double OwnerRate { get; set; }
        public double OwnerMinQty { get; set; }
        public double OwnerMinAmount { get; set; }
        public double OwnerMeasuredQty { get; set; }
        public double OwnerAmount { get; set; }

        public List<TripCharge> Charges { get; set; } = new();
        public List<TransportCrewMember> Crew { get; set; } = new();
        public List<TransportTripItem> Items { get; set; } = new();
        /// <summary>
        /// Gives "" when both ends are empty. If only one end is empty, that side is left blank,
        /// e.g. "Quarry → ".
        /// </summary>
        public string Route => LoadingLocation.Length > 0 || UnloadingLocation.Length > 0
            ? LoadingLocation + " → " + UnloadingLocation : "";
        /// <summary>
        /// Unlike Route, a missing end shows as "…", e.g. "… → Depot".
        /// </summary>
        public string RouteText => LoadingLocation.Length > 0 || UnloadingLocation.Length > 0
            ? (LoadingLocation.Length > 0 ? LoadingLocation : "…") + " → " + (UnloadingLocation.Length > 0 ? UnloadingLocation : "…") : "";
        /// <summary>
        /// Clamped at 0, so an end reading below the start, such as one not yet entered, gives 0
        /// rather than a negative distance. Start 12345.5 and end 12410 give 64.5.
        /// </summary>
        public double Distance => Math.Max(0, Math.Round(EndOdo - StartOdo, 2));
        /// <summary>Freight + charges + material — the full trip value.</summary>
        public double TotalValue => Math.Round(Amount + MaterialAmount + ChargesAmount, 2);

        /// <summary>
        /// Same exact match as on the vehicle; the owner-pay flags below are false whenever this is
        /// false.
        /// </summary>
        public bool IsHired => Ownership == "Hired";
        /// <summary>
        /// Settled means only that a settlement number is recorded.
        /// </summary>
        public bool IsSettled => SettlementNo.Length > 0;
        public bool HasSellLines => Items.Any(i => i.IsSell);
        /// <summary>
        /// A billed trip reads "Billed" whatever its stored status.
        /// </summary>
        public string StatusText => IsBilled ? "Billed" : Status;
        /// The minimum measure quietly lifted the charge off the measured quantity.
        public bool MinQtyApplied => !BillQtyManual && MinQty > 0 && MeasuredQty > 0 && MeasuredQty < MinQty - 0.00001;

        /// <summary>Separate freight: the minimum amount lifted the fare
        /// above quantity × rate.</summary>
        public bool MinFareApplied => FreightMode == "Separate" &&
                                      Amount > Math.Round(BillQty * Rate, 2) + 0.005;
        /// <summary>
        /// A manual owner quantity, a zero minimum or a zero (unmeasured) reading never counts as
        /// lifted. The 0.00001 margin stops float noise from flagging a reading that equals the
        /// minimum. With a minimum of 10, a reading of 7.5 flags and a reading of 10 does not.
        /// </summary>
        public bool OwnerMinQtyApplied => IsHired && !OwnerQtyManual && OwnerMinQty > 0 && OwnerMeasuredQty > 0 &&
                                          OwnerMeasuredQty < OwnerMinQty - 0.00001;
        /// The owner's minimum-pay floor lifted the payout above quantity × rate.
        public bool OwnerMinPayApplied => IsHired && OwnerAmount > Math.Round(OwnerQty * OwnerRate, 2) + 0.005;

        public string BillQtyText
        {
            get
            {
                var qty = BillQty.ToString("0.###", CultureInfo.InvariantCulture);
                // The switch matches on what TransportBasis.Normalize returns, not on the stored
                // text. Trips and loads read singular only at exactly 1. Any other basis takes its
                // unit from TransportBasis, with distance in the shown unit. The quantity keeps at
                // most three decimals with a dot separator, so 12.3456 gives "12.346".
                return TransportBasis.Normalize(BillingBasis) switch
                {
                    "Trip" => BillQty == 1 ? "1 trip" : qty + " trips",
                    "Load" => BillQty == 1 ? "1 load" : qty + " loads",
                    "Hour" => qty + " h",
                    _ => qty + " " + TransportBasis.UnitOf(BillingBasis, BillingUnit, PelbeVanTransport.ShownDistanceUnit),
                };
            }
        }

        /// <summary>
        /// Fixed day-month-year with invariant culture, whatever the machine's locale.
        /// </summary>
        public string DateText => TripDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        public string ServiceUid { get; set; } = "";
        public string ServiceName { get; set; } = "";
        public string BillingBasis { get; set; } = "Trip";
        public string BillingUnit { get; set; } = "";
        public string OwnerBasis { get; set; } = "Trip";
        public string OwnerUnit { get; set; } = "";
        public string CancelReason { get; set; } = "";
        public string Notes { get; set; } = "";
        public string UserName { get; set; } = "";
    }


    /// <summary>What a trip list is narrowed to, and which page of it.</summary>
    public sealed class TripFilter
    {
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string Status { get; set; } = "";
        public string VehicleId { get; set; } = "";
        public string CustomerId { get; set; } = "";
        public string DriverId { get; set; } = "";
        public string Search { get; set; } = "";
        public long ContractId { get; set; } = -1;
        public int Limit { get; set; } = 200;
        public int Offset { get; set; }
    }


    /// <summary>A picker option — a selection reads exactly like what it picks.</summary>
    public sealed record TransportPick(string Id, string Name, string Extra = "")
    {
        /// <summary>
        /// The picker shows the name, but record equality still compares Id, Name and Extra.
        /// </summary>
        public override string ToString() => Name;
    }


    /// <summary>A driver — a staff member, or an agent ("AG:" + the
    /// agent's id). The picker draws from both.</summary>
    public sealed record TransportDriver(string Id, string Name, string Kind, string Phone = "")
    {
        public const string Staff = "Staff", Agent = "Agent", AgentPrefix = "AG:";
        /// <summary>
        /// Read from Kind alone; an Id that starts with AgentPrefix does not make a driver an
        /// agent.
        /// </summary>
        public bool IsAgent => Kind == Agent;
        public string Initials
        {
            get
            {
                // A null name is taken as empty. Only spaces split words, so a name without spaces
                // gives one initial.
                var words = (Name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) return "?";
                if (words.Length == 1) return words[0].Substring(0, 1).ToUpperInvariant();
                // Takes the first letters of the first and last words, upper-cased: "north east
                // depot" gives "ND".
                return (words[0].Substring(0, 1) + words[^1].Substring(0, 1)).ToUpperInvariant();
            }
        }
        public override string ToString() => Name;
    }
}
