/*
 * Vehicle expenses are kept as rows of the 'expence' voucher table, with the vehicle-specific
 * extras stored under the "$.Transport" object of the row's moredetails JSON. SaveAsync checks the
 * input against category settings, period locks, meter readings, the vehicle and the trip. It then
 * rewrites the voucher under one expid with a delete followed by an insert. On the default
 * connection it moves the live ledger balances by taking the old lines out and putting the new
 * ones in. DisableAsync voids an expense by marking it rather than deleting it, ListAsync reads
 * expenses back through filters built on the JSON fields, and GetAsync is a one-row ListAsync. The
 * settlement SQL fragments set or clear SettlementNo, and a non-empty SettlementNo locks the
 * expense against editing and voiding.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs
{
    /// <summary>The per-expense extras a vehicle expense keeps in its voucher.</summary>
    public sealed class TransportExpenseInfo
    {
        /// <summary>
        /// These properties have the same names as the keys SaveAsync writes under the Transport
        /// JSON object.
        /// </summary>
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string TripNo { get; set; } = "";
        public string Category { get; set; } = "";
        public double Litres { get; set; }
        public double Odometer { get; set; }
        public string DriverId { get; set; } = "";
        public bool RecoverFromOwner { get; set; }
        /// <summary>
        /// Empty until an owner settlement marks the expense through MarkSettledSql; once filled,
        /// SaveAsync and DisableAsync refuse the expense.
        /// </summary>
        public string SettlementNo { get; set; } = "";
        public string Notes { get; set; } = "";
        /// <summary>Only on a litre-tracking line: the fill brought the tank to full.</summary>
        public bool FullTank { get; set; }
        public double HourMeter { get; set; }
        /// <summary>The own-stock issue doc this expense came from: "" for a normal expense.</summary>
        public string StockDoc { get; set; } = "";
    }

    /// <summary>Everything a vehicle expense entry carries.</summary>
    public sealed class TransportExpenseInput
    {
        /// <summary>
        /// Empty makes SaveAsync add a new expense and take a new number; a filled id makes it
        /// replace that expense.
        /// </summary>
        public string ExpId { get; set; } = "";
        public DateTime Date { get; set; } = DateTime.Today;
        public string VehicleId { get; set; } = "";
        public string TripNo { get; set; } = "";
        /// <summary>
        /// SaveAsync resolves this through the settings' FindCategory and overwrites it with the
        /// category's key, so any form FindCategory accepts is allowed on input.
        /// </summary>
        public string Category { get; set; } = "Fuel";
        /// <summary>
        /// SaveAsync resets this to 0 when the category does not track litres.
        /// </summary>
        public double Litres { get; set; }
        public double Odometer { get; set; }
        public string DriverId { get; set; } = "";
        /// <summary>
        /// Accepted only for a hired vehicle; ListAsync's RecoverableForOwner filter later picks
        /// these rows for settlement.
        /// </summary>
        public bool RecoverFromOwner { get; set; }

        /// <summary>Only on a litre-tracking line: the fill brought the tank to full.</summary>
        public bool FullTank { get; set; }
        /// <summary>The machine's hour meter reading.</summary>
        public double HourMeter { get; set; }
        /// <summary>
        /// When blank, the category's ledger from CategoryLedgerAsync is used; either way the id
        /// must be at most 10 characters.
        /// </summary>
        public string LedgerId { get; set; } = "";
        public string PaidFromId { get; set; } = "";
        /// <summary>
        /// When blank, SaveAsync looks up the name of the PaidFromId ledger.
        /// </summary>
        public string PaidFromName { get; set; } = "";
        public string BillNo { get; set; } = "";
        /// <summary>
        /// Must be above 0; it is stored rounded to 2 decimals.
        /// </summary>
        public double Amount { get; set; }
        /// <summary>
        /// Accepted from 0 to 100 inclusive and stored as invariant-culture text.
        /// </summary>
        public double TaxPct { get; set; }
        public string Notes { get; set; } = "";
        /// <summary>The own-stock issue doc behind this expense: "" for a normal expense.</summary>
        public string StockDoc { get; set; } = "";
    }

    /// <summary>One vehicle expense as read from the 'expence' table.</summary>
    public sealed class TransportExpenseRow
    {
        public string ExpId { get; set; } = "";
        public DateTime Date { get; set; }
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public string TripNo { get; set; } = "";
        public string Category { get; set; } = "";
        public string CategoryName { get; set; } = "";
        /// <summary>
        /// Example: CategoryName "Fuel", Litres 42.5, FullTank true and an empty StockDoc give
        /// "Fuel · 42.5 L · full"; with an empty CategoryName the raw Category key is shown
        /// instead.
        /// </summary>
        public string CategoryText => (CategoryName.Length > 0 ? CategoryName : Category) +
                                      (Litres > 0 ? $" · {Litres:0.##} L" : "") +
                                      (FullTank ? " · full" : "") +
                                      (FromOwnStock ? " · own stock" : "");
        public string LedgerId { get; set; } = "";        // payee column, an expense ledger
        public double Litres { get; set; }
        public double Odometer { get; set; }
        public string DriverId { get; set; } = "";
        public bool RecoverFromOwner { get; set; }
        public string SettlementNo { get; set; } = "";    // recovered in this owner settlement: protected
        public string Notes { get; set; } = "";
        public double Amount { get; set; }
        public double TaxPct { get; set; }
        public string PaidFromId { get; set; } = "";      // `account`
        public string PaidFromName { get; set; } = "";    // `acoountref`
        public string BillNo { get; set; } = "";          // RefNo
        public string StockDoc { get; set; } = "";
        /// <summary>
        /// An own-stock expense cannot change its StockDoc on edit, and voiding it also removes
        /// that stock doc.
        /// </summary>
        public bool FromOwnStock => StockDoc.Length > 0;
        public bool IsDisabled { get; set; }
        public bool FullTank { get; set; }
        public double HourMeter { get; set; }

        /// <summary>The date as the grid shows it.</summary>
        public string DateText => Date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        /// <summary>
        /// Checked by SaveAsync and DisableAsync, which refuse a settled expense until its
        /// settlement is cancelled.
        /// </summary>
        public bool IsLocked => SettlementNo.Length > 0;
    }

    /// <summary>
    /// Expenses entered straight against a firm vehicle, kept as 'expence' vouchers with their extras
    /// in the voucher's JSON details.
    /// </summary>
    public static class PelbeVanTransportExpense
    {
        /// <summary>The JSON path this feature keeps its per-expense extras under.</summary>
        public const string Path = "$.Transport";

        /// <summary>
        /// A voucher counts as a vehicle expense only when its Transport.VehicleId is non-empty;
        /// COALESCE turns a missing key or NULL JSON into '' so such rows drop out. Example: alias
        /// "e" gives COALESCE(e.`moredetails`-&gt;&gt;'$.Transport.VehicleId','') &lt;&gt; ''.
        /// </summary>
        public static string IsVehicleSql(string alias) => $"COALESCE({alias}.`moredetails`->>'{Path}.VehicleId','') <> ''";

        /// <summary>Not voided: the 'expence' table hides a removed expense with <c>$.Status = 'disable'</c>.</summary>
        public static string ActiveSql(string alias) => $"COALESCE({alias}.`moredetails`->>'$.Status','') <> 'disable'";

        /// <summary>
        /// Reads one Transport key as unquoted text, or '' when it is absent; JSON booleans come
        /// back as the text 'true' or 'false', which is why ListAsync compares them to 'true'.
        /// </summary>
        public static string Field(string alias, string name) => $"COALESCE({alias}.`moredetails`->>'{Path}.{name}','')";

        /// <summary>
        /// Used to read the summed amount column, which is not parsed through the text route of
        /// dbl.
        /// </summary>
        private static double D(object? v) => PelbeVanTransport.D(v);

        // --------------------------------------------------------------- add / edit / remove

        /// <summary>
        /// Saves one vehicle expense as an 'expence' voucher. Empty <see cref="TransportExpenseInput.ExpId"/>
        /// adds; a filled one replaces that expense, as long as it is neither settled nor in a locked period.
        /// </summary>
        public static async Task<(string Error, string ExpId)> SaveAsync(TransportExpenseInput x, string userId,
            IPelbeVanTransportNumbers numbers, string cs = "")
        {
            // Runs before any check, so the later lookups against the transport tables have their
            // tables.
            await PelbeVanTransport.EnsureTablesAsync(cs);
            // The checks run in order and the first failure is returned with an empty ExpId;
            // nothing is written before they all pass.
            if (string.IsNullOrWhiteSpace(x.VehicleId)) return ("Pick the vehicle.", "");
            if (x.Amount <= 0) return ("Enter the amount.", "");
            if (x.TaxPct < 0 || x.TaxPct > 100) return ("The tax % is not valid.", "");
            // Zero is allowed for each reading; only negatives are refused.
            if (x.Litres < 0 || x.Odometer < 0 || x.HourMeter < 0) return ("Litres, odometer and hour meter cannot be negative.", "");
            if (string.IsNullOrWhiteSpace(x.PaidFromId)) return ("Pick what it was paid from (cash, bank or a supplier).", "");

            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
            var cat = settings.FindCategory(x.Category);
            if (cat == null) return ("Pick the category.", "");
            // A hidden category is refused only when adding, so an existing expense under a
            // category that was hidden later can still be edited.
            if (cat.Hidden && string.IsNullOrWhiteSpace(x.ExpId))
                return ("The category \"" + cat.Name + "\" is hidden: show it again in Manage categories to use it.", "");
            // From here on x.Category holds the canonical key, which CategoryLedgerAsync and the
            // JSON both use.
            x.Category = cat.Key;
            // This keeps litres out of both the description and the stored extras for categories
            // that do not track fuel.
            if (!cat.TracksLitres) x.Litres = 0;

            // The new date must fall in an open period; on an edit the old date is checked as
            // well, so an expense can neither leave nor enter a locked period.
            string period = await PelbeVanTransport.PeriodLockErrorAsync(x.Date, "expense", cs);
            if (period.Length > 0) return (period, "");
            // The odometer is checked against the settings' distance unit first; the hour meter is
            // checked in "h" only when the odometer passes, so at most one meter error is
            // returned.
            string meter = await PelbeVanTransport.MeterReadingErrorAsync(x.VehicleId, false, x.Date, default, x.Odometer, x.Odometer, "", true, settings.DistanceUnit, cs);
            if (meter.Length == 0)
                meter = await PelbeVanTransport.MeterReadingErrorAsync(x.VehicleId, true, x.Date, default, x.HourMeter, x.HourMeter, "", true, "h", cs);
            if (meter.Length > 0) return (meter, "");

            var v = await PelbeVanTransport.GetVehicleAsync(x.VehicleId, cs);
            if (v == null) return ("The vehicle was not found.", "");
            if (x.RecoverFromOwner && !v.IsHired) return ("Only a hired vehicle's expenses can be recovered from its owner.", "");

            var p = new Dictionary<string, object?>();
            // A trip number is optional, but when given it must belong to this same vehicle; the
            // lookup returns "1" only on a match.
            if (!string.IsNullOrWhiteSpace(x.TripNo))
            {
                p["@t"] = x.TripNo;
                p["@v"] = x.VehicleId;
                if (await PelbeVanDb.MySQLStringAsync("SELECT 1 FROM `transport_trip` WHERE `trip_no` = @t AND `vehicle_id` = @v LIMIT 1;", p, cs) != "1")
                    return ($"Trip {x.TripNo} is not a trip of {v.VehicleNo}.", "");
            }

            bool isEdit = !string.IsNullOrWhiteSpace(x.ExpId);
            TransportExpenseRow? old = null;
            if (isEdit)
            {
                old = await GetAsync(x.ExpId, cs);
                // A voided expense is reported as not found, so it cannot be brought back by
                // saving over it.
                if (old == null || old.IsDisabled) return ("Expense " + x.ExpId + " was not found.", "");
                if (old.IsLocked) return ($"Expense {x.ExpId} was recovered in owner settlement {old.SettlementNo}: cancel that settlement first.", "");
                // The linked stock document of an own-stock expense must stay the same; changing
                // or clearing it is refused.
                if (old.FromOwnStock && x.StockDoc != old.StockDoc)
                    return ("Expense " + x.ExpId + " was issued from the own diesel stock: remove it and issue again.", "");
                period = await PelbeVanTransport.PeriodLockErrorAsync(old.Date, "expense", cs);
                if (period.Length > 0) return (period, "");
            }

            string ledger = string.IsNullOrWhiteSpace(x.LedgerId)
                ? await PelbeVanTransport.CategoryLedgerAsync(x.Category, numbers, cs)
                : x.LedgerId.Trim();
            // The ledger id goes into the voucher's Payee column, which holds at most 10
            // characters.
            if (ledger.Length > 10) return ("The expense ledger id \"" + ledger + "\" is longer than the voucher can hold (10).", "");
            string ledgerName = await PelbeVanBooks.LedgerNameAsync(ledger, cs);
            if (ledgerName.Length == 0) return ("The expense ledger was not found.", "");
            string paidName = string.IsNullOrWhiteSpace(x.PaidFromName) ? await PelbeVanBooks.LedgerNameAsync(x.PaidFromId, cs) : x.PaidFromName;
            // A new number is drawn only after the checks above have passed; an edit keeps its
            // trimmed id.
            string expid = isEdit ? x.ExpId.Trim() : await numbers.NextExpenseNoAsync();
            if (string.IsNullOrWhiteSpace(expid)) return ("No expense number could be taken.", "");

            // Example: vehicle "KA01", category "Fuel", 40 litres, trip "T5" and no notes give
            // "KA01 · Fuel 40 L · T5", cut to 250 characters.
            string desc = PelbeVanTransport.Cut(v.VehicleNo + " · " + cat.Name + (x.Litres > 0 ? $" {x.Litres:0.##} L" : "") +
                (string.IsNullOrWhiteSpace(x.TripNo) ? "" : " · " + x.TripNo) +
                (string.IsNullOrWhiteSpace(x.Notes) ? "" : " · " + x.Notes.Trim()), 250);
            // SettlementNo is always written empty, because a settled expense never reaches this
            // point; settlement later sets it through MarkSettledSql.
            var md = new JObject
            {
                ["centres"] = v.CostCentreId,
                ["Description"] = desc,
                ["Transport"] = new JObject
                {
                    ["VehicleId"] = v.Id, ["VehicleNo"] = v.VehicleNo,
                    ["TripNo"] = (x.TripNo ?? "").Trim(),
                    ["Category"] = x.Category,                      // the canonical key, even if the caller passed a custom category's name
                    ["Litres"] = x.Litres, ["Odometer"] = x.Odometer,
                    ["DriverId"] = (x.DriverId ?? "").Trim(),
                    ["RecoverFromOwner"] = x.RecoverFromOwner,
                    ["SettlementNo"] = "",
                    ["Notes"] = PelbeVanTransport.Cut(x.Notes, 300),
                    ["FullTank"] = (cat.TracksLitres && x.FullTank),
                    ["HourMeter"] = x.HourMeter,
                    ["StockDoc"] = x.StockDoc ?? ""
                }
            };
            // The bill number is also copied into the JSON when given, besides the RefNo column.
            if (!string.IsNullOrWhiteSpace(x.BillNo)) md["BillNo"] = x.BillNo.Trim();

            // On the default connection the live ledger balances follow the voucher's lines.
            List<PelbeVanAccountBalanceHelper.AccTranLineMeta>? oldLines = isEdit && string.IsNullOrEmpty(cs)
                ? await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(expid)
                : null;

            // Text values are cut to their column widths (45, 250, 10), and the tax goes in as
            // invariant text so its decimal point is always '.'.
            p = new Dictionary<string, object?>
            {
                ["@exp"] = expid, ["@d"] = x.Date.Date,
                ["@pn"] = PelbeVanTransport.Cut(ledgerName, 45),
                ["@amt"] = Math.Round(x.Amount, 2),
                ["@ref"] = PelbeVanTransport.Cut(x.BillNo, 45),
                ["@pref"] = PelbeVanTransport.Cut(desc, 250),
                ["@payee"] = ledger,
                ["@acc"] = x.PaidFromId.Trim(),
                ["@accref"] = PelbeVanTransport.Cut(paidName, 45),
                ["@tax"] = x.TaxPct.ToString(CultureInfo.InvariantCulture),
                ["@md"] = PelbeVanTransport.Cut(userId, 10),
                ["@more"] = md.ToString(Formatting.None)
            };
            // Delete and insert run as one batch under the same expid, so an edit replaces the old
            // row; on an add the delete matches nothing. If the batch fails, the balances are left
            // untouched.
            if (!await PelbeVanDb.MySQLWorkAsync("DELETE FROM `expence` WHERE `expid` = @exp; " +
                $"INSERT INTO `expence` (`Date`,`PayeeName`,`Amount`,`RefNo`,`PayeeRef`,`Payee`,`locaction`,`account`,`acoountref`,`expid`,`tax`,`taxref`,`Expence`,`md`,`moredetails`) VALUES " +
                $"(@d,@pn,@amt,@ref,@pref,@payee,'',@acc,@accref,@exp,@tax,'','',@md,@more);", p, "", cs))
                return ("The expense could not be saved.", "");
            // The balance update takes the old lines out (-1) and adds the freshly read new lines
            // (+1). An exception here is only shown as a debug message and the save still returns
            // success.
            if (string.IsNullOrEmpty(cs))
            {
                try
                {
                    if (oldLines != null) await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldLines, -1);
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(expid), 1);
                }
                catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "Vehicle expense balances"); }
            }
            await PelbeVanItemHelper.InsertUserLogs(expid, x.Amount, "Expense", "expence", "Vehicle Expense", isEdit);
            return ("", expid);
        }

        /// <summary>Voids an expense by marking it disabled and takes its lines back out of the ledger balances.</summary>
        public static async Task<string> DisableAsync(string expid, string cs = "")
        {
            // GetAsync includes disabled rows, so an already voided expense is caught here and
            // reported as not found.
            var row = await GetAsync(expid, cs);
            if (row == null || row.IsDisabled) return "Expense " + expid + " was not found.";
            if (row.IsLocked)
                return $"Expense {expid} was recovered in owner settlement {row.SettlementNo}: cancel that settlement first.";
            string period = await PelbeVanTransport.PeriodLockErrorAsync(row.Date, "expense", cs);
            if (period.Length > 0) return period;
            // The lines are read before the row is marked, so the same amounts can be taken back
            // out of the balances after the update.
            List<PelbeVanAccountBalanceHelper.AccTranLineMeta>? oldLines = string.IsNullOrEmpty(cs)
                ? await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(expid)
                : null;
            // COALESCE gives a NULL moredetails an empty object, so Status can still be set; the
            // row stays in the table and ListAsync hides it through ActiveSql.
            bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `expence` SET `moredetails` = JSON_SET(COALESCE(`moredetails`, '{}'), '$.Status', 'disable') WHERE `expid` = @e;",
                new Dictionary<string, object?> { ["@e"] = expid }, "", cs);
            if (!ok) return "The expense could not be removed.";
            if (oldLines != null) await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldLines, -1);
            // Voiding an own-stock expense also removes the stock document it was issued from.
            if (row.FromOwnStock) await PelbeVanTransportFuel.RemoveStockDocAsync(row.StockDoc, cs);
            await PelbeVanItemHelper.InsertUserLogs(expid, row.Amount, "Expense", "expence", "Delete");
            return "";
        }

        // --------------------------------------------------------------- settlements mark rows here

        /// <summary>Marks an expense as recovered in the owner settlement <c>@no</c>.</summary>
        internal static string MarkSettledSql(string expParam, bool onlyIfFree) =>
            "UPDATE `expence` SET `moredetails` = JSON_SET(`moredetails`, '$.Transport.SettlementNo', @no) WHERE `expid` = " + expParam +
            (onlyIfFree ? " AND " + Field("`expence`", "SettlementNo") + " = ''" : "") + "; ";

        internal const string UnmarkSettlementSql =
            "UPDATE `expence` SET `moredetails` = JSON_SET(`moredetails`, '$.Transport.SettlementNo', '') WHERE `moredetails`->>'$.Transport.SettlementNo' = @no; ";

        // ---------------------------------------------------------------- read

        /// <summary>One expense. It must be a vehicle expense: never another module's.</summary>
        public static async Task<TransportExpenseRow?> GetAsync(string expid, string cs = "")
        {
            // A blank id returns null without a query.
            if (string.IsNullOrWhiteSpace(expid)) return null;
            // AnyOutlet and IncludeDisabled let the row be found whatever its branch or status, so
            // callers check IsDisabled themselves. Because ListAsync always applies IsVehicleSql,
            // an expid belonging to another module returns null.
            return (await ListAsync(new ExpenseFilter
                       { ExpId = expid, AnyOutlet = true, IncludeDisabled = true, Limit = 1 }, cs)).FirstOrDefault();
        }

        /// <summary>
        /// All expenses against firm vehicles: one row per 'expence' voucher, newest first, every filter
        /// optional. Unless <c>AnyOutlet</c> is set, the listing is scoped to the user's branches.
        /// </summary>
        public static async Task<List<TransportExpenseRow>> ListAsync(ExpenseFilter f, string cs = "")
        {
            await PelbeVanTransport.EnsureTablesAsync(cs);
            var p = new Dictionary<string, object?>();
            var where = new StringBuilder(" WHERE " + IsVehicleSql("e"));
            // Both bounds compare whole dates and are inclusive.
            if (f.From.HasValue) { where.Append(" AND e.`Date` >= @f"); p["@f"] = f.From.Value.Date; }
            if (f.To.HasValue) { where.Append(" AND e.`Date` <= @t"); p["@t"] = f.To.Value.Date; }
            if (!string.IsNullOrWhiteSpace(f.VehicleId)) { where.Append($" AND {Field("e", "VehicleId")} = @v"); p["@v"] = f.VehicleId; }
            if (!string.IsNullOrWhiteSpace(f.Category))
            {
                // Fuel also matches rows kept under the 'Diesel' key.
                bool fuel = TransportExpenseCategory.Normalize(f.Category) == "Fuel";
                where.Append(fuel ? " AND " + Field("e", "Category") + " IN (@c, @c2)" : " AND " + Field("e", "Category") + " = @c");
                p["@c"] = TransportExpenseCategory.Normalize(f.Category);
                p["@c2"] = "Diesel";
            }
            if (!string.IsNullOrWhiteSpace(f.ExpId)) { where.Append(" AND e.`expid` = @x"); p["@x"] = f.ExpId; }
            // The owner's vehicles are matched by id, with both sides passed through
            // CollateUnicode so the two tables compare under one collation.
            if (!string.IsNullOrWhiteSpace(f.RecoverableForOwner))
            {
                // Still to be recovered and not yet settled, on vehicles of that owner.
                where.Append(
                    $" AND {Field("e", "RecoverFromOwner")} = 'true' AND {Field("e", "SettlementNo")} = ''" +
                    $" AND EXISTS (SELECT 1 FROM `transport_vehicle` v WHERE {PelbeVanDb.CollateUnicode("v.`id`")} = {PelbeVanDb.CollateUnicode(Field("e", "VehicleId"))}" +
                    " AND v.`owner_supplier_id` = @own)");
                p["@own"] = f.RecoverableForOwner;
            }
            // Voided rows are hidden unless IncludeDisabled is set.
            if (!f.IncludeDisabled) where.Append(" AND " + ActiveSql("e"));
            // Report chooses the report variant of the branch scope; AnyOutlet skips branch
            // scoping entirely.
            if (!f.AnyOutlet) where.Append(f.Report ? PelbeVanBranchScope.ReportAnd("e.`outlet_id`") : PelbeVanBranchScope.And("e.`outlet_id`"));
            // Example: a Limit of 0 becomes 1 and 50000 becomes 20000.
            p["@lim"] = Math.Clamp(f.Limit, 1, 20000);

            // Settings are read once per listing to turn category keys into display names.
            var settings = await PelbeVanTransport.LoadSettingsAsync(cs);
            // Rows are grouped by expid: Amount is summed, Date takes the earliest value, and
            // every other column takes MAX, so a voucher spread over several rows still yields one
            // expense. The result is ordered newest date first, then by descending expid.
            return await PelbeVanDb.MySQLSelectTAsync("SELECT e.`expid`, MIN(e.`Date`) AS d, SUM(e.`Amount`) AS amt, MAX(e.`tax`) AS tax, MAX(e.`account`) AS account, MAX(e.`acoountref`) AS accref, MAX(e.`RefNo`) AS refno, MAX(e.`Payee`) AS payee, MAX(e.`moredetails`->>'$.Status') AS st, " + $"MAX({Field("e", "VehicleId")}) AS vid, MAX({Field("e", "VehicleNo")}) AS vno, MAX({Field("e", "TripNo")}) AS trip, MAX({Field("e", "Category")}) AS cat, " + $"MAX({Field("e", "Litres")}) AS lit, MAX({Field("e", "Odometer")}) AS odo, MAX({Field("e", "DriverId")}) AS drv, " + $"MAX({Field("e", "RecoverFromOwner")}) AS rec, MAX({Field("e", "SettlementNo")}) AS sno, MAX({Field("e", "Notes")}) AS notes, " + $"MAX({Field("e", "FullTank")}) AS full, MAX({Field("e", "HourMeter")}) AS hmr, MAX({Field("e", "StockDoc")}) AS sdoc " + "FROM `expence` e" + where + " GROUP BY e.`expid` ORDER BY d DESC, e.`expid` DESC LIMIT @lim;",
                (MySqlDataReader r) => new TransportExpenseRow
                {
                    ExpId = PelbeVanDb.SafeStr(r, "expid"),
                    Date = Convert.ToDateTime(r["d"], CultureInfo.InvariantCulture),
                    VehicleId = PelbeVanDb.SafeStr(r, "vid"), VehicleNo = PelbeVanDb.SafeStr(r, "vno"),
                    TripNo = PelbeVanDb.SafeStr(r, "trip"),
                    Category = TransportExpenseCategory.Normalize(PelbeVanDb.SafeStr(r, "cat")),
                    CategoryName = settings.CategoryName(PelbeVanDb.SafeStr(r, "cat")),
                    LedgerId = PelbeVanDb.SafeStr(r, "payee"),
                    Litres = dbl(r, "lit"), Odometer = dbl(r, "odo"), DriverId = PelbeVanDb.SafeStr(r, "drv"),
                    RecoverFromOwner = PelbeVanDb.SafeStr(r, "rec") == "true", SettlementNo = PelbeVanDb.SafeStr(r, "sno"),
                    Notes = PelbeVanDb.SafeStr(r, "notes"),
                    Amount = Math.Round(D(r["amt"]), 2), TaxPct = dbl(r, "tax"),
                    PaidFromId = PelbeVanDb.SafeStr(r, "account"), PaidFromName = PelbeVanDb.SafeStr(r, "accref"),
                    BillNo = PelbeVanDb.SafeStr(r, "refno"),
                    IsDisabled = PelbeVanDb.SafeStr(r, "st") == "disable",
                    FullTank = PelbeVanDb.SafeStr(r, "full") == "true", HourMeter = dbl(r, "hmr"),
                    StockDoc = PelbeVanDb.SafeStr(r, "sdoc")
                },
                cs, p) ?? new List<TransportExpenseRow>();

            // Parses with the invariant culture and gives 0 for empty or unparsable text, for
            // example a missing key read back as ''.
            static double dbl(MySqlDataReader row, string c) => double.TryParse(PelbeVanDb.SafeStr(row, c), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
        }

        /// <summary>Filters of a vehicle-expense listing.</summary>
        public sealed class ExpenseFilter
        {
            public DateTime? From { get; set; }
            public DateTime? To { get; set; }
            public string VehicleId { get; set; } = "";
            public string Category { get; set; } = "";
            public string ExpId { get; set; } = "";
            public bool IncludeDisabled { get; set; }
            public bool AnyOutlet { get; set; }
            public bool Report { get; set; }
            /// <summary>
            /// ListAsync clamps this to between 1 and 20000.
            /// </summary>
            public int Limit { get; set; } = 1000;
            /// <summary>Only unsettled expenses to be recovered from this owner's vehicles.</summary>
            public string RecoverableForOwner { get; set; } = "";
        }
    }

    /// <summary>
    /// Carries one fuel run of a vehicle between the expenses FromExpId and ToExpId: the fill
    /// count, litres, distance and hours, the actual and expected figures with the excess litres
    /// and variance percentage, and a flag with a note.
    /// </summary>
    public sealed class FuelRun
    {
        public string VehicleId { get; set; } = "";
        public string VehicleNo { get; set; } = "";
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string FromExpId { get; set; } = "";
        public string ToExpId { get; set; } = "";
        public int Fills { get; set; }
        public double Litres { get; set; }
        public double Distance { get; set; }
        public double Hours { get; set; }
        public string Basis { get; set; } = "";
        public double Actual { get; set; }
        public double Expected { get; set; }
        public double ExcessLitres { get; set; }
        public double VariancePct { get; set; }
        public bool Flagged { get; set; }
        public string Note { get; set; } = "";
    }
}
