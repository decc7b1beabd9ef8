using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.cs
{
    /// <summary>
    /// Glue between Transport and the rest of PelbeVan. A vehicle becomes one cost
    /// centre under the Fleet cost centre, which is what makes every trip actual
    /// costed to that vehicle, and its cost becomes a depreciable fixed asset.
    /// </summary>
    public static partial class PelbeVanTransport
    {
        /// <summary>
        /// Fleet is the parent every vehicle centre sits under. Created once on first
        /// use and remembered, but re-verified each time.
        /// </summary>
        private static async Task<string> EnsureFleetParentAsync(IPelbeVanNumberSource numbers, string cs)
        {
            var st = await LoadSettingsAsync(cs);
            // The stored id is re-checked because the row may have been deleted since it was
            // saved.
            if (!string.IsNullOrWhiteSpace(st.FleetCostCentreId) && await PelbeVanDb.MySQLStringAsync(
                    "SELECT 1 FROM `cost_centres` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = st.FleetCostCentreId }, cs) == "1")
                return st.FleetCostCentreId;

            // Before creating anything, a top-level centre already named Fleet is adopted, so lost
            // settings do not produce a second Fleet.
            var existing = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `cost_centres` WHERE `name` = 'Fleet' AND `parent_id` IS NULL LIMIT 1;", cs, false) ?? "";
            string id = existing;
            if (id.Length == 0)
            {
                id = await NextCostCentreIdAsync(numbers, cs);
                if (!await PelbeVanDb.MySQLWorkAsync(
                        "INSERT INTO `cost_centres` (`id`,`name`,`description`,`parent_id`) VALUES (@id,'Fleet',"
                        + "'Transport vehicles (one cost centre per vehicle)',NULL);",
                        new Dictionary<string, object> { ["@id"] = id }, "", cs))
                    throw new InvalidOperationException("Could not create the Fleet cost centre.");
            }
            // The id is written back to settings however it was found.
            st.FleetCostCentreId = id;
            await SaveSettingsAsync(st, cs);
            return id;
        }

        /// <summary>Reuse the host's cost-centre numbering when it has it; otherwise take one from the register.</summary>
        private static async Task<string> NextCostCentreIdAsync(IPelbeVanNumberSource numbers, string cs)
        {
            // Host numbering is used when the source offers it; otherwise a register number is
            // taken and given its base code.
            if (numbers is IPelbeVanTransportNumbers tn) return await tn.NextCostCentreIdAsync();
            string raw = await ZendeRix.ZendeRixHelper.GetInvoiceNo(VoucherRefMode.costcentre, includePrefix: true);
            return await PelbeVanBaseLanes.WithBaseCodeAsync(VoucherRefMode.costcentre, raw);
        }

        /// <summary>
        /// Create or update the cost centre for this vehicle, keeping its display
        /// name in step when the vehicle is renamed.
        /// </summary>
        public static async Task<string> EnsureVehicleCostCentreAsync(TransportVehicle v, IPelbeVanNumberSource numbers, string cs = "")
        {
            string parent = await EnsureFleetParentAsync(numbers, cs);
            string name = "Vehicle " + v.VehicleNo;

            if (!string.IsNullOrWhiteSpace(v.CostCentreId) && await PelbeVanDb.MySQLStringAsync(
                    "SELECT 1 FROM `cost_centres` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = v.CostCentreId }, cs) == "1")
            {
                // Only the name is kept in step; the parent is never changed. The `<>` test makes
                // an unchanged name a no-op.
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `cost_centres` SET `name` = @n WHERE `id` = @id AND `name` <> @n;",
                    new Dictionary<string, object> { ["@n"] = name, ["@id"] = v.CostCentreId }, "", cs);
                return v.CostCentreId;
            }

            // A vehicle may already have a centre with this name under Fleet.
            string existing = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `cost_centres` WHERE `name` = @n AND `parent_id` = @p LIMIT 1;",
                new Dictionary<string, object> { ["@n"] = name, ["@p"] = parent }, cs);
            string id = existing ?? "";
            // A centre found by name is returned as is; v.CostCentreId is not set here.
            if (id.Length > 0) return id;

            id = await NextCostCentreIdAsync(numbers, cs);
            if (!await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `cost_centres` (`id`,`name`,`description`,`parent_id`) VALUES (@id,@n,@d,@p);",
                    new Dictionary<string, object>
                    {
                        ["@id"] = id, ["@n"] = name,
                        ["@d"] = Cut(v.VehicleType, 200), ["@p"] = parent
                    }, "", cs))
                throw new InvalidOperationException("Could not create the vehicle's cost centre.");
            return id;
        }

        /// <summary>Register or refresh the vehicle's cost as a fixed asset, and
        /// locate it under the chart of accounts - the existing asset's account, else a new one.</summary>
        public static async Task<string> SaveVehicleAssetAsync(TransportVehicle v, IPelbeVanNumberSource numbers, string cs = "")
        {
            // Hired vehicles and those not kept as assets return "", the same as success.
            if (v.IsHired || !v.KeepAsAsset) return "";
            try
            {
                var old = v.AssetId > 0
                    ? (await PelbeVanFixedAssets.ListAsync(true, cs)).FirstOrDefault(x => x.Id == v.AssetId)
                    : null;
                // An existing asset keeps its account, so changing the vehicle type does not move
                // it.
                string accountId = old?.AssetAccountId ?? "";
                string type = (v.VehicleType ?? "").ToLowerInvariant();
                // Counts as machinery when billed by the hour or when the type contains one of
                // these words. Example: "Hydraulic Excavator".
                bool machine = v.BillingBasis == "Hour"
                    || new[] { "jcb", "crusher", "excavator", "loader", "crane", "roller", "dozer",
                        "grader", "machine" }.Any(type.Contains);
                if (accountId.Length == 0)
                {
                    var groups = await PelbeVanFixedAssets.LedgerGroupsAsync(cs);
                    accountId = await PelbeVanFixedAssets.CreateAssetLedgerAsync(
                        machine ? "Plant and Machinery" : "Vehicles",
                        PelbeVanFixedAssets.GuessLedgerGroup(machine ? "machinery" : "vehicle", groups), numbers, cs);
                }

                // Category, accumulated and depreciation accounts, use date, opening depreciation
                // and notes come from the existing asset. Cost, salvage, method and rate come from
                // the vehicle, and any method other than SLM becomes WDV.
                var asset = new PelbeVanFixedAssets.Asset
                {
                    Id = old?.Id ?? 0,
                    Code = v.VehicleNo,
                    Name = string.IsNullOrWhiteSpace(v.VehicleType) ? v.VehicleNo
                        : v.VehicleNo + " (" + v.VehicleType + ")",
                    Category = string.IsNullOrEmpty(old?.Category)
                        ? (machine ? "Plant and machinery" : "Vehicles")
                        : old.Category,
                    AssetAccountId = accountId,
                    AccumAccountId = old?.AccumAccountId ?? "*",
                    DepAccountId = old?.DepAccountId ?? "",
                    PurchaseDate = v.AssetDate ?? old?.PurchaseDate ?? DateTime.Today,
                    UseDate = old?.UseDate ?? v.AssetDate ?? DateTime.Today,
                    Cost = Math.Round(v.AssetCost, 2),
                    Salvage = Math.Round(v.AssetSalvage, 2),
                    Method = v.AssetMethod == "SLM" ? "SLM" : "WDV",
                    Rate = v.AssetRate,
                    OpeningDep = old?.OpeningDep ?? 0,
                    OpeningDepUpto = old?.OpeningDepUpto,
                    Notes = string.IsNullOrEmpty(old?.Notes) ? "Transport vehicle " + v.VehicleNo : old.Notes,
                    AcqMode = v.AssetAcqMode,
                    AcqAccountId = v.AssetPaidFromId ?? "",
                    CostCentreId = v.CostCentreId
                };

                int id = await PelbeVanFixedAssets.SaveAsync(asset, numbers, cs);
                // The link is written only when the id changed, as when a new asset was created.
                if (id != v.AssetId)
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `transport_vehicle` SET `asset_id` = @a WHERE `id` = @id;",
                        new Dictionary<string, object> { ["@a"] = id, ["@id"] = v.Id }, "", cs);
                    v.AssetId = id;
                }
                return "";
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                // An asset error does not unwind the save of the vehicle itself.
                // Return the message so the screen can show it.
                return ex.Message;
            }
        }

        /// <summary>Pull the asset record behind <see cref="TransportVehicle.AssetId"/> for display.
        /// The depreciation fields are the register's own, so posted depreciation can't drift from
        /// Fixed Assets - but the fields are only writable when nothing has been posted yet.</summary>
        public static async Task LoadVehicleAssetAsync(TransportVehicle v, string cs = "")
        {
            // With no asset linked, the asset display and lock are cleared.
            if (v.AssetId <= 0)
            {
                v.KeepAsAsset = false;
                v.AssetText = "";
                v.AssetLocked = false;
                return;
            }
            var a = (await PelbeVanFixedAssets.ListAsync(true, cs))
                .FirstOrDefault(x => x.Id == v.AssetId);
            // The cleared link is in memory only; nothing is saved here.
            if (a == null)
            {
                // A broken link (asset deleted elsewhere) must not block saving the
                // vehicle itself.
                v.AssetId = 0;
                v.KeepAsAsset = false;
                v.AssetText = "Its fixed asset was deleted from the register.";
                return;
            }
            v.KeepAsAsset = true;
            v.AssetDate = a.PurchaseDate;
            v.AssetCost = a.Cost;
            v.AssetSalvage = a.Salvage;
            v.AssetMethod = a.Method;
            v.AssetRate = a.Rate;
            v.AssetAcqMode = a.AcqMode;
            v.AssetPaidFromId = a.AcqAccountId;
            // Once any depreciation is posted, the asset fields lock.
            v.AssetLocked = a.PostedDep > 0;          // book value no longer equals cost
            v.AssetText = $"Fixed asset #{a.Id} · cost {qfx(a.Cost)}"
                + $" · depreciation posted {qfx(a.PostedDep)}"
                + $" · book value {qfx(a.BookValue)}"
                + (a.DepreciatedTo == null ? "" : $" · to {a.DepreciatedTo:dd-MM-yyyy}")
                + (a.Status == "active" ? "" : " · " + a.Status);
        }

        /// <summary>
        /// A vehicle's register entry is ended instead of deleted, and reactivating
        /// restores it, without touching a single trip.
        /// </summary>
        public static async Task<string> SetVehicleStatusAsync(string id, bool active, string cs = "")
        {
            // Only the status changes. "" means success.
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_vehicle` SET `status` = @st WHERE `id` = @id;",
                new Dictionary<string, object> { ["@st"] = active ? "Active" : "Inactive", ["@id"] = id }, "", cs)
                ? "" : "The vehicle could not be updated.";
        }

        /// <summary>A blank trip pre-filled from a vehicle and its service's rule.</summary>
        public static async Task<TransportTrip> TripDefaultsAsync(TransportVehicle v, string cs = "")
        {
            // The service may be missing. The vehicle's default rate wins when above 0, else the
            // service price, else 0. Owner pay figures are zero unless the vehicle is hired.
            var svc = await GetServiceAsync(v.ServiceUid, cs);
            return new TransportTrip
            {
                VehicleId = v.Id,
                VehicleNo = v.VehicleNo,
                Ownership = v.Ownership,
                OwnerSupplierId = v.OwnerSupplierId,
                DriverId = v.DriverId,
                DriverName = v.DriverName,
                Crew = v.Crew.Select(m => m.Copy()).ToList(),
                ServiceUid = v.ServiceUid,
                ServiceName = svc?.Name ?? v.ServiceName,
                BillingBasis = v.BillingBasis,
                BillingUnit = v.BillingUnit,
                Rate = v.DefaultRate > 0 ? v.DefaultRate : svc?.SellingPrice ?? 0,
                TaxPct = svc?.TaxPct ?? 0,
                TaxInclusive = svc?.TaxInclusive ?? false,
                MinQty = v.MinQty,
                MinAmount = v.MinAmount,
                OwnerBasis = v.OwnerBasis,
                OwnerUnit = v.OwnerUnit,
                OwnerRate = v.IsHired ? v.OwnerRate : 0,
                OwnerMinQty = v.IsHired ? v.OwnerMinQty : 0,
                OwnerMinAmount = v.IsHired ? v.OwnerMinAmount : 0
            };
        }

        /// <summary>
        /// The last reading recorded for a vehicle - its highest closing reading on any
        /// live trip, else the opening reading - which the next opening odometer must not
        /// go below. 0 when nothing has been recorded yet.
        /// </summary>
        public static async Task<double> LastEndOdoAsync(string vehicleId, string excludeTripNo = "", string cs = "")
        {
            // MAX over no rows is NULL, so the opening reading is used only when no live trip has
            // a closing reading; once one exists, the opening reading is not consulted. A missing
            // vehicle or a NULL opening reading gives 0.
            string sql = "SELECT COALESCE((SELECT MAX(`end_odo`) FROM `transport_trip`"
                + " WHERE `vehicle_id` = @v AND `status` <> 'Cancelled' AND `trip_no` <> @t"
                + " AND `end_odo` > 0), (SELECT `opening_odo` FROM `transport_vehicle` WHERE `id` = @v), 0);";
            string raw = await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object> { ["@v"] = vehicleId, ["@t"] = excludeTripNo ?? "" }, cs);
            // Parsed with the invariant culture to match the database's decimal point. Unparsable
            // or null text gives 0.
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        /// <summary>
        /// The meter bounds around a proposed reading: the highest reading kept on an
        /// EARLIER trip (the greater of its start and closing) and the lowest reading kept
        /// on a LATER one (its start, else its closing). Going back or forward past them
        /// would corrupt the record of what the vehicle did, so
        /// <see cref="MeterReadingErrorAsync"/> refuses.
        ///
        /// <para><paramref name="excludeTripNo"/> keeps a trip out of its own bounds while
        /// it is being re-saved - without it, re-keying its reading could only repeat it.</para>
        ///
        /// <para>On the entered day a trip is ordered by its start time when both times
        /// are known, otherwise by registration order against the trip being re-saved.</para>
        ///
        /// <para><paramref name="wholeDay"/> leaves the entered day's other trips out of
        /// both bounds.</para>
        /// </summary>
        public static async Task<MeterBounds> MeterBoundsAsync(string vehicleId, bool hourMeter,
            DateTime date, DateTime? at, string excludeTripNo = "", bool wholeDay = false, string cs = "")
        {
            string start = hourMeter ? "`hmr_start`" : "`start_odo`", end = hourMeter ? "`hmr_end`" : "`end_odo`";

            var p = new Dictionary<string, object>
            {
                ["@v"] = vehicleId ?? "", ["@d"] = date.Date,
                ["@at"] = (object)at ?? DBNull.Value, ["@t"] = excludeTripNo ?? "",
                ["@whole"] = wholeDay ? 1 : 0
            };

            // Decides which same-day trips count as earlier. When both the entered time and the
            // other trip's start time are known, a trip starting at or before @at is earlier.
            // Otherwise the row id is compared with the id of the trip being re-saved. A new trip
            // has no such row, so the COALESCE gives 2147483647 and every same-day trip counts as
            // earlier.
            const string sameDayBefore = "(@whole = 0 AND o.`trip_date` = @d AND ("
                + "CASE WHEN @at IS NOT NULL AND o.`start_time` IS NOT NULL THEN o.`start_time` <= @at"
                + " ELSE o.`id` < COALESCE((SELECT x.`id` FROM `transport_trip` x WHERE x.`trip_no` = @t LIMIT 1), 2147483647)"
                + " END))";
            // This is the negation of sameDayBefore for the same day, so a same-day trip lands in
            // exactly one bound. With @whole = 1 both conditions are false and same-day trips
            // count in neither.
            const string sameDayAfter = "(@whole = 0 AND o.`trip_date` = @d AND NOT ("
                + "CASE WHEN @at IS NOT NULL AND o.`start_time` IS NOT NULL THEN o.`start_time` <= @at"
                + " ELSE o.`id` < COALESCE((SELECT x.`id` FROM `transport_trip` x WHERE x.`trip_no` = @t LIMIT 1), 2147483647)"
                + " END))";

            // Cancelled trips and the trip being re-saved are kept out of both bounds.
            const string mine = "o.`vehicle_id` = @v AND o.`status` <> 'Cancelled' AND o.`trip_no` <> @t";

            // The odometer floor starts from the vehicle's own opening reading: it is a
            // real reading and a trip must not be allowed back below it.
            double floor = 0; string floorFrom = "";
            // Hour meters have no opening reading here, so their floor starts at 0.
            if (!hourMeter)
            {
                var o = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `opening_odo` FROM `transport_vehicle` WHERE `id` = @v;", p, cs) ?? "";
                if (double.TryParse(o, NumberStyles.Float, CultureInfo.InvariantCulture, out double ov) && ov > 0)
                { floor = ov; floorFrom = "the vehicle's opening reading"; }
            }
            // The greater of start and closing is taken so a trip with only one reading still
            // counts. Rows with both readings zero are left out, and DESC LIMIT 1 keeps the
            // highest.
            var b = (await PelbeVanDb.MySQLSelectTAsync($"SELECT o.`trip_no`, o.`trip_date`, GREATEST(o.{start}, o.{end}) AS r FROM `transport_trip` o "
                + $"WHERE {mine} AND GREATEST(o.{start}, o.{end}) > 0 AND (o.`trip_date` < @d OR {sameDayBefore}) ORDER BY r DESC LIMIT 1;",
                rd => new MeterRow(PelbeVanDb.SafeStr(rd, "trip_no"),
                    Convert.ToDateTime(rd["trip_date"], CultureInfo.InvariantCulture), D(rd["r"])), cs, p)
                ?? new List<MeterRow>()).FirstOrDefault();
            // A trip only replaces the opening reading when it is higher, so FloorFrom names the
            // source that actually set the floor. Example: opening 12000 and an earlier trip at
            // 12450 give a floor of 12450 from that trip.
            if (b != null && b.R > floor) { floor = b.R; floorFrom = $"trip {b.TripNo} on {b.Date:dd-MM-yyyy}"; }

            // A later trip's first reading sets the ceiling.
            var a = (await PelbeVanDb.MySQLSelectTAsync($"SELECT o.`trip_no`, o.`trip_date`, IF(o.{start} > 0, o.{start}, o.{end}) AS r FROM `transport_trip` o "
                + $"WHERE {mine} AND GREATEST(o.{start}, o.{end}) > 0 AND (o.`trip_date` > @d OR {sameDayAfter}) ORDER BY r ASC LIMIT 1;",
                rd => new MeterRow(PelbeVanDb.SafeStr(rd, "trip_no"),
                    Convert.ToDateTime(rd["trip_date"], CultureInfo.InvariantCulture), D(rd["r"])), cs, p)
                ?? new List<MeterRow>()).FirstOrDefault();

            // A ceiling of 0 means no later trip, and MeterReadingErrorAsync treats 0 as no bound.
            return new MeterBounds(floor, floorFrom,
                a?.R ?? 0, a == null ? "" : $"trip {a.TripNo} on {a.Date:dd-MM-yyyy}");
        }

        /// <summary>
        /// The application's view of the meter rule. "" when the reading is fine;
        /// otherwise the reason, so the user can check the number rather than be
        /// shown the database's cryptic signal.
        /// </summary>
        public static async Task<string> MeterReadingErrorAsync(string vehicleId, bool hourMeter,
            DateTime date, DateTime? at, double first, double last, string excludeTripNo = "",
            bool wholeDay = false, string unit = "", string cs = "")
        {
            // With neither reading keyed there is nothing to check. A missing one takes the
            // other's value, so a trip with only a closing reading is checked at that single
            // value.
            if (first <= 0 && last <= 0) return "";
            if (first <= 0) first = last;
            if (last <= 0) last = first;

            var b = await MeterBoundsAsync(vehicleId, hourMeter, date, at, excludeTripNo,
                wholeDay, cs);
            string what = hourMeter ? "hour meter" : "odometer";
            string u = unit.Length > 0 ? " " + unit : "";

            // The trip's first reading is tested against the floor and its last against the
            // ceiling, so the whole run must fit between them. Differences within Eps are let
            // through.
            if (b.Floor > 0 && first < b.Floor - Eps)
                return $"The {what} reading {N(first)}{u} is below {b.FloorFrom} "
                    + $"({N(b.Floor)}{u}). A reading can't go back: check the number.";

            if (b.Ceiling > 0 && last > b.Ceiling + Eps)
                return $"The {what} reading {N(last)}{u} is above the start of {b.CeilingFrom} "
                    + $"({N(b.Ceiling)}{u}), which came later. Check the number or that trip.";

            return "";
        }

        internal static bool UsesHourMeterTrip(TransportTrip t) => PelbeVanTransportDriver.UsesHourMeter(t);

        /// <summary>
        /// The last CLOSING hour reading recorded for a vehicle on any live trip, ignoring
        /// this trip's own row, so the next trip's first reading must not be below any
        /// closing reading already keyed.
        /// </summary>
        public static async Task<double> LastEndHmrAsync(string vehicleId, string excludeTripNo = "", string cs = "")
        {
            // Unlike the odometer, there is no opening reading to fall back on, so with no closing
            // hour reading the result is 0.
            string sql = "SELECT COALESCE(MAX(`hmr_end`), 0) FROM `transport_trip`"
                + " WHERE `vehicle_id` = @v AND `status` <> 'Cancelled' AND `trip_no` <> @t AND `hmr_end` > 0;";
            string raw = await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object> { ["@v"] = vehicleId, ["@t"] = excludeTripNo ?? "" }, cs);
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
        }

        // --------------------------------------------------------------- quantities

        /// <summary>
        /// Effective hours work out from the meters when both are kept, the clock
        /// otherwise, and an amount typed wins over either.
        /// </summary>
        public static double EffectiveHours(TransportTrip t)
        {
            // Meters win unless hours were typed. Example: 1520.5 to 1528.25 gives 7.75.
            if (!t.HoursManual && t.HasHourMeter) return Math.Round(t.HmrEnd - t.HmrStart, 2);
            // Typed hours, or a missing start or end time, keep the stored WorkingHours, floored
            // at 0. Recalculate writes the result back, so that value carries over between
            // recalculations.
            if (t.HoursManual || t.StartTime == null || t.EndTime == null) return Math.Max(0, t.WorkingHours);
            // Example: 08:00 to 13:30 gives 5.5. An end before the start gives 0.
            return Math.Max(0, Math.Round((t.EndTime.Value - t.StartTime.Value).TotalHours, 2));
        }

        /// <summary>
        /// The minimum only lifts a quantity that was actually measured, so a zero run stays at
        /// zero. Example: 6 measured with a minimum of 10 gives 10.
        /// </summary>
        private static double AtLeast(double measured, double min) =>
            measured > 0 && min > measured ? Math.Round(min, 4) : measured;

        /// <summary>
        /// Example: 4 × 250 = 1000 with a minimum amount of 1500 gives 1500. A zero quantity stays
        /// at its computed amount.
        /// </summary>
        private static double Priced(double qty, double rate, double minAmount)
        {
            double v = Math.Round(qty * rate, 2);
            return qty > 0 && minAmount > v ? Math.Round(minAmount, 2) : v;
        }

        /// <summary>
        /// The measured quantity of a trip on a basis and unit.
        /// </summary>
        /// <remarks>
        /// <para>On the quantity basis the items' billed quantities are summed when the
        /// unit is the trip's own billing unit; any other unit is converted item by
        /// item, each with its own UOM and conversion.</para>
        ///
        /// <para>Returns null when an item cannot be converted to the unit.</para>
        /// </remarks>
        public static double? QtyOn(TransportTrip t, string basis, string unit, TransportSettings s,
            IReadOnlyDictionary<string, TransportItemFacts> facts)
        {
            switch (TransportBasis.Normalize(basis))
            {
                case "Distance": return t.Distance;
                case "Load": return Math.Max(0, t.Loads);
                case "Hour": return EffectiveHours(t);
                case "Quantity": break;
                // Any basis not listed counts as one unit per trip.
                default: return 1;
            }

            // Same unit on the quantity basis uses each item's BillQty as it stands, typed or
            // already converted by Recalculate.
            if (unit.Equals(t.BillingUnit, StringComparison.OrdinalIgnoreCase)
                && t.BillingBasis == "Quantity")
                return t.Items.Sum(i => i.BillQty);

            double sum = 0;
            foreach (var it in t.Items)
            {
                TransportItemFacts f = null;
                // Null facts or a missing uid leave f null for ConvertQty.
                facts?.TryGetValue(it.ItemUid, out f);
                var qty = ConvertQty(it, unit, f, s);
                // One item that can't be converted makes the whole quantity null. Recalculate
                // treats that as 0.
                if (qty == null) return null;
                sum += qty.Value;
            }
            return Math.Round(sum, 4);
        }

        /// <summary>Recompute every derived figure on a trip from its stops, charges and items.</summary>
        public static void Recalculate(TransportTrip t, TransportSettings s,
            IReadOnlyDictionary<string, TransportItemFacts> facts)
        {
            // Items are converted before MeasuredQty because QtyOn sums their BillQty on the
            // quantity basis. A failed conversion keeps the previous BillQty.
            foreach (var it in t.Items)
                if (t.BillingBasis == "Quantity" && !it.BillQtyManual)
                {
                    TransportItemFacts f = null;
                    facts?.TryGetValue(it.ItemUid, out f);
                    it.BillQty = ConvertQty(it, t.BillingUnit, f, s) ?? it.BillQty;
                }

            t.TotalWeightKg = Math.Round(t.Items.Sum(i => i.WeightKg), 3);
            t.TotalVolumeM3 = Math.Round(t.Items.Sum(i => i.VolumeM3), 4);
            t.WorkingHours = EffectiveHours(t);
            t.MaterialAmount = Math.Round(t.Items.Sum(i => i.Value), 2);
            t.MeasuredQty = Math.Round(QtyOn(t, t.BillingBasis, t.BillingUnit, s, facts) ?? 0, 4);

            // A typed bill quantity is kept, and with it the minimum amount is dropped on the next
            // line.
            if (!t.BillQtyManual) t.BillQty = AtLeast(t.MeasuredQty, t.MinQty);
            // Included freight bills 0, which also makes every PercentOfFreight charge 0.
            t.Amount = t.FreightMode == "Included"
                ? 0 : Priced(t.BillQty, t.Rate, t.BillQtyManual ? 0 : t.MinAmount);

            // Owner pay is settled on its own basis and unit, against the same
            // measure of the run - which is why the basis and the pay basis are separate.
            if (t.IsHired)
            {
                t.OwnerMeasuredQty = Math.Round(QtyOn(t, t.OwnerBasis, t.OwnerUnit, s, facts) ?? 0, 4);
                if (!t.OwnerQtyManual) t.OwnerQty = AtLeast(t.OwnerMeasuredQty, t.OwnerMinQty);
                t.OwnerAmount = Priced(t.OwnerQty, t.OwnerRate, t.OwnerQtyManual ? 0 : t.OwnerMinAmount);
            }
            else
            {
                // Owner figures are zeroed for vehicles that are not hired.
                t.OwnerQty = t.OwnerMeasuredQty = t.OwnerAmount = 0;
            }

            // Charges come last because PercentOfFreight reads the freshly computed t.Amount.
            RecalculateCharges(t);
        }

        /// <summary>Load, unload, toll and the like - one formula per kind.</summary>
        public static void RecalculateCharges(TransportTrip t)
        {
            foreach (var c in t.Charges)
            {
                // Negative quantities and rates are clamped to 0 before any formula uses them.
                c.Qty = Math.Max(0, c.Qty);
                c.Rate = Math.Max(0, c.Rate);
                // A per-hour charge takes the hours on site past its free allowance,
                // unless its quantity was typed.
                if (c.Kind == "PerHour" && !c.QtyTyped && t.SiteHours > 0)
                    c.Qty = Math.Max(0, Math.Round(t.SiteHours - c.FreeHours, 2));
                // Actual keeps the typed amount, Flat with no quantity counts once, and every
                // other kind is quantity × rate. Example: PerHour with 5.5 site hours, 2 free and
                // rate 300 gives 3.5 × 300 = 1050.
                c.Amount = c.Kind switch
                {
                    "Actual" => Math.Round(Math.Max(0, c.Amount), 2),
                    // A percentage is of the trip's own freight only, not of other charges.
                    "PercentOfFreight" => Math.Round(t.Amount * c.Rate / 100.0, 2),
                    "Flat" => Math.Round(c.Rate * (c.Qty > 0 ? c.Qty : 1), 2),
                    _ => Math.Round(c.Qty * c.Rate, 2)
                };
            }
        }

        /// <summary>A charge line seeded from its type's defaults.</summary>
        public static TripCharge NewCharge(TransportChargeTypeDef type) => new()
        {
            Type = type.Key,
            Name = type.Name,
            Kind = type.Kind,
            Rate = type.Rate,
            FreeHours = type.FreeHours,
            Qty = type.Kind is "Flat" or "PerStop" or "PerDay" ? 1 : 0,
            OwnerSharePct = type.OwnerSharePct,
            PureAgent = type.PureAgent
        };

        // ------------------------------------------------------------------ trip ledgers

        /// <summary>The freight line a trip drops into its journal and invoice.</summary>
        public static (double qty, double rate, string desc) FreightLine(TransportTrip t, TransportSettings s)
        {
            string unit = s.BasisUnit(t.BillingBasis, t.BillingUnit);
            string head = $"{t.TripNo} · {t.VehicleNo} · {t.DateText}";
            string route = t.Route.Length > 0 ? " · " + t.Route : "";

            // A minimum fare posts as one unit at the whole amount, so quantity × rate equals what
            // was billed.
            if (t.MinFareApplied)
                return (1, t.Amount, Cut($"{head} · minimum fare (actual {N(t.MeasuredQty)} {unit}){route}", 200));
            // BillQty is already raised to the minimum; the actual run appears only in the text.
            if (t.MinQtyApplied)
                return (t.BillQty, t.Rate, Cut($"{head} · {N(t.BillQty)} {unit} minimum"
                    + $" (actual {N(t.MeasuredQty)} {unit}){route}", 200));
            return (t.BillQty, t.Rate, Cut($"{head} · {N(t.BillQty)} {unit}{route}", 200));
        }

        /// <summary>The note shown where a minimum was applied, and where none was.</summary>
        public static string MinimumNote(TransportTrip t, TransportSettings s)
        {
            string unit = s.BasisUnit(t.BillingBasis, t.BillingUnit);
            if (t.MinFareApplied)
                return $"Minimum fare applied: {N(t.BillQty)} {unit} × {N(t.Rate)} = {N(Math.Round(t.BillQty * t.Rate, 2))}, billed {N(t.Amount)}.";
            if (t.MinQtyApplied)
                return $"Minimum applied: {N(t.MeasuredQty)} {unit} run, billed {N(t.BillQty)} {unit}.";
            return "";
        }

        /// <summary>The note for an owner's pay that landed on its minimum.</summary>
        public static string OwnerMinimumNote(TransportTrip t, TransportSettings s)
        {
            string unit = s.BasisUnit(t.OwnerBasis, t.OwnerUnit);
            if (t.OwnerMinPayApplied)
                return $"Minimum pay applied: {N(t.OwnerQty)} {unit} × {N(t.OwnerRate)} = {N(Math.Round(t.OwnerQty * t.OwnerRate, 2))}, paid {N(t.OwnerAmount)}.";
            if (t.OwnerMinQtyApplied)
                return $"Minimum applied: {N(t.OwnerMeasuredQty)} {unit} run, paid for {N(t.OwnerQty)} {unit}.";
            return "";
        }

        /// <summary>Facts for every distinct item on a set of trips, loaded once.</summary>
        public static async Task<Dictionary<string, TransportItemFacts>> FactsForAsync(
            IEnumerable<string> uids, string cs = "")
        {
            // Blank and duplicate uids are skipped. Items without facts are left out, so lookups
            // for them find nothing.
            var map = new Dictionary<string, TransportItemFacts>(StringComparer.Ordinal);
            foreach (string uid in uids.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct())
            {
                var f = await ItemFactsAsync(uid, cs);
                if (f != null) map[uid] = f;
            }
            return map;
        }
    }
}
