/*
 * Saves transport trips, moves them between statuses and ties them to the sales invoices that bill
 * them. SaveTripAsync cleans and recalculates a trip, then compares it with the stored row. It
 * refuses edits that would contradict a billing, an owner settlement or a stock movement already
 * recorded, and then updates the row or inserts one under a fresh number. SetTripStatusAsync
 * changes status: completing moves the sell lines out of stock, and any other target reverses a
 * movement already made. SyncInvoiceTripsAsync reads an invoice's live trip lines and uses
 * FindBilledElsewhereAsync to skip trips held by another invoice. It then writes the invoice onto
 * the rest and releases trips no longer on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.cs.Models;
using ZendeRix.cs.Models.Organisation;

namespace ZendeRix.cs
{
    /// <summary>
    /// Transport trips: saving a trip, moving it through its life and linking it to the sales
    /// invoices that bill it. A trip sells its material at the moment it is Completed (stock
    /// leaves); cancelling the trip puts the stock back.
    /// </summary>
    public static partial class PelbeVanTransport
    {
        /* ============================ saving & completing ============================ */

        public static async Task<(string Err, string TripNo)> SaveTripAsync(TransportTrip t,
            string user, string branch = "", string cs = "")
        {
            // Tables must exist before the trip or its vehicle is read; the settings loaded here
            // are only used by Recalculate further down.
            await EnsureTablesAsync(cs);
            var settings = await LoadSettingsAsync(cs);

            // Both bases go through the same normaliser, so the comparisons in BillingChanged and
            // OwnerChanged see normalised values on both sides.
            t.BillingBasis = TransportBasis.Normalize(t.BillingBasis);
            t.OwnerBasis = TransportBasis.Normalize(t.OwnerBasis);
            // Any value other than exactly "Included" becomes "Separate", so only these two are
            // ever stored; for example "included" in lower case becomes "Separate" because the
            // comparison is ordinal.
            if (t.FreightMode != "Included") t.FreightMode = "Separate";

            t.Items = t.Items.Where(i => !string.IsNullOrWhiteSpace(i.ItemName)
                                      || !string.IsNullOrWhiteSpace(i.ItemUid)).ToList();
            int ln = 1;
            foreach (var item in t.Items)
            {
                item.LineNo = ln++;
                // A line that is only carried has its rate, tax and inclusive flag cleared, so it
                // cannot add money to the trip whatever the caller sent.
                if (!item.IsSell)
                {
                    item.Rate = 0; item.TaxPct = 0; item.RateInclusive = false;
                }
            }

            // the goods the customer is billed for
            var facts = await FactsForAsync(t.Items.Select(i => i.ItemUid), cs);
            // Each sell line must be a known, ordinary material item. The first line that fails
            // ends the save with its message before anything is written, and the unit is always
            // replaced by the item's base unit.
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

            // A blank trip number means a new trip; a number given but not found is refused rather
            // than treated as new.
            var old = string.IsNullOrEmpty(t.TripNo) ? null : await GetTripAsync(t.TripNo, cs);
            if (!string.IsNullOrEmpty(t.TripNo) && old == null)
                return ("Trip " + t.TripNo + " was not found.", "");
            t.Status = old?.Status ?? "Open";   // status moves through SetTripStatusAsync only

            // The vehicle must exist. Ownership and the owner supplier are copied from it only for
            // a new trip or when the vehicle changes, so an edit keeps the ownership the trip was
            // saved with.
            var vehicle = await GetVehicleAsync(t.VehicleId, cs);
            if (vehicle == null) return ("The vehicle was not found.", "");
            t.VehicleNo = vehicle.VehicleNo;
            if (old == null || old.VehicleId != t.VehicleId) { t.Ownership = vehicle.Ownership; t.OwnerSupplierId = vehicle.OwnerSupplierId; }
            // With no load location given at all, the name defaults and the id stays blank.
            if (t.LoadLocationName.Length == 0 && t.LoadLocationId.Length == 0) t.LoadLocationName = "Main Stock";

            // Totals are derived from the cleaned lines, the vehicle data and the settings before
            // validation, so the checks and the stored amounts use the same figures.
            Recalculate(t, settings, facts);

            // This is the lighter check; the completion checks are run with the flag set to true.
            // The messages in the list's first part are joined by new lines.
            var errs = (await ValidateTripAsync(t, false, cs)).Item1;
            if (errs.Count > 0) return (string.Join("\n", errs), "");

            // ---- pre-checks, BEFORE anything is saved, so a refusal alters nothing ----
            if (old != null)
            {
                // A cancelled trip cannot be edited at all; SetTripStatusAsync also refuses to
                // move it, so Cancelled is final.
                if (old.Status == "Cancelled")
                    return ("Trip " + old.TripNo + " is cancelled.", "");

                // The period lock is tested against the stored date, so a trip in a locked period
                // cannot be moved out of it by changing its date.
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
                    // Once stock has moved, the sell lines, the load location and the day must
                    // match what it moved on. For example, if two units of item A left stock on
                    // the 5th, changing the quantity to three or the day to the 6th is refused,
                    // while changing the notes passes.
                    if (SellSignature(old) != SellSignature(t) || old.LoadLocationId != t.LoadLocationId
                        || old.TripDate.Date != t.TripDate.Date)
                        return ("Trip " + old.TripNo + " is completed and its material has left stock: reopen it before changing the material sold, where it was loaded from or the date.", "");
                }
                else if (old.Status == "Completed" && SellSignature(old) != SellSignature(t))
                    return ("Trip " + old.TripNo + " is completed: reopen it before changing the material sold.", "");
                // a completed trip must still pass the checks for completing
                if (old.Status == "Completed")
                {
                    // The edited trip is run through the completing checks too, so an edit cannot
                    // leave a completed trip in a state that completing would have refused.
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

            // The update path leaves status, branch, sequence and user name as they were; only the
            // insert below writes those columns.
            if (old != null)
            {
                p["@no"] = old.TripNo;
                if (!await PelbeVanDb.MySQLWorkAsync(UpsertTripSql(
                        "UPDATE `transport_trip` SET `trip_date`=@date,`customer_id`=@cid,`customer_name`=@cname,`project_site`=@site,`vehicle_id`=@vid,`vehicle_no`=@vno,`ownership`=@own,`owner_supplier_id`=@osid,`driver_id`=@did,`driver_name`=@dname,`loading_location`=@lfrom,`unloading_location`=@lto,`origin_country`=@ocn,`dest_country`=@dcn,`ewb_no`=@ewb,`ewb_date`=@ewbd,`bayan_no`=@bayan,`permit_no`=@permit,`start_odo`=@sodo,`end_odo`=@eodo,`start_time`=@stime,`end_time`=@etime,`working_hours`=@hrs,`hours_manual`=@hman,`loads`=@loads,`total_weight_kg`=@wt,`total_volume_m3`=@vol,`freight_mode`=@fm,`load_location_id`=@llid,`load_location_name`=@llname,`service_uid`=@svc,`service_name`=@sname,`billing_basis`=@basis,`billing_unit`=@bunit,`bill_qty`=@bq,`bill_qty_manual`=@bqm,`rate`=@rate,`tax_pct`=@tax,`tax_inclusive`=@tinc,`amount`=@amt,`material_amount`=@mamt,`owner_basis`=@obasis,`owner_unit`=@ounit,`owner_qty`=@oq,`owner_qty_manual`=@oqm,`owner_rate`=@orate,`owner_amount`=@oamt,`site_arrival`=@sarr,`site_departure`=@sdep,`arrive_reading`=@arrd,`depart_reading`=@depd,`charges_amount`=@chamt,`contract_id`=@hcid,`hmr_start`=@hmrs,`hmr_end`=@hmre,`idle_hours`=@idle,`breakdown_hours`=@bdh,`client_diesel_l`=@cdl,`empty_distance`=@empty,`linked_trip`=@link,`order_no`=@ord,`moredetails`=JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Charges', CAST(@charges AS JSON), '$.Crew', CAST(@crew AS JSON)),`min_qty`=@minq,`min_amount`=@mina,`measured_qty`=@mq,`rate_card_id`=@rcid,`owner_min_qty`=@ominq,`owner_min_amount`=@omina,`owner_measured_qty`=@omq,`notes`=@notes WHERE `trip_no`=@no; "),
                        p, "", cs))
                    return ("The trip could not be saved.", "");
                // The log is written only after the row has been saved; a failed save returns
                // before it.
                await PelbeVanItemHelper.InsertUserLogs(old.TripNo, t.TotalValue, "Trip", TripTable, "Trip", true, "", "", "", "");
                return ("", old.TripNo);
            }

            // c) a new trip takes the next number; a number already used is skipped
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // Up to six counter values are tried. A value of zero or less means there is no
                // counter for the branch, and the loop stops at once.
                long seq = await TakeNumberAsync(TripCounter, branch, cs);
                if (seq <= 0) return ("There is no trip counter: the `invoiceno` table has no row for this branch.", "");
                var no = await FormatNumberAsync(TripCode, seq, branch ?? "", cs);

                // A number is skipped when its formatted text or its branch and sequence pair
                // already belongs to a trip. For example, if the counter gives 41 and trip 41
                // already exists, the loop goes on to the next value.
                if (await PelbeVanDb.MySQLStringAsync(
                        "SELECT 1 FROM `transport_trip` WHERE `trip_no` = @no OR (`branch` = @br AND `seq_no` = @seq) LIMIT 1;",
                        new Dictionary<string, object> { ["@no"] = no, ["@br"] = branch ?? "", ["@seq"] = seq }, cs) == "1")
                    continue;

                p["@no"] = no; p["@br"] = branch ?? ""; p["@seq"] = seq;
                // A minimal row is inserted and then filled by the same UPDATE text the edit path
                // uses, so the full column list is kept once for both paths.
                if (!await PelbeVanDb.MySQLWorkAsync(UpsertTripSql(
                        "INSERT INTO `transport_trip` (`trip_no`,`branch`,`seq_no`,`status`,`user_name`,`trip_date`) VALUES (@no,@br,@seq,@st,@by,@date); " +
                        "UPDATE `transport_trip` SET `trip_date`=@date,`customer_id`=@cid,`customer_name`=@cname,`project_site`=@site,`vehicle_id`=@vid,`vehicle_no`=@vno,`ownership`=@own,`owner_supplier_id`=@osid,`driver_id`=@did,`driver_name`=@dname,`loading_location`=@lfrom,`unloading_location`=@lto,`origin_country`=@ocn,`dest_country`=@dcn,`ewb_no`=@ewb,`ewb_date`=@ewbd,`bayan_no`=@bayan,`permit_no`=@permit,`start_odo`=@sodo,`end_odo`=@eodo,`start_time`=@stime,`end_time`=@etime,`working_hours`=@hrs,`hours_manual`=@hman,`loads`=@loads,`total_weight_kg`=@wt,`total_volume_m3`=@vol,`freight_mode`=@fm,`load_location_id`=@llid,`load_location_name`=@llname,`service_uid`=@svc,`service_name`=@sname,`billing_basis`=@basis,`billing_unit`=@bunit,`bill_qty`=@bq,`bill_qty_manual`=@bqm,`rate`=@rate,`tax_pct`=@tax,`tax_inclusive`=@tinc,`amount`=@amt,`material_amount`=@mamt,`owner_basis`=@obasis,`owner_unit`=@ounit,`owner_qty`=@oq,`owner_qty_manual`=@oqm,`owner_rate`=@orate,`owner_amount`=@oamt,`site_arrival`=@sarr,`site_departure`=@sdep,`arrive_reading`=@arrd,`depart_reading`=@depd,`charges_amount`=@chamt,`contract_id`=@hcid,`hmr_start`=@hmrs,`hmr_end`=@hmre,`idle_hours`=@idle,`breakdown_hours`=@bdh,`client_diesel_l`=@cdl,`empty_distance`=@empty,`linked_trip`=@link,`order_no`=@ord,`moredetails`=JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE JSON_OBJECT() END, '$.Charges', CAST(@charges AS JSON), '$.Crew', CAST(@crew AS JSON)),`min_qty`=@minq,`min_amount`=@mina,`measured_qty`=@mq,`rate_card_id`=@rcid,`owner_min_qty`=@ominq,`owner_min_amount`=@omina,`owner_measured_qty`=@omq,`notes`=@notes WHERE `trip_no`=@no; "),
                        p, "", cs))
                {
                    // taken in the meantime: try the next number
                    if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_trip` WHERE `trip_no` = @no LIMIT 1;", p, cs) == "1")
                        continue;
                    // If the number does not exist after a failed write, the failure was not a
                    // clash, so no further numbers are tried.
                    return ("The trip could not be saved.", "");
                }
                await PelbeVanItemHelper.InsertUserLogs(no, t.TotalValue, "Trip", TripTable, "Trip", false, "", "", "", "");
                return ("", no);
            }
            // Reached only when all six numbers were found already in use.
            return ("Could not allocate a trip number: the numbers after the counter are already used.", "");
        }

        /// <summary>
        /// Two values count as equal when they differ by less than 0.0005: 1.2344 and 1.2348
        /// (difference 0.0004) are the same, while 1.234 and 1.235 are not.
        /// </summary>
        static bool Same(double a, double b) { return Math.Abs(a - b) < 0.0005; }

        /// <summary>What gets sold, in one string: the item uids and their quantities, ordered by
        /// item. Stock is moved for exactly these lines, so as long as this is unchanged a
        /// completed trip's stock is already right and there is nothing to re-move.</summary>
        static string SellSignature(TransportTrip t)
        {
            // Only sell lines count, and they are ordered by uid, so reordering lines changes
            // nothing. Lines for B then A give "A:…|B:…", and two lines for the same uid both
            // appear.
            return string.Join("|", t.Items.Where(i => i.IsSell)
                .OrderBy(i => i.ItemUid).Select(i => i.ItemUid + ":" + N(i.Qty)));
        }

        /// <summary>Did anything that decides what the customer is BILLED change? A billed trip
        /// may be saved as long as this is false.</summary>
        static bool BillingChanged(TransportTrip a, TransportTrip b)
        {
            // Text fields are compared ordinally, and a null country equals an empty one. Working,
            // idle and breakdown hours count only when the edited trip has a contract id above
            // zero, so without a contract they may change on a billed trip.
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
            // Only the vehicle, the owner basis and unit, and the owner quantity, rate and amount
            // are compared, with the same tolerance; any other field may change on a settled trip.
            return a.VehicleId != b.VehicleId || a.OwnerBasis != b.OwnerBasis
                || a.OwnerUnit != b.OwnerUnit || !Same(a.OwnerQty, b.OwnerQty) || !Same(a.OwnerRate, b.OwnerRate)
                || !Same(a.OwnerAmount, b.OwnerAmount);
        }

        /// <summary>Move a trip through its life. Completing sells the goods (stock moves then);
        /// cancelling puts them back. Both refuse when the trip is billed or settled.</summary>
        public static async Task<string> SetTripStatusAsync(string tripNo, string status,
            string reason = "", bool enforceStock = false, string cs = "")
        {
            // The order of checks matters. A request for the current status returns an empty
            // string before anything else, even for a cancelled trip, and only after that is a
            // cancelled trip refused.
            var t = await GetTripAsync(tripNo, cs);
            if (t == null) return "Trip " + tripNo + " was not found.";
            if (t.Status == status) return "";              // already there - nothing to restate
            if (t.Status == "Cancelled") return "Trip " + tripNo + " is cancelled.";

            // A billed or settled trip cannot change status in either direction, so completing or
            // reopening never alters goods that an invoice or settlement already counts.
            if (t.IsBilled) return "Trip " + tripNo + " is billed in invoice " + t.BilledInvoice + ": disable that invoice first.";
            if (t.IsSettled) return "Trip " + tripNo + " is in owner settlement " + t.SettlementNo + ": cancel that settlement first.";

            // The period lock is checked before any stock is touched.
            var lockErr = await PeriodLockErrorAsync(t.TripDate, "trip", cs);
            if (lockErr.Length > 0) return lockErr;

            // completing checks the trip and sells its goods
            if (status == "Completed")
            {
                // Completion validation runs before stock moves, so a trip that fails it leaves
                // stock untouched.
                var bad = (await ValidateTripAsync(t, true, cs)).Item1;
                if (bad.Count > 0) return string.Join("\n", bad);

                // moved once already: nothing to move again
                if (t.HasSellLines && !t.StockMoved)
                {
                    // Shortages are checked only when the caller asks for it; otherwise no stock
                    // check is made here before the move.
                    if (enforceStock)
                    {
                        var shortages = await StockShortagesAsync(t, cs);
                        if (shortages.Count > 0)
                            return "Not enough stock at " + (t.LoadLocationName.Length > 0 ? t.LoadLocationName : "the loading location") + ":\n" + string.Join("\n", shortages);
                    }
                    // The flag is false here for the outward move and true in the reversing call
                    // below; a failed move returns its message and the status stays unchanged.
                    var (moved, merr) = await MoveSellStockAsync(t, false, cs);
                    if (!moved) return merr;
                }
            }
            else
            {
                // A reason is required only for cancelling; any other target, such as reopening,
                // needs none.
                if (status == "Cancelled" && string.IsNullOrWhiteSpace(reason))
                    return "Give a reason for cancelling the trip.";

                // a trip that is no longer completed sells nothing, so its stock goes back
                if (t.StockMoved)
                {
                    // Any move away from Completed reverses the recorded movement, whether the
                    // target is Cancelled or another status.
                    var (moved, merr) = await MoveSellStockAsync(t, true, cs);
                    if (!moved) return merr;
                }
            }

            // Status is written only after the stock step has succeeded. The cancel reason is kept
            // only for Cancelled and is cleared for every other status.
            var done = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `transport_trip` SET `status` = @st, `cancel_reason` = @r WHERE `trip_no` = @no;",
                new Dictionary<string, object> { ["@st"] = status, ["@r"] = status == "Cancelled" ? Cut(reason, 255) : "", ["@no"] = tripNo }, "", cs);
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
            // Blank and duplicate trip numbers are dropped; with none left, or no tables, the
            // result is an empty dictionary.
            var res = new Dictionary<string, string>(StringComparer.Ordinal);
            var trips = tripNos.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList();
            if (trips.Count == 0 || !await TablesExistAsync(cs)) return res;

            bool hasSales = await HasSalesTableAsync(cs);

            // The trips are queried in groups of up to 200, each with its own parameter @t0
            // onward, so the IN list stays bounded.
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
                    // Every row returned is recorded, so the pass after the loop can tell which
                    // numbers have no row.
                    found.Add(row.Item1);
                    if (row.Item2 == "Cancelled") { res[row.Item1] = ""; continue; }   // cancelling sells nothing
                    // the cached invoice counts only while its line is still live
                    if (!row.Item4) continue;
                    // A trip billed in the same invoice adds no entry. For example, trip T1 billed
                    // live in INV-7 gives T1 → INV-7 when INV-9 asks, and no key when INV-7 asks.
                    if (row.Item3 != (invoiceNo ?? "")) res[row.Item1] = row.Item3;
                }
                // Numbers with no row get a blank value, which callers read as not billed
                // elsewhere.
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
            // A blank invoice number or missing tables yields an empty list and changes nothing.
            var clashes = new List<string>();
            if (string.IsNullOrWhiteSpace(invoiceNo) || !await TablesExistAsync(cs))
                return clashes;
            // Only the two sales tables are allowed, so the table name put into the SQL below is
            // always one of them.
            if (table != "sales_items" && table != "sales") table = "sales_items";   // only the sales tables are read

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

            var sb = new StringBuilder();
            int n = 0;
            foreach (var l in lines)
            {
                // A trip held by another invoice is reported and skipped, so it is never
                // overwritten here.
                if (elsewhere.TryGetValue(l.Trip, out var other) && other.Length > 0)
                {
                    clashes.Add(l.Trip + " (invoice " + other + ")");
                    continue;
                }

                // only a Completed trip is marked billed
                sb.Append($"UPDATE `transport_trip` SET `billed_invoice` = @inv, `billed_amount` = @v{n} WHERE `trip_no` = @t{n} AND `status` = 'Completed'; ");
                p[$"@t{n}"] = l.Trip; p[$"@v{n}"] = l.Value; n++;
            }
            // Every trip on the lines, clashing ones included, goes into the keep list. Trips
            // billed in this invoice that are no longer on it are released, and with no lines at
            // all every trip billed in it is released.
            var keep = new List<string>(); for (int i = 0; i < lines.Count; i++) { keep.Add("@k" + i); p["@k" + i] = lines[i].Trip; }
            sb.Append("UPDATE `transport_trip` SET `billed_invoice` = '', `billed_amount` = 0 WHERE `billed_invoice` = @inv" +
                (keep.Count > 0 ? " AND `trip_no` NOT IN (" + string.Join(",", keep) + ")" : "") + ";");
            // All the updates are sent in one call, and the clash list is returned whatever that
            // call reports.
            await PelbeVanDb.MySQLWorkAsync(sb.ToString(), p, "", cs);
            return clashes;
        }

        /// <summary>Every trip an invoice line carries: its own trip first, then its hire trips.</summary>
        public static IEnumerable<string> TripsOfLine(ZendeRix.Models.SalesModel.SalesMoreDetails m)
        {
            // A null line yields nothing; the line's own trip comes first when it is not blank.
            if (m == null) yield break;
            if ((m.trip_no ?? "").Length > 0) yield return m.trip_no;
            // Hire trips are read as a comma list, trimmed, with empty entries dropped, so "T1,
            // ,T2" yields T1 and T2.
            foreach (var x in (m.hire_trips ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return x;
        }

        /// <summary>Is this invoice carrying any tagged trip lines?</summary>
        public static async Task<bool> InvoiceHasTripsAsync(string invoiceNo, string cs = "")
        {
            // Returns true when any trip is billed in the invoice, or when a hire contract names
            // it as its mobilisation or demobilisation invoice or anywhere under its Months data;
            // the query returns "1" as soon as one such row exists.
            return !string.IsNullOrWhiteSpace(invoiceNo)
                && await TablesExistAsync(cs)
                // hire contract mobilisation, demobilisation and monthly invoices count too
                && await PelbeVanDb.MySQLStringAsync(
                       "SELECT 1 FROM `transport_trip` WHERE `billed_invoice` = @inv "
                     + "UNION ALL SELECT 1 FROM `transport_hire_contract` WHERE `mob_invoice` = @inv OR `demob_invoice` = @inv "
                     + "OR (JSON_VALID(`moredetails`) AND JSON_SEARCH(`moredetails`, 'one', @inv, NULL, '$.Months') IS NOT NULL) LIMIT 1;",
                       new Dictionary<string, object> { ["@inv"] = invoiceNo }, cs) == "1";
        }
    }
}
