using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

// ════════════════════════════════════════════════════════════════════════════
//  Fleet fuel from own diesel stock.
//
//  A diesel BOWSER holds the diesel: a stock location per outlet, named
//  "Diesel bowser", created on first use. An issue takes the litres out of
//  the bowser as a "Stock Adjustment" (negative Qty, Mode 'StockAdjustment')
//  at the item's weighted-average cost, and records the same fuel as a
//  Transport expense (litres, vehicle, cost) under the
//  "Fuel issued from own stock" ledger.
//
//  Analysis: fills between two FULL TANK expense rows on a vehicle; litres
//  used between the fills judged against the distance (km per litre) or the
//  hours (litres per hour) the vehicle did.
// ════════════════════════════════════════════════════════════════════════════

namespace ZendeRix.cs
{
    public static class PelbeVanTransportFuel
    {
        // ════════════ numbers + bowser ═════════════════════════════════════

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public const string IssuedLedgerName = "Fuel issued from own stock";

        public const string OwnStockPick = "__OWNSTOCK__";

        /// <summary>
        /// Up to four decimals with trailing zeros dropped: 1.23456 becomes "1.2346" and -50
        /// becomes "-50".
        /// </summary>
        static string N(double v) => v.ToString("0.####", Inv);

        /// <summary>The bowser's location, creating it on first use.</summary>
        public static async Task<string> EnsureBowserLocationAsync(int outletId, string cs = "")
        {
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            string key = outletId.ToString(Inv);
            // A cached id is trusted only while its location row still exists. A deleted bowser
            // falls through and a new one is created.
            if (s.BowserLocations.TryGetValue(key, out string? id) && !string.IsNullOrEmpty(id) &&
                (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `location` WHERE `id` = @id LIMIT 1;",
                    new() { ["@id"] = id }, cs)) == "1")
                return id;

            // One bowser per outlet: "Diesel bowser" for the head shop,
            // "Diesel bowser <outlet>" for a branch.
            string suffix = "";
            if (outletId != 1)
            {
                string o = (await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(NULLIF(`code`,''), `name`) FROM `outlet` WHERE `id` = @o LIMIT 1;",
                    new() { ["@o"] = outletId }, cs)) ?? "";
                // An outlet with no code or name gets no suffix and shares the head shop's bowser
                // name.
                if (o.Length > 0) suffix = " " + o;
            }
            string name = PelbeVanTransport.Cut("Diesel bowser" + suffix, 45);
            string made = await PelbeVanDb.MySQLStringAsync(
                "INSERT INTO `location` (`location`,`system_id`,`moredetails`,`status`,`outlet_id`) "
                + "VALUES (@n,'','{\"transport\":\"bowser\"}','',@o); SELECT LAST_INSERT_ID();",
                new() { ["@n"] = name, ["@o"] = outletId }, cs);
            id = made ?? "";
            // A missing, non-numeric or non-positive LAST_INSERT_ID aborts before the id is saved
            // into settings.
            if (!long.TryParse(id, out long made_) || made_ <= 0)
                throw new InvalidOperationException("Could not create the \"Diesel bowser\" stock location.");

