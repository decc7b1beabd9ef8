using System.Globalization;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using System.Data.Common;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;

namespace ZendeRix.cs;

public static partial class PelbeVanTransport {
	// a dial always climbs, so a later reading below an earlier one is a keying error. The little slack is
	// for rounding.

	// the checks a trip must pass before it is saved or completed. Hard errors come first and stop the
	// checking; warnings are only added once there are no errors.
	public static async Task<(List<string> Errors, List<string> Warnings)> ValidateTripAsync(TransportTrip t, bool completing, string cs = "") {
		// Settings are read fresh on every call, so the site rule, the distance unit used in
		// messages and the two blocking switches follow the stored document at the moment of
		// checking; cs picks the database.
		TransportSettings s = await LoadSettingsAsync(cs);
		// Field checks up to the period lock only append to err and never return, so a user sees
		// every field problem of a trip at once; the checks after the lock stop at their first
		// failure.
		var err = new List<string>(); var warn = new List<string>();
		string du = s.DistanceUnit;

		if (String.IsNullOrEmpty(t.VehicleId)) { err.Add("Pick the vehicle."); }
		// the drop site, depending on the transport settings:
		//   ToSave     - mandatory from the very start; without it the trip cannot even be saved as a draft.
		//   ToComplete - optional until the trip is completed.
		if (String.IsNullOrWhiteSpace(t.ProjectSite)) {
			// Only the exact values ToSave and ToComplete make the site required; any other rule
			// value leaves a blank site acceptable at every stage, and ToComplete on a save that
			// is not completing adds nothing.
			if (s.TripSiteRule == "ToSave") { err.Add("Pick the site: Transport settings make it required on every trip."); }
			else if (completing && s.TripSiteRule == "ToComplete") { err.Add("Pick the site: Transport settings make it required to complete a trip."); }
		}
		// A zero end reading means the closing reading is not keyed yet, so only a positive end is
		// compared. For example a start of 1200 and an end of 1150 adds this error, while an end
		// of 0 passes; the Eps slack keeps a reading that differs from the start only by rounding
		// from failing.
		if (t.EndOdo > 0 && t.EndOdo + Eps < t.StartOdo) { err.Add("End reading is below the start reading (" + du + ")."); }
		// The hour meter follows the same rule: an HmrEnd of 0 is unkeyed and skipped, so only a
		// positive closing hour below the opening hour is refused.
		if (t.HmrEnd > 0 && t.HmrEnd + Eps < t.HmrStart) { err.Add("The hour meter at the end is below the start reading."); }
		// The three quantities share one message, so a trip with two negative fields still shows a
		// single line for them.
		if (t.IdleHours < 0 || t.BreakdownHours < 0 || t.ClientDieselL < 0) {
			err.Add("Idle hours, breakdown hours and client diesel can't be negative.");
		}
		if (t.EmptyDistance < 0) { err.Add("Empty " + du + " can't be negative."); }
		else if (t.EmptyDistance > 0 && t.Distance > 0 && t.EmptyDistance > t.Distance + Eps) {
			// Overrun is tested only when both the empty distance and the trip distance are
			// positive. With Distance 40, EmptyDistance 45 and the unit KM the message reads
			// "Empty KM is more than the trip ran (40)."; a negative empty distance takes the
			// earlier branch instead.
			err.Add("Empty " + du + " is more than the trip ran (" + N(t.Distance) + ").");
		}

		// Negative readings are caught here, apart from the order check above, because that check
		// only looks at a positive end reading.
		if (t.StartOdo < 0 || t.EndOdo < 0) { err.Add("Odometer readings cannot be negative."); }
		// Times are compared only when both are set; a trip with just a start time or just an end
		// time passes this check.
		if (t.StartTime != null && t.EndTime != null && t.EndTime < t.StartTime) { err.Add("End time is before start time."); }
		if (t.Loads < 0) { err.Add("Number of loads cannot be negative."); }
		if (t.Rate < 0 || t.OwnerRate < 0) { err.Add("Rates cannot be negative."); }
		if (t.MinQty < 0 || t.MinAmount < 0 || t.OwnerMinQty < 0 || t.OwnerMinAmount < 0) {
			err.Add("Minimums cannot be negative.");
		}

		// One negative figure on any goods line is enough for this message, which is added once
		// for the whole trip rather than once per line.
		if (t.Items.Any(i => i.Qty < 0 || i.WeightKg < 0 || i.VolumeM3 < 0 || i.Rate < 0 || i.BillQty < 0)) {
			err.Add("Goods quantities, rates, weights and volumes cannot be negative.");
		}
		// a line the customer is billed for needs an item and more than nothing in it.
		foreach (TransportTripItem i in t.Items.Where(i => i.IsSell)) {
			// A sold line without an item uid gets the pick message; only a line that has a uid is
			// then checked for a positive quantity, so each sold line adds at most one error.
			if (String.IsNullOrWhiteSpace(i.ItemUid)) { err.Add("\"" + i.ItemName + "\" is sold: pick it from the item list."); }
			else if (i.Qty <= 0) { err.Add("\"" + i.ItemName + "\" is sold: enter its quantity."); }
		}
		// Ownership comes from the vehicle, so a hired trip whose vehicle has no owner supplier
		// cannot be saved even as a draft.
		if (t.IsHired && String.IsNullOrWhiteSpace(t.OwnerSupplierId)) {
			err.Add("This hired vehicle has no owner: set it on the vehicle.");
		}
		// 'Separate' freight is charged by a service, so the trip needs one.
		if (String.IsNullOrWhiteSpace(t.ServiceUid) && t.FreightMode == "Separate") {
			// Included freight has no service of its own, so only Separate freight demands one.
			err.Add("The trip has no service: link one to the vehicle.");
		}
		// Sold material needs a customer even on a draft, because the sold lines have to be billed
		// to someone.
		if (t.HasSellLines && String.IsNullOrWhiteSpace(t.CustomerId)) { err.Add("Material is sold on this trip: pick the customer."); }

		if (completing) {
			// Completing always needs a customer, including trips with no sold lines.
			if (String.IsNullOrWhiteSpace(t.CustomerId)) { err.Add("A completed trip needs the customer it is billed to."); }
			// a work log is the proof an hour of hire was worked; without one the hire can't be billed at all.
			if (t.ContractId > 0 && EffectiveHours(t) <= 0 && t.IdleHours <= 0 && t.BreakdownHours <= 0) {
				// A hire log passes when any of meter or clock hours, idle hours or breakdown
				// hours is positive; only a contract trip with none of them is refused.
				err.Add("A hire log needs working hours (hour meter or times), idle hours or breakdown hours.");
			}
			// a hire log is billed by its contract, not by the trip's basis.
			if (t.FreightMode == "Separate" && !t.BillQtyManual && t.ContractId == 0) {
				// Each basis names the figure it needs; Trip and any other basis map to an empty
				// string. When the basis figure is present but BillQty is still zero or below, the
				// zero-quantity message follows instead, so at most one of the two is added. Basis
				// Load with Loads 0 gives the load message; basis Trip with a BillQty of 0 gives
				// the zero-quantity one. A typed BillQty or a contract skips both.
				string miss = t.BillingBasis switch {
					"Distance" => t.Distance <= 0 ? "Billed per " + du + ": enter the start and end readings." : "",
					"Hour" => EffectiveHours(t) <= 0 ? "Billed per hour: enter the working hours or start and end time." : "",
					"Load" => t.Loads <= 0 ? "Billed per load: enter the number of loads." : "",
					"Quantity" => t.Items.Count == 0 ? "Billed per " + t.BillingUnit + ": add the goods carried." : "",
					_ => ""
				};
				if (miss.Length > 0) { err.Add(miss); }
				if (miss.Length == 0 && t.BillQty <= 0) { err.Add("The billable quantity is zero."); }
			}
			// Included freight is priced inside the material, so a completed trip without sold
			// lines would bill nothing at all.
			if (t.FreightMode == "Included" && !t.HasSellLines) {
				err.Add("Freight is included in the material price, but nothing is sold on this trip.");
			}
			// a hire with no quantity to pay it on would post a payable of zero.
			if (t.IsHired && t.OwnerQty <= 0 && t.ContractId == 0) {
				// The unit in the message comes from the settings' BasisLabel for the owner's
				// basis and unit; contract trips are left out of this check.
				err.Add("The owner's quantity (" + s.BasisLabel(t.OwnerBasis, t.OwnerUnit) + ") is zero: enter it.");
			}
		}

		// The lock is tested against the trip's own date on every save, drafts included; a locked
		// date joins the other field errors before the early return below.
		string lockMsg = await PeriodLockErrorAsync(t.TripDate, "trip", cs);
		if (lockMsg.Length > 0) { err.Add(lockMsg); }

		// the rest need the vehicle.
		if (err.Count > 0) { return (err, warn); }
		// From here on each check needs the vehicle row, which is only fetched once every field
		// check has passed.
		TransportVehicle? v = await GetVehicleAsync(t.VehicleId, cs);
		if (v == null) { err.Add("The vehicle was not found."); return (err, warn); }

		// Permits: a warning by default, a hard stop when the settings block over-permit trips.
		string permitMsg = await PelbeVanTransportPermits.CheckTripAsync(t, cs);
		// An over-permit message is a single error and ends the checking when BlockOverPermit is
		// on; otherwise it is kept as a warning and checking goes on.
		if (permitMsg.Length > 0) {
			if (s.BlockOverPermit) { err.Add(permitMsg); return (err, warn); }
			warn.Add(permitMsg);
		}
		// Lapsed papers: refused when the settings block such trips, otherwise noted.
		var lapsed = await PelbeVanTransportDocs.LapsedAsync(t.VehicleId, t.DriverId, t.TripDate, cs);
		// Each lapsed paper becomes its own line, as an error when BlockTripsOnLapsedDocs is set
		// and as a warning otherwise; errors end the checking here.
		if (lapsed.Count > 0) {
			if (s.BlockTripsOnLapsedDocs) { err.AddRange(lapsed.Select(x => "Not allowed to run: " + x + ".")); }
			else { warn.AddRange(lapsed.Select(x => "Papers: " + x + ".")); }
			if (err.Count > 0) { return (err, warn); }
		}

		// Site arrival and departure readings are kept in whichever dial the trip runs on, so they
		// are checked for sign here and then placed between the start and end of that same dial.
		if (t.ArriveReading < 0 || t.DepartReading < 0) { err.Add("Readings cannot be negative."); }
		// For an hour-meter trip the start and end used in the ordering are the hour readings;
		// otherwise they are the odometer readings.
		double start = UsesHourMeterTrip(t) ? t.HmrStart : t.StartOdo;
		double end = UsesHourMeterTrip(t) ? t.HmrEnd : t.EndOdo;
		// The four readings are listed in the order a trip records them.
		var rdg = new[] { ("start", start), ("site arrival", t.ArriveReading), ("site departure", t.DepartReading), ("end", end) };
		// The loop runs only while there are no errors, so a negative reading above stops it and
		// it also stops at its first out-of-order pair. A zero reading is unkeyed and is skipped,
		// both as the reading checked and as a reading compared against.
		for (int i = 1; i < rdg.Length && err.Count == 0; i++) {
			if (rdg[i].Item2 <= 0) { continue; }
			// prev is the nearest earlier positive reading; when none exists LastOrDefault gives a
			// default tuple holding 0, which the positive test below filters out. Start 1000,
			// arrival 0, departure 990 and end 1050 compares departure with start and adds "The
			// site departure reading (990) is below the start reading (1000)."
			var prev = rdg.Take(i).LastOrDefault(x => x.Item2 > 0);
			if (prev.Item2 > 0 && rdg[i].Item2 + Eps < prev.Item2) {
				err.Add("The " + rdg[i].Item1 + " reading (" + N(rdg[i].Item2) + ") is below the " + prev.Item1 +
					" reading (" + N(prev.Item2) + ").");
			}
		}
		// Any reading error ends the checking before the database is asked about neighbouring
		// trips.
		if (err.Count > 0) { return (err, warn); }

		// the hour meter is checked against the vehicle's other records first, then the distance dial.
		string mismatch = await MeterReadingErrorAsync(t.VehicleId, true, t.TripDate, t.StartTime,
			t.HmrStart, t.HmrEnd, t.TripNo ?? "", false, "h", cs);
		// The hour-meter check runs first with wholeDay false, so other trips on the same day are
		// placed before or after this one by their times or by registration order. When the trip
		// keeps no hour readings both values are 0 and the call returns an empty string.
		if (mismatch.Length == 0) {
			// On an hour-meter trip the site readings belong to the hour meter, so only the start
			// and end odometer readings speak for the distance dial; otherwise all four
			// odometer-side readings are used.
			double[] spaces = UsesHourMeterTrip(t) ? new[] { t.StartOdo, t.EndOdo } : new[] { t.StartOdo, t.ArriveReading, t.DepartReading, t.EndOdo };
			// The first and last positive values stand for the trip's odometer span: readings 0,
			// 500, 520 and 560 give st 500 and en 560.
			double st = spaces.FirstOrDefault(x => x > 0), en = spaces.LastOrDefault(x => x > 0);
			mismatch = await MeterReadingErrorAsync(t.VehicleId, false, t.TripDate, t.StartTime,
				st, en, t.TripNo ?? "", false, du, cs);
		}
		// Only one meter message is reported: the distance dial is not checked when the hour meter
		// already failed.
		if (mismatch.Length > 0) { err.Add(mismatch); return (err, warn); }

		// a trip against a transport order must be for the order's customer; an inactive or fully delivered
		// order is only a warning.
		if (!String.IsNullOrWhiteSpace(t.OrderNo)) {
			// The order is fetched by the id IdOf gives for the order number; a missing order or
			// another customer's order stops the checking as an error.
			TransportOrder? o = await PelbeVanTransportOrders.GetAsync(PelbeVanTransportOrders.IdOf(t.OrderNo), cs);
			if (o == null) { err.Add("Transport order " + t.OrderNo + " was not found."); return (err, warn); }
			if (o.CustomerId != t.CustomerId) {
				err.Add("Order " + o.OrderNo + " is " + o.CustomerName + "'s, not this trip's customer."); return (err, warn);
			}
			// An inactive order warns with its status; only an active order is tested for being
			// fully delivered, and that test applies only when the order has a positive quantity.
			if (!o.IsActive) { warn.Add("Order " + o.OrderNo + " is " + o.Status.ToLowerInvariant() + "."); }
			else if (o.Qty > 0 && o.Balance <= 0) {
				warn.Add("Order " + o.OrderNo + " is already fully delivered (" + o.Delivered.ToString("#,0.##") + " " + o.Unit + ").");
			}
		}

		// a return load records the outward trip it rides back on. It must be a real trip, on this vehicle.
		if (!String.IsNullOrWhiteSpace(t.LinkedTrip)) {
			// The linked number is trimmed before use. A trip naming itself skips the query;
			// otherwise the outward trip's vehicle is read, and because cancelled trips are
			// excluded a cancelled outward trip reads the same as one that does not exist.
			string lt = t.LinkedTrip.Trim();
			string of = lt == t.TripNo ? "" : (await PelbeVanDb.MySQLStringAsync(
				"SELECT `vehicle_id` FROM `transport_trip` WHERE `trip_no` = @t AND `status` <> 'Cancelled' LIMIT 1;",
				new Dictionary<string, object> { ["@t"] = lt }, cs) ?? "");
			if (lt == t.TripNo) { err.Add("A trip can't be its own return load."); }
			else if (of.Length == 0) { err.Add("Trip " + lt + " (the outward trip of this return load) was not found."); }
			else if (of != t.VehicleId) { err.Add("Trip " + lt + " ran on another vehicle: a return load is the same vehicle coming back."); }
			if (err.Count > 0) { return (err, warn); }
		}

		// a hire log is the proof an hour or a load was worked, so it must match the trip it is on.
		if (t.ContractId > 0) {
			// A contract that cannot be read is an error of its own; otherwise MismatchWith
			// decides, and any text it returns ends the checking.
			TransportHireContract? c = await PelbeVanTransportHire.GetAsync(t.ContractId, cs);
			string msg = c == null ? "The hire contract no longer exists." : PelbeVanTransportHire.MismatchWith(c, t);
			if (msg.Length > 0) { err.Add(msg); return (err, warn); }
		}

		// Capacity is only checked when the settings turn the warning on, and it never blocks a
		// save.
		if (s.WarnOverCapacity) {
			string cap = OverCapacity(t, v, s);
			if (cap != null && cap.Length > 0) { warn.Add(cap); }
		}
		if (t.StartTime != null && t.EndTime != null) {
			// Two trips clash when each starts before the other ends, so a trip ending exactly
			// when the next begins is not a clash. The trip's own number and cancelled trips are
			// left out, only trips with both times are compared, and a clash is a warning only.
			string clash = await PelbeVanDb.MySQLStringAsync(
				"SELECT `trip_no` FROM `transport_trip` WHERE `vehicle_id` = @v AND `trip_no` <> @no " +
				"AND `status` <> 'Cancelled' AND `start_time` IS NOT NULL AND `end_time` IS NOT NULL " +
				"AND `start_time` < @e AND `end_time` > @s LIMIT 1;",
				new Dictionary<string, object> { ["@v"] = t.VehicleId, ["@no"] = t.TripNo ?? "",
					["@s"] = t.StartTime.Value, ["@e"] = t.EndTime.Value }, cs);
			if (!String.IsNullOrEmpty(clash)) { warn.Add("This vehicle is already on trip " + clash + " at that time."); }
		}
		// Warnings can come back with an empty error list; callers decide whether to show them.
		return (err, warn);
	}

	// goods carried, in the unit the vehicle's capacity is set in: weight or volume when that unit is one,
	// otherwise the quantities entered in that unit.
	public static double LoadInCapacityUnit(TransportTrip t, TransportVehicle v, TransportSettings s) {
		// cu is null when the capacity unit is not a settings unit; both kind tests below then
		// fail and the count path is taken.
		TransportUnit? cu = s.FindUnit(v.CapacityUnit);
		// A unit's Factor is its weight in kg per one unit here, so for a unit with Factor 1000
		// goods weighing 12500 kg come to 12.5.
		if (cu?.Kind == "Weight" && cu.Factor > 0) { return t.Items.Sum(i => i.WeightKg) / cu.Factor; }
		// Volume works the same way with the lines' cubic metres and the unit's Factor.
		if (cu?.Kind == "Volume" && cu.Factor > 0) { return t.Items.Sum(i => i.VolumeM3) / cu.Factor; }
		// For any other unit the lines whose own unit matches the capacity unit, ignoring case,
		// are added up by quantity.
		double inUnit = t.Items.Where(i => i.Unit.Equals(v.CapacityUnit, StringComparison.OrdinalIgnoreCase)).Sum(i => i.Qty);
		// When no line is in that unit the billed quantities are used, but only if the capacity
		// unit is also the trip's billing unit; otherwise the load counts as 0 and OverCapacity
		// reports nothing.
		return inUnit > 0 ? inUnit : v.CapacityUnit.Equals(t.BillingUnit, StringComparison.OrdinalIgnoreCase)
			? t.Items.Sum(i => i.BillQty) : 0;
	}

