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
	private const double Eps = 0.00001;

	// the checks a trip must pass before it is saved or completed. Hard errors come first and stop the
	// checking; warnings are only added once there are no errors.
	public static async Task<(List<string> Errors, List<string> Warnings)> ValidateTripAsync(TransportTrip t, bool completing, string cs = "") {
		TransportSettings s = await LoadSettingsAsync(cs);
		var err = new List<string>(); var warn = new List<string>();
		string du = s.DistanceUnit;

		if (String.IsNullOrEmpty(t.VehicleId)) { err.Add("Pick the vehicle."); }
		// the drop site, depending on the transport settings:
		//   ToSave     - mandatory from the very start; without it the trip cannot even be saved as a draft.
		//   ToComplete - optional until the trip is completed.
		if (String.IsNullOrWhiteSpace(t.ProjectSite)) {
			// this applies to drafts too, so it is checked whether or not the trip is being
			// completed.
			if (s.TripSiteRule == "ToSave") { err.Add("Pick the site: Transport settings make it required on every trip."); }
			else if (completing && s.TripSiteRule == "ToComplete") { err.Add("Pick the site: Transport settings make it required to complete a trip."); }
		}
		// an end reading of 0 is taken as not yet entered, so a draft can be saved before the trip
		// ends.
		if (t.EndOdo > 0 && t.EndOdo + Eps < t.StartOdo) { err.Add("End reading is below the start reading (" + du + ")."); }
		if (t.HmrEnd > 0 && t.HmrEnd + Eps < t.HmrStart) { err.Add("The hour meter at the end is below the start reading."); }
		if (t.IdleHours < 0 || t.BreakdownHours < 0 || t.ClientDieselL < 0) {
			err.Add("Idle hours, breakdown hours and client diesel can't be negative.");
		}
		if (t.EmptyDistance < 0) { err.Add("Empty " + du + " can't be negative."); }
		else if (t.EmptyDistance > 0 && t.Distance > 0 && t.EmptyDistance > t.Distance + Eps) {
			err.Add("Empty " + du + " is more than the trip ran (" + N(t.Distance) + ").");
		}

		if (t.StartOdo < 0 || t.EndOdo < 0) { err.Add("Odometer readings cannot be negative."); }
		if (t.StartTime != null && t.EndTime != null && t.EndTime < t.StartTime) { err.Add("End time is before start time."); }
		if (t.Loads < 0) { err.Add("Number of loads cannot be negative."); }
		if (t.Rate < 0 || t.OwnerRate < 0) { err.Add("Rates cannot be negative."); }
		if (t.MinQty < 0 || t.MinAmount < 0 || t.OwnerMinQty < 0 || t.OwnerMinAmount < 0) {
			err.Add("Minimums cannot be negative.");
		}

		if (t.Items.Any(i => i.Qty < 0 || i.WeightKg < 0 || i.VolumeM3 < 0 || i.Rate < 0 || i.BillQty < 0)) {
			err.Add("Goods quantities, rates, weights and volumes cannot be negative.");
		}
		// a line the customer is billed for needs an item and more than nothing in it.
		foreach (TransportTripItem i in t.Items.Where(i => i.IsSell)) {
			if (String.IsNullOrWhiteSpace(i.ItemUid)) { err.Add("\"" + i.ItemName + "\" is sold: pick it from the item list."); }
			else if (i.Qty <= 0) { err.Add("\"" + i.ItemName + "\" is sold: enter its quantity."); }
		}
		if (t.IsHired && String.IsNullOrWhiteSpace(t.OwnerSupplierId)) {
			err.Add("This hired vehicle has no owner: set it on the vehicle.");
		}
		// 'Separate' freight is charged by a service, so the trip needs one.
		if (String.IsNullOrWhiteSpace(t.ServiceUid) && t.FreightMode == "Separate") {
			err.Add("The trip has no service: link one to the vehicle.");
		}
		if (t.HasSellLines && String.IsNullOrWhiteSpace(t.CustomerId)) { err.Add("Material is sold on this trip: pick the customer."); }

		if (completing) {
			if (String.IsNullOrWhiteSpace(t.CustomerId)) { err.Add("A completed trip needs the customer it is billed to."); }
			// a work log is the proof an hour of hire was worked; without one the hire can't be billed at all.
			if (t.ContractId > 0 && EffectiveHours(t) <= 0 && t.IdleHours <= 0 && t.BreakdownHours <= 0) {
				err.Add("A hire log needs working hours (hour meter or times), idle hours or breakdown hours.");
			}
			// a hire log is billed by its contract, not by the trip's basis.
			if (t.FreightMode == "Separate" && !t.BillQtyManual && t.ContractId == 0) {
				string miss = t.BillingBasis switch {
					"Distance" => t.Distance <= 0 ? "Billed per " + du + ": enter the start and end readings." : "",
					"Hour" => EffectiveHours(t) <= 0 ? "Billed per hour: enter the working hours or start and end time." : "",
					"Load" => t.Loads <= 0 ? "Billed per load: enter the number of loads." : "",
					"Quantity" => t.Items.Count == 0 ? "Billed per " + t.BillingUnit + ": add the goods carried." : "",
					_ => ""
				};
				if (miss.Length > 0) { err.Add(miss); }
				// this only runs when the basis check found nothing missing, so each trip gets one
				// billing message at most.
				if (miss.Length == 0 && t.BillQty <= 0) { err.Add("The billable quantity is zero."); }
			}
			if (t.FreightMode == "Included" && !t.HasSellLines) {
				err.Add("Freight is included in the material price, but nothing is sold on this trip.");
			}
			// a hire with no quantity to pay it on would post a payable of zero.
			if (t.IsHired && t.OwnerQty <= 0 && t.ContractId == 0) {
				err.Add("The owner's quantity (" + s.BasisLabel(t.OwnerBasis, t.OwnerUnit) + ") is zero: enter it.");
			}
		}

		string lockMsg = await PeriodLockErrorAsync(t.TripDate, "trip", cs);
		if (lockMsg.Length > 0) { err.Add(lockMsg); }

		// the rest need the vehicle.
		if (err.Count > 0) { return (err, warn); }
		TransportVehicle? v = await GetVehicleAsync(t.VehicleId, cs);
		if (v == null) { err.Add("The vehicle was not found."); return (err, warn); }

		// Permits: a warning by default, a hard stop when the settings block over-permit trips.
		string permitMsg = await PelbeVanTransportPermits.CheckTripAsync(t, cs);
		if (permitMsg.Length > 0) {
			// a blocked permit ends the checking at once, with no other message added.
			if (s.BlockOverPermit) { err.Add(permitMsg); return (err, warn); }
			warn.Add(permitMsg);
		}
		// Lapsed papers: refused when the settings block such trips, otherwise noted.
		var lapsed = await PelbeVanTransportDocs.LapsedAsync(t.VehicleId, t.DriverId, t.TripDate, cs);
		if (lapsed.Count > 0) {
			if (s.BlockTripsOnLapsedDocs) { err.AddRange(lapsed.Select(x => "Not allowed to run: " + x + ".")); }
			else { warn.AddRange(lapsed.Select(x => "Papers: " + x + ".")); }
			// this only returns when the settings block trips on lapsed papers; warnings let the
			// checking go on.
			if (err.Count > 0) { return (err, warn); }
		}

		if (t.ArriveReading < 0 || t.DepartReading < 0) { err.Add("Readings cannot be negative."); }
		// an hour-meter trip orders its hour readings; any other trip orders its dial readings.
		double start = UsesHourMeterTrip(t) ? t.HmrStart : t.StartOdo;
		double end = UsesHourMeterTrip(t) ? t.HmrEnd : t.EndOdo;
		var rdg = new[] { ("start", start), ("site arrival", t.ArriveReading), ("site departure", t.DepartReading), ("end", end) };
		for (int i = 1; i < rdg.Length && err.Count == 0; i++) {
			// a zero reading counts as not entered, so it is skipped and the next reading is
			// compared with the last one entered before it. With start 1200, arrival 0 and
			// departure 1190, departure is checked against start and fails. The loop stops at the
			// first error.
			if (rdg[i].Item2 <= 0) { continue; }
			var prev = rdg.Take(i).LastOrDefault(x => x.Item2 > 0);
			if (prev.Item2 > 0 && rdg[i].Item2 + Eps < prev.Item2) {
				err.Add("The " + rdg[i].Item1 + " reading (" + N(rdg[i].Item2) + ") is below the " + prev.Item1 +
					" reading (" + N(prev.Item2) + ").");
			}
		}
		if (err.Count > 0) { return (err, warn); }

		// the hour meter is checked against the vehicle's other records first, then the distance dial.
		string mismatch = await MeterReadingErrorAsync(t.VehicleId, true, t.TripDate, t.StartTime,
			t.HmrStart, t.HmrEnd, t.TripNo ?? "", false, "h", cs);
		// the distance dial is only checked once the hour meter agrees, so at most one meter
		// message is returned.
		if (mismatch.Length == 0) {
			// the first and last readings entered give the span checked against the vehicle's
			// other trips. With start 0, arrival 500, departure 0 and end 540, the span is 500 to
			// 540. An hour-meter trip only takes its start and end dial readings here.
			double[] spaces = UsesHourMeterTrip(t) ? new[] { t.StartOdo, t.EndOdo } : new[] { t.StartOdo, t.ArriveReading, t.DepartReading, t.EndOdo };
			double st = spaces.FirstOrDefault(x => x > 0), en = spaces.LastOrDefault(x => x > 0);
			mismatch = await MeterReadingErrorAsync(t.VehicleId, false, t.TripDate, t.StartTime,
				st, en, t.TripNo ?? "", false, du, cs);
		}
		if (mismatch.Length > 0) { err.Add(mismatch); return (err, warn); }

		// a trip against a transport order must be for the order's customer; an inactive or fully delivered
		// order is only a warning.
		if (!String.IsNullOrWhiteSpace(t.OrderNo)) {
			TransportOrder? o = await PelbeVanTransportOrders.GetAsync(PelbeVanTransportOrders.IdOf(t.OrderNo), cs);
			if (o == null) { err.Add("Transport order " + t.OrderNo + " was not found."); return (err, warn); }
			if (o.CustomerId != t.CustomerId) {
				err.Add("Order " + o.OrderNo + " is " + o.CustomerName + "'s, not this trip's customer."); return (err, warn);
			}
			if (!o.IsActive) { warn.Add("Order " + o.OrderNo + " is " + o.Status.ToLowerInvariant() + "."); }
			else if (o.Qty > 0 && o.Balance <= 0) {
				warn.Add("Order " + o.OrderNo + " is already fully delivered (" + o.Delivered.ToString("#,0.##") + " " + o.Unit + ").");
			}
		}

		// a return load records the outward trip it rides back on. It must be a real trip, on this vehicle.
		if (!String.IsNullOrWhiteSpace(t.LinkedTrip)) {
			string lt = t.LinkedTrip.Trim();
			// the lookup is skipped when the trip points at itself, because that case is refused
			// below anyway.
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
			TransportHireContract? c = await PelbeVanTransportHire.GetAsync(t.ContractId, cs);
			string msg = c == null ? "The hire contract no longer exists." : PelbeVanTransportHire.MismatchWith(c, t);
			if (msg.Length > 0) { err.Add(msg); return (err, warn); }
		}

		if (s.WarnOverCapacity) {
			string cap = OverCapacity(t, v, s);
			if (cap != null && cap.Length > 0) { warn.Add(cap); }
		}
		if (t.StartTime != null && t.EndTime != null) {
			string clash = await PelbeVanDb.MySQLStringAsync(
				"SELECT `trip_no` FROM `transport_trip` WHERE `vehicle_id` = @v AND `trip_no` <> @no " +
				"AND `status` <> 'Cancelled' AND `start_time` IS NOT NULL AND `end_time` IS NOT NULL " +
				"AND `start_time` < @e AND `end_time` > @s LIMIT 1;",
				new Dictionary<string, object> { ["@v"] = t.VehicleId, ["@no"] = t.TripNo ?? "",
					["@s"] = t.StartTime.Value, ["@e"] = t.EndTime.Value }, cs);
			if (!String.IsNullOrEmpty(clash)) { warn.Add("This vehicle is already on trip " + clash + " at that time."); }
		}
		return (err, warn);
	}

	// goods carried, in the unit the vehicle's capacity is set in: weight or volume when that unit is one,
	// otherwise the quantities entered in that unit.
	public static double LoadInCapacityUnit(TransportTrip t, TransportVehicle v, TransportSettings s) {
		TransportUnit? cu = s.FindUnit(v.CapacityUnit);
		// weights are kept in kg and divided by the unit's factor. With a factor of 1000, 12,500
		// kg comes to 12.5.
		if (cu?.Kind == "Weight" && cu.Factor > 0) { return t.Items.Sum(i => i.WeightKg) / cu.Factor; }
		if (cu?.Kind == "Volume" && cu.Factor > 0) { return t.Items.Sum(i => i.VolumeM3) / cu.Factor; }
		double inUnit = t.Items.Where(i => i.Unit.Equals(v.CapacityUnit, StringComparison.OrdinalIgnoreCase)).Sum(i => i.Qty);
		// with no quantity entered in the capacity unit, the bill quantities stand in, but only
		// when the trip is billed in that same unit. Otherwise the load is 0 and no capacity
		// warning is raised.
		return inUnit > 0 ? inUnit : v.CapacityUnit.Equals(t.BillingUnit, StringComparison.OrdinalIgnoreCase)
			? t.Items.Sum(i => i.BillQty) : 0;
	}

	// "" when it fits, a warning when not.
	public static string OverCapacity(TransportTrip t, TransportVehicle v, TransportSettings s) {
		// a vehicle with no capacity set is never reported as overloaded.
		if (v.Capacity <= 0) { return ""; }
		double inCap = LoadInCapacityUnit(t, v, s);
		if (inCap <= v.Capacity + Eps) { return ""; }
		return "The goods come to " + N(Math.Round(inCap, 3)) + " " + v.CapacityUnit + ", more than the vehicle's capacity (" +
			N(v.Capacity) + " " + v.CapacityUnit + ").";
	}
}