            // Settings are reloaded rather than reusing s, so the save starts from the latest copy
            // instead of one read before the insert.
            var t = await PelbeVanTransport.LoadSettingsAsync(cs);
            t.BowserLocations[key] = id;
            await PelbeVanTransport.SaveSettingsAsync(t, cs);
            return id;
        }

        public static async Task<double> BowserLitresAsync(int outletId, string cs = "")
        {
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            // With no diesel item set, this returns 0 without creating a bowser.
            if (string.IsNullOrEmpty(s.DieselItemUid)) return 0;
            var at = await PelbeVanVanStock.StockAtAsync(
                await EnsureBowserLocationAsync(outletId, cs), new[] { s.DieselItemUid }, cs);
            return at.TryGetValue(s.DieselItemUid, out double q) ? Math.Round(q, 3) : 0;
        }

        // ════════════ issue + reverse ══════════════════════════════════════

        /// <summary>
        /// Issues fuel out of the own-stock bowser: a "Stock Adjustment" out of
        /// the bowser at its weighted-average cost, then the expense that points
        /// at that stock doc. x.Amount / TaxPct are overwritten - the cost IS the
        /// amount, no tax on own stock - and the expense posts under the
        /// "Fuel issued from own stock" ledger.
        /// </summary>
        public static async Task<(string Error, string Saved)> IssueAsync(
            TransportExpenseInput x, string userId, IPelbeVanTransportNumbers numbers,
            int outletId = 0, string cs = "")
        {
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            if (string.IsNullOrWhiteSpace(s.DieselItemUid))
                return ("Set the diesel item in Transport settings (own diesel stock) first.", "");
            // An ExpId means an edit of an existing voucher, which is refused because the stock
            // doc would not follow the change.
            if (!string.IsNullOrWhiteSpace(x.ExpId))
                return ("Fuel from the own stock can't be edited: remove the voucher and issue again.", "");

            var cat = s.FindCategory(x.Category);
            if (cat == null || !cat.TracksLitres)
                return ("Issue from the own diesel stock under a fuel category (one that records litres).", "");
            if (x.Litres <= 0) return ("Enter the litres issued.", "");

            string locked = await PelbeVanTransport.PeriodLockErrorAsync(x.Date, "expense", cs);
            if (locked.Length > 0) return (locked, "");

            // An outlet of 0 or less means the current branch.
            if (outletId <= 0) outletId = PelbeVanBranchScope.CurrentBranchId;
            string loc = await EnsureBowserLocationAsync(outletId, cs);
            double inBowser = (await PelbeVanVanStock.StockAtAsync(loc, new[] { s.DieselItemUid }, cs))
                .TryGetValue(s.DieselItemUid, out double q) ? q : 0;
            // The 0.0001 L margin lets an issue of exactly what the bowser holds pass when
            // floating-point sums leave the balance a hair under it.
            if (inBowser + 0.0001 < x.Litres)
                return ($"Only {inBowser:0.##} L is in the diesel bowser.", "");

            var diesel = await PelbeVanTransport.ItemFactsAsync(s.DieselItemUid, cs);
            string dieselName = diesel?.Name ?? "Diesel";
            // The weighted-average cost as at the issue's date, else the average
            // purchase cost before it, else the item's own cost.
            var pos = await new LargeQueryModel().StockPositionsAtAsync(x.Date.Date.AddDays(1));
            // Positions are taken as at the start of the next day, so stock movements on the
            // issue's own date count. Item2 is the weighted-average unit cost.
            double unit = pos.TryGetValue(s.DieselItemUid, out var bal) ? bal.Item2 : 0;
            if (unit <= 0)
                unit = PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(SUM(`TotalPrice`) / NULLIF(SUM(`Qty`), 0), 0) FROM `inventory` "
                    + "WHERE `uid` = @u AND `Qty` > 0 AND `TotalPrice` > 0 AND `Date` < @d;",
                    new() { ["@u"] = s.DieselItemUid, ["@d"] = x.Date.Date.AddDays(1) }, cs));
            if (unit <= 0)
                unit = PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(NULLIF(`cost`, 0), `BuyingPrice`, 0) FROM `items` WHERE `UID` = @u LIMIT 1;",
                    new() { ["@u"] = s.DieselItemUid }, cs));
            // No cost, no issue: nothing is taken out of stock.
            if (unit <= 0)
                return ($"\"{dieselName}\" has no cost yet: enter its purchase first.", "");
            // Example: 50 L at 92.3456/L gives an amount of 4617.28. The unit cost itself is kept
            // unrounded for the stock row.
            double amount = Math.Round(x.Litres * unit, 2);

            string doc = await numbers.NextStockAdjustNoAsync();
            if (string.IsNullOrWhiteSpace(doc))
                return ("No stock adjustment number could be taken.", "");

            var v = await PelbeVanTransport.GetVehicleAsync(x.VehicleId, cs);
            string note = PelbeVanTransport.Cut($"Fuel to {v?.VehicleNo ?? x.VehicleId}"
                + (string.IsNullOrWhiteSpace(x.TripNo) ? "" : $" · {x.TripNo}"), 200);

            // Stock OUT first, so an expense never points at a stock doc without rows.
            if (!await WriteStockOutAsync(doc, s.DieselItemUid, dieselName, x.Litres, unit, amount,
                loc, x.Date, note, cs, withHeader: true))
                return ("The diesel could not be taken out of stock.", "");

            x.Amount = amount;
            x.TaxPct = 0;
            x.PaidFromId = await PelbeVanBooks.EnsureLedgerAsync(IssuedLedgerName, PelbeVanAccountGroup.StocksInHand, PelbeVanAccountGroup.DirectExpenses, numbers, cs);
            x.PaidFromName = IssuedLedgerName;
            x.StockDoc = doc;
            x.Notes = PelbeVanTransport.Cut(string.Join(" · ", new[] {
                (x.Notes ?? "").Trim(),
                $"own stock {doc} @ {unit:0.####}/L",
            }.Where(n => n.Length > 0)), 300);

            // If the expense fails, the stock doc written above is deleted so stock and expense
            // stay paired.
            var sv = await PelbeVanTransportExpense.SaveAsync(x, userId, numbers, cs);
            if (sv.Error.Length > 0)
            {
                await RemoveStockDocAsync(doc, cs);   // no stock-out without its expense
                return (sv.Error, "");
            }
            return (sv.Error, sv.ExpId);
        }

        /// <summary>
        /// The bowser OUT as a "Stock Adjustment" document: a negative-Qty
        /// inventory row with Mode 'StockAdjustment' and, with the header,
        /// its moredetails head.
        /// </summary>
        internal static async Task<bool> WriteStockOutAsync(
            string doc, string uid, string name, double qty, double unitCost, double amount,
            string loc, DateTime on, string note, string cs, bool withHeader = true)
        {
            // Inventory rows carry the location as "LC_" plus its id. A blank location is recorded
            // as "Main Stock".
            string location = string.IsNullOrEmpty(loc) ? "" : "LC_" + loc;
            string locName = string.IsNullOrEmpty(loc)
                ? "Main Stock"
                : (await PelbeVanVanStock.LocationNameAsync(loc, cs));

            string unit = (await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(`SellingPrice`, 0) FROM `items` WHERE `UID` = @u LIMIT 1;",
                new() { ["@u"] = uid }, cs)) ?? "0";

            string details = JsonConvert.SerializeObject(new {
                LocationId = location,
                Location = locName,
                Tax = 0,
                Discount = 0,
                TotalValue = amount,
                Batch = new { BatchNo = "" },
                Uom1 = new { Value = 1 },
                Uom2 = new { Value = 1 },
                Source = "FleetFuel",
            });

            string head = JsonConvert.SerializeObject(new {
                Notes = note,
                Location = locName,
            });

            var val1 = new System.Text.StringBuilder();
            val1.Append(
                $"INSERT INTO `inventory` (`uid`,`Date`,`Itemname`,`ItemBuyingPrice`,`ItemSellingPrice`,`Supplier`,`SupplierId`,`Qty`,`TotalPrice`,`BillNo`,`InvNo`,`InvId`,`DDate`,`SDate`,`Cess`,`Additional`,`Discount`,`ItemBuyingPricectn`,`ItemSellingPricectn`,`intersate`,`Tax`,`account`,`mfg`,`exp`,`mrp`,`itemDiscount`,`Ref`,`Notes`,`free`,`moredetails`,`Mode`) VALUES (");
            // Numbers go through N so they always use '.' as the decimal separator whatever the
            // server culture. Text values are escaped with MEs because this SQL is built inline,
            // not with parameters.
            val1.Append($"'{PelbeVanDb.MEs(uid)}','{on:yyyy-MM-dd} 00:00:00','{PelbeVanDb.MEs(name)}','{N(unitCost)}','{PelbeVanDb.MEs(unit.Length == 0 ? "0" : unit)}','Stock Adjustment','',");
            // Qty goes in negative to take litres out, while TotalPrice stays positive. InvNo =
            // doc and Mode 'StockAdjustment' are what RemoveStockDocAsync matches on, so they must
            // stay in step with it.
            val1.Append($"'{N(-qty)}','{N(amount)}','','{PelbeVanDb.MEs(doc)}','0','{on:yyyy-MM-dd}','0001-01-01','0','0','0',");
            val1.Append($"'0','0','','0','','0001-01-01','0001-01-01','0',");
            val1.Append($"'0','Stock Adjustment','{PelbeVanDb.MEs(note)}','0','{PelbeVanDb.MEs(details)}','StockAdjustment'); ");
            // The moredetails head is keyed by RefNo = doc. Without the header, only the inventory
            // row is written.
            if (withHeader)
                val1.Append($"INSERT INTO `moredetails` (`RefNo`, `Table`, `mode`, `MoreDetails`) VALUES ('{PelbeVanDb.MEs(doc)}', 'inventory', 'StockAdjustment', '{PelbeVanDb.MEs(head)}');");

            string sql = val1.ToString();
            return await PelbeVanDb.MySQLWorkAsync(sql, "", cs);
        }

        /// <summary>The item's cost as at a date: weighted average, else average purchase cost, else the item's own cost.</summary>
        internal static async Task<double> UnitCostAsync(string uid, DateTime on, string cs = "")
        {
            // This uses the same three-step cost chain as IssueAsync, but its result is rounded to
            // four decimals.
            var pos = await new LargeQueryModel().StockPositionsAtAsync(on.Date.AddDays(1));
            double unit = pos.TryGetValue(uid, out var bal) ? bal.Item2 : 0;
            if (unit <= 0)
                unit = PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(SUM(`TotalPrice`) / NULLIF(SUM(`Qty`), 0), 0) FROM `inventory` "
                    + "WHERE `uid` = @u AND `Qty` > 0 AND `TotalPrice` > 0 AND `Date` < @d;",
                    new() { ["@u"] = uid, ["@d"] = on.Date.AddDays(1) }, cs));
            if (unit <= 0)
                unit = PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
                    "SELECT COALESCE(NULLIF(`cost`, 0), `BuyingPrice`, 0) FROM `items` WHERE `UID` = @u LIMIT 1;",
                    new() { ["@u"] = uid }, cs));
            return Math.Round(unit, 4);
        }

        // Takes a stock doc's rows off the shelf again
        public static async Task RemoveStockDocAsync(string doc, string cs = "")
        {
            // A blank doc must NOT widen into every stock adjustment row
            if (string.IsNullOrWhiteSpace(doc)) return;
            await PelbeVanDb.MySQLWorkAsync(
                "DELETE FROM `inventory` WHERE `InvNo` = @d AND `Mode` = 'StockAdjustment'; "
                + "DELETE FROM `moredetails` WHERE `RefNo` = @d AND `Table` = 'inventory' AND `mode` = 'StockAdjustment';",
                new Dictionary<string, object?> { ["@d"] = doc },
                "", cs);
        }

        // ════════════ fuel analysis ════════════════════════════════════════

        /// <summary>
        /// Fills are the FULL TANK expense rows; the run between two is what the
        /// books say the vehicle drank. Judged against the vehicle's expected
        /// consumption.
        /// </summary>
        public static async Task<List<FuelRun>> AnalyseAsync(
            DateTime from, DateTime to, string vehicleId = "", bool report = true, string cs = "")
        {
            // Rows are read from 120 days before "from" so a run can open on an earlier fill. At
            // most 20000 rows are read.
            var s = await PelbeVanTransport.LoadSettingsAsync(cs);
            // A window just before "from" so a run can open on an earlier fill
            var rows = await PelbeVanTransportExpense.ListAsync(new PelbeVanTransportExpense.ExpenseFilter {
                From = from.Date.AddDays(-120), To = to.Date,
                VehicleId = vehicleId, Report = report, Limit = 20000,
            }, cs);
            var fills = rows.Where(r => r.Litres > 0).ToList();
            var vehicles = (await PelbeVanTransport.ListVehiclesAsync(true, cs))
                .ToDictionary(v => v.Id);

            var runs = new List<FuelRun>();
            foreach (var g in fills.GroupBy(f => f.VehicleId))
            {
                var vm = vehicles.TryGetValue(g.Key, out var vv) ? vv : null;
                // Rows on the same date are ordered by odometer, then hour meter, then ExpId, so
                // the pairing of fills is the same on every run.
                var list = g.OrderBy(f => f.Date).ThenBy(f => f.Odometer).ThenBy(f => f.HourMeter)
                    .ThenBy(f => f.ExpId, StringComparer.Ordinal).ToList();
                int open = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    // Part fills are skipped here but still counted: the run sums every row after
                    // the opening full fill, up to and including the closing one. For example,
                    // full at 0, 20 L part fill, then 40 L full at 2 gives Fills = 2 and Litres =
                    // 60. The opening fill's own litres belong to the run before it.
                    if (!list[i].FullTank) continue;
                    // Runs that close before "from" are not reported.
                    if (open >= 0 && list[i].Date.Date >= from.Date)
                    {
                        var a = list[open];
                        var b = list[i];
                        var run = new FuelRun {
                            VehicleId = g.Key, VehicleNo = b.VehicleNo.Length > 0 ? b.VehicleNo : (vm?.VehicleNo ?? g.Key),
                            FromDate = a.Date, ToDate = b.Date, FromExpId = a.ExpId, ToExpId = b.ExpId,
                            Fills = i - open,
                            Litres = Math.Round(list.Skip(open + 1).Take(i - open).Sum(f => f.Litres), 2),
                        };
                        // Distance counts only when the odometer moved forward. A missing or reset
                        // reading leaves Distance at 0 and the run falls to the hours basis.
                        if (a.Odometer > 0 && b.Odometer > a.Odometer)
                            run.Distance = Math.Round(b.Odometer - a.Odometer, 2);
                        // Trip hours are used only when there is neither a distance nor a usable
                        // hour meter. They cover trips after the opening fill's day, up to and
                        // including the closing fill's day.
                        if (a.HourMeter > 0 && b.HourMeter > a.HourMeter)
                            run.Hours = Math.Round(b.HourMeter - a.HourMeter, 2);
                        else if (run.Distance <= 0)
                            run.Hours = Math.Round(PelbeVanTransport.D(await PelbeVanDb.MySQLStringAsync(
                                "SELECT COALESCE(SUM(`working_hours`), 0) FROM `transport_trip` WHERE `vehicle_id` = @v "
                                + "AND `status` <> 'Cancelled' AND `trip_date` > @a AND `trip_date` <= @b;",
                                new() { ["@v"] = g.Key, ["@a"] = a.Date.Date, ["@b"] = b.Date.Date }, cs)), 2);
                        Judge(run, vm, s);
                        runs.Add(run);
                    }
                    // Every full fill becomes the new opening, even one dated before "from", so
                    // the first reported run can open inside the 120-day lead-in window.
                    open = i;
                }
            }
            return runs.OrderBy(r => r.VehicleNo, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.ToDate).ToList();
        }

        /// <summary>Distance basis when there is a distance (km / expected km-per-litre), else the hours basis (litres / expected litres-per-hour).</summary>
        public static void Judge(FuelRun run, TransportVehicle? v, TransportSettings s)
        {
            if (run.Litres <= 0) { run.Note = "No litres between the fills."; return; }
            // A tolerance of zero or less in settings falls back to 15%.
            double tol = s.FuelTolerancePct > 0 ? s.FuelTolerancePct : 15;
            double expectedLitres = 0;
            if (run.Distance > 0)
            {
                run.Basis = "distance";
                // Example: 600 km on 60 L gives Actual 10 km/L. With Expected 12 km/L,
                // expectedLitres is 50, ExcessLitres 10 and VariancePct 20.0, which is flagged
                // under the default 15% tolerance.
                run.Actual = Math.Round(run.Distance / run.Litres, 2);
                run.Expected = v?.ExpectedKmpl ?? 0;
                if (run.Expected > 0) expectedLitres = run.Distance / run.Expected;
            }
            else if (run.Hours > 0)
            {
                run.Basis = "hours";
                // Example: 60 L over 10 h gives 6 L/h. With Expected 5 L/h, expectedLitres is 50
                // and the variance is 20%.
                run.Actual = Math.Round(run.Litres / run.Hours, 2);
                run.Expected = v?.ExpectedLph ?? 0;
                if (run.Expected > 0) expectedLitres = run.Hours * run.Expected;
            }
            else { run.Note = "No odometer, hour meter or trip hours between the fills."; return; }
            if (expectedLitres <= 0) { run.Note = "No expected figure on the vehicle."; return; }

            run.ExcessLitres = Math.Round(run.Litres - expectedLitres, 2);
            run.VariancePct = Math.Round(run.ExcessLitres / expectedLitres * 100d, 1);
            // Only over-use is flagged: a negative variance, where less was used than expected,
            // never is.
            run.Flagged = run.VariancePct > tol;
            run.Note = run.Flagged ? $"{run.ExcessLitres:0.#} L more than expected: check for pilferage, leaks or a fault." : "";
        }
    }
}