	// "" when it fits, a warning when not.
	public static string OverCapacity(TransportTrip t, TransportVehicle v, TransportSettings s) {
		// A vehicle without a positive capacity never warns.
		if (v.Capacity <= 0) { return ""; }
		double inCap = LoadInCapacityUnit(t, v, s);
		// Eps lets a load equal to the capacity up to rounding pass.
		if (inCap <= v.Capacity + Eps) { return ""; }
		// The load is rounded to three decimals for the message: capacity 10 and a load of 10.4 in
		// the unit MT read "The goods come to 10.4 MT, more than the vehicle's capacity (10 MT)."
		return "The goods come to " + N(Math.Round(inCap, 3)) + " " + v.CapacityUnit + ", more than the vehicle's capacity (" +
			N(v.Capacity) + " " + v.CapacityUnit + ").";
	}

        // ---------------------------------------------------------------------------
        //  Tables
        // ---------------------------------------------------------------------------

        /// <summary>True when the transport tables are known to be filed for this connection.</summary>
        public static bool IsReady(string cs = "")
            => _ready.TryGetValue(PelbeVanDb.ResolveConnectionString(cs), out var ready) && ready;


        /// <summary>Whether the transport trip table exists. A miss is remembered for five minutes.</summary>
        public static async Task<bool> TablesExistAsync(string cs = "")
        {
            // A connection already marked ready answers at once without a query.
            if (IsReady(cs)) return true;
            // A recent miss for this connection string answers false without asking the database
            // until its time runs out.
            if (_absentUntil.TryGetValue(cs, out var until) && until > DateTime.UtcNow) return false;
            var has = false;
            try
            {
                // The count comes back as text and only "1" means present. A query that throws
                // leaves has false, so a database error is remembered like a real absence.
                has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'transport_trip';",
                    cs, false) == "1";
            }
            catch { }
            // A miss is remembered for five minutes so it is not asked again on every call.
            if (!has) _absentUntil[cs] = DateTime.UtcNow.AddMinutes(5);
            // A hit is not memoised here; only EnsureTablesCoreAsync marks a connection ready.
            return has;
        }


        /// <summary>
        /// Checks readiness once before taking the lock and again inside it, so concurrent first
        /// callers do the schema work once. The lock is one semaphore for all connections, so one
        /// database being set up makes callers for any other database wait as well. Returns false
        /// when the tables are still absent after the attempt.
        /// </summary>
        public static async Task<bool> EnsureTablesAsync(string cs = "")
        {
            if (IsReady(cs)) return true;           // already filed
            // WaitAsync has no timeout, so a schema step that hangs holds every later caller here.
            await _ensureLock.WaitAsync();
            try
            {
                // A second caller finds them filed by the first and does no work at all.
                return IsReady(cs) || await EnsureTablesCoreAsync(cs);
            }
            finally { _ensureLock.Release(); }
        }


        /// <summary>
        /// Creates the transport tables when any is missing, then brings existing tables up to date
        /// with counter columns, collation and late columns, and finally marks the connection
        /// ready. Each step logs its own failure instead of throwing, so the caller only sees the
        /// returned flag.
        /// </summary>
        private static async Task<bool> EnsureTablesCoreAsync(string cs)
        {
            var exists = false;
            try
            {
                // The table names are placed into the IN list as quoted literals built from
                // AllTables.
                var present = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME IN " +
                    "(" + string.Join(",", AllTables.Select(t => "'" + t + "'")) + ");", cs, false);
                // All tables must be present: with 17 names the count must be exactly "17", so a
                // database missing one table still runs the create script.
                exists = present == AllTables.Length.ToString(CultureInfo.InvariantCulture);
            }
            catch { }

            // View-only mode never writes to the schema, so a missing table there simply leaves
            // exists false.
            if (!exists && !PelbeVanDb.IsViewOnlyMode)
            {
                try
                {
                    // A dedicated connection runs CreateTablesSql as one command text; exists
                    // turns true only if it finished without throwing. A failure is written to the
                    // debug log and leaves exists false, so the connection is not marked ready and
                    // the next call tries again.
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = CreateTablesSql;
                    await cmd.ExecuteNonQueryAsync();
                    exists = true;
                }
                catch (Exception ex) { MessageBox2.GetService().Debug("transport tables: " + ex.Message, "Transport"); }
            }

            // These follow-up steps also run when the tables were already there, so a database
            // created earlier picks up newer counter columns, collation and late columns the first
            // time this process uses it.
            if (exists)
            {
                // Counter columns on the invoiceno row: added if missing, never recreated.
                await EnsureCounterColumnsAsync(cs);
                // Every table gets the same character set and collation.
                await EnsureCollationAsync(cs);
                // Columns added after a table was first filed go on as columns, never by
                // recreating a table that holds saved data.
                await EnsureLateColumnsAsync(cs);
                // Clearing the absence memo lets TablesExistAsync see the tables at once instead
                // of waiting out a recorded miss.
                _absentUntil.TryRemove(cs, out _);
                // The ready flag is keyed by the resolved connection string, the same key IsReady
                // reads. The file move that follows runs only for the default connection and is
                // started without waiting, so its result is not observed.
                _ready[PelbeVanDb.ResolveConnectionString(cs)] = true;
                // Files that were kept in the database are moved out of it.
                if (cs.Length == 0) _ = Task.Run(() => PelbeVanTransportDriver.MoveFilesOutOfDatabaseAsync(true));
            }
            return exists;
        }


        /// <summary>
        /// Finds transport tables whose collation is not utf8mb3_unicode_ci and converts each with
        /// ALTER TABLE ... CONVERT TO, which in MySQL rewrites the table's text columns to that
        /// character set and collation. View-only mode leaves the tables as they are.
        /// </summary>
        private static async Task EnsureCollationAsync(string cs)
        {
            if (PelbeVanDb.IsViewOnlyMode) return;
            try
            {
                var stale = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() " +
                    "AND TABLE_NAME IN (" + string.Join(",", AllTables.Select(t => "'" + t + "'")) + ") " +
                    "AND TABLE_COLLATION <> 'utf8mb3_unicode_ci';",
                    r => S(r, "TABLE_NAME"), cs) ?? new List<string>();
                foreach (var t in stale)
                {
                    // Each table gets its own connection and statement, so tables converted before
                    // a failure stay converted; the first failure ends the loop for the remaining
                    // tables and is only logged.
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = "ALTER TABLE `" + t + "` CONVERT TO CHARACTER SET utf8mb3 COLLATE utf8mb3_unicode_ci;";
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("transport collation: " + ex.Message, "Transport"); }
        }


        /// <summary>
        /// Adds each LateColumns entry that its table lacks, without touching data or rebuilding a
        /// table; view-only mode adds nothing.
        /// </summary>
        private static async Task EnsureLateColumnsAsync(string cs)
        {
            if (PelbeVanDb.IsViewOnlyMode) return;
            try
            {
                // Column names repeat across tables, so the pair table.column is compared.
                var have = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT CONCAT(TABLE_NAME, '.', COLUMN_NAME) AS c FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                    "AND TABLE_NAME IN (" + string.Join(",", LateColumns.Select(c => "'" + c.Table + "'").Distinct()) + ") " +
                    "AND COLUMN_NAME IN (" + string.Join(",", LateColumns.Select(c => "'" + c.Name + "'").Distinct()) + ");",
                    r => S(r, "c"), cs);
                // The query filters tables and columns separately, so it can return pairs not in
                // LateColumns; only an exact table.column match, ignoring case, counts as present.
                // A null result means nothing is present and every column is attempted.
                var present = new HashSet<string>(have ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                // Missing columns are grouped by table so each table gets one ALTER. GroupBy keeps
                // the array order inside each group, so when transport_trip lacks both pod_date
                // and pod_by the statement adds pod_date first and pod_by, defined AFTER pod_date,
                // second.
                foreach (var t in LateColumns.Where(c => !present.Contains(c.Table + "." + c.Name)).GroupBy(c => c.Table))
                {
                    await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                    await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    // Each Definition is pasted after the column name as it stands, with its AFTER
                    // clause or its extra ADD KEY clause. A failing ALTER stops the loop, leaves
                    // later tables unaltered in this pass and is only logged.
                    cmd.CommandText = "ALTER TABLE `" + t.Key + "` "
                        + string.Join(", ", t.Select(c => "ADD COLUMN `" + c.Name + "` " + c.Definition)) + ";";
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("transport columns: " + ex.Message, "Transport"); }
        }


        /// <summary>Adds the trip and settlement counter columns to the invoiceno table of the
        /// given connection when they are missing.</summary>
        public static async Task EnsureCounterColumnsAsync(string cs = "")
        {
            // The memo is keyed by the raw connection string and is only set once both columns are
            // known to exist.
            if (_countersReady.TryGetValue(cs, out var counters) && counters) return;
            var all = true;
            // Two counters are checked: the column named by TripCounter and transportsettle.
            foreach (var col in new[] { TripCounter, "transportsettle" })
            {
                try
                {
                    // Each column is checked and added on its own; an exception on one marks the
                    // pass incomplete but the loop still tries the other.
                    var has = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'invoiceno' AND COLUMN_NAME = '" + col + "';",
                        cs, false) == "1";
                    // A missing column is added unless in view-only mode, and rows already in
                    // invoiceno take the column's DEFAULT.
                    if (!has && !PelbeVanDb.IsViewOnlyMode)
                    {
                        await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                        await conn.OpenAsync();
                        await using var cmd = conn.CreateCommand();
                        cmd.CommandText = "ALTER TABLE `invoiceno` ADD COLUMN `" + col + "` INT NOT NULL DEFAULT 100000;";
                        await cmd.ExecuteNonQueryAsync();
                        has = true;
                    }
                    if (!has) all = false;                          // a missed column retries on the next call
                }
                catch (Exception ex) { all = false; MessageBox2.GetService().Debug("invoiceno." + col + ": " + ex.Message, "Transport"); }
            }
            // In view-only mode a missing column keeps all false, so every later call checks the
            // schema again.
            if (all) _countersReady[cs] = true;
        }


        /// <summary>Adds an index on the expence table's date column when it is missing.</summary>
        public static async Task EnsureExpenseDateIndexAsync(string cs = "")
        {
            try
            {
                // STATISTICS holds one row per indexed column, so any count other than "0" means
                // the index exists.
                var has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'expence' AND INDEX_NAME = 'idx_expence_date';",
                    cs, false) != "0";
                // Nothing is memoised: each call asks INFORMATION_SCHEMA again, and view-only mode
                // never adds the index.
                if (has || PelbeVanDb.IsViewOnlyMode) return;
                await using var conn = new MySqlConnection(PelbeVanDb.ResolveConnectionString(cs));
                await conn.OpenAsync();
                await using var cmd = conn.CreateCommand();
                cmd.CommandTimeout = 0;                 // no timeout: the table may be large
                cmd.CommandText = "ALTER TABLE `expence` ADD INDEX `idx_expence_date` (`Date`);";
                // Any failure is logged and swallowed, so the caller cannot tell whether the index
                // was added.
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("expence date index: " + ex.Message, "Transport"); }
        }


        // ---------------------------------------------------------------------------
        //  Conversions the page and the accounts report share
        // ---------------------------------------------------------------------------

        internal static string Cut(string s, int max)
            => (s ?? "").Trim() is var t && t.Length > max ? t[..max] : t;


        /// <summary>Empty-proof DECIMAL reads: an unused column comes back DBNull.</summary>
        internal static double D(object? v)
            => v is null or DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);


        /// <summary>
        /// Text columns read in this file mostly go through this helper, so they all take the same
        /// path through PelbeVanDb.SafeStr.
        /// </summary>
        internal static string S(MySqlDataReader r, string col)
            => PelbeVanDb.SafeStr(r, col);


        /// <summary>
        /// Formats with at most three decimals, no grouping and the invariant culture, so messages,
        /// signatures and descriptions read the same in every locale: 1234.5678 gives "1234.568"
        /// and 12 gives "12".
        /// </summary>
        internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);


        /// <summary>Whether a sales table exists, cached per connection.</summary>
        internal static async Task<bool> HasSalesTableAsync(string cs)
        {
            // Both answers, true and false, are kept per raw connection string for the life of the
            // process, so the sales table is looked up once.
            if (_hasSales.TryGetValue(cs, out var has)) return has;
            has = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales';",
                cs, false) == "1";
            _hasSales[cs] = has;
            return has;
        }


        /// <summary>SQL that is true when a trip's billed invoice number still belongs to a
        /// live invoice in sales_items (and, when <paramref name="hasSales"/>, in sales), and
        /// false once those rows are disabled.</summary>
        internal static string LiveBilledSql(string alias, bool hasSales)
        {
            // Builds one EXISTS test: some row of table t carries the trip's billed invoice number
            // and is not disabled.
            static string One(string t, string a) =>
                $"EXISTS (SELECT 1 FROM `{t}` s WHERE s.`InvoiceNo` = {a}.`billed_invoice` AND COALESCE(s.`BillStatus`,'') <> 'Disable')";
            // sales_items first always; sales only when it exists
            return $"({alias}.`billed_invoice` <> '' AND ({One("sales_items", alias)}{(hasSales ? " OR " + One("sales", alias) : "")}))";
        }

        /// <summary>A branch filter on <paramref name="column"/>, or a blank when the trip table
        /// has no outlet column. <paramref name="report"/> picks the report scope. Presence of
        /// the column is cached per connection once found.</summary>
        internal static async Task<string> OutletAndAsync(string column, bool report, string cs)
        {
            // Only a found column is memoised, so a table without outlet_id is asked again on each
            // call and the filter applies as soon as the column appears.
            if (!_hasOutlet.TryGetValue(cs, out var has))
            {
                has = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'transport_trip' AND COLUMN_NAME = 'outlet_id';",
                    cs, false) == "1";
                if (has) _hasOutlet[cs] = true;
            }
            if (!has) return " ";                              // no outlet column: no filter
            // The filter text comes from PelbeVanBranchScope: the report form when report is true,
            // the working form otherwise.
            return report ? PelbeVanBranchScope.ReportAnd(column) : PelbeVanBranchScope.And(column);
        }


        // ---------------------------------------------------------------------------
        //  Settings — one JSON document in pelbevan_pref
        // ---------------------------------------------------------------------------

        /// <summary>Error string when <paramref name="date"/> falls on or before the day the books
        /// are locked up to. Empty when there is nothing to block or the books are open. Times do
        /// not participate: the lock is a calendar day.</summary>
        internal static async Task<string> PeriodLockErrorAsync(DateTime date, string what, string cs)
        {
            // A lookup that throws is treated like open books and gives an empty string.
            try
            {
                var lockDate = await PelbeVanPeriodLock.GetAsync(cs);
                // Both sides are cut to the day, so with the books locked up to a day even a trip
                // at 23:00 on that day is refused, while the next day passes.
                if (lockDate.HasValue && date.Date <= lockDate.Value.Date)
                    return $"The books are locked up to {lockDate.Value:dd-MM-yyyy}: a {what} dated {date:dd-MM-yyyy} cannot be saved or changed.";
            }
            catch { }
            return "";
        }


        /// <summary>
        /// Returns the settings only, with normalised defaults when nothing could be read.
        /// </summary>
        public static async Task<TransportSettings> LoadSettingsAsync(string cs = "")
            => (await LoadSettingsCoreAsync(cs)).S;

        /// <summary>
        /// Gives defaults with Ok true when no settings row exists and defaults with Ok false when
        /// the read failed; AddPermitTypeAsync, AddQuarryAsync, AddVehicleTypeAsync,
        /// CategoryLedgerAsync and HireChargesLedgerAsync use that flag to avoid saving defaults
        /// over a stored document.
        /// </summary>
        private static async Task<(TransportSettings S, bool Ok)> LoadSettingsCoreAsync(string cs)
        {
            var s = new TransportSettings();
            var ok = true;
            // The lambda handed to MySQLStreamAsync as its fourth argument sets ok to false when
            // the stream calls it; an exception does the same in the catch below.
            try
            {
                // Newest row by id.
                var json = (await PelbeVanDb.MySQLStreamAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id` DESC LIMIT 1;",
                    r => S(r, "moredetails"), cs, _ => ok = false,
                    new Dictionary<string, object?> { ["@m"] = SettingsMode })).FirstOrDefault();
                // Blank JSON keeps the defaults, and so does a document that deserialises to null.
                if (!string.IsNullOrWhiteSpace(json))
                    s = JsonConvert.DeserializeObject<TransportSettings>(json) ?? new TransportSettings();
            }
            catch { s = new TransportSettings(); ok = false; }
            // Normalize runs on every path, defaults included, so callers always get a normalised
            // document.
            s.Normalize();
            // Only a read for the default connection updates ShownDistanceUnit, the distance label
            // the transport screens show.
            if (cs.Length == 0) ShownDistanceUnit = s.DistanceUnit;
            return (s, ok);
        }


        /// <summary>
        /// Validates and writes the whole settings document, returning an empty string on success
        /// or the message to show.
        /// </summary>
        public static async Task<string> SaveSettingsAsync(TransportSettings s, string cs = "")
        {
            // Normalising first means the checks below see the same values that will be stored.
            s.Normalize();
            // Count units may carry any factor, but a weight or volume unit must be positive
            // because the conversions in this file divide by it.
            if (s.Units.Any(u => u.Kind != "Count" && u.Factor <= 0))
                return "Every weight and volume unit needs a factor above zero.";
            // Names are trimmed and compared without case, so "Fuel" and " fuel" count as the same
            // category.
            var dupCat = s.ExpenseCategories.GroupBy(c => c.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);
            if (dupCat is not null) return "Two expense categories are called \"" + dupCat.Key + "\".";
            // All on an empty list is true, so a settings document with no categories is refused
            // as well.
            if (s.ExpenseCategories.All(c => c.Hidden)) return "Keep at least one expense category shown.";
            // DefaultValueHandling.Include writes properties holding default values too, so the
            // stored JSON lists every field.
            var json = JsonConvert.SerializeObject(s, new JsonSerializerSettings { DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include });
            var p = new Dictionary<string, object?> { ["@m"] = SettingsMode, ["@j"] = json };
            // Only whether a row exists decides between INSERT and UPDATE; the UPDATE rewrites
            // every row with this mode, while LoadSettingsCoreAsync reads the newest by id.
            var has = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id` DESC LIMIT 1;", p, cs);
            var ok = string.IsNullOrEmpty(has)
                ? await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`, `moredetails`) VALUES (@m, @j);", p, "", cs)
                : await PelbeVanDb.MySQLWorkAsync("UPDATE `pelbevan_pref` SET `moredetails` = @j WHERE `mode` = @m;", p, "", cs);
            return ok ? "" : "The transport settings could not be saved.";
        }


        /// <summary>Add a permit type from the vehicle card and save it: a card that asks for a
        /// type must be able to add the one it needs — no dead ends.</summary>
        public static async Task<string> AddPermitTypeAsync(string type, string cs = "")
        {
            // The text is trimmed and cut to 40 characters before the blank test, so spaces alone
            // count as blank.
            type = Cut((type ?? "").Trim(), 40);
            if (type.Length == 0) return "Type the permit type.";
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            // A failed read refuses the add instead of saving defaults plus one permit type over
            // the stored settings.
            if (!ok) return "The transport settings could not be read.";
            // An existing name, ignoring case, succeeds without a save.
            if (s.PermitTypes.Any(t => t.Equals(type, StringComparison.OrdinalIgnoreCase))) return "";
            s.PermitTypes.Add(type);
            return await SaveSettingsAsync(s, cs);
        }


        /// <summary>Add a quarry or lease from the Dues panel and save it (same rule).</summary>
        public static async Task<string> AddQuarryAsync(string name, string cs = "")
        {
            // The same steps as AddPermitTypeAsync, with a 200-character cut.
            name = Cut((name ?? "").Trim(), 200);
            if (name.Length == 0) return "Type the quarry or lease.";
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            if (!ok) return "The transport settings could not be read.";
            if (s.Quarries.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase))) return "";
            s.Quarries.Add(name);
            return await SaveSettingsAsync(s, cs);
        }


        /// <summary>Add a vehicle type to the settings list and save it: the dropdown on the vehicle
        /// card must never be a dead end — a type that is not there is added, not refused. No-op on
        /// an existing name.</summary>
        public static async Task<string> AddVehicleTypeAsync(string type, string cs = "")
        {
            // Cut trims by itself, so no separate Trim is needed before the 40-character limit.
            type = Cut(type, 40);
            if (type.Length == 0) return "Type the vehicle type.";
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            if (!ok) return "The transport settings could not be read.";
            if (s.VehicleTypes.Any(t => t.Equals(type, StringComparison.OrdinalIgnoreCase))) return "";
            s.VehicleTypes.Add(type);
            return await SaveSettingsAsync(s, cs);
        }


        // ---------------------------------------------------------------------------
        //  Expense ↔ books links — created on first use, settings updated to match
        // ---------------------------------------------------------------------------

        /// <summary>The ledger an expense category posts to. When the category has no ledger or
        /// its ledger no longer exists, one is made and remembered in the settings.</summary>
        public static async Task<string> CategoryLedgerAsync(string category, IPelbeVanNumberSource numbers, string cs = "")
        {
            // A failed read still lets a ledger be found or made; the flag only stops the settings
            // from being saved afterwards.
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            var def = s.FindCategory(category);
            // A stored ledger is reused only while LedgerExistsAsync finds it active; a disabled
            // or deleted one is replaced.
            if (def is not null && def.LedgerId.Length > 0 && await LedgerExistsAsync(def.LedgerId, cs))
                return def.LedgerId;
            // The ledger name, group and head come from TransportExpenseCategory.DefaultLedger,
            // using the category's stored name when it is defined and the requested name
            // otherwise.
            var (name, group, head) = TransportExpenseCategory.DefaultLedger(category, def?.Name ?? category);
            var id = await PelbeVanBooks.EnsureLedgerAsync(name, group, head, numbers, cs);
            // A category that is not in the settings gets its ledger but nothing is remembered, so
            // each call for it goes through EnsureLedgerAsync again.
            if (def is not null) { def.LedgerId = id; if (ok) await SaveSettingsAsync(s, cs); }
            return id;
        }


        /// <summary>The Vehicle Hire Charges ledger, created on first use and remembered in the settings.</summary>
        public static async Task<string> HireChargesLedgerAsync(IPelbeVanNumberSource numbers, string cs = "")
        {
            var (s, ok) = await LoadSettingsCoreAsync(cs);
            // The remembered ledger is reused while it is active.
            if (!string.IsNullOrWhiteSpace(s.HireChargesLedgerId) && await LedgerExistsAsync(s.HireChargesLedgerId, cs)) return s.HireChargesLedgerId;
            // The group and head are passed to EnsureLedgerAsync as fixed values.
            var id = await PelbeVanBooks.EnsureLedgerAsync("Vehicle Hire Charges", 16, 170, numbers, cs);
            s.HireChargesLedgerId = id;
            // The id is saved only when the settings were read, so a read failure does not
            // overwrite the document with defaults.
            if (ok) await SaveSettingsAsync(s, cs);
            return s.HireChargesLedgerId;
        }


        /// <summary>
        /// Any status other than Disable counts as existing.
        /// </summary>
        private static async Task<bool> LedgerExistsAsync(string id, string cs)
            => await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `accounts` WHERE `id` = @id AND `status` <> 'Disable' LIMIT 1;",
                new Dictionary<string, object?> { ["@id"] = id }, cs) == "1";


        /// <summary>The ledgers the expense page may point a category at: every active account
        /// in groups 13 to 17, by name.</summary>
        public static async Task<List<TransportPick>> ExpenseLedgersAsync(string cs = "")
            => await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `AccountName` FROM `accounts` WHERE `status` <> 'Disable' AND `Group` IN (13,14,15,16,17) ORDER BY `AccountName`;",
                r => new TransportPick(S(r, "id"), S(r, "AccountName"), ""), cs) ?? new List<TransportPick>();


        // ---------------------------------------------------------------------------
        //  Conversions (tonnage ↔ cubic metre) — what a lorry note is printed in
        // ---------------------------------------------------------------------------

        /// <summary>The unit names for the pickers: the units the products use plus every unit in
        /// the settings, sorted without regard to case.</summary>
        public static async Task<List<string>> UnitNamesAsync(TransportSettings s, string cs = "")
        {
            var list = new List<string>();
            try
            {
                // Units used by products come first; a failing query leaves the list empty and the
                // settings units are still returned.
                list = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT DISTINCT `Quntityin` FROM `quntityin` WHERE COALESCE(`Quntityin`,'') <> '' ORDER BY 1;",
                    r => S(r, "Quntityin"), cs) ?? new List<string>();
            }
            catch { }
            // A settings unit is added only when no product unit has the same name ignoring case,
            // so the product's spelling is kept.
            foreach (var u in s.Units)
                if (!list.Contains(u.Name, StringComparer.OrdinalIgnoreCase)) list.Add(u.Name);
            return list.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }


        /// <summary>A line's quantity in the <paramref name="target"/> unit, or null when there
        /// is no honest number: the same unit first; then the item's measured rates per base
        /// unit; then the factors of two units of one kind; then the line's own weight or
        /// volume; then the item's density.</summary>
        public static double? ConvertQty(TransportTripItem line, string target, TransportItemFacts? facts, TransportSettings s)
        {
            // A blank target unit has no quantity at all.
            if (string.IsNullOrWhiteSpace(target)) return null;
            var from = (line.Unit ?? "").Trim();
            // The same unit, ignoring case and surrounding spaces, returns the quantity as
            // entered, unrounded. Next, item rules from ItemFactsAsync convert through base units:
            // 3 BOX, where one BOX holds 12 base units, gives 3 × 12 / 1 = 36 in the base unit.
            if (from.Equals(target.Trim(), StringComparison.OrdinalIgnoreCase)) return line.Qty;
            // Per base unit: any measured rule exchanges directly.
            if (facts is not null && facts.UnitToBase.TryGetValue(from, out var fromB)
                && facts.UnitToBase.TryGetValue(target.Trim(), out var toB) && toB > 0)
                return Math.Round(line.Qty * fromB / toB, 4);
            // Without item rules, two settings units of the same weight or volume kind convert by
            // their factors: 2500 in a unit of factor 1 to a unit of factor 1000 gives 2.5. Count
            // units never convert this way.
            var tu = s.FindUnit(target);
            var fu = s.FindUnit(from);
            if (tu is not null && fu is not null && tu.Kind == fu.Kind && tu.Kind != "Count" && tu.Factor > 0)
                return Math.Round(line.Qty * fu.Factor / tu.Factor, 4);
            // A weight target can also be read off the line's own weight in kg, and a volume
            // target off its cubic metres.
            if (tu?.Kind == "Weight" && line.WeightKg > 0) return Math.Round(line.WeightKg / tu.Factor, 4);
            if (tu?.Kind == "Volume" && line.VolumeM3 > 0) return Math.Round(line.VolumeM3 / tu.Factor, 4);
            // Last, the item's density from the settings bridges weight and volume; this applies
            // only when the target unit has a positive factor.
            var density = s.DensityOf(line.ItemName);
            if (density > 0 && tu is not null && tu.Factor > 0)
            {
                if (tu.Kind == "Weight")
                {
                    // Volume comes from the line's cubic metres or from a volume source unit. With
                    // density 1.6, 2 cubic metres and a weight target of factor 1000 the result is
                    // 2 × 1.6 × 1000 / 1000 = 3.2.
                    var v = line.VolumeM3 > 0 ? line.VolumeM3 : (fu is not null && fu.Kind == "Volume" ? line.Qty * fu.Factor : 0);
                    if (v > 0) return Math.Round(v * density * 1000 / tu.Factor, 4);
                }
                if (tu.Kind == "Volume")
                {
                    var kg = line.WeightKg > 0 ? line.WeightKg : (fu is not null && fu.Kind == "Weight" ? line.Qty * fu.Factor : 0);
                    // The reverse path: 3200 kg with density 1.6 into a volume unit of factor 1
                    // gives 3200 / 1000 / 1.6 = 2.
                    if (kg > 0) return Math.Round(kg / 1000 / density / tu.Factor, 4);
                }
            }
            // Null means no rule applied; QtyOn then returns null for the whole trip rather than
            // guess.
            return null;
        }


        /// <summary>Default weight and volume of a line: the item's measured rates per base unit
        /// first, then the factor a weight or volume unit itself carries. Pure.</summary>
        public static (double WeightKg, double VolumeM3) DefaultWeightVolume(TransportTripItem line, TransportItemFacts? facts, TransportSettings s)
        {
            double w = 0, v = 0;
            // Measured per base unit.
            if (facts is not null && facts.UnitToBase.TryGetValue((line.Unit ?? "").Trim(), out var factor))
            {
                // Item rules give weight and volume per base unit: with 50 kg per base unit, 4 BOX
                // of 12 base units each weigh 4 × 12 × 50 = 2400 kg.
                w = line.Qty * factor * facts.KgPerBase;
                v = line.Qty * factor * facts.M3PerBase;
            }
            var unit = s.FindUnit(line.Unit);
            // A unit's own factor is only a fallback for a weight still at zero, and only when the
            // line's unit is a weight unit; volume follows the same rule.
            if (w <= 0 && unit?.Kind == "Weight") w = line.Qty * unit.Factor;
            if (v <= 0 && unit?.Kind == "Volume") v = line.Qty * unit.Factor;
            // Weight is rounded to three decimals and volume to four.
            return (Math.Round(w, 3), Math.Round(v, 4));
        }


        // ---------------------------------------------------------------------------
        //  Native lookups and saves
        // ---------------------------------------------------------------------------

        /// <summary>Services for the combo: active items of the service and outside-service kinds,
        /// by name, with their selling price.</summary>
        public static async Task<List<TransportPick>> ServicesAsync(string cs = "")
            => await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `UID`, `Name`, `SellingPrice` FROM `items` WHERE `porc` IN ('service','OutsideService') AND COALESCE(`v`,'') <> 'dis' ORDER BY `Name`;",
                r => new TransportPick(S(r, "UID"), S(r, "Name"), N(D(r["SellingPrice"]))), cs) ?? new List<TransportPick>();


        /// <summary>One service's facts, by UID. Null when the UID is empty or no longer exists.</summary>
        public static async Task<TransportService?> GetServiceAsync(string uid, string cs = "")
        {
            // A blank uid returns null without a query.
            if (string.IsNullOrWhiteSpace(uid)) return null;
            const string sql =
                "SELECT `UID`, `Name`, `SellingPrice`, `VAT`, `i`, `Quantityin`, `v` FROM `items` WHERE `UID` = @u LIMIT 1;";
            // The column i marks a tax-inclusive price when it contains "sp" ignoring case, and v
            // equal to "dis" marks the service disabled.
            Func<MySqlDataReader, TransportService> map = r => new TransportService(
                S(r, "UID"), S(r, "Name"), D(r["SellingPrice"]), D(r["VAT"]),
                S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase), S(r, "Quantityin"), S(r, "v") == "dis");
            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, map, cs, new Dictionary<string, object?> { ["@u"] = uid });
            // Null when no row matches or the select returns nothing.
            return rows?.FirstOrDefault();
        }

        /// <summary>Drivers for the dispatch dropdown: staff and agents, sorted by name.
        /// The Id keeps its prefix in the trip row: AG:{idx} marks an agent.</summary>
        public static async Task<List<TransportDriver>> DriversAsync(string cs = "")
        {
            // Staff with no status in moredetails count as Active; only the three listed statuses
            // are excluded, and the branch scope for staff is appended.
            var list = await PelbeVanDb.MySQLSelectTAsync<TransportDriver>(
                "SELECT `id`, TRIM(CONCAT(COALESCE(`fname_staff`,''), ' ', COALESCE(`lname_staff`,''))) AS n, " +
                "COALESCE(`mob_staff`,'') AS mob FROM `staff_register` " +
                "WHERE COALESCE(`moredetails`->>'$.status','Active') NOT IN ('Inactive','Terminated','Resigned')" +
                PelbeVanBranchScope.MasterAnd("staff", "`outlet_id`") + ";",
                r => new TransportDriver(S(r, "id"), S(r, "n"), "Staff", S(r, "mob")), cs, null);
            var all = list ?? new List<TransportDriver>();
            try
            {
                // An agent's id is the idx from its moredetails when set, else its numeric id,
                // stored with the AG: prefix. Agents whose Status is Disable are left out, and a
                // failing agent query leaves just the staff.
                var ag = await PelbeVanDb.MySQLSelectTAsync<TransportDriver>(
                    "SELECT `id`, COALESCE(NULLIF(`moredetails`->>'$.idx',''), CAST(`id` AS CHAR)) AS idx, " +
                    "COALESCE(`moredetails`->>'$.Name','') AS n, COALESCE(`moredetails`->>'$.Mob','') AS mob " +
                    "FROM `agent` WHERE COALESCE(`moredetails`->>'$.Status','') <> 'Disable';",
                    r => new TransportDriver("AG:" + S(r, "idx"), S(r, "n"), "Agent", S(r, "mob")), cs, null);
                all.AddRange(ag ?? new List<TransportDriver>());
            }
            catch { /* agent module may be absent */ }
            // Entries with blank names are dropped, and staff and agents are sorted together by
            // name ignoring case.
            return all.Where(d => d.Name.Length > 0).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---------------- Lorry hire: dispatch trips ----------------
        /// <summary>The item facts the trip engine needs, with weights/volumes resolved into
        /// the BASE unit (kg, m3) and a conversion map base-unit -> other units.</summary>
        public static async Task<TransportItemFacts> ItemFactsAsync(string uid, string cs = "")
        {
            // A blank uid returns null.
            if (string.IsNullOrWhiteSpace(uid)) return null;
            bool variants = false;
            try
            {
                // An item counts as variant-tracked when any itemvariant row refers to it; a
                // failing lookup leaves variants false.
                string v = await PelbeVanDb.MySQLStringAsync(
                    "SELECT 1 FROM `itemvariant` WHERE `refno` = @u LIMIT 1;",
                    new Dictionary<string, object> { ["@u"] = uid }, cs);
                variants = (v == "1");
            }
            catch { }
            var list = await PelbeVanDb.MySQLSelectTAsync<TransportItemFacts>(
                "SELECT `UID`, `Name`, `Quantityin`, `SellingPrice`, `VAT`, `i`, `porc`, " +
                "COALESCE(`moredetails`, JSON_OBJECT()) AS md FROM `items` WHERE `UID` = @u LIMIT 1;",
                r =>
                {
                    string baseUnit = S(r, "Quantityin");
                    // An item with no unit gets NOS as its base unit.
                    if (baseUnit.Length == 0) baseUnit = "NOS";
                    // The map gives, for each unit, how many base units one of it holds; the base
                    // unit itself holds 1, and keys ignore case.
                    var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { [baseUnit] = 1 };
                    double kg = 0, m3 = 0; bool hasBatch = false;
                    try
                    {
                        // Malformed moredetails throws inside this block and is swallowed, leaving
                        // weight and volume at 0 and keeping whatever units were mapped before the
                        // failure.
                        if (Newtonsoft.Json.Linq.JToken.Parse(S(r, "md")) is Newtonsoft.Json.Linq.JObject md)
                        {
                            // A missing or null HasBatch reads as false.
                            hasBatch = ((bool?)md["HasBatch"]) ?? false;
                            if (md["StockDetails"] is Newtonsoft.Json.Linq.JObject sd)
                            {
                                // A StockDetails number; missing or not a number is 0.
                                double Qf(string key) => double.TryParse(sd[key]?.ToString(), System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out double q) ? q : 0;
                                // Net weight is used, falling back to gross when no net is set.
                                kg = ToKg(Qf("NetWeight") > 0 ? Qf("NetWeight") : Qf("GrossWeight"), (string)sd["WeightUnit"] ?? "g");
                                // ToMetres of 1 gives the metres in one dimension unit, applied to
                                // each side: 100 × 50 × 20 mm gives 0.1 × 0.05 × 0.02 = 0.0001
                                // cubic metres. A missing WeightUnit is read as grams, so a
                                // NetWeight of 500 gives 0.5 kg.
                                double ml = ToMetres(1, (string)sd["DimenUnit"] ?? "mm");
                                m3 = Qf("Length") * ml * Qf("Width") * ml * Qf("Height") * ml;
                            }
                            if (md["UoM"] is Newtonsoft.Json.Linq.JArray uom)
                                foreach (var g in uom.OfType<Newtonsoft.Json.Linq.JObject>())
                                {
                                    string from = ((string)g["FromUQC"] ?? "").Trim();
                                    string to = ((string)g["ToUQC"] ?? "").Trim();
                                    // A Convert value that is missing or not a number defaults to
                                    // 1.
                                    double cv = double.TryParse(g["Convert"]?.ToString(), System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 1;
                                    // A rule without a target unit or with a non-positive factor
                                    // is skipped.
                                    if (to.Length == 0 || cv <= 0) continue;
                                    // A rule from the base unit, or with no source unit, sets the
                                    // target directly; a rule from another unit chains through
                                    // that unit's base count, so BOX holding 12 base units and
                                    // CARTON holding 10 BOX gives CARTON 120. A rule whose source
                                    // unit no earlier rule has mapped is ignored.
                                    if (from.Length == 0 || from.Equals(baseUnit, StringComparison.OrdinalIgnoreCase))
                                        map[to] = cv;
                                    else if (map.TryGetValue(from, out double baseToFrom))
                                        map[to] = cv * baseToFrom;
                                }
                        }
                    }
                    catch { }
                    // Weight per base unit is rounded to six decimals and volume to nine; an item
                    // with batches or variants is marked NotSellable.
                    return new TransportItemFacts
                    {
                        Uid = S(r, "UID"), Name = S(r, "Name"), BaseUnit = baseUnit, UnitToBase = map,
                        KgPerBase = Math.Round(kg, 6), M3PerBase = Math.Round(m3, 9),
                        SellingPrice = D(r["SellingPrice"]), TaxPct = D(r["VAT"]),
                        PriceInclusive = S(r, "i").Contains("sp", StringComparison.OrdinalIgnoreCase),
                        Porc = S(r, "porc"), NotSellable = hasBatch || variants
                    };
                },
                cs, new Dictionary<string, object> { ["@u"] = uid });
            // Null when no item row matches.
            return list?.FirstOrDefault();
        }


        /// <summary>Trip weights and loads are in whatever unit the item carries its weights in
        /// (g, kg, mt ...): convert to kg for the vehicle capacity test and for billing.</summary>
        public static double ToKg(double v, string unit)
        {
            // The unit is trimmed and lower-cased, and anything not listed is taken as grams, so
            // 2.5 "MT" gives 2500 and 500 "gm" gives 0.5.
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "kg": case "kgs": return v;
                case "mg": return v / 1000000;
                case "mt": case "ton": case "t": case "tons": case "tonne": return v * 1000;
                // Pounds and ounces use their exact international kilogram values.
                case "lb": case "lbs": return v * 0.45359237;
                case "oz": return v * 0.028349523125;
                default: return v / 1000; // g, gm and the rest
            }
        }


        /// <summary>Dimension units of the item (mm, cm, in, ft ...) converted to metres,
        /// for the item's volume.</summary>
        public static double ToMetres(double v, string unit)
        {
            // Anything not listed, including a blank unit, is taken as millimetres.
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "m": return v;
                case "cm": return v / 100;
                case "in": case "inch": return v * 0.0254;
                case "ft": case "feet": return v * 0.3048;
                default: return v / 1000; // mm and the rest
            }
        }


        // ---------------- Stock moves ----------------
        /// <summary>Source picks for the dispatch screen: Main Stock first, then the stock
        /// locations in scope, leaving out the delivered-not-invoiced holding locations.</summary>
        public static async Task<List<TransportPick>> LoadLocationsAsync(string cs = "")
        {
            var st = await LoadSettingsAsync(cs);
            // Holding locations recorded in the settings are excluded so material is never loaded
            // from a delivered-not-invoiced location.
            var delivered = new HashSet<string>(st.DeliveredLocations.Values);
            // Main Stock has the empty id and always comes first.
            var list = new List<TransportPick> { new TransportPick("", "Main Stock") };
            // Stock locations are limited by the branch scope for stock and sorted by name.
            var vans = await PelbeVanDb.MySQLSelectTAsync<TransportPick>(
                "SELECT `id`, `location` FROM `location` WHERE 1=1" + PelbeVanBranchScope.StockAnd("`outlet_id`") +
                " ORDER BY `location`;", r => new TransportPick(S(r, "id"), S(r, "location")), cs, null);
            list.AddRange((vans ?? new List<TransportPick>()).Where(l => !delivered.Contains(l.Id)));
            return list;
        }


        /// <summary>The single per-outlet holding location for delivered, not yet invoiced
        /// material: created on first use and remembered in the settings.</summary>
        public static async Task<string> EnsureDeliveredLocationAsync(int outletId, string cs = "")
        {
            var st = await LoadSettingsAsync(cs);
            // Settings keep one holding location per outlet, keyed by the outlet id as invariant
            // text.
            string key = outletId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A remembered id is reused only while its location row still exists.
            if (st.DeliveredLocations.TryGetValue(key, out string id) && !string.IsNullOrEmpty(id)
                && await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `location` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = id }, cs) == "1")
                return id;
            string suffix = "";
            // Outlet 1 gets the plain name; other outlets add their code, or their name when the
            // code is blank.
            if (outletId != 1)
            {
                string code = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(NULLIF(`code`,''), `name`) FROM `outlet` WHERE `id` = @o LIMIT 1;",
                    new Dictionary<string, object> { ["@o"] = outletId }, cs) ?? "";
                if (code.Length > 0) suffix = " " + code;
            }
            // The name is cut to 45 characters.
            string name = Cut("Delivered not invoiced" + suffix, 45);
            // The insert and the LAST_INSERT_ID read run as one batch so the new id comes back in
            // the same call.
            id = await PelbeVanDb.MySQLStringAsync(
                "INSERT INTO `location` (`location`,`system_id`,`moredetails`,`status`,`outlet_id`) " +
                "VALUES (@n,'','{\"transport\":\"delivered\"}','',@o); SELECT LAST_INSERT_ID();",
                new Dictionary<string, object> { ["@n"] = name, ["@o"] = outletId }, cs) ?? "";
            // If no positive id came back, the newest location with this name is looked up
            // instead.
            if (!long.TryParse(id, out long lid) || lid <= 0)
                id = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `id` FROM `location` WHERE `location` = @n ORDER BY `id` DESC LIMIT 1;",
                    new Dictionary<string, object> { ["@n"] = name }, cs) ?? "";
            // No id at all is an exception rather than an empty result, so the transfer that asked
            // never runs against a blank location.
            if (id.Length == 0)
                throw new InvalidOperationException("Could not create the \"Delivered not invoiced\" stock location.");
            // The new id is remembered in the settings; the save's result is not checked.
            st.DeliveredLocations[key] = id;
            await SaveSettingsAsync(st, cs);
            return id;
        }


        /// <summary>Lines of SELL on a trip short of stock at the LOAD location (the dispatch
        /// dialog's pre-flight). Empty list = the dispatch can take them.</summary>
        public static async Task<List<string>> StockShortagesAsync(TransportTrip t, string cs = "")
        {
            // Only positive sold lines count, grouped by item uid so two lines of the same item
            // add up.
            var sell = t.Items.Where(i => i.IsSell && i.Qty > 0)
                .GroupBy(i => i.ItemUid).ToList();
            if (sell.Count == 0) return new List<string>();
            // StockAtAsync is asked once for all sold items at the load location, with an empty id
            // standing for Main Stock.
            var have = await PelbeVanVanStock.StockAtAsync(t.LoadLocationId ?? "",
                sell.Select(g => g.Key), cs);
            var issues = new List<string>();
            foreach (var g in sell)
            {
                double need = g.Sum(x => x.Qty);
                // An item the stock lookup does not return has 0 in stock.
                double got = have.TryGetValue(g.Key, out double q) ? q : 0;
                // Eps absorbs rounding. Lines of 10 and 5 with 14 in stock read "Sand: needs 15
                // MT, 14 in stock", naming the first line's item name and unit.
                if (got + Eps < need)
                    issues.Add($"{g.First().ItemName}: needs {N(need)} {g.First().Unit}, {N(got)} in stock");
            }
            return issues;
        }


        /// <summary>Move the trip's SELL material: load->delivering on a dispatch,
        /// back on a step-back. Zero lines are skipped.</summary>
        private static async Task<(bool, string)> MoveSellStockAsync(TransportTrip t, bool back, string cs)
        {
            // Only positive sold lines move, each with its quantity and rate.
            var lines = t.Items.Where(i => i.IsSell && i.Qty > 0)
                .Select(i => new PelbeVanVanStock.Line(i.ItemUid, i.ItemName, i.Qty, 0, i.Rate)).ToList();
            if (lines.Count == 0) return (true, "");
            // A trip without an outlet uses the current branch.
            int outlet = t.OutletId > 0 ? t.OutletId : PelbeVanBranchScope.CurrentBranchId;
            // A step-back returns to the holding location recorded on the trip when there is one;
            // otherwise, and on every dispatch, the outlet's holding location is ensured.
            string delivered = back && t.DeliveredLocationId.Length > 0
                ? t.DeliveredLocationId : await EnsureDeliveredLocationAsync(outlet, cs);
            // Each transfer gets its own document number: the first is the trip number and later
            // ones add the count of moves so far, so trip T100 after two moves uses T100-2.
            string doc = t.StockMoves == 0 ? t.TripNo : $"{t.TripNo}-{t.StockMoves}";
            // A dispatch goes from the load location to the holding location; a step-back goes the
            // other way.
            string src = back ? delivered : (t.LoadLocationId ?? "");
            string dest = back ? (t.LoadLocationId ?? "") : delivered;
            var (ok, err) = await PelbeVanVanStock.TransferAsync(doc, src, dest, t.TripDate, lines, outlet,
                back ? "Trip " + t.TripNo + " reopened: material back to stock" : "Trip " + t.TripNo + " delivered to " + t.CustomerName, cs);
            // A failed transfer returns its error before the trip row is touched.
            if (!ok) return (false, err);
            // stock_moved records the direction of the last move, and stock_moves counts every
            // move so the next document number differs; the update's result is not checked.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `stock_moved` = @m, `stock_doc` = @d, `delivered_location_id` = @dl, " +
                "`stock_moves` = `stock_moves` + 1 WHERE `trip_no` = @no;",
                new Dictionary<string, object> { ["@m"] = back ? 0 : 1, ["@d"] = doc, ["@dl"] = delivered, ["@no"] = t.TripNo }, "", cs);
            return (true, "");
        }



        /// <summary>
        /// Maps a transport_vehicle row: both bases pass through TransportBasis.Normalize, a null
        /// tare date stays null, and the crew is parsed from moredetails.
        /// </summary>
        private static TransportVehicle MapVehicle(MySqlConnector.MySqlDataReader r) => new TransportVehicle
        {
            Id = S(r, "id"), VehicleNo = S(r, "vehicle_no"), VehicleType = S(r, "vehicle_type"),
            Ownership = S(r, "ownership"), OwnerSupplierId = S(r, "owner_supplier_id"), OwnerName = S(r, "owner_name"),
            DriverId = S(r, "driver_id"), DriverName = S(r, "driver_name"),
            Capacity = D(r["capacity"]), CapacityUnit = S(r, "capacity_unit"), OpeningOdo = D(r["opening_odo"]),
            ServiceUid = S(r, "service_uid"), ServiceName = S(r, "service_name"),
            BillingBasis = TransportBasis.Normalize(S(r, "billing_basis")), BillingUnit = S(r, "billing_unit"),
            DefaultRate = D(r["default_rate"]), MinQty = D(r["min_qty"]), MinAmount = D(r["min_amount"]),
            OwnerBasis = TransportBasis.Normalize(S(r, "owner_basis")), OwnerUnit = S(r, "owner_unit"),
            OwnerRate = D(r["owner_rate"]), OwnerMinQty = D(r["owner_min_qty"]), OwnerMinAmount = D(r["owner_min_amount"]),
            CostCentreId = S(r, "cost_centre_id"), Status = S(r, "status"), Notes = S(r, "notes"),
            StoredTareKg = D(r["stored_tare_kg"]), TareDate = r["tare_date"] is DBNull ? null : (DateTime?)Convert.ToDateTime(r["tare_date"], System.Globalization.CultureInfo.InvariantCulture),
            ExpectedKmpl = D(r["expected_kmpl"]), ExpectedLph = D(r["expected_lph"]),
            AssetId = (int)D(r["asset_id"]), Crew = TransportCrewMember.Of(S(r, "moredetails"))
        };


        /// <summary>
        /// Makes sure the tables exist first, then lists active vehicles, or all of them when
        /// includeInactive is set, by vehicle number.
        /// </summary>
        public static async Task<List<TransportVehicle>> ListVehiclesAsync(bool includeInactive = false, string cs = "")
        {
            await EnsureTablesAsync(cs);
            return await PelbeVanDb.MySQLSelectTAsync<TransportVehicle>(
                VehicleSelect + (includeInactive ? "" : "WHERE v.`status` = 'Active' ") + "ORDER BY v.`vehicle_no`;",
                MapVehicle, cs, null) ?? new List<TransportVehicle>();
        }


        /// <summary>
        /// The service name is read from items by the vehicle's service uid and is empty when none
        /// matches; the result is null when no vehicle has the id.
        /// </summary>
        public static async Task<TransportVehicle> GetVehicleAsync(string id, string cs = "") =>
            (await PelbeVanDb.MySQLSelectTAsync<TransportVehicle>(
                "SELECT v.*, COALESCE((SELECT i.`Name` FROM `items` i WHERE i.`UID` = v.`service_uid` LIMIT 1), '') AS service_name " +
                "FROM `transport_vehicle` v WHERE v.`id` = @id LIMIT 1;", MapVehicle, cs,
                new Dictionary<string, object> { ["@id"] = id }))?.FirstOrDefault();


        /// <summary>
        /// Keeps letters and digits only and upper-cases them, so "ab-12 cd" becomes "AB12CD"; the
        /// duplicate check in SaveVehicleAsync compares this form.
        /// </summary>
        public static string NormalizeVehicleNo(string no) =>
            new string((no ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();


        /// <summary>Inserts or updates (existing id). New vehicles take their id from the
        /// account number counter; every vehicle gets its cost centre and fixed asset.</summary>
        public static async Task<string> SaveVehicleAsync(TransportVehicle v, IPelbeVanNumberSource numbers, string cs = "")
        {
            await EnsureTablesAsync(cs);
            // A vehicle without an id is new and takes one from the account number counter below.
            bool isNew = string.IsNullOrEmpty(v.Id);
            // Values are normalised before validation, so the messages and the duplicate check see
            // the cleaned vehicle number and bases.
            v.VehicleNo = NormalizeVehicleNo(v.VehicleNo);
            v.Ownership = v.Ownership == "Hired" ? "Hired" : "Own";
            v.BillingBasis = TransportBasis.Normalize(v.BillingBasis);
            v.OwnerBasis = TransportBasis.Normalize(v.OwnerBasis);
            v.Status = v.Status == "Inactive" ? "Inactive" : "Active";
            // A unit is only kept for the Quantity basis; other bases store an empty unit.
            if (v.BillingBasis != "Quantity") v.BillingUnit = "";
            if (v.OwnerBasis != "Quantity") v.OwnerUnit = "";
            // Length limits apply to the normalised number, so punctuation and spaces do not
            // count.
            if (v.VehicleNo.Length < 2) return "Enter the vehicle number.";
            if (v.VehicleNo.Length > 30) return "The vehicle number is too long.";
            if (v.Capacity < 0 || v.OpeningOdo < 0 || v.DefaultRate < 0 || v.OwnerRate < 0)
                return "Capacity, opening reading and rates cannot be negative.";
            if (v.MinQty < 0 || v.MinAmount < 0 || v.OwnerMinQty < 0 || v.OwnerMinAmount < 0)
                return "Minimums cannot be negative.";
            if (v.BillingBasis == "Trip") v.MinQty = 0;     // trips carry no meter
            if (v.OwnerBasis == "Trip") v.OwnerMinQty = 0;
            if (v.BillingBasis == "Quantity" && string.IsNullOrWhiteSpace(v.BillingUnit))
                return "Pick the unit the vehicle bills by (MT, Brass, Litre …).";
            if (string.IsNullOrWhiteSpace(v.ServiceUid))
                return "Link the vehicle to a service: trips are billed with it.";
            // The linked service must exist and must not be disabled.
            var svc = await GetServiceAsync(v.ServiceUid, cs);
            if (svc == null) return "The linked service was not found.";
            if (svc.Disabled) return "The service \"" + svc.Name + "\" is disabled.";
            if (v.IsHired)
            {
                // A hired vehicle needs an owner supplier, whose name is read from the supplier
                // table and stored on the vehicle.
                if (string.IsNullOrWhiteSpace(v.OwnerSupplierId)) return "A hired vehicle needs its owner (a supplier) for settlements.";
                if (v.OwnerBasis == "Quantity" && string.IsNullOrWhiteSpace(v.OwnerUnit)) return "Pick the unit the owner is paid by.";
                v.OwnerName = await PelbeVanDb.MySQLStringAsync("SELECT `Supplier` FROM `supplier` WHERE `SupplierId` = @s LIMIT 1;",
                    new Dictionary<string, object> { ["@s"] = v.OwnerSupplierId }, cs) ?? "";
                if (v.OwnerName.Length == 0) return "The owner supplier was not found.";
            }
            else
            {
                // An own vehicle has every owner field cleared, so no owner values are stored with
                // it.
                v.OwnerSupplierId = ""; v.OwnerName = ""; v.OwnerRate = 0; v.OwnerUnit = ""; v.OwnerMinQty = 0; v.OwnerMinAmount = 0;
            }
            // The duplicate test compares the normalised number with every vehicle whose id
            // differs from this one.
            string dupe = await PelbeVanDb.MySQLStringAsync(
                "SELECT `id` FROM `transport_vehicle` WHERE `vehicle_no` = @no AND `id` <> @id LIMIT 1;",
                new Dictionary<string, object> { ["@no"] = v.VehicleNo, ["@id"] = v.Id }, cs);
            if (!string.IsNullOrEmpty(dupe)) return "Vehicle " + v.VehicleNo + " already exists.";

            // The cost centre is ensured before the row is written so the row can store its id.
            v.CostCentreId = await EnsureVehicleCostCentreAsync(v, numbers, cs);

            var p = new Dictionary<string, object>
            {
                ["@id"] = v.Id, ["@no"] = v.VehicleNo, ["@type"] = Cut(v.VehicleType, 40),
                ["@own"] = v.Ownership, ["@osid"] = Cut(v.OwnerSupplierId, 45), ["@oname"] = Cut(v.OwnerName, 150),
                ["@did"] = Cut(v.DriverId, 45), ["@dname"] = Cut(v.DriverName, 100),
                ["@cap"] = v.Capacity, ["@capu"] = Cut(v.CapacityUnit, 20), ["@odo"] = v.OpeningOdo,
                ["@svc"] = v.ServiceUid,
                ["@basis"] = v.BillingBasis, ["@bunit"] = Cut(v.BillingUnit, 20),        ["@rate"] = v.DefaultRate, ["@obasis"] = v.OwnerBasis, ["@ounit"] = Cut(v.OwnerUnit, 20),
                ["@orate"] = v.OwnerRate, ["@minq"] = v.MinQty, ["@mina"] = v.MinAmount,
                ["@ominq"] = v.OwnerMinQty, ["@omina"] = v.OwnerMinAmount,
                ["@cc"] = v.CostCentreId, ["@st"] = v.Status, ["@notes"] = Cut(v.Notes, 500)
            };
            if (isNew)
            {
                // The counter's value, trimmed, becomes the vehicle id; a blank id, one over 45
                // characters or one already used is refused.
                string newId = ((await numbers.NextAccountIdAsync()) ?? "").Trim();
                if (newId.Length == 0) return "No vehicle id could be taken from the account number counter.";
                if (newId.Length > 45) return "The vehicle id \"" + newId + "\" is too long.";
                if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_vehicle` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = newId }, cs) == "1")
                    return "Vehicle id " + newId + " is already used: check the account number counter in Organization Rules.";
                p["@id"] = newId;
                // The new row is inserted with every field in one statement.
                if (!await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `transport_vehicle` (`id`,`vehicle_no`,`vehicle_type`,`ownership`,`owner_supplier_id`,`owner_name`,`driver_id`,`driver_name`,`capacity`,`capacity_unit`,`opening_odo`,`service_uid`,`billing_basis`,`billing_unit`,`default_rate`,`min_qty`,`min_amount`,`owner_basis`,`owner_unit`,`owner_rate`,`owner_min_qty`,`owner_min_amount`,`cost_centre_id`,`status`,`notes`) " +
                    "VALUES (@id,@no,@type,@own,@osid,@oname,@did,@dname,@cap,@capu,@odo,@svc,@basis,@bunit,@rate,@minq,@mina,@obasis,@ounit,@orate,@ominq,@omina,@cc,@st,@notes);",
                    p, "", cs)) return "The vehicle could not be saved.";
                // The id is set on the object only after a successful insert, so the later steps
                // refer to the stored row.
                v.Id = newId;
            }
            else
            {
                if (!await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `transport_vehicle` SET `vehicle_no`=@no,`vehicle_type`=@type,`ownership`=@own,`owner_supplier_id`=@osid,`owner_name`=@oname,`driver_id`=@did,`driver_name`=@dname,`capacity`=@cap,`capacity_unit`=@capu,`opening_odo`=@odo,`service_uid`=@svc,`billing_basis`=@basis,`billing_unit`=@bunit,`default_rate`=@rate,`min_qty`=@minq,`min_amount`=@mina,`owner_basis`=@obasis,`owner_unit`=@ounit,`owner_rate`=@orate,`owner_min_qty`=@ominq,`owner_min_amount`=@omina,`cost_centre_id`=@cc,`status`=@st,`notes`=@notes WHERE `id`=@id;",
                    p, "", cs)) return "The vehicle could not be saved.";
            }
            // Expected mileage figures are stored at zero or above, and the crew is written into
            // moredetails with JSON_SET, keeping any other keys and starting from an empty object
            // when the stored text is not valid JSON.
            await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_vehicle` SET `expected_kmpl` = @ekm, `expected_lph` = @elph, `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Crew', CAST(@crew AS JSON)) WHERE `id` = @id;",
                new Dictionary<string, object> { ["@ekm"] = Math.Max(0, v.ExpectedKmpl), ["@elph"] = Math.Max(0, v.ExpectedLph), ["@id"] = v.Id, ["@crew"] = TransportCrewMember.Json(v.Crew, v.DriverId) }, "", cs);
            // The log's edit flag is the opposite of isNew.
            await PelbeVanItemHelper.InsertUserLogs(v.VehicleNo, 0, "Vehicle", VehicleTable, "Vehicle", !isNew, "", "", "", "");
            // The fixed asset is saved last; its failure does not undo the vehicle and is reported
            // in the returned text.
            string assetErr = await SaveVehicleAssetAsync(v, numbers, cs);
            return assetErr.Length == 0 ? "" : "Vehicle " + v.VehicleNo + " is saved, but its fixed asset is not: " + assetErr;
        }

        /// <summary>
        /// Fleet is the parent every vehicle centre sits under. Created once on first
        /// use and remembered, but re-verified each time.
        /// </summary>
        private static async Task<string> EnsureFleetParentAsync(IPelbeVanNumberSource numbers, string cs)
        {
            var st = await LoadSettingsAsync(cs);
            // A remembered Fleet id is reused while that cost centre exists.
            if (!string.IsNullOrWhiteSpace(st.FleetCostCentreId) && await PelbeVanDb.MySQLStringAsync(
                    "SELECT 1 FROM `cost_centres` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = st.FleetCostCentreId }, cs) == "1")
                return st.FleetCostCentreId;

            // Otherwise a top-level centre already named Fleet is adopted before a new one is
            // made.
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
            // The id is written back to the settings each time this path runs, whether the centre
            // was found or created.
            st.FleetCostCentreId = id;
            await SaveSettingsAsync(st, cs);
            return id;
        }


        /// <summary>Reuse the host's cost-centre numbering when it has it; otherwise take one from the register.</summary>
        private static async Task<string> NextCostCentreIdAsync(IPelbeVanNumberSource numbers, string cs)
        {
            // A number source that also implements IPelbeVanTransportNumbers supplies the id;
            // otherwise it comes from the costcentre voucher counter and gets its base code from
            // WithBaseCodeAsync.
            if (numbers is IPelbeVanTransportNumbers tn) return await tn.NextCostCentreIdAsync();
            string raw = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.costcentre, true);
            return await PelbeVanBaseLanes.WithBaseCodeAsync(VoucherRefMode.costcentre, raw);
        }


        /// <summary>
        /// Create or update the cost centre for this vehicle, keeping its display
        /// name in step when the vehicle is renamed.
        /// </summary>
        public static async Task<string> EnsureVehicleCostCentreAsync(TransportVehicle v, IPelbeVanNumberSource numbers, string cs = "")
        {
            // The Fleet parent is ensured on every call, even when the vehicle already has a
            // centre.
            string parent = await EnsureFleetParentAsync(numbers, cs);
            // The centre is named from the normalised vehicle number, so "AB12CD" gives "Vehicle
            // AB12CD".
            string name = "Vehicle " + v.VehicleNo;

            if (!string.IsNullOrWhiteSpace(v.CostCentreId) && await PelbeVanDb.MySQLStringAsync(
                    "SELECT 1 FROM `cost_centres` WHERE `id` = @id LIMIT 1;",
                    new Dictionary<string, object> { ["@id"] = v.CostCentreId }, cs) == "1")
            {
                // Renaming touches the row only when the name differs; the update's result is not
                // checked.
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
            // A centre with this name under Fleet is reused, which also covers a vehicle whose
            // stored centre id no longer exists.
            if (id.Length > 0) return id;

            // A new centre takes its description from the vehicle type, cut to 200 characters.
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
            // Hired vehicles and vehicles not kept as assets leave the register alone and return
            // no error.
            if (v.IsHired || !v.KeepAsAsset) return "";
            try
            {
                // The linked asset is found by listing the register with ListAsync(true) and
                // matching the id; an AssetId of 0 skips the lookup.
                var old = v.AssetId > 0
                    ? (await PelbeVanFixedAssets.ListAsync(true, cs)).FirstOrDefault(x => x.Id == v.AssetId)
                    : null;
                string accountId = old?.AssetAccountId ?? "";
                string type = (v.VehicleType ?? "").ToLowerInvariant();
                // A vehicle counts as plant or machinery when it is billed per hour or its type
                // contains one of these words, ignoring case, so "Wheel loader" is machinery.
                bool machine = v.BillingBasis == "Hour"
                    || new[] { "jcb", "crusher", "excavator", "loader", "crane", "roller", "dozer",
                        "grader", "machine" }.Any(type.Contains);
                // A new asset ledger is created only when no existing asset supplies an account.
                if (accountId.Length == 0)
                {
                    var groups = await PelbeVanFixedAssets.LedgerGroupsAsync(cs);
                    accountId = await PelbeVanFixedAssets.CreateAssetLedgerAsync(
                        machine ? "Plant and Machinery" : "Vehicles",
                        PelbeVanFixedAssets.GuessLedgerGroup(machine ? "machinery" : "vehicle", groups), numbers, cs);
                }

                // Figures entered on the vehicle card (cost, salvage, method, rate, acquisition)
                // always overwrite the register; code, name and cost centre follow the vehicle;
                // the remaining fields keep the old record's values when there is one.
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

                // SaveAsync returns the asset id; a new or changed id is written back to the
                // vehicle row and to the object.
                int id = await PelbeVanFixedAssets.SaveAsync(asset, numbers, cs);
                if (id != v.AssetId)
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `transport_vehicle` SET `asset_id` = @a WHERE `id` = @id;",
                        new Dictionary<string, object> { ["@a"] = id, ["@id"] = v.Id }, "", cs);
                    v.AssetId = id;
                }
                // Success returns empty text; only argument and invalid-operation errors become a
                // returned message, and any other exception reaches the caller.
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
            // No linked asset clears the card's asset fields.
            if (v.AssetId <= 0)
            {
                v.KeepAsAsset = false;
                v.AssetText = "";
                v.AssetLocked = false;
                return;
            }
            var a = (await PelbeVanFixedAssets.ListAsync(true, cs))
                .FirstOrDefault(x => x.Id == v.AssetId);
            // A missing register entry unlinks the vehicle in memory only; nothing is written
            // here.
            if (a == null)
            {
                // A broken link (asset deleted elsewhere) must not block saving the
                // vehicle itself.
                v.AssetId = 0;
                v.KeepAsAsset = false;
                v.AssetText = "Its fixed asset was deleted from the register.";
                return;
            }
            // The register's values are copied onto the card so the user edits what Fixed Assets
            // holds.
            v.KeepAsAsset = true;
            v.AssetDate = a.PurchaseDate;
            v.AssetCost = a.Cost;
            v.AssetSalvage = a.Salvage;
            v.AssetMethod = a.Method;
            v.AssetRate = a.Rate;
            v.AssetAcqMode = a.AcqMode;
            v.AssetPaidFromId = a.AcqAccountId;
            v.AssetLocked = a.PostedDep > 0;          // book value no longer equals cost
            // Amounts in the currency's number of decimals.
            static string qfx(double amount) => amount.ToString("N" + (ZendeRix.Models.Sealed.PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2), CultureInfo.CurrentCulture);
            // An asset costing 500000 with nothing posted and two decimals reads "Fixed asset #7 ·
            // cost 500,000.00 · depreciation posted 0.00 · book value 500,000.00" in an English
            // culture, with the depreciation date and any status other than active added when
            // present.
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
            // Only the status column changes; trips keep their vehicle id and number.
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_vehicle` SET `status` = @st WHERE `id` = @id;",
                new Dictionary<string, object> { ["@st"] = active ? "Active" : "Inactive", ["@id"] = id }, "", cs)
                ? "" : "The vehicle could not be updated.";
        }


        /// <summary>A blank trip pre-filled from a vehicle and its service's rule.</summary>
        public static async Task<TransportTrip> TripDefaultsAsync(TransportVehicle v, string cs = "")
        {
            // A missing or blank service gives null, and the trip then falls back to the vehicle's
            // stored service name, a zero price unless the vehicle has a rate, and no tax.
            var svc = await GetServiceAsync(v.ServiceUid, cs);
            // The vehicle's default rate wins when positive, else the service's selling price.
            // Crew members go through Copy into a new list, so the trip does not share the
            // vehicle's list, and owner pay figures are zero for an own vehicle.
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
            // The highest positive closing reading on the vehicle's other live trips wins; only
            // when there is none does the opening reading count, and 0 when neither exists. Trips
            // ending at 1500 and 1620 with an opening of 1000 give 1620; no trips give 1000.
            string sql = "SELECT COALESCE((SELECT MAX(`end_odo`) FROM `transport_trip`"
                + " WHERE `vehicle_id` = @v AND `status` <> 'Cancelled' AND `trip_no` <> @t"
                + " AND `end_odo` > 0), (SELECT `opening_odo` FROM `transport_vehicle` WHERE `id` = @v), 0);";
            string raw = await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object> { ["@v"] = vehicleId, ["@t"] = excludeTripNo ?? "" }, cs);
            // A value that does not parse reads as 0.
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
            // The column pair follows the dial asked for.
            string start = hourMeter ? "`hmr_start`" : "`start_odo`", end = hourMeter ? "`hmr_end`" : "`end_odo`";

            // A missing start time is passed as DBNull, which makes the same-day ordering fall
            // back to registration order.
            var p = new Dictionary<string, object>
            {
                ["@v"] = vehicleId ?? "", ["@d"] = date.Date,
                ["@at"] = (object)at ?? DBNull.Value, ["@t"] = excludeTripNo ?? "",
                ["@whole"] = wholeDay ? 1 : 0
            };

            // A same-day trip counts as earlier when both start times are known and its start is
            // not after this one, otherwise when its row id is below the id of the trip being
            // re-saved. A new trip has no row, so COALESCE gives the largest int and every
            // same-day trip without a usable time counts as earlier. wholeDay turns both same-day
            // tests off.
            const string sameDayBefore = "(@whole = 0 AND o.`trip_date` = @d AND ("
                + "CASE WHEN @at IS NOT NULL AND o.`start_time` IS NOT NULL THEN o.`start_time` <= @at"
                + " ELSE o.`id` < COALESCE((SELECT x.`id` FROM `transport_trip` x WHERE x.`trip_no` = @t LIMIT 1), 2147483647)"
                + " END))";
            // The later test is the negation of the earlier one, so each same-day trip falls on
            // one side only.
            const string sameDayAfter = "(@whole = 0 AND o.`trip_date` = @d AND NOT ("
                + "CASE WHEN @at IS NOT NULL AND o.`start_time` IS NOT NULL THEN o.`start_time` <= @at"
                + " ELSE o.`id` < COALESCE((SELECT x.`id` FROM `transport_trip` x WHERE x.`trip_no` = @t LIMIT 1), 2147483647)"
                + " END))";

            // Only the same vehicle's live trips count, and the trip being re-saved is left out.
            const string mine = "o.`vehicle_id` = @v AND o.`status` <> 'Cancelled' AND o.`trip_no` <> @t";

            // The odometer floor starts from the vehicle's own opening reading: it is a
            // real reading and a trip must not be allowed back below it.
            double floor = 0; string floorFrom = "";
            // The hour meter has no opening reading, so its floor starts at 0.
            if (!hourMeter)
            {
                var o = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `opening_odo` FROM `transport_vehicle` WHERE `id` = @v;", p, cs) ?? "";
                if (double.TryParse(o, NumberStyles.Float, CultureInfo.InvariantCulture, out double ov) && ov > 0)
                { floor = ov; floorFrom = "the vehicle's opening reading"; }
            }
            // The floor is the highest reading, start or end, on any earlier trip.
            var b = (await PelbeVanDb.MySQLSelectTAsync($"SELECT o.`trip_no`, o.`trip_date`, GREATEST(o.{start}, o.{end}) AS r FROM `transport_trip` o "
                + $"WHERE {mine} AND GREATEST(o.{start}, o.{end}) > 0 AND (o.`trip_date` < @d OR {sameDayBefore}) ORDER BY r DESC LIMIT 1;",
                rd => new MeterRow(PelbeVanDb.SafeStr(rd, "trip_no"),
                    Convert.ToDateTime(rd["trip_date"], CultureInfo.InvariantCulture), D(rd["r"])), cs, p)
                ?? new List<MeterRow>()).FirstOrDefault();
            // A trip replaces the opening reading only when it is higher: with an opening of 1000
            // and an earlier trip reading 1200 to 1350 the floor is 1350, and FloorFrom names that
            // trip and its date.
            if (b != null && b.R > floor) { floor = b.R; floorFrom = $"trip {b.TripNo} on {b.Date:dd-MM-yyyy}"; }

            // A later trip's first reading sets the ceiling.
            var a = (await PelbeVanDb.MySQLSelectTAsync($"SELECT o.`trip_no`, o.`trip_date`, IF(o.{start} > 0, o.{start}, o.{end}) AS r FROM `transport_trip` o "
                + $"WHERE {mine} AND GREATEST(o.{start}, o.{end}) > 0 AND (o.`trip_date` > @d OR {sameDayAfter}) ORDER BY r ASC LIMIT 1;",
                rd => new MeterRow(PelbeVanDb.SafeStr(rd, "trip_no"),
                    Convert.ToDateTime(rd["trip_date"], CultureInfo.InvariantCulture), D(rd["r"])), cs, p)
                ?? new List<MeterRow>()).FirstOrDefault();

            // A Ceiling of 0 means no later trip holds a reading, and MeterReadingErrorAsync then
            // skips the upper test.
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
            // Nothing keyed means nothing to check.
            if (first <= 0 && last <= 0) return "";
            // A single keyed reading stands for both ends.
            if (first <= 0) first = last;
            if (last <= 0) last = first;

            var b = await MeterBoundsAsync(vehicleId, hourMeter, date, at, excludeTripNo,
                wholeDay, cs);
            string what = hourMeter ? "hour meter" : "odometer";
            string u = unit.Length > 0 ? " " + unit : "";

            // The opening reading is tested against the floor and the closing one against the
            // ceiling, each with Eps slack. With a floor of 1350 from an earlier trip, an opening
            // reading of 1340 gets the below message naming that trip.
            if (b.Floor > 0 && first < b.Floor - Eps)
                return $"The {what} reading {N(first)}{u} is below {b.FloorFrom} "
                    + $"({N(b.Floor)}{u}). A reading can't go back: check the number.";

            // A closing reading past the first reading of a later trip is refused, because that
            // trip already recorded a lower figure.
            if (b.Ceiling > 0 && last > b.Ceiling + Eps)
                return $"The {what} reading {N(last)}{u} is above the start of {b.CeilingFrom} "
                    + $"({N(b.Ceiling)}{u}), which came later. Check the number or that trip.";

            return "";
        }


        /// <summary>
        /// Delegates to PelbeVanTransportDriver.UsesHourMeter so validation and meter ordering
        /// share one rule for which dial a trip runs on.
        /// </summary>
        internal static bool UsesHourMeterTrip(TransportTrip t) => PelbeVanTransportDriver.UsesHourMeter(t);


        /// <summary>
        /// The last CLOSING hour reading recorded for a vehicle on any live trip, ignoring
        /// this trip's own row, so the next trip's first reading must not be below any
        /// closing reading already keyed.
        /// </summary>
        public static async Task<double> LastEndHmrAsync(string vehicleId, string excludeTripNo = "", string cs = "")
        {
            // Unlike LastEndOdoAsync there is no opening figure to fall back on, so a vehicle
            // without closing hour readings gives 0.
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
            // With both meter readings kept and no typed amount, hours are end minus start: 120.5
            // to 128.25 gives 7.75.
            if (!t.HoursManual && t.HasHourMeter) return Math.Round(t.HmrEnd - t.HmrStart, 2);
            // A typed amount wins even over the meters, and without both times the stored
            // WorkingHours is used, never below 0.
            if (t.HoursManual || t.StartTime == null || t.EndTime == null) return Math.Max(0, t.WorkingHours);
            // Otherwise the clock decides: 08:00 to 17:30 gives 9.5.
            return Math.Max(0, Math.Round((t.EndTime.Value - t.StartTime.Value).TotalHours, 2));
        }


        /// <summary>
        /// A minimum lifts only a positive measurement, so a trip that measured nothing stays at 0:
        /// measured 6 with a minimum of 8 gives 8, measured 0 gives 0.
        /// </summary>
        private static double AtLeast(double measured, double min) =>
            measured > 0 && min > measured ? Math.Round(min, 4) : measured;


        /// <summary>
        /// Quantity times rate rounded to two decimals; a minimum amount replaces it only when the
        /// quantity is positive and the product falls short. 8 at 150 is 1200, lifted to 1500 by a
        /// minimum of 1500; a quantity of 0 stays 0.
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
            // Distance, load and hour bases read straight off the trip, loads never below 0; Trip
            // and any other basis count as 1.
            switch (TransportBasis.Normalize(basis))
            {
                case "Distance": return t.Distance;
                case "Load": return Math.Max(0, t.Loads);
                case "Hour": return EffectiveHours(t);
                case "Quantity": break;
                default: return 1;
            }

            // On the trip's own quantity unit the line BillQty values are summed, since
            // Recalculate has already converted them and the user may have typed some.
            if (unit.Equals(t.BillingUnit, StringComparison.OrdinalIgnoreCase)
                && t.BillingBasis == "Quantity")
                return t.Items.Sum(i => i.BillQty);

            double sum = 0;
            // For any other unit every line must convert, and one that cannot makes the whole
            // result null. Lines without facts convert through the settings units only.
            foreach (var it in t.Items)
            {
                TransportItemFacts f = null;
                facts?.TryGetValue(it.ItemUid, out f);
                var qty = ConvertQty(it, unit, f, s);
                if (qty == null) return null;
                sum += qty.Value;
            }
            return Math.Round(sum, 4);
        }


        /// <summary>Recompute every derived figure on a trip from its stops, charges and items.</summary>
        public static void Recalculate(TransportTrip t, TransportSettings s,
            IReadOnlyDictionary<string, TransportItemFacts> facts)
        {
            // Each line's BillQty is refreshed from its quantity only on the Quantity basis and
            // when not typed; a line that cannot convert keeps its previous value.
            foreach (var it in t.Items)
                if (t.BillingBasis == "Quantity" && !it.BillQtyManual)
                {
                    TransportItemFacts f = null;
                    facts?.TryGetValue(it.ItemUid, out f);
                    it.BillQty = ConvertQty(it, t.BillingUnit, f, s) ?? it.BillQty;
                }

            // Totals are rebuilt from the lines on each call rather than adjusted.
            t.TotalWeightKg = Math.Round(t.Items.Sum(i => i.WeightKg), 3);
            t.TotalVolumeM3 = Math.Round(t.Items.Sum(i => i.VolumeM3), 4);
            // WorkingHours takes the effective hours, which for typed hours is the typed value
            // itself.
            t.WorkingHours = EffectiveHours(t);
            t.MaterialAmount = Math.Round(t.Items.Sum(i => i.Value), 2);
            // A quantity that cannot be measured counts as 0.
            t.MeasuredQty = Math.Round(QtyOn(t, t.BillingBasis, t.BillingUnit, s, facts) ?? 0, 4);

            // Six loads measured with MinQty 8, Rate 150 and MinAmount 1000 give BillQty 8 and
            // Amount 1200. A typed BillQty is kept as typed and then priced without the minimum
            // amount.
            if (!t.BillQtyManual) t.BillQty = AtLeast(t.MeasuredQty, t.MinQty);
            // Included freight is part of the material price, so the freight amount is 0.
            t.Amount = t.FreightMode == "Included"
                ? 0 : Priced(t.BillQty, t.Rate, t.BillQtyManual ? 0 : t.MinAmount);

            // Owner pay is settled on its own basis and unit, against the same
            // measure of the run - which is why the basis and the pay basis are separate.
            if (t.IsHired)
            {
                // The owner's measure uses the owner's basis and unit, so a customer billed per
                // load can have an owner paid per hour.
                t.OwnerMeasuredQty = Math.Round(QtyOn(t, t.OwnerBasis, t.OwnerUnit, s, facts) ?? 0, 4);
                if (!t.OwnerQtyManual) t.OwnerQty = AtLeast(t.OwnerMeasuredQty, t.OwnerMinQty);
                t.OwnerAmount = Priced(t.OwnerQty, t.OwnerRate, t.OwnerQtyManual ? 0 : t.OwnerMinAmount);
            }
            else
            {
                // An own vehicle carries no owner pay figures.
                t.OwnerQty = t.OwnerMeasuredQty = t.OwnerAmount = 0;
            }

            // Charges run last because a percentage charge is taken from the freight amount just
            // computed.
            RecalculateCharges(t);
        }


        /// <summary>Load, unload, toll and the like - one formula per kind.</summary>
        public static void RecalculateCharges(TransportTrip t)
        {
            foreach (var c in t.Charges)
            {
                // Negative quantities and rates are clamped to 0 before use.
                c.Qty = Math.Max(0, c.Qty);
                c.Rate = Math.Max(0, c.Rate);
                // A per-hour charge takes the hours on site past its free allowance,
                // unless its quantity was typed.
                if (c.Kind == "PerHour" && !c.QtyTyped && t.SiteHours > 0)
                    c.Qty = Math.Max(0, Math.Round(t.SiteHours - c.FreeHours, 2));
                // A PerHour charge with SiteHours 5.5, FreeHours 2 and Rate 100 gets Qty 3.5 and
                // 350; PercentOfFreight at Rate 5 on freight 2000 is 100; Flat at Rate 300 with
                // Qty 0 is 300 once. Actual keeps the typed amount, clamped at 0, and every other
                // kind is Qty × Rate.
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
            // The unit label comes from the settings for the billing basis and unit.
            string unit = s.BasisUnit(t.BillingBasis, t.BillingUnit);
            string head = $"{t.TripNo} · {t.VehicleNo} · {t.DateText}";
            string route = t.Route.Length > 0 ? " · " + t.Route : "";

            // A minimum fare is billed as one unit at the full amount, so quantity times rate
            // still equals the line total.
            if (t.MinFareApplied)
                return (1, t.Amount, Cut($"{head} · minimum fare (actual {N(t.MeasuredQty)} {unit}){route}", 200));
            // A minimum quantity bills the lifted quantity at the rate and names the measured one;
            // every description is cut to 200 characters.
            if (t.MinQtyApplied)
                return (t.BillQty, t.Rate, Cut($"{head} · {N(t.BillQty)} {unit} minimum"
                    + $" (actual {N(t.MeasuredQty)} {unit}){route}", 200));
            return (t.BillQty, t.Rate, Cut($"{head} · {N(t.BillQty)} {unit}{route}", 200));
        }


        /// <summary>The note shown where a minimum was applied, and where none was.</summary>
        public static string MinimumNote(TransportTrip t, TransportSettings s)
        {
            string unit = s.BasisUnit(t.BillingBasis, t.BillingUnit);
            // For 8 MT at 150 lifted to 1500 the note reads "Minimum fare applied: 8 MT × 150 =
            // 1200, billed 1500."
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
            // The same wording as MinimumNote, on the owner's basis, quantity and amount.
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
            // Keys compare exactly; blank uids are skipped and duplicates fetched once, one item
            // after another.
            var map = new Dictionary<string, TransportItemFacts>(StringComparer.Ordinal);
            foreach (string uid in uids.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct())
            {
                var f = await ItemFactsAsync(uid, cs);
                // An item that cannot be found gets no entry, which SaveTripAsync reports for sold
                // lines.
                if (f != null) map[uid] = f;
            }
            return map;
        }

    /// <summary>
    /// Maps a trip row without its goods lines; GetTripAsync and the list readers attach those
    /// separately.
    /// </summary>
    private static TransportTrip MapTrip(MySqlDataReader r)
    {
        // Dt turns a NULL date column into null.
        DateTime? Dt(string c) => r[c] is DBNull ? null : Convert.ToDateTime(r[c], CultureInfo.InvariantCulture);
        // Any freight mode other than Included reads as Separate, charges and crew come out of the
        // moredetails JSON, and IsBilled is the live-invoice flag TripSelectAsync adds.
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
        // A text without the word Charges is not parsed at all, and a parse failure also gives an
        // empty list.
        if (string.IsNullOrWhiteSpace(moredetails) || !moredetails.Contains("Charges", StringComparison.Ordinal))
            return new List<TripCharge>();
        try { return JObject.Parse(moredetails)["Charges"]?.ToObject<List<TripCharge>>() ?? new List<TripCharge>(); }
        catch { return new List<TripCharge>(); }
    }


    /// <summary>
    /// The trip readers below go through this select, so is_billed means a live invoice line rather
    /// than just a stored invoice number; the trailing space lets callers append their WHERE
    /// clause.
    /// </summary>
    private static async Task<string> TripSelectAsync(string cs)
    {
        var hasSales = await HasSalesTableAsync(cs);
        return "SELECT t.*, " + LiveBilledSql("t", hasSales) + " AS is_billed FROM `transport_trip` t ";
    }


    // ── Reads ───────────────────────────────────────────────────────
    public static async Task<List<TransportTrip>> SearchTripsAsync(TripFilter f, string cs = "")
    {
        await EnsureTablesAsync(cs);
        var hasSales = await HasSalesTableAsync(cs);
        var p = new Dictionary<string, object>();
        // WHERE 1=1 lets each filter append its own AND.
        var w = new StringBuilder("WHERE 1=1");
        if (f.From.HasValue) { w.Append(" AND t.`trip_date` >= @f"); p["@f"] = f.From.Value.Date; }
        if (f.To.HasValue) { w.Append(" AND t.`trip_date` <= @t"); p["@t"] = f.To.Value.Date; }
        if (!string.IsNullOrEmpty(f.VehicleId)) { w.Append(" AND t.`vehicle_id` = @v"); p["@v"] = f.VehicleId; }
        if (!string.IsNullOrWhiteSpace(f.CustomerId)) { w.Append(" AND t.`customer_id` = @c"); p["@c"] = f.CustomerId; }
        if (!string.IsNullOrWhiteSpace(f.DriverId)) { w.Append(" AND t.`driver_id` = @d"); p["@d"] = f.DriverId; }
        // A negative ContractId applies no contract filter; 0 keeps only trips without a contract.
        if (f.ContractId >= 0) { w.Append(" AND t.`contract_id` = @hc"); p["@hc"] = f.ContractId; }
        // Completed and Unbilled both mean completed and not billed; Billed means a live invoice
        // whatever the status; any other value adds no status filter.
        switch (f.Status)
        {
            case "Open": case "Cancelled": w.Append(" AND t.`status` = @st"); p["@st"] = f.Status; break;
            case "Completed": case "Unbilled":
                w.Append(" AND t.`status` = 'Completed' AND NOT " + LiveBilledSql("t", hasSales)); break;
            case "Billed": w.Append(" AND " + LiveBilledSql("t", hasSales)); break;
        }
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            // Text is matched with LIKE anywhere in five columns, while the invoice number must
            // match exactly.
            w.Append(" AND (t.`trip_no` LIKE @q OR t.`vehicle_no` LIKE @q OR t.`customer_name` LIKE @q OR t.`project_site` LIKE @q OR t.`driver_name` LIKE @q OR t.`billed_invoice` = @qe)");
            p["@q"] = "%" + f.Search.Trim() + "%"; p["@qe"] = f.Search.Trim();
        }
        // The outlet filter is added only when the trip table has the column.
        w.Append(await OutletAndAsync("t.`outlet_id`", false, cs));
        // The page size is held between 1 and 2000 and the offset at 0 or more; newest trips come
        // first.
        p["@lim"] = Math.Clamp(f.Limit, 1, 2000); p["@off"] = Math.Max(0, f.Offset);
        return await PelbeVanDb.MySQLSelectTAsync<TransportTrip>(
            await TripSelectAsync(cs) + w + " ORDER BY t.`trip_date` DESC, t.`id` DESC LIMIT @lim OFFSET @off;", MapTrip, cs, p)
            ?? new List<TransportTrip>();
    }


    public static async Task<Dictionary<string, int>> TripCountsAsync(DateTime from, DateTime to, string cs = "")
    {
        await EnsureTablesAsync(cs);
        var hasSales = await HasSalesTableAsync(cs);
        // Every key starts at 0, so an empty range still returns all five.
        var counts = new Dictionary<string, int> { ["All"] = 0, ["Open"] = 0, ["Unbilled"] = 0, ["Billed"] = 0, ["Cancelled"] = 0 };
        // One row of conditional sums: All counts cancelled trips too, and Billed counts live
        // billing whatever the status. A NULL sum on an empty range reads as 0 through D.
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
        // A null trip number is passed as an empty string and simply finds no row.
        var p = new Dictionary<string, object> { ["@no"] = tripNo ?? "" };
        var res = await PelbeVanDb.MySQLSelectTAsync<TransportTrip>(await TripSelectAsync(cs) + "WHERE t.`trip_no` = @no LIMIT 1;", MapTrip, cs, p);
        var trip = res is null ? null : res.FirstOrDefault();
        if (trip is null) return null;
        // Goods lines are attached only for a trip that exists.
        trip.Items = await LinesAsync(new[] { trip.TripNo }, cs);
        return trip;
    }


    public static async Task<List<TransportTripItem>> LinesAsync(IReadOnlyCollection<string> tripNos, string cs = "")
    {
        var res = new List<TransportTripItem>();
        // Numbers are de-duplicated and sent 200 at a time as named parameters, so no single IN
        // list grows past that; an empty list returns without a query.
        foreach (var chunk in tripNos.Distinct().Chunk(200))
        {
            var w = new Dictionary<string, object>(); var names = new List<string>();
            for (int i = 0; i < chunk.Length; i++) { names.Add("@n" + i); w["@n" + i] = chunk[i]; }
            // Lines come back ordered by trip, line number and id, and any line type other than
            // Sell reads as Carry.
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
        // An empty list returns at once, so no empty IN list is sent.
        if (orderNos.Count == 0) return new List<TransportTrip>();
        var p = new Dictionary<string, object>(); var names = new List<string>();
        // Order numbers match exactly; SaveTripAsync stores them upper-cased, so callers pass that
        // form.
        for (int i = 0; i < orderNos.Count; i++) { names.Add("@o" + i); p["@o" + i] = orderNos[i]; }
        var trips = await PelbeVanDb.MySQLSelectTAsync<TransportTrip>(
                await TripSelectAsync(cs) + "WHERE t.`order_no` IN (" + string.Join(",", names) + ") AND t.`status` <> 'Cancelled';",
                MapTrip, cs, p) ?? new List<TransportTrip>();
        // Lines are grouped by trip in one pass; a trip without lines gets an empty list because a
        // lookup returns an empty sequence for a missing key.
        var byTrip = (await LinesAsync(trips.ConvertAll(t => t.TripNo), cs)).ToLookup(l => l.Trip);
        foreach (var t in trips) t.Items = byTrip[t.TripNo].ToList();
        return trips;
    }


    /// <summary>Completed, not-yet-billed trips for a customer, with items attached.</summary>
    public static async Task<List<TransportTrip>> UnbilledTripsAsync(string customerId, DateTime? from, DateTime? to,
        string vehicleId = "", string cs = "")
    {
        // Hire logs are excluded by ContractId 0, and at most 2000 trips are returned.
        var trips = await SearchTripsAsync(new TripFilter
        {
            CustomerId = customerId, From = from, To = to, VehicleId = vehicleId, Status = "Unbilled", ContractId = 0, Limit = 2000,
        }, cs);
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
        // Placeholder {0} takes the live-billing test and {1} the outlet filter. The amount adds
        // freight and material, so charges are not included; a customer with three trips shows "3
        // trips · 12,500.00".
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
        // Backticks in the column name are doubled so it can sit inside a quoted identifier.
        column = (column ?? "").Replace("`", "``");
        long number = await Claim(globalPref ?? "");
        // Zero means the named row gave no number. In that case the shared
        // empty-prefix row is claimed instead, once only.
        if (number == 0 && !string.IsNullOrEmpty(globalPref))
            number = await Claim(""); // try the empty row once
        return number;

        // RunAsync is the write helper ReadAsync uses to seed a missing row.
        Task<bool> RunAsync(string sql, Dictionary<string, object> parameters) => PelbeVanDb.MySQLWorkAsync(sql, parameters, "", cs);

        async Task<long> Claim(string gp)
        {
            // ReadAsync's value is not used; the call creates the branch row before the increment
            // when it is missing, so the first number on a new row is its seed plus 1.
            var start = await ReadAsync(DateTime.Now.Year.ToString(CultureInfo.InvariantCulture), gp);
            // LAST_INSERT_ID(expr) stores current + 1 for this session, and the SELECT in the same
            // batch reads it back, so concurrent callers on the same row each get a distinct
            // number. ROW_COUNT() 0 (no row) gives NULL and so 0.
            var end = await PelbeVanDb.MySQLStringAsync("UPDATE `invoiceno` SET `" + column + "` = LAST_INSERT_ID(`" + column + "` + 1) WHERE `global_pref` = @g; " +
                "SELECT IF(ROW_COUNT() > 0, LAST_INSERT_ID(), NULL);", new() { ["@g"] = gp }, cs);
            // No row to update gives NULL, which does not parse, so 0 is returned and the caller
            // falls back to the shared row.
            return long.TryParse(end, NumberStyles.Integer, CultureInfo.InvariantCulture, out var e) ? e : 0;
        }

        async Task<string> ReadAsync(string year, string gp)
        {
            var v = await PelbeVanDb.MySQLStringAsync("SELECT `" + column + "` FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;", new() { ["@gp"] = gp ?? "" }, cs);
            if (v is null) // no row for this branch — seed one from the org's number scheme
            {
                // A new row starts at 0 unless the org number scheme carries an InvoiceNoE value;
                // any read or parse failure keeps 0.
                v = "0";
                try
                {
                    var json = await PelbeVanDb.MySQLStringAsync("SELECT JSON_EXTRACT(`moredetails`, '$.invNoF') FROM `pelbevan_pref` WHERE `mode` = 'OrgRules' ORDER BY `id` DESC LIMIT 1;", cs, false);
                    if (!string.IsNullOrWhiteSpace(json)) v = (int.TryParse(JToken.Parse(json)["InvoiceNoE"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var e) ? e : 0).ToString();
                }
                catch { }
                // The seed goes into the transport, hiring and service columns with the given
                // year; the insert's result is not checked.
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
        // Without an org scheme the defaults give the bare code and digits with a hyphen
        // separator.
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
                // N here is the local function declared below, which returns a string field of the
                // scheme or ""; it hides the class's number formatter.
                pre = N("Pref" + code); suf = N("Suff" + code); pos = N("GpPos");
                // Only a string GpSep is used, so an empty string gives no separator and any other
                // type keeps the hyphen.
                sep = d["GpSep"]?.Type == JTokenType.String ? (string)d["GpSep"]! : "-";
                // A missing or non-numeric MinDigits leaves md at 0 and no padding.
                int.TryParse(d["MinDigits"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out md);

                string N(string k) => d[k]?.Type == JTokenType.String ? (string)d[k]! : "";
            }
        }
        catch { }
        var digits = number.ToString(CultureInfo.InvariantCulture);
        // Padding is capped at 12 digits.
        if (md > 0) digits = digits.PadLeft(Math.Clamp(md, 0, 12), '0');
        var n = pre + code + digits + suf;
        // With Pref A for code TRP, number 42, MinDigits 5 and branch B2 the result is
        // B2-ATRP00042, or ATRP00042-B2 when GpPos is last; without a branch it is ATRP00042.
        if (!string.IsNullOrEmpty(branch)) n = pos == "last" ? n + sep + branch : branch + sep + n;
        return n;
    }


    /// <summary>The number the next save would take — shown before Save. Takes no lock and falls back
    /// to the empty row when the branch row has no value.</summary>
    public static async Task<string> PreviewNumberAsync(string column, string code, string branch = "", string cs = "")
    {
        await EnsureTablesAsync(cs);
        column = (column ?? "").Replace("`", "``");
        // The branch row is read without taking a number, so two users can see the same preview.
        var v = await PelbeVanDb.MySQLStringAsync("SELECT `" + column + "` FROM `invoiceno` WHERE `global_pref` = @gp LIMIT 1;", new() { ["@gp"] = branch ?? "" }, cs);
        // A blank value on a branch row falls back to the shared empty row.
        if (string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(branch))
            v = await PelbeVanDb.MySQLStringAsync("SELECT `" + column + "` FROM `invoiceno` WHERE `global_pref` = '' LIMIT 1;", cs, false);
        // A missing row reads as 0, so the preview shows number 1.
        long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cur);
        return await FormatNumberAsync(code, cur + 1, branch ?? "", cs);
    }

        /* ============================ saving & completing ============================ */

        public static async Task<(string Err, string TripNo)> SaveTripAsync(TransportTrip t,
            string user, string branch = "", string cs = "")
        {
            // Returns an error or the saved trip number, never both.
            await EnsureTablesAsync(cs);
            var settings = await LoadSettingsAsync(cs);

            // Bases are normalised and any freight mode other than Included becomes Separate
            // before anything is derived from them.
            t.BillingBasis = TransportBasis.Normalize(t.BillingBasis);
            t.OwnerBasis = TransportBasis.Normalize(t.OwnerBasis);
            if (t.FreightMode != "Included") t.FreightMode = "Separate";

            // Blank lines, with neither a name nor an item uid, are dropped before numbering.
            t.Items = t.Items.Where(i => !string.IsNullOrWhiteSpace(i.ItemName)
                                      || !string.IsNullOrWhiteSpace(i.ItemUid)).ToList();
            // Lines are renumbered from 1 in their current order, so deleted lines leave no gaps.
            int ln = 1;
            foreach (var item in t.Items)
            {
                item.LineNo = ln++;
                // A carried line is not sold, so its price and tax are cleared.
                if (!item.IsSell)
                {
                    item.Rate = 0; item.TaxPct = 0; item.RateInclusive = false;
                }
            }

            // the goods the customer is billed for
            var facts = await FactsForAsync(t.Items.Select(i => i.ItemUid), cs);
            // Sold lines must be known items that are neither batch or variant tracked nor
            // services, and their unit is forced to the item's base unit.
            foreach (var item in t.Items.Where(i => i.IsSell))
            {
                if (!facts.TryGetValue(item.ItemUid, out var f))
                    return ("\"" + item.ItemName + "\" was not found in the item list.", "");
                if (f.NotSellable)
                    return ("\"" + item.ItemName + "\" is batch or variant tracked: it can be carried, but sell it from a normal invoice.", "");
                if (f.IsService)
                    return ("\"" + item.ItemName + "\" is a service, not material: it cannot be a goods line to sell.", "");
                item.Unit = f.BaseUnit;
            }

            // An existing trip is read back in full, lines included, so the changes can be
            // compared below.
            var old = string.IsNullOrEmpty(t.TripNo) ? null : await GetTripAsync(t.TripNo, cs);
            if (!string.IsNullOrEmpty(t.TripNo) && old == null)
                return ("Trip " + t.TripNo + " was not found.", "");
            t.Status = old?.Status ?? "Open";   // status moves through SetTripStatusAsync only

            var vehicle = await GetVehicleAsync(t.VehicleId, cs);
            if (vehicle == null) return ("The vehicle was not found.", "");
            t.VehicleNo = vehicle.VehicleNo;
            // Ownership and owner are refreshed from the vehicle only for a new trip or a change
            // of vehicle, so an existing trip keeps the owner it was run under.
            if (old == null || old.VehicleId != t.VehicleId) { t.Ownership = vehicle.Ownership; t.OwnerSupplierId = vehicle.OwnerSupplierId; }
            // With no load location at all the trip loads from Main Stock.
            if (t.LoadLocationName.Length == 0 && t.LoadLocationId.Length == 0) t.LoadLocationName = "Main Stock";

            // Derived figures are recalculated before validation, so the checks see the quantities
            // and amounts that will be stored.
            Recalculate(t, settings, facts);

            // Draft checks only; warnings are dropped here.
            var errs = (await ValidateTripAsync(t, false, cs)).Item1;
            if (errs.Count > 0) return (string.Join("\n", errs), "");

            // ---- pre-checks, BEFORE anything is saved, so a refusal alters nothing ----
            if (old != null)
            {
                // A cancelled trip cannot be edited at all.
                if (old.Status == "Cancelled")
                    return ("Trip " + old.TripNo + " is cancelled.", "");

                // The stored date is tested too: ValidateTripAsync checked the new date, so a trip
                // cannot be moved out of a locked period either.
                var lockErr = await PeriodLockErrorAsync(old.TripDate, "trip", cs);
                if (lockErr.Length > 0) return (lockErr, "");

                // billed into an invoice: what the customer is billed for is fixed
                if (old.IsBilled && BillingChanged(old, t))
                    return ("Trip " + old.TripNo + " is billed in invoice " + old.BilledInvoice
                        + ": disable or edit that invoice before changing the customer, vehicle, readings, goods, service or rate.", "");

                // settled: the pay part, and the readings that drive it
                if (old.IsSettled && OwnerChanged(old, t))
                    return ("Trip " + old.TripNo + " is in owner settlement " + old.SettlementNo
                        + ": cancel the settlement before changing the vehicle, readings or owner rate.", "");

                // completed and its goods already left stock: the quantities the stock moved on
                // can't change any more
                if (old.StockMoved)
                {
                    // Once stock has left, the sold lines, the load location and the day must all
                    // stay as they were, because the transfer was posted on them.
                    if (SellSignature(old) != SellSignature(t) || old.LoadLocationId != t.LoadLocationId
                        || old.TripDate.Date != t.TripDate.Date)
                        return ("Trip " + old.TripNo + " is completed and its material has left stock: reopen it before changing the material sold, where it was loaded from or the date.", "");
                }
                else if (old.Status == "Completed" && SellSignature(old) != SellSignature(t))
                    return ("Trip " + old.TripNo + " is completed: reopen it before changing the material sold.", "");
                // a completed trip must still pass the checks for completing
                if (old.Status == "Completed")
                {
                    // An edit to a completed trip must still meet the completing checks.
                    var charges = (await ValidateTripAsync(t, true, cs)).Item1;
                    if (charges.Count > 0) return (string.Join("\n", charges), "");
                }
            }

            // a/b) the row itself
            var p = new Dictionary<string, object>
            {
                ["@date"] = t.TripDate.Date, ["@st"] = t.Status,
                ["@cid"] = Cut(t.CustomerId, 45), ["@cname"] = Cut(t.CustomerName, 150),
                ["@site"] = Cut(t.ProjectSite, 150),
                ["@vid"] = t.VehicleId, ["@vno"] = Cut(t.VehicleNo, 30),
                ["@own"] = t.Ownership, ["@osid"] = Cut(t.OwnerSupplierId, 45),
                ["@did"] = Cut(t.DriverId, 45), ["@dname"] = Cut(t.DriverName, 100),
                ["@lfrom"] = Cut(t.LoadingLocation, 200), ["@lto"] = Cut(t.UnloadingLocation, 200),
                ["@ocn"] = Cut((t.OriginCountry ?? "").Trim(), 60), ["@dcn"] = Cut((t.DestCountry ?? "").Trim(), 60),
                ["@ewb"] = Cut(new string((t.EwbNo ?? "").Where(char.IsDigit).ToArray()), 20),
                ["@ewbd"] = (object)t.EwbDate ?? DBNull.Value,
                ["@bayan"] = Cut((t.BayanNo ?? "").Trim(), 40), ["@permit"] = Cut((t.PermitNo ?? "").Trim(), 60),
                ["@sodo"] = t.StartOdo, ["@eodo"] = t.EndOdo,
                ["@stime"] = (object)t.StartTime ?? DBNull.Value, ["@etime"] = (object)t.EndTime ?? DBNull.Value,
                ["@hrs"] = t.WorkingHours, ["@hman"] = t.HoursManual ? 1 : 0,
                ["@loads"] = t.Loads, ["@wt"] = t.TotalWeightKg, ["@vol"] = t.TotalVolumeM3,
                ["@fm"] = t.FreightMode, ["@llid"] = Cut(t.LoadLocationId, 20), ["@llname"] = Cut(t.LoadLocationName, 60),
                ["@svc"] = Cut(t.ServiceUid, 45), ["@sname"] = Cut(t.ServiceName, 200),
                ["@basis"] = t.BillingBasis, ["@bunit"] = Cut(t.BillingUnit, 20),
                ["@bq"] = t.BillQty, ["@bqm"] = t.BillQtyManual ? 1 : 0, ["@rate"] = t.Rate,
                ["@tax"] = t.TaxPct, ["@tinc"] = t.TaxInclusive ? 1 : 0,
                ["@amt"] = t.Amount, ["@mamt"] = t.MaterialAmount,
                ["@obasis"] = t.OwnerBasis, ["@ounit"] = Cut(t.OwnerUnit, 20),
                ["@oq"] = t.OwnerQty, ["@oqm"] = t.OwnerQtyManual ? 1 : 0,
                ["@orate"] = t.OwnerRate, ["@oamt"] = t.OwnerAmount,
                ["@minq"] = t.MinQty, ["@mina"] = t.MinAmount, ["@mq"] = t.MeasuredQty,
                ["@rcid"] = t.RateCardId,
                ["@sarr"] = (object)t.SiteArrival ?? DBNull.Value, ["@sdep"] = (object)t.SiteDeparture ?? DBNull.Value,
                ["@arrd"] = t.ArriveReading, ["@depd"] = t.DepartReading,
                ["@chamt"] = t.ChargesAmount, ["@hcid"] = t.ContractId,
                ["@hmrs"] = t.HmrStart, ["@hmre"] = t.HmrEnd, ["@idle"] = t.IdleHours,
                ["@bdh"] = t.BreakdownHours, ["@cdl"] = t.ClientDieselL, ["@empty"] = t.EmptyDistance,
                ["@link"] = Cut((t.LinkedTrip ?? "").Trim(), 30),
                ["@ord"] = Cut((t.OrderNo ?? "").Trim().ToUpperInvariant(), 20),
                ["@charges"] = JsonConvert.SerializeObject(t.Charges.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList()),
                ["@crew"] = TransportCrewMember.Json(t.Crew, t.DriverId),
                ["@ominq"] = t.OwnerMinQty, ["@omina"] = t.OwnerMinAmount, ["@omq"] = t.OwnerMeasuredQty,
                ["@notes"] = Cut(t.Notes, 600), ["@by"] = Cut(user, 80)
            };
            // The row's statements followed by the rewrite of the trip's goods lines, with their
            // parameters added to p.
            var lines = new jet { t = t, p = p };
            // Each call rebuilds the item statements onto the given head and adds their parameters
            // to p through the jet scope; @no is already in p by the time each batch runs.
            string UpsertTripSql(string head) => AppendTripItemsSql(new System.Text.StringBuilder(head), ref lines);

            // An existing trip is rewritten in one batch: the row update, then the DELETE and
            // INSERTs of its lines. status and user_name are not in the SET list, so status moves
            // only through SetTripStatusAsync.
            if (old != null)
            {
                p["@no"] = old.TripNo;
                if (!await PelbeVanDb.MySQLWorkAsync(UpsertTripSql(
                        "UPDATE `transport_trip` SET `trip_date`=@date,`customer_id`=@cid,`customer_name`=@cname,`project_site`=@site,`vehicle_id`=@vid,`vehicle_no`=@vno,`ownership`=@own,`owner_supplier_id`=@osid,`driver_id`=@did,`driver_name`=@dname,`loading_location`=@lfrom,`unloading_location`=@lto,`origin_country`=@ocn,`dest_country`=@dcn,`ewb_no`=@ewb,`ewb_date`=@ewbd,`bayan_no`=@bayan,`permit_no`=@permit,`start_odo`=@sodo,`end_odo`=@eodo,`start_time`=@stime,`end_time`=@etime,`working_hours`=@hrs,`hours_manual`=@hman,`loads`=@loads,`total_weight_kg`=@wt,`total_volume_m3`=@vol,`freight_mode`=@fm,`load_location_id`=@llid,`load_location_name`=@llname,`service_uid`=@svc,`service_name`=@sname,`billing_basis`=@basis,`billing_unit`=@bunit,`bill_qty`=@bq,`bill_qty_manual`=@bqm,`rate`=@rate,`tax_pct`=@tax,`tax_inclusive`=@tinc,`amount`=@amt,`material_amount`=@mamt,`owner_basis`=@obasis,`owner_unit`=@ounit,`owner_qty`=@oq,`owner_qty_manual`=@oqm,`owner_rate`=@orate,`owner_amount`=@oamt,`site_arrival`=@sarr,`site_departure`=@sdep,`arrive_reading`=@arrd,`depart_reading`=@depd,`charges_amount`=@chamt,`contract_id`=@hcid,`hmr_start`=@hmrs,`hmr_end`=@hmre,`idle_hours`=@idle,`breakdown_hours`=@bdh,`client_diesel_l`=@cdl,`empty_distance`=@empty,`linked_trip`=@link,`order_no`=@ord,`moredetails`=JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Charges', CAST(@charges AS JSON), '$.Crew', CAST(@crew AS JSON)),`min_qty`=@minq,`min_amount`=@mina,`measured_qty`=@mq,`rate_card_id`=@rcid,`owner_min_qty`=@ominq,`owner_min_amount`=@omina,`owner_measured_qty`=@omq,`notes`=@notes WHERE `trip_no`=@no; "),
                        p, "", cs))
                    return ("The trip could not be saved.", "");
                // The log records the edit with the trip's total value.
                await PelbeVanItemHelper.InsertUserLogs(old.TripNo, t.TotalValue, "Trip", TripTable, "Trip", true, "", "", "", "");
                return ("", old.TripNo);
            }

            // c) a new trip takes the next number; a number already used is skipped
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Each attempt takes a fresh number, so a skipped number stays used up.
                long seq = await TakeNumberAsync(TripCounter, branch, cs);
                // Zero or less means no counter row could be advanced.
                if (seq <= 0) return ("There is no trip counter: the `invoiceno` table has no row for this branch.", "");
                var no = await FormatNumberAsync(TripCode, seq, branch ?? "", cs);

                // A number is skipped when the formatted number or the branch and sequence pair is
                // already on a trip.
                if (await PelbeVanDb.MySQLStringAsync(
                        "SELECT 1 FROM `transport_trip` WHERE `trip_no` = @no OR (`branch` = @br AND `seq_no` = @seq) LIMIT 1;",
                        new Dictionary<string, object> { ["@no"] = no, ["@br"] = branch ?? "", ["@seq"] = seq }, cs) == "1")
                    continue;

                p["@no"] = no; p["@br"] = branch ?? ""; p["@seq"] = seq;
                // A new trip is inserted with its key fields and then filled by the same UPDATE an
                // edit uses, followed by its lines, all in one batch.
                if (!await PelbeVanDb.MySQLWorkAsync(UpsertTripSql(
                        "INSERT INTO `transport_trip` (`trip_no`,`branch`,`seq_no`,`status`,`user_name`,`trip_date`) VALUES (@no,@br,@seq,@st,@by,@date); " +
                        "UPDATE `transport_trip` SET `trip_date`=@date,`customer_id`=@cid,`customer_name`=@cname,`project_site`=@site,`vehicle_id`=@vid,`vehicle_no`=@vno,`ownership`=@own,`owner_supplier_id`=@osid,`driver_id`=@did,`driver_name`=@dname,`loading_location`=@lfrom,`unloading_location`=@lto,`origin_country`=@ocn,`dest_country`=@dcn,`ewb_no`=@ewb,`ewb_date`=@ewbd,`bayan_no`=@bayan,`permit_no`=@permit,`start_odo`=@sodo,`end_odo`=@eodo,`start_time`=@stime,`end_time`=@etime,`working_hours`=@hrs,`hours_manual`=@hman,`loads`=@loads,`total_weight_kg`=@wt,`total_volume_m3`=@vol,`freight_mode`=@fm,`load_location_id`=@llid,`load_location_name`=@llname,`service_uid`=@svc,`service_name`=@sname,`billing_basis`=@basis,`billing_unit`=@bunit,`bill_qty`=@bq,`bill_qty_manual`=@bqm,`rate`=@rate,`tax_pct`=@tax,`tax_inclusive`=@tinc,`amount`=@amt,`material_amount`=@mamt,`owner_basis`=@obasis,`owner_unit`=@ounit,`owner_qty`=@oq,`owner_qty_manual`=@oqm,`owner_rate`=@orate,`owner_amount`=@oamt,`site_arrival`=@sarr,`site_departure`=@sdep,`arrive_reading`=@arrd,`depart_reading`=@depd,`charges_amount`=@chamt,`contract_id`=@hcid,`hmr_start`=@hmrs,`hmr_end`=@hmre,`idle_hours`=@idle,`breakdown_hours`=@bdh,`client_diesel_l`=@cdl,`empty_distance`=@empty,`linked_trip`=@link,`order_no`=@ord,`moredetails`=JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Charges', CAST(@charges AS JSON), '$.Crew', CAST(@crew AS JSON)),`min_qty`=@minq,`min_amount`=@mina,`measured_qty`=@mq,`rate_card_id`=@rcid,`owner_min_qty`=@ominq,`owner_min_amount`=@omina,`owner_measured_qty`=@omq,`notes`=@notes WHERE `trip_no`=@no; "),
                        p, "", cs))
                {
                    // taken in the meantime: try the next number
                    if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_trip` WHERE `trip_no` = @no LIMIT 1;", p, cs) == "1")
                        continue;
                    // Any other failure ends the save without trying more numbers.
                    return ("The trip could not be saved.", "");
                }
                await PelbeVanItemHelper.InsertUserLogs(no, t.TotalValue, "Trip", TripTable, "Trip", false, "", "", "", "");
                return ("", no);
            }
            // After six used numbers in a row the save gives up.
            return ("Could not allocate a trip number: the numbers after the counter are already used.", "");
        }


        /// <summary>
        /// Figures are equal within 0.0005, so 12.3454 and 12.3456 count as unchanged.
        /// </summary>
        static bool Same(double a, double b) { return Math.Abs(a - b) < 0.0005; }


        /// <summary>What gets sold, in one string: the item uids and their quantities, ordered by
        /// item. Stock is moved for exactly these lines, so as long as this is unchanged a
        /// completed trip's stock is already right and there is nothing to re-move.</summary>
        static string SellSignature(TransportTrip t)
        {
            // Sold lines sorted by item uid as uid:qty in N format, so a trip selling 10 of A1 and
            // 2.5 of B7 gives "A1:10|B7:2.5"; line order and carried lines do not affect it.
            return string.Join("|", t.Items.Where(i => i.IsSell)
                .OrderBy(i => i.ItemUid).Select(i => i.ItemUid + ":" + N(i.Qty)));
        }


        /// <summary>Did anything that decides what the customer is BILLED change? A billed trip
        /// may be saved as long as this is false.</summary>
        static bool BillingChanged(TransportTrip a, TransportTrip b)
        {
            // Readings are not compared directly; a reading change that moves the billed quantity
            // or amount shows up through BillQty and Amount. Hours count only for contract trips,
            // where they are the billed measure.
            return a.CustomerId != b.CustomerId || a.VehicleId != b.VehicleId || a.ServiceUid != b.ServiceUid
                || a.BillingBasis != b.BillingBasis || a.BillingUnit != b.BillingUnit || a.FreightMode != b.FreightMode
                || (a.OriginCountry ?? "") != (b.OriginCountry ?? "") || (a.DestCountry ?? "") != (b.DestCountry ?? "")
                || !Same(a.BillQty, b.BillQty) || !Same(a.Rate, b.Rate) || !Same(a.Amount, b.Amount)
                || !Same(a.MaterialAmount, b.MaterialAmount)
                || SellSignature(a) != SellSignature(b)
                || !Same(a.ChargesAmount, b.ChargesAmount) || a.ContractId != b.ContractId
                || (b.ContractId > 0 && (!Same(a.WorkingHours, b.WorkingHours) || !Same(a.IdleHours, b.IdleHours)
                    || !Same(a.BreakdownHours, b.BreakdownHours)));
        }


        /// <summary>The money part the owner is paid: pay it again and it is a second payment.</summary>
        static bool OwnerChanged(TransportTrip a, TransportTrip b)
        {
            // Compares the vehicle and the owner's basis, unit, quantity, rate and amount, the
            // figures within the Same tolerance.
            return a.VehicleId != b.VehicleId || a.OwnerBasis != b.OwnerBasis
                || a.OwnerUnit != b.OwnerUnit || !Same(a.OwnerQty, b.OwnerQty) || !Same(a.OwnerRate, b.OwnerRate)
                || !Same(a.OwnerAmount, b.OwnerAmount);
        }


        /// <summary>Move a trip through its life. Completing sells the goods (stock moves then);
        /// cancelling puts them back. Both refuse when the trip is billed or settled.</summary>
        public static async Task<string> SetTripStatusAsync(string tripNo, string status,
            string reason = "", bool enforceStock = false, string cs = "")
        {
            var t = await GetTripAsync(tripNo, cs);
            if (t == null) return "Trip " + tripNo + " was not found.";
            if (t.Status == status) return "";              // already there - nothing to restate
            // Cancelled is final: no status change leads out of it.
            if (t.Status == "Cancelled") return "Trip " + tripNo + " is cancelled.";

            // Billed or settled trips refuse every status change, reopening included.
            if (t.IsBilled) return "Trip " + tripNo + " is billed in invoice " + t.BilledInvoice + ": disable that invoice first.";
            if (t.IsSettled) return "Trip " + tripNo + " is in owner settlement " + t.SettlementNo + ": cancel that settlement first.";

            // The lock is checked on the trip's date before any stock is moved.
            var lockErr = await PeriodLockErrorAsync(t.TripDate, "trip", cs);
            if (lockErr.Length > 0) return lockErr;

            // completing checks the trip and sells its goods
            if (status == "Completed")
            {
                // Completion reruns the full completing checks on the stored trip.
                var bad = (await ValidateTripAsync(t, true, cs)).Item1;
                if (bad.Count > 0) return string.Join("\n", bad);

                // moved once already: nothing to move again
                if (t.HasSellLines && !t.StockMoved)
                {
                    // The shortage check runs only when the caller asks for it; otherwise the
                    // transfer itself decides.
                    if (enforceStock)
                    {
                        var shortages = await StockShortagesAsync(t, cs);
                        if (shortages.Count > 0)
                            return "Not enough stock at " + (t.LoadLocationName.Length > 0 ? t.LoadLocationName : "the loading location") + ":\n" + string.Join("\n", shortages);
                    }
                    // A failed transfer stops before the status is written.
                    var (moved, merr) = await MoveSellStockAsync(t, false, cs);
                    if (!moved) return merr;
                }
            }
            else
            {
                // Every status other than Completed takes this branch, and only Cancelled needs a
                // reason.
                if (status == "Cancelled" && string.IsNullOrWhiteSpace(reason))
                    return "Give a reason for cancelling the trip.";

                // a trip that is no longer completed sells nothing, so its stock goes back
                if (t.StockMoved)
                {
                    // Reopening or cancelling a trip whose stock moved sends it back first, and a
                    // failed return leaves the status unchanged.
                    var (moved, merr) = await MoveSellStockAsync(t, true, cs);
                    if (!moved) return merr;
                }
            }

            // The cancel reason is cut to 255 characters and cleared for any other status.
            var done = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `status` = @st, `cancel_reason` = @r WHERE `trip_no` = @no;",
                new Dictionary<string, object> { ["@st"] = status, ["@r"] = status == "Cancelled" ? Cut(reason, 255) : "", ["@no"] = tripNo }, "", cs);
            // The log's action is the new status.
            if (done)
                await PelbeVanItemHelper.InsertUserLogs(tripNo, t.TotalValue, "Trip", TripTable, status, true, "", "", "", "");
            return done ? "" : "The trip could not be updated.";
        }


        /// <summary>The other invoice each of these trips is billed in, while that invoice's line
        /// is still live. Cancelled trips and trips that no longer exist come back with a blank
        /// value; a missing key or a blank value means "not billed elsewhere".</summary>
        public static async Task<Dictionary<string, string>> FindBilledElsewhereAsync(
            IEnumerable<string> tripNos, string invoiceNo, string cs = "")
        {
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            // Blank numbers are ignored and duplicates removed, comparing exactly.
            var trips = tripNos.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
            // Without the transport tables nothing is billed anywhere, and the result is empty.
            if (trips.Count == 0 || !await TablesExistAsync(cs)) return res;

            bool hasSales = await HasSalesTableAsync(cs);

            // Trips are asked 200 at a time as named parameters.
            foreach (var chunk in trips.Chunk(200))
            {
                var p = new Dictionary<string, object> { ["@inv"] = invoiceNo ?? "" };
                var ph = new List<string>();
                for (int k = 0; k < chunk.Length; k++) { ph.Add("@t" + k); p["@t" + k] = chunk[k]; }

                var found = new HashSet<string>(StringComparer.Ordinal);
                await foreach (var row in PelbeVanDb.MySQLStreamAsync($@"
SELECT t.`trip_no`, t.`status`, t.`billed_invoice`, {LiveBilledSql("t", hasSales)} AS live
  FROM `transport_trip` t WHERE t.`trip_no` IN ({string.Join(",", ph)});",
                    r => (S(r, "trip_no"), S(r, "status"), S(r, "billed_invoice"), D(r["live"]) != 0), cs, p))
                {
                    found.Add(row.Item1);
                    // A cancelled trip gets an empty value: it sells nothing, so it is free for
                    // any invoice.
                    if (row.Item2 == "Cancelled") { res[row.Item1] = ""; continue; }   // cancelling sells nothing
                    // the cached invoice counts only while its line is still live
                    if (!row.Item4) continue;
                    // Only a live billing to a different invoice is recorded: trip T5 billed live
                    // in INV9 while checking INV12 gives T5 = INV9, and T5 billed in INV12 itself
                    // gives no entry.
                    if (row.Item3 != (invoiceNo ?? "")) res[row.Item1] = row.Item3;
                }
                // A number the query did not return no longer exists and is marked free.
                foreach (var n in chunk) if (!found.Contains(n)) res[n] = "";     // gone: free to use
            }
            return res;
        }


        /// <summary>Links an invoice's trip lines to their trips: each Completed trip takes the
        /// invoice and its billed amount, and trips no longer on the invoice are released.
        /// Returns the trips that are billed in another invoice; those are left as they are.</summary>
        public static async Task<List<string>> SyncInvoiceTripsAsync(
            string invoiceNo, string table = "sales_items", string cs = "")
        {
            var clashes = new List<string>();
            // A blank invoice number or a database without transport tables syncs nothing.
            if (string.IsNullOrWhiteSpace(invoiceNo) || !await TablesExistAsync(cs))
                return clashes;
            if (table != "sales_items" && table != "sales") table = "sales_items";   // only the sales tables are read

            // One parameter dictionary serves the reading query and the final update batch. Each
            // trip's value is the sum of GTotal minus TaxAmd over its live freight and charge
            // lines, lines with no trip_kind counting as freight: a freight line of 1000 and a
            // charge of 200 net give 1200, while other kinds add 0.
            var p = new Dictionary<string, object> { ["@inv"] = invoiceNo };

            // each trip on the invoice and its billed value, read off the live lines
            var lines = await PelbeVanDb.MySQLSelectTAsync<TripValue>(
                $"SELECT `moredetails`->>'$.trip_no' AS trip, " +
                $"SUM(IF(COALESCE(`moredetails`->>'$.trip_kind','{KindFreight}') IN ('{KindFreight}','{KindCharge}'), " +
                $"`GTotal` - `TaxAmd`, 0)) AS v FROM `{table}` " +
                "WHERE `InvoiceNo` = @inv AND COALESCE(`BillStatus`,'') <> 'Disable' " +
                "AND COALESCE(`moredetails`->>'$.trip_no','') <> '' GROUP BY 1;",
                r => new TripValue(S(r, "trip"), Math.Round(D(r["v"]), 2)), cs, p) ?? new List<TripValue>();

            // hire runs billed by this invoice count as its trips too
            foreach (var (tripNo, value) in await PelbeVanTransportHire.SyncRunsAsync(invoiceNo, table, cs))
                lines.Add(new TripValue(tripNo, value));

            // a trip billed in SOMEONE ELSE's invoice cannot be billed in this one too
            var elsewhere = await FindBilledElsewhereAsync(lines.Select(l => l.Trip), invoiceNo, cs);

            // All updates are collected into one batch.
            var sb = new StringBuilder();
            int n = 0;
            // A trip listed twice, once by a hire run as well, gets two updates and the later
            // value wins.
            foreach (var l in lines)
            {
                // A trip billed live in another invoice is reported and left untouched.
                if (elsewhere.TryGetValue(l.Trip, out var other) && other.Length > 0)
                {
                    clashes.Add(l.Trip + " (invoice " + other + ")");
                    continue;
                }

                // only a Completed trip is marked billed
                sb.Append($"UPDATE `transport_trip` SET `billed_invoice` = @inv, `billed_amount` = @v{n} WHERE `trip_no` = @t{n} AND `status` = 'Completed'; ");
                // Parameters are numbered per update so each carries its own trip and value.
                p[$"@t{n}"] = l.Trip; p[$"@v{n}"] = l.Value; n++;
            }
            // The keep list holds every trip on the invoice, clashing ones included.
            var keep = new List<string>(); for (int i = 0; i < lines.Count; i++) { keep.Add("@k" + i); p["@k" + i] = lines[i].Trip; }
            // Trips still pointing at this invoice but no longer on its lines are released: if
            // T7's line was removed, T7's billed invoice and amount go back to empty and 0.
            sb.Append("UPDATE `transport_trip` SET `billed_invoice` = '', `billed_amount` = 0 WHERE `billed_invoice` = @inv" +
                (keep.Count > 0 ? " AND `trip_no` NOT IN (" + string.Join(",", keep) + ")" : "") + ";");
            // The batch result is not checked; clashes are the only thing reported.
            await PelbeVanDb.MySQLWorkAsync(sb.ToString(), p, "", cs);
            return clashes;
        }


        /// <summary>Every trip an invoice line carries: its own trip first, then its hire trips.</summary>
        public static IEnumerable<string> TripsOfLine(ZendeRix.Models.SalesModel.SalesMoreDetails m)
        {
            // A null line yields nothing.
            if (m == null) yield break;
            if ((m.trip_no ?? "").Length > 0) yield return m.trip_no;
            // Hire trips are a comma list; entries are trimmed and empty ones dropped, so "T1,
            // ,T2" yields T1 and T2.
            foreach (var x in (m.hire_trips ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return x;
        }


        /// <summary>Is this invoice carrying any tagged trip lines?</summary>
        public static async Task<bool> InvoiceHasTripsAsync(string invoiceNo, string cs = "")
        {
            // Stops at the first test that fails, so a blank number or missing tables never reach
            // the query. A hire contract counts when the invoice is its mobilisation or
            // demobilisation invoice or appears anywhere under $.Months in its moredetails.
            return !string.IsNullOrWhiteSpace(invoiceNo)
                && await TablesExistAsync(cs)
                // hire contract mobilisation, demobilisation and monthly invoices count too
                && await PelbeVanDb.MySQLStringAsync(
                       "SELECT 1 FROM `transport_trip` WHERE `billed_invoice` = @inv "
                     + "UNION ALL SELECT 1 FROM `transport_hire_contract` WHERE `mob_invoice` = @inv OR `demob_invoice` = @inv "
                     + "OR (JSON_VALID(`moredetails`) AND JSON_SEARCH(`moredetails`, 'one', @inv, NULL, '$.Months') IS NOT NULL) LIMIT 1;",
                       new Dictionary<string, object> { ["@inv"] = invoiceNo }, cs) == "1";
        }

        // Freight trips that appear on more than one live (not disabled, not return) invoice.
        public static async Task<System.Collections.Generic.List<string>> DoubleBilledTripsAsync(string cs = "")
        {
            if (!await TablesExistAsync(cs)) return new System.Collections.Generic.List<string>();
            // Only sales_items is read; lines with no trip_kind count as freight, returns are left
            // out, and at most 50 trips are listed.
            return await PelbeVanDb.MySQLSelectTAsync("SELECT `moredetails`->>'$.trip_no' AS trip FROM `sales_items` WHERE COALESCE(`moredetails`->>'$.trip_no','') <> '' AND COALESCE(`BillStatus`,'') <> 'Disable' AND COALESCE(`moredetails`->>'$.trip_kind','freight') = 'freight' AND `invoicetype` <> 'Return' GROUP BY 1 HAVING COUNT(DISTINCT `InvoiceNo`) > 1 LIMIT 50;", r => S(r, "trip"), cs, null) ?? new System.Collections.Generic.List<string>();
        }


        public static async Task<Dictionary<string, double>> SummaryAsync(DateTime from, DateTime to, string cs = "")
        {
            await EnsureTablesAsync(cs);
            // Every key is present from the start, so the caller can read any figure even for an
            // empty period.
            var y = new Dictionary<string, double> { ["Vehicles"] = 0, ["ActiveVehicles"] = 0, ["Trips"] = 0, ["Loads"] = 0, ["Distance"] = 0, ["Hours"] = 0, ["Revenue"] = 0, ["Unbilled"] = 0, ["DeliveredNotInvoiced"] = 0, ["Expenses"] = 0, ["OwnerCost"] = 0, ["NetProfit"] = 0 };
            var bayHas = await HasSalesTableAsync(cs);
            var p = new Dictionary<string, object> { ["@f"] = from.Date, ["@t"] = to.Date };
            // Vehicles counts all active vehicles, independent of the dates and the outlet.
            y["Vehicles"] = D(await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `transport_vehicle` WHERE `status` = 'Active';", cs));
            // The outlet filter uses the report scope.
            string joy = LiveBilledSql("t", bayHas), o = await OutletAndAsync("t.`outlet_id`", true, cs);
            // Cancelled trips are excluded. Distance is end minus start per trip, never below 0;
            // Revenue is the billed amount of live-billed trips; Unbilled is freight plus material
            // on completed trips not billed; DeliveredNotInvoiced is material whose stock moved
            // but is not billed; owner cost starts as unsettled pay on completed hired trips;
            // ActiveVehicles counts distinct vehicles with a trip in the range.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync("SELECT COUNT(*) AS trips, COUNT(DISTINCT t.`vehicle_id`) AS veh, COALESCE(SUM(t.`loads`),0) AS loads, COALESCE(SUM(GREATEST(t.`end_odo` - t.`start_odo`, 0)),0) AS dist, COALESCE(SUM(t.`working_hours`),0) AS hrs, COALESCE(SUM(IF(" + joy + ", t.`billed_amount`, 0)),0) AS rev, COALESCE(SUM(IF(t.`status` = 'Completed' AND NOT " + joy + ", t.`amount` + t.`material_amount`, 0)),0) AS unb, COALESCE(SUM(IF(t.`stock_moved` = 1 AND NOT " + joy + ", t.`material_amount`, 0)),0) AS dni, COALESCE(SUM(IF(t.`ownership` = 'Hired' AND t.`status` = 'Completed' AND t.`settlement_no` = '', t.`owner_amount`, 0)),0) AS accrued FROM `transport_trip` t WHERE t.`trip_date` BETWEEN @f AND @t AND t.`status` <> 'Cancelled'" + o + ";", new Func<MySqlConnector.MySqlDataReader, (double, double, double, double, double, double, double, double, double)>(r => (D(r["trips"]), D(r["veh"]), D(r["loads"]), D(r["dist"]), D(r["hrs"]), D(r["rev"]), D(r["unb"]), D(r["dni"]), D(r["accrued"]))), cs, p))
            {
                y["Trips"] = r.Item1; y["ActiveVehicles"] = r.Item2; y["Loads"] = r.Item3;
                y["Distance"] = r.Item4; y["Hours"] = r.Item5; y["Revenue"] = r.Item6;
                y["Unbilled"] = r.Item7; y["DeliveredNotInvoiced"] = r.Item8; y["OwnerCost"] = r.Item9;
            }
            var fc = await PelbeVanTransportReports.FleetCostsAsync(from, to, cs);
            y["Expenses"] = Math.Round(fc.Sum(c => c.Expenses), 2);
            // Hire charges from the fleet costs are added to the accrued owner pay.
            y["OwnerCost"] = Math.Round(y["OwnerCost"] + fc.Sum(c => c.HireCharges), 2);
            // Revenue 50000, expenses 12000 and owner cost 8000 give a net profit of 30000.
            y["NetProfit"] = Math.Round(y["Revenue"] - y["Expenses"] - y["OwnerCost"], 2);
            return y;
        }


        /// <summary>
        /// The 17 tables whose full presence decides readiness in EnsureTablesCoreAsync and whose
        /// collation EnsureCollationAsync keeps uniform.
        /// </summary>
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
        /// One semaphore for all connections, held while EnsureTablesCoreAsync runs.
        /// </summary>
        private static readonly SemaphoreSlim _ensureLock = new SemaphoreSlim(1, 1);


        // Additive columns for tables that may already exist: table, column and column definition.
        private static readonly (string Table, string Name, string Definition)[] LateColumns = {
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


        /// <summary>
        /// Keyed by the raw connection string and set only when both counter columns are confirmed.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _countersReady = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();


        // --- read-only introspection, memoized per connection ---------------------------------
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _hasSales = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Keyed by the raw connection string; only a found outlet_id column is stored, so absence
        /// is asked again each time.
        /// </summary>
        static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _hasOutlet = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();


        // The distance unit shown on transport screens.
        public static string ShownDistanceUnit { get; private set; } = "KM";

        static double NumberField(string k, ref PelbeVanTransport.jfa a) { double b; return a.sd[k] != null && double.TryParse(a.sd[k].ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b) ? b : 0; }

        internal static string FormatAmount(double x) { return x.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture); }

        private static string TextField(string k, ref PelbeVanTransport.JsonFieldScope a) { return a.f[k] != null && a.f[k].Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)a.f[k] ?? "" : ""; }

        /// <summary>
        /// Writes a DELETE of all the trip's lines followed by one INSERT per line, so the stored
        /// lines match the list exactly and an empty list just clears them.
        /// </summary>
        private static string AppendTripItemsSql(System.Text.StringBuilder sql, ref PelbeVanTransport.jet a)
        {
            sql.Append("DELETE FROM `transport_trip_item` WHERE `trip_no` = @no; ");
            // Parameter names carry the line's index, @ln0 and @lt0 for the first line, so all
            // lines fit one batch; a second call during a numbering retry reuses and overwrites
            // the same names.
            int line = 0;
            // Sold lines are stored as Sell and all others as Carry, and text fields are cut to
            // their column widths.
            foreach (var it in a.t.Items) { sql.Append($"INSERT INTO `transport_trip_item` (`trip_no`,`line_no`,`line_type`,`item_uid`,`item_name`,`unit`,`qty`,`rate`,`rate_inclusive`,`tax_pct`,`weight_kg`,`volume_m3`,`bill_qty`,`bill_qty_manual`,`notes`) VALUES (@no,@ln{line},@lt{line},@iu{line},@in{line},@un{line},@q{line},@r{line},@ri{line},@tx{line},@w{line},@vl{line},@bq{line},@bm{line},@nt{line}); "); a.p[$"@ln{line}"] = it.LineNo; a.p[$"@lt{line}"] = it.IsSell ? "Sell" : "Carry"; a.p[$"@iu{line}"] = Cut(it.ItemUid, 45); a.p[$"@in{line}"] = Cut(it.ItemName, 200); a.p[$"@un{line}"] = Cut(it.Unit, 20); a.p[$"@q{line}"] = it.Qty; a.p[$"@r{line}"] = it.Rate; a.p[$"@ri{line}"] = it.RateInclusive ? 1 : 0; a.p[$"@tx{line}"] = it.TaxPct; a.p[$"@w{line}"] = it.WeightKg; a.p[$"@vl{line}"] = it.VolumeM3; a.p[$"@bq{line}"] = it.BillQty; a.p[$"@bm{line}"] = it.BillQtyManual ? 1 : 0; a.p[$"@nt{line}"] = Cut(it.Notes, 200); ++line; }
            return sql.ToString();
        }


        /// <summary>
        /// A zero Floor or Ceiling means no bound on that side; the From texts name the source for
        /// messages.
        /// </summary>
        public sealed record MeterBounds(double Floor, string FloorFrom, double Ceiling, string CeilingFrom);


        /// <summary>
        /// One trip's number, date and the reading used as a bound.
        /// </summary>
        private sealed record MeterRow(string TripNo, DateTime Date, double R);


        /// <summary>
        /// A trip number and the net value an invoice bills for it.
        /// </summary>
        private sealed record TripValue(string Trip, double Value);


        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct JsonFieldScope
        {
            public Newtonsoft.Json.Linq.JObject f;
        }

        // The same kind of scope for NumberField (the settings object) and AppendTripItemsSql (the
        // trip whose lines are written and the parameter set they are added to).
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct jfa
        {
            public Newtonsoft.Json.Linq.JObject sd;
        }

        /// <summary>
        /// Passed by ref to AppendTripItemsSql; its dictionary is the caller's own p, so the
        /// parameters added through it reach the batch.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct jet
        {
            /// <summary>
            /// The trip whose lines are written.
            /// </summary>
            public TransportTrip t;
            /// <summary>
            /// The caller's parameter dictionary the line parameters are added to.
            /// </summary>
            public Dictionary<string, object> p;
        }
}
