/*
 * Keeps the account_balance table, whose rows are looked up by account, cost centre and location,
 * in step with acctransaction and journal postings, so balances can be read without summing the
 * ledger. Posting code fetches the affected ledger lines as AccTranLineMeta values with the Fetch
 * methods. It passes them to the Apply methods with sign +1 after posting or −1 before removal,
 * and those methods group amounts per account and upsert additive deltas. Amounts whose effective
 * date is after today, and cheque amounts still held back, go to the forecast columns instead of
 * the stored ones. Each row carries a next_recheck_epoch, and ProcessDueForecastRechecksAsync
 * recomputes rows whose date has arrived, while full rebuilds recompute every account from the
 * ledger or reload totals from the trial balance.
 */
using MySqlConnector;
using ZendeRix.Helper;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    /// <summary>
    /// Per-account debit/credit totals for fast shortbalance / ledger headers.
    /// <para><c>debit_total</c> / <c>credit_total</c> hold the <b>stored</b> totals through today. Cheque rows that are still
    /// pending, or whose cheque date lies after today, are kept out of the stored totals.</para>
    /// <para><c>forecast_debit</c> / <c>forecast_credit</c> hold <b>future</b> totals (postings with an effective date after today
    /// plus the deferred cheque amounts).</para>
    /// <para>Must stay in step with ledger rows for that account + <c>CostCentre</c> + <c>LocationId</c>.</para>
    /// </summary>
    public static class PelbeVanAccountBalanceHelper
    {
        /// <summary>
        /// Current local time as an epoch string from PelbeVanHelper1.TimeToEpoch; it is written
        /// into last_updated, and into created_at by the seeding insert, so timestamps written here
        /// share one format.
        /// </summary>
        private static string EpochNow()
        {
            return PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString();
        }

        private const string AcctranLineSelectCols =
            "`AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
            "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus`";

        /// <summary>Effective ledger date: cheque uses <c>chqdate</c> when set, else row <c>date</c>.</summary>
        public static DateTime GetEffectiveLedgerDate(DateTime rowDate, DateTime? chqDate, string ccc)
        {
            // The label is compared case-insensitively, so 'cheque' or 'CHEQUE' also takes the
            // cheque path; any other or empty label uses the row date.
            if (!string.IsNullOrEmpty(ccc) && ccc.Equals("Cheque", StringComparison.OrdinalIgnoreCase))
            {
                // The cheque date only counts when its year is after 1900, so a default such as
                // DateTime.MinValue (year 1) falls back to the row date. For a cheque posted on
                // the 3rd with chqdate the 20th, the result is the 20th with the time removed.
                if (chqDate != null && chqDate.Value.Year > 1900)
                    return chqDate.Value.Date;
            }
            // The time of day is dropped so that comparisons against DateTime.Today treat every
            // posting on the same calendar day alike.
            return rowDate.Date;
        }

        /// <summary>
        /// Immutable snapshot of one ledger line, read from acctransaction or mapped from expence,
        /// holding just what is needed to decide which account gets which side and whether the
        /// amount is stored or forecast.
        /// </summary>
        public readonly struct AccTranLineMeta
        {
            /// <summary>
            /// Form for callers without a cheque status; it chains to the full constructor with a
            /// null status, which becomes an empty string.
            /// </summary>
            public AccTranLineMeta(string accountDr, string accountCr, double amount, DateTime rowDate,
                DateTime? chqDate, string ccc) : this(accountDr, accountCr, amount, rowDate, chqDate, ccc, null)
            {
            }

            public AccTranLineMeta(string accountDr, string accountCr, double amount, DateTime rowDate,
                DateTime? chqDate, string ccc, string cheqStatus)
            {
                AccountDr = accountDr;
                AccountCr = accountCr;
                Amount = amount;
                RowDate = rowDate;
                ChqDate = chqDate;
                // Null labels and statuses become empty strings, so the cheque checks in the Apply
                // methods never see null.
                Ccc = ccc ?? "";
                CheqStatus = cheqStatus ?? "";
            }

            public string AccountDr { get; }
            public string AccountCr { get; }
            public double Amount { get; }
            public DateTime RowDate { get; }
            public DateTime? ChqDate { get; }
            public string Ccc { get; }
            /// <summary>Cheque Status from moredetails JSON (for forecast logic).</summary>
            public string CheqStatus { get; }
        }

        /// <summary>
        /// Single-value row type for PelbeVanDb.MySQLSelectTAsync when one amount column is read.
        /// </summary>
        private sealed class CachedAmountRow
        {
            public CachedAmountRow(double amount) => Amount = amount;
            public double Amount { get; }
        }

        /// <summary>Set to <c>true</c> after the first successful seed so subsequent calls skip the DB round-trip.</summary>
        private static bool _virtualTaxIdsSeeded = false;

        /// <summary>
        /// Ensures <c>account_balance</c> rows exist for all virtual tax/duty IDs (<c>OPVAT&lt;rate&gt;</c>,
        /// <c>IPCGST&lt;rate&gt;</c>, etc.) derived from <c>sales_items</c> and <c>inventory</c> tax columns.
        /// Uses <c>INSERT IGNORE</c> so already-existing rows are never touched — safe to call every session start.
        /// </summary>
        public static async Task SeedVirtualTaxAccountIdsAsync(bool force = false)
        {
            // The static flag turns later calls into no-ops for the life of the process; force
            // bypasses it, as the trial-balance reset does after truncating the table.
            if (_virtualTaxIdsSeeded && !force) return;

            // A null rules object or tax type reads as empty, and the value is lowercased so 'VAT'
            // or 'Gst' still match; any value other than vat or gst seeds nothing.
            var taxType = (PelbevanPref._govRules?.TaxType ?? "").ToLower();
            string sql;

            if (taxType == "vat")
            {
                // Each branch of the UNION ALL yields a virtual ID with its earliest date: the ID
                // is OP or IP followed by the rate value, one per distinct nonzero rate. Sales
                // returns and purchase returns take the opposite prefix to their normal rows, and
                // disabled bills and references are left out.
                sql =
                    // Sales VAT — Sales / CreditSales virtual rows
                    "SELECT CONCAT('OPVAT',`Vat`) AS 'id', MIN(`Date`) AS 'd' FROM `sales_items` WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` != 'Return' GROUP BY `Vat` " +
                    "UNION ALL SELECT CONCAT('OPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` " +
                    // Sales Return VAT
                    "UNION ALL SELECT CONCAT('IPVAT',`Vat`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` = 'Return' GROUP BY `Vat` " +
                    "UNION ALL SELECT CONCAT('IPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` " +
                    // Purchase VAT — IPVAT<rate>
                    "UNION ALL SELECT CONCAT('IPVAT',`Tax`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('IPCESS',`Cess`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Cess` != 0 GROUP BY `Cess` " +
                    // Purchase Return VAT — OPVAT<rate>
                    "UNION ALL SELECT CONCAT('OPVAT',`Tax`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('OPCESS',`Cess`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Cess` != 0 GROUP BY `Cess`";
            }
            else if (taxType == "gst")
            {
                // Same shape as the VAT query, using the CGST, SGST and IGST columns for sales.
                // Purchases store one total Tax rate, so rows with a zero or null intersate flag
                // produce CGST and SGST IDs from Tax/2 (an 18 total gives IDs built from half of
                // it). Rows with a nonzero flag produce one IGST ID from the full rate.
                sql =
                    // Sales GST CGST/SGST/IGST — Sales / CreditSales virtual rows
                    "SELECT CONCAT('OPCGST',`CGST`) AS 'id', MIN(`Date`) AS 'd' FROM `sales_items` WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` != 'Return' GROUP BY `CGST` " +
                    "UNION ALL SELECT CONCAT('OPSGST',`SGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` != 'Return' GROUP BY `SGST` " +
                    "UNION ALL SELECT CONCAT('OPIGST',`IGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` != 'Return' GROUP BY `IGST` " +
                    "UNION ALL SELECT CONCAT('OPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` " +
                    // Sales Return GST
                    "UNION ALL SELECT CONCAT('IPCGST',`CGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` = 'Return' GROUP BY `CGST` " +
                    "UNION ALL SELECT CONCAT('IPSGST',`SGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` = 'Return' GROUP BY `SGST` " +
                    "UNION ALL SELECT CONCAT('IPIGST',`IGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` = 'Return' GROUP BY `IGST` " +
                    "UNION ALL SELECT CONCAT('IPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` " +
                    // Purchase GST: total rate split into CGST/SGST halves, or IGST when interstate
                    "UNION ALL SELECT CONCAT('IPCGST',`Tax`/2), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('IPSGST',`Tax`/2), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('IPIGST',`Tax`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('IPCESS',`Cess`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Cess` != 0 GROUP BY `Cess` " +
                    // Purchase Return GST — OPCGST/OPSGST/OPIGST
                    "UNION ALL SELECT CONCAT('OPCGST',`Tax`/2), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('OPSGST',`Tax`/2), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('OPIGST',`Tax`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` " +
                    "UNION ALL SELECT CONCAT('OPCESS',`Cess`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Cess` != 0 GROUP BY `Cess`";
            }
            else
            {
                // Marked done so later calls also skip the preference check; seeding after the tax
                // type changes needs force.
                _virtualTaxIdsSeeded = true; // no active tax type, nothing to seed
                return;
            }

            // The union is grouped again by ID, so a rate found in several sources yields one row
            // with its earliest date, falling back to NOW() only when every date is null. INSERT
            // IGNORE leaves existing rows, totals included, untouched, and new rows get blank cost
            // centre and location, the keys the read methods use by default.
            var ok = await PelbeVanDb.MySQLWorkAsync(
                "INSERT IGNORE INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, " +
                "`last_updated`, `created_at`) " +
                $"SELECT x.`id`, '', '', '{EpochNow()}', COALESCE(MIN(x.`d`), NOW()) FROM ({sql})x GROUP BY x.`id`;",
                "", "");
            // The flag is set only when the insert reports success, so a failed seed is tried
            // again on the next call.
            if (ok)
                _virtualTaxIdsSeeded = true;
        }

        /// <summary>
        /// Full refresh for all loaded accounts by summing every relevant <c>acctransaction</c> /
        /// <c>journal</c> row. Use sparingly (before/after imports).
        /// </summary>
        public static async Task RebuildAllAsync()
        {
            // Both lists are reloaded first because the IDs below come from
            // AccountsModel._allAccList._usersList; a null list yields no IDs and no recompute.
            await AccountsModel._allAccList.LoadAccSubGroup();
            await AccountsModel._allAccList.LoadAllAccounts();

            var ids = AccountsModel._allAccList._usersList?.Select(x => x.id).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList()
                      ?? new List<string>();
            // SuppressOutbox is held true only for the recompute and is reset in finally, so an
            // exception cannot leave it on; MarkAllDirtyAsync then runs once after every account
            // has been rewritten.
            GalnorioCreditHelper.SuppressOutbox = true;
            try
            {
                await RecomputeBalancesFromLedgerAsync(ids);
            }
            finally
            {
                GalnorioCreditHelper.SuppressOutbox = false;
            }
            await GalnorioCreditHelper.MarkAllDirtyAsync();
        }

        /// <summary>
        /// Rebuilds <c>account_balance</c> from <see cref="ZendeRix.Models.LargeQueryModel.LoadTrialBalanceData"/>, loaded once
        /// with stored totals and once with forecast totals. The table is cleared first; every loaded account gets a row,
        /// with zero debit/credit when the report has no entry for it. Virtual tax IDs are seeded afterwards.
        /// </summary>
        /// <returns><c>true</c> when both trial balance loads succeed; otherwise <c>false</c>.</returns>
        public static async Task<bool> ResetTotalAccountBalanceFromTrialBalanceAsync()
        {
            // Accounts are loaded before the report so the row loop below covers every known
            // account, including ones with no ledger activity.
            await AccountsModel._allAccList.LoadAccSubGroup();
            await AccountsModel._allAccList.LoadAllAccounts();

            var lqStored = new LargeQueryModel();
            // The last argument selects the load: false for stored totals, true for totals that
            // include forecast amounts. Both loads finish before the truncate, so a failed load
            // returns false with account_balance still intact.
            if (!await lqStored.LoadTrialBalanceData(DateTime.MinValue, DateTime.MaxValue, false, false, false))
            {
                return false;
            }
            var lqTotal = new LargeQueryModel();
            if (!await lqTotal.LoadTrialBalanceData(DateTime.MinValue, DateTime.MaxValue, false, false, true))
            {
                return false;
            }

            // From here the table is empty until the batches below are written; a balance read in
            // the meantime finds no row, which TryGetCachedBalanceAsync reports as null.
            await PelbeVanDb.MySQLWorkAsync("TRUNCATE TABLE `account_balance`;");

            // Report rows are indexed by AccID, dropping rows with a blank ID and keeping the
            // first row when an ID appears more than once.
            var storedByAccId = lqStored.WholeTrialBal
                .Where(x => !string.IsNullOrWhiteSpace(x.AccID))
                .GroupBy(x => x.AccID)
                .ToDictionary(g => g.Key, g => g.First());
            var totalByAccId = lqTotal.WholeTrialBal
                .Where(x => !string.IsNullOrWhiteSpace(x.AccID))
                .GroupBy(x => x.AccID)
                .ToDictionary(g => g.Key, g => g.First());

            // Rows are written only for accounts in the loaded list; report entries for IDs
            // outside it are not inserted.
            var userIds = AccountsModel._allAccList._usersList
                ?.Where(a => !string.IsNullOrWhiteSpace(a.id))
                .Select(a => a.id)
                .Distinct()
                .ToList() ?? new List<string>();
            // One timestamp is shared by every row written in this reset.
            var ts = EpochNow();
            // Rows go in batches of 250 to keep each INSERT bounded; with 600 accounts the loop
            // runs for i = 0, 250 and 500, and the last batch holds 100 rows.
            for (int i = 0; i < userIds.Count; i += 250)
            {
                var valueRows = new List<string>(250);
                foreach (var accId in userIds.Skip(i).Take(250))
                {
                    storedByAccId.TryGetValue(accId, out var s);
                    totalByAccId.TryGetValue(accId, out var t);
                    // The opening balance is folded into the debit side, and forecast columns hold
                    // only the difference between the two loads. With stored opening 100, Debit
                    // 50, Credit 30 and total opening 100, Debit 80, Credit 40, the row gets
                    // debit_total 150, credit_total 30, forecast_debit 30 and forecast_credit 10;
                    // a missing report entry gives zeros.
                    double sD = s != null ? s.opening + s.Debit : 0;
                    double sC = s != null ? s.Credit : 0;
                    double tD = t != null ? t.opening + t.Debit : 0;
                    double tC = t != null ? t.Credit : 0;
                    double fd = tD - sD;
                    double fc = tC - sC;
                    // Every row gets a blank cost centre and location and the next recheck
                    // epoch of the account, so ProcessDueForecastRechecksAsync picks it up when
                    // the earliest future date arrives.
                    var nextEpoch = await ComputeNextRecheckEpochStringAsync(accId);
                    // Numbers are formatted with invariant culture, so the decimal separator stays
                    // a dot whatever the machine locale; text values pass through PelbeVanDb.MEs.
                    valueRows.Add(
                        $"('{PelbeVanDb.MEs(accId)}', '', '', {sD.ToString(CultureInfo.InvariantCulture)}, {sC.ToString(CultureInfo.InvariantCulture)}, {fd.ToString(CultureInfo.InvariantCulture)}, {fc.ToString(CultureInfo.InvariantCulture)}, '{PelbeVanDb.MEs(nextEpoch)}', '{ts}')");
                }

                if (valueRows.Count > 0)
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        "INSERT INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`, `forecast_debit`, `forecast_credit`, `next_recheck_epoch`, `last_updated`) VALUES " +
                        string.Join(", ", valueRows) + ";");
                }
            }

            // Seeding is forced because the truncate removed the virtual tax rows while the static
            // flag may already be set; INSERT IGNORE keeps the rows just written. The return value
            // depends only on the two report loads.
            await SeedVirtualTaxAccountIdsAsync(force: true);
            await GalnorioCreditHelper.MarkAllDirtyAsync();

            return true;
        }

        /// <summary>
        /// Apply signed deltas to debit/credit totals for one account cost-centre + location row.
        /// Use sign=+1 when posting ledger lines, sign=-1 when removing them.
        /// Debit movements increase debit_total; credit movements increase credit_total.
        /// </summary>
        public static async Task ApplyBalanceDeltasAsync(string accId, double debit, double credit, double forecastDebit,
            double forecastCredit, string costCentre = "", string locId = "")
        {
            // Blank account IDs are ignored; null cost centre or location become empty strings,
            // matching the blank-keyed rows the other methods create.
            if (string.IsNullOrWhiteSpace(accId)) return;
            costCentre ??= "";
            locId ??= "";
            // A call with four zero deltas changes nothing, so it skips the round-trip, the dirty
            // mark and the recheck refresh.
            if (debit == 0 && credit == 0 && forecastDebit == 0 && forecastCredit == 0) return;
            // If any delta is NaN or infinite, the whole call is dropped, finite values included,
            // because adding such a value would spoil the stored totals for good.
            if (double.IsNaN(debit) || double.IsNaN(credit) || double.IsNaN(forecastDebit) || double.IsNaN(forecastCredit) ||
                double.IsInfinity(debit) || double.IsInfinity(credit) || double.IsInfinity(forecastDebit) || double.IsInfinity(forecastCredit))
                return;
            var ts = EpochNow();
            // A new row takes the deltas as its starting totals with an empty next_recheck_epoch,
            // while an existing row adds them: a debit delta of 25 turns a debit_total of 100 into
            // 125, and the matching removal with sign −1 passes −25, giving 100 again.
            // next_recheck_epoch is not touched on update.
            await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`, `forecast_debit`, `forecast_credit`, `next_recheck_epoch`, `last_updated`) VALUES (" +
                $"'{PelbeVanDb.MEs(accId)}', '{PelbeVanDb.MEs(costCentre)}', '{PelbeVanDb.MEs(locId)}', " +
                $"{debit.ToString(CultureInfo.InvariantCulture)}, {credit.ToString(CultureInfo.InvariantCulture)}, " +
                $"{forecastDebit.ToString(CultureInfo.InvariantCulture)}, {forecastCredit.ToString(CultureInfo.InvariantCulture)}, '', '{ts}') " +
                "ON DUPLICATE KEY UPDATE `debit_total` = `debit_total` + VALUES(`debit_total`), `credit_total` = `credit_total` + VALUES(`credit_total`), `forecast_debit` = `forecast_debit` + VALUES(`forecast_debit`), `forecast_credit` = `forecast_credit` + VALUES(`forecast_credit`), `last_updated` = VALUES(`last_updated`);",
                "", "");
            await GalnorioCreditHelper.MarkDirtyAsync(accId);
            // Only forecast changes can move the earliest future date, so the recheck epoch is
            // recomputed only then; that step updates an existing row and reads all of the
            // account's ledger rows.
            if (forecastDebit != 0 || forecastCredit != 0)
                await RefreshNextRecheckEpochForAccountAsync(accId, costCentre, locId);
        }

        /// <summary>Applies signed deltas for plain account/amount lines dated today.</summary>
        public static async Task ApplyAcctransactionLineDeltasAsync(
            IEnumerable<(string AccountDr, string AccountCr, double Amount)> lines,
            int sign,
            string costCentre = "",
            string locId = "")
        {
            // Each tuple becomes a line dated today with no cheque date and an empty label, so
            // none is handled as a cheque; the list is built before the call so the input is
            // enumerated once.
            if (lines == null) return;
            await ApplyAcctransactionLineMetaDeltasAsync(
                lines.Select(x => new AccTranLineMeta(x.AccountDr, x.AccountCr, x.Amount, DateTime.Today, null, "")).ToList(),
                sign,
                costCentre,
                locId);
        }

        /// <summary>
        /// Aggregates signed deltas per account from <c>acctransaction</c> lines and applies them.
        /// Cheque lines whose status is excluded are skipped; lines that count as forecast (by effective ledger date
        /// and cheque status) go to the forecast columns.
        /// </summary>
        public static async Task ApplyAcctransactionLineMetaDeltasAsync(
            IEnumerable<AccTranLineMeta> lines,
            int sign,
            string costCentre = "",
            string locId = "")
        {
            if (lines == null) return;
            // Today is read once, so every line in one call is judged against the same day even if
            // the call crosses midnight.
            var todayDate = DateTime.Today;
            // Ordinal comparison keeps IDs that differ only in case as separate accounts, and
            // ApplyBalanceDeltasAsync is called once per account rather than once per line.
            var agg = new Dictionary<string, (double debit, double credit, double forecastDebit, double forecastCredit)>(StringComparer.Ordinal);
            foreach (var line in lines)
            {
                // Zero, NaN and infinite amounts are skipped line by line, so one bad line does
                // not drop the others the way ApplyBalanceDeltasAsync would.
                if (line.Amount == 0 || double.IsNaN(line.Amount) || double.IsInfinity(line.Amount)) continue;
                var isCheque = !string.IsNullOrEmpty(line.Ccc) &&
                               string.Equals(line.Ccc, "Cheque", StringComparison.OrdinalIgnoreCase);
                // Cheque lines whose status ChequeStatusRules.IsExcluded marks are left out of
                // both stored and forecast totals; non-cheque lines never reach this check.
                if (isCheque && ChequeStatusRules.IsExcluded(line.CheqStatus)) continue;

                var effectiveDate = GetEffectiveLedgerDate(line.RowDate, line.ChqDate, line.Ccc);
                // IsForecastLine receives the effective date, so for a cheque it is the chqdate,
                // not the posting date, that is compared with today.
                var forecast = ChequeStatusRules.IsForecastLine(line.Ccc, line.CheqStatus, effectiveDate, todayDate);
                // The sign is applied once here: +1 when posting, −1 when reversing lines captured
                // before a disable.
                var v = sign * line.Amount;

                // This local function captures the current line's forecast flag and signed value,
                // adds to the account's running tuple, and writes the tuple back because it is a
                // value copy.
                void AddSide(string id, bool isDebitSide)
                {
                    if (string.IsNullOrWhiteSpace(id)) return;
                    if (!agg.TryGetValue(id, out var w)) w = (0, 0, 0, 0);
                    if (forecast)
                    {
                        if (isDebitSide) w.forecastDebit += v;
                        else w.forecastCredit += v;
                    }
                    else if (isDebitSide)
                    {
                        w.debit += v;
                    }
                    else
                    {
                        w.credit += v;
                    }

                    agg[id] = w;
                }

                // The account in AccountCr is added on the debit side and the account in AccountDr
                // on the credit side, the same mapping the deferred-cheque sum uses. For AccountDr
                // A, AccountCr B and Amount 100 at sign +1, B gains debit 100 and A gains credit
                // 100; an account named on both sides gets both.
                if (!string.IsNullOrWhiteSpace(line.AccountCr)) AddSide(line.AccountCr, true);
                if (!string.IsNullOrWhiteSpace(line.AccountDr)) AddSide(line.AccountDr, false);
            }

            if (agg.Count == 0) return;
            foreach (var kv in agg)
            {
                var (d, c, fd, fc) = kv.Value;
                // Accounts whose lines cancel out, such as +100 and −100 in the same batch, are
                // not written at all.
                if (d != 0 || c != 0 || fd != 0 || fc != 0)
                    await ApplyBalanceDeltasAsync(kv.Key, d, c, fd, fc, costCentre, locId);
            }
        }

        public static async Task<double> FetchSalesInvoiceGrandTotalAsync(string invoiceNo)
        {
            // A blank number returns 0 without a query; COALESCE also gives 0 when no active row
            // matches.
            if (string.IsNullOrWhiteSpace(invoiceNo)) return 0;
            return ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                $"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceNo)}' AND `BillStatus`!='Disable';"));
        }

        public static async Task<double> FetchInventoryPurchaseTotalAsync(string invNo)
        {
            // Sums TotalPrice over every inventory row with this InvNo, whatever its status; it
            // returns 0 when none match or the number is blank.
            if (string.IsNullOrWhiteSpace(invNo)) return 0;
            return ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                $"SELECT COALESCE(SUM(`TotalPrice`),0) FROM `inventory` WHERE `InvNo`='{PelbeVanDb.MEs(invNo)}';"));
        }

        public static Task<List<AccTranLineMeta>> FetchInvoiceAcctransactionLinesAsync(string invoiceNo, string accType,
            string pelbevanRef)
        {
            // Lines match when PelbevanRef is the given value or 'wallet' and Type is the given
            // one or 'Roundoff', so wallet and round-off lines are captured with the invoice;
            // disabled and opening rows are left out. The placeholders are filled in order:
            // reference, PelbevanRef, Type.
            const string sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` " +
                "WHERE `Reference` = '{0}' AND `PelbevanRef` IN ('{1}','wallet') AND `Type` IN ('{2}','Roundoff') AND `PelbevanRef` NOT IN ('Disable','Opening');";
            return FetchAcctransactionLineMetaInnerAsync(string.Format(sql, PelbeVanDb.MEs(invoiceNo), PelbeVanDb.MEs(pelbevanRef), PelbeVanDb.MEs(accType)));
        }

        public static Task<List<AccTranLineMeta>> FetchPurchaseAcctransactionLinesAsync(string inventoryRef,
            bool isPurchaseReturn)
        {
            // The return flag selects which PelbevanRef is matched.
            var pelbevanRef = isPurchaseReturn ? "PurchaseReturn" : "Inventory";
            // Type is fixed to Purchase and PelbevanRef to the chosen mode, so only that mode's
            // rows come back.
            const string sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` " +
                "WHERE `Reference` = '{0}' AND `Type` = 'Purchase' AND `PelbevanRef` = '{1}' AND `PelbevanRef` NOT IN ('Disable','Opening');";
            return FetchAcctransactionLineMetaInnerAsync(string.Format(sql, PelbeVanDb.MEs(inventoryRef), PelbeVanDb.MEs(pelbevanRef)));
        }

        /// <summary>All purchase acctransaction rows for an InvNo (both Inventory and PurchaseReturn mode).</summary>
        public static Task<List<AccTranLineMeta>> FetchAllPurchaseAcctransactionLinesAsync(string inventoryRef)
        {
            // Without the PelbevanRef match, inventory and purchase-return rows for one reference
            // come back together.
            const string sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` " +
                "WHERE `Reference` = '{0}' AND `Type` = 'Purchase' AND `PelbevanRef` NOT IN ('Disable','Opening');";
            return FetchAcctransactionLineMetaInnerAsync(string.Format(sql, PelbeVanDb.MEs(inventoryRef)));
        }

        /// <summary>
        /// Sales invoice / order lines of the invoice or order types (plus round-off) for a reference,
        /// read before the invoice is disabled so their balance delta can be reversed.
        /// </summary>
        public static Task<List<AccTranLineMeta>> FetchAcctransactionLinesBeforeInvoiceDisableAsync(
            string reference, bool ordersTable)
        {
            // The type list is a fixed literal: order rows use 'orders' and 'Order', invoice rows
            // 'Invoice' and 'ReturnInvoice', and both include 'Roundoff'.
            var types = ordersTable ? "'orders','Order','Roundoff'" : "'Invoice','ReturnInvoice','Roundoff'";
            var sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` " +
                "WHERE `Reference` = '" + PelbeVanDb.MEs(reference) + "' AND `Type` IN (" + types +
                ") AND `PelbevanRef` NOT IN ('Disable','Opening');";
            return FetchAcctransactionLineMetaInnerAsync(sql);
        }

        public static Task<List<AccTranLineMeta>> FetchAcctransactionLineByIdAsync(string id)
        {
            // A blank ID returns an empty list without a query; otherwise at most one row is read.
            if (string.IsNullOrWhiteSpace(id)) return Task.FromResult(new List<AccTranLineMeta>());
            const string sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` WHERE `id` = '{0}' LIMIT 1;";
            return FetchAcctransactionLineMetaInnerAsync(string.Format(sql, PelbeVanDb.MEs(id)));
        }

        /// <summary>
        /// Rows for a reference with an exact <c>Type</c>, excluding disabled and opening rows.
        /// Callers capture these before a disable step so the balance can be reversed and reapplied.
        /// </summary>
        public static Task<List<AccTranLineMeta>> FetchAcctransactionLinesByReferenceAndTypeAsync(string reference,
            string typeEquals)
        {
            // Type must match exactly; unlike the invoice fetch, no Roundoff or wallet rows are
            // added.
            var sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` " +
                "WHERE `Reference` = '" + PelbeVanDb.MEs(reference) + "' AND `Type` = '" + PelbeVanDb.MEs(typeEquals) +
                "' AND `PelbevanRef` NOT IN ('Disable','Opening');";
            return FetchAcctransactionLineMetaInnerAsync(sql);
        }

        public static Task<List<AccTranLineMeta>> FetchExpenseLinesByExpIdAsync(string expId)
        {
            // An empty or '0' expense ID yields an empty list without a query; a whitespace-only
            // ID is still queried.
            if (string.IsNullOrEmpty(expId) || expId == "0") return Task.FromResult(new List<AccTranLineMeta>());
            // Expense rows are read by position through the acctransaction reader: account fills
            // the AccountDr slot and Payee the AccountCr slot, with a NULL cheque date and an
            // empty label, so they are never cheques. With only six columns, CheqStatus stays
            // empty; rows whose moredetails Status is 'disable' are excluded.
            var sql =
                "SELECT `account`, `Payee`, `Amount`, `Date`, NULL, '' FROM `expence` WHERE `expid` = '" +
                PelbeVanDb.MEs(expId) + "' AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Status')), '') != 'disable';";
            return FetchAcctransactionLineMetaInnerAsync(sql);
        }

        /// <summary>
        /// All acctransaction children of a receipt voucher for one date + entry number.
        /// AccountMode = Credit for customer receipts, Debit for supplier receipts.
        /// <paramref name="referenceInClause"/> = e.g. <c>'AR4150','AR4151'</c>.
        /// </summary>
        public static Task<List<AccTranLineMeta>> FetchAcctransactionReceiptVoucherAsync(string dateYmd, string entryno,
            string accountMode, string referenceInClause)
        {
            // Only a blank reference list short-circuits; the date, entry number and mode are used
            // as given.
            if (string.IsNullOrWhiteSpace(referenceInClause))
                return Task.FromResult(new List<AccTranLineMeta>());
            // referenceInClause goes into the SQL verbatim, so it must already be a
            // comma-separated list of quoted values; the other values pass through PelbeVanDb.MEs.
            var sql =
                "SELECT `AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus` FROM `acctransaction` WHERE `date` = '" +
                PelbeVanDb.MEs(dateYmd) + "' AND `entryno` = '" + PelbeVanDb.MEs(entryno) + "' AND `Type` = '" +
                PelbeVanDb.MEs(accountMode) + "' AND `Reference` IN (" + referenceInClause +
                ") AND `PelbevanRef` NOT IN ('Disable','Opening');";
            return FetchAcctransactionLineMetaInnerAsync(sql);
        }

        /// <summary>Active journal rows (debit/credit/date per account) for one <c>jvno</c>.</summary>
        public static async Task<List<(string ParticulerId, double Debit, double Credit, DateTime Date)>>
            FetchJournalLinesByJvnoAsync(string jvno)
        {
            // A blank voucher number returns an empty list without a query.
            if (string.IsNullOrWhiteSpace(jvno))
                return new List<(string, double, double, DateTime)>();
            // Rows with no status in moredetails count as active; only an explicit 'disable'
            // excludes a row.
            const string sql =
                "SELECT `ParticulerId`, `Debit`, `Credit`, `Date` FROM `journal` WHERE `jvno` = '{0}' " +
                "AND COALESCE(`moredetails`->>'$.status','active') != 'disable';";
            var q = string.Format(sql, PelbeVanDb.MEs(jvno));
            var list = new List<(string, double, double, DateTime)>();
            // Null account IDs become empty strings, null amounts 0 and a null date today, so such
            // rows count toward today's stored totals when applied.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                q,
                r => (r.IsDBNull(0) ? "" : r.GetString(0),
                    r.IsDBNull(1) ? 0.0 : r.GetDouble(1),
                    r.IsDBNull(2) ? 0.0 : r.GetDouble(2),
                    r.IsDBNull(3) ? DateTime.Today : r.GetDateTime(3))))
            {
                list.Add(r);
            }

            return list;
        }

        /// <summary>Applies signed journal debit/credit deltas dated today.</summary>
        public static async Task ApplyJournalLedgerDeltasAsync(
            IEnumerable<(string ParticulerId, double Debit, double Credit)> rows,
            int sign,
            string costCentre = "",
            string locId = "")
        {
            if (rows == null) return;
            // Every row is given today's date, and today is never after today, so all deltas go to
            // the stored debit and credit columns.
            await ApplyJournalLedgerMetaDeltasAsync(
                rows.Select(r => (r.ParticulerId, r.Debit, r.Credit, DateTime.Today)),
                sign,
                costCentre,
                locId);
        }

        /// <summary>Applies signed journal debit/credit deltas per account; rows dated after today go to the forecast columns.</summary>
        public static async Task ApplyJournalLedgerMetaDeltasAsync(
            IEnumerable<(string ParticulerId, double Debit, double Credit, DateTime RowDate)> rows,
            int sign,
            string costCentre = "",
            string locId = "")
        {
            if (rows == null) return;
            // A journal row names one account with its own Debit and Credit, and these go straight
            // to that account's debit and credit sides, with no swap as in acctransaction lines.
            var agg = new Dictionary<string, (double debit, double credit, double forecastDebit, double forecastCredit)>(StringComparer.Ordinal);
            foreach (var r in rows)
            {
                var accId = r.ParticulerId;
                var dr = r.Debit;
                var cr = r.Credit;
                var rowDate = r.RowDate;
                if (string.IsNullOrWhiteSpace(accId)) continue;
                // A row is skipped only when both signed parts are zero; Debit 40, Credit 0 at
                // sign −1 still adds −40 to debit only.
                var debitPart = sign * dr;
                var creditPart = sign * cr;
                if (debitPart == 0 && creditPart == 0) continue;
                // Only the date part is compared, so a row dated later today is stored while one
                // dated tomorrow goes to forecast; DateTime.Today is read per row.
                var isFutureDated = rowDate.Date > DateTime.Today;
                if (!agg.TryGetValue(accId, out var w)) w = (0, 0, 0, 0);
                if (isFutureDated)
                {
                    w.forecastDebit += debitPart;
                    w.forecastCredit += creditPart;
                }
                else
                {
                    w.debit += debitPart;
                    w.credit += creditPart;
                }

                agg[accId] = w;
            }

            if (agg.Count == 0) return;
            foreach (var kv in agg)
            {
                var (d, c, fd, fc) = kv.Value;
                // Accounts that net to zero in all four columns are not written.
                if (d != 0 || c != 0 || fd != 0 || fc != 0)
                    await ApplyBalanceDeltasAsync(kv.Key, d, c, fd, fc, costCentre, locId);
            }
        }

        /// <summary>
        /// Shared reader for the acctransaction fetches: queries must return AccountDr, AccountCr,
        /// Amount, date, chqdate and ccc in that order, with an optional seventh CheqStatus column.
        /// </summary>
        private static async Task<List<AccTranLineMeta>> FetchAcctransactionLineMetaInnerAsync(string sql)
        {
            var list = new List<AccTranLineMeta>();
            await foreach (var (dr, cr, amt, rowDate, chqDate, ccc, cheqSt) in PelbeVanDb.MySQLStreamAsync(
                               sql,
                               r =>
                               {
                                   DateTime? cheq = r.IsDBNull(4) ? null : r.GetDateTime(4);
                                   var cStr = "";
                                   // The field-count check lets six-column queries, such as the
                                   // expense one, reuse this reader with an empty status.
                                   if (r.FieldCount > 6 && !r.IsDBNull(6)) cStr = r.GetString(6) ?? "";
                                   // Null text becomes empty, a null amount 0 and a null row date
                                   // today, so a line without a date is judged as dated today.
                                   return (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
                                       r.IsDBNull(2) ? 0.0 : r.GetDouble(2),
                                       r.IsDBNull(3) ? DateTime.Today : r.GetDateTime(3), cheq,
                                       r.IsDBNull(5) ? "" : r.GetString(5), cStr)
                                       ;
                               }))
            {
                list.Add(new AccTranLineMeta(dr, cr, amt, rowDate, chqDate, ccc, cheqSt));
            }

            return list;
        }

        /// <summary>
        /// Unlike ApplyBalanceDeltasAsync, this writes absolute values: an existing row has its
        /// four totals and next_recheck_epoch replaced rather than added to. It is called only from
        /// the single-account recompute, with totals taken from the full ledger.
        /// </summary>
        private static async Task UpsertBalanceRowFullAsync(string accId, double currentDebit, double currentCredit, double forecastDebit, double forecastCredit, string nextRecheckEpoch, string costCentre, string locId)
        {
            if (string.IsNullOrWhiteSpace(accId)) return;
            costCentre ??= "";
            locId ??= "";
            var ts = EpochNow();
            // A null epoch is stored as empty, which ProcessDueForecastRechecksAsync treats as
            // nothing due.
            nextRecheckEpoch ??= "";
            var ok = await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`, `forecast_debit`, `forecast_credit`, `next_recheck_epoch`, `last_updated`) VALUES (" +
                $"'{PelbeVanDb.MEs(accId)}', '{PelbeVanDb.MEs(costCentre)}', '{PelbeVanDb.MEs(locId)}', " +
                $"{currentDebit.ToString(CultureInfo.InvariantCulture)}, {currentCredit.ToString(CultureInfo.InvariantCulture)}, " +
                $"{forecastDebit.ToString(CultureInfo.InvariantCulture)}, {forecastCredit.ToString(CultureInfo.InvariantCulture)}, " +
                $"'{PelbeVanDb.MEs(nextRecheckEpoch)}', '{ts}') " +
                "ON DUPLICATE KEY UPDATE `debit_total` = VALUES(`debit_total`), `credit_total` = VALUES(`credit_total`), `forecast_debit` = VALUES(`forecast_debit`), `forecast_credit` = VALUES(`forecast_credit`), `next_recheck_epoch` = VALUES(`next_recheck_epoch`), `last_updated` = VALUES(`last_updated`);",
                "", "");
            await GalnorioCreditHelper.MarkDirtyAsync(accId);
        }

        /// <summary>
        /// Fast O(1) read of the stored debit/credit totals (<c>current_balance</c> column).
        /// Returns <c>null</c> if no cache row exists yet (call <see cref="RefreshAndGetCachedBalanceAsync"/> to populate).
        /// </summary>
        public static async Task<double?> TryGetCachedBalanceAsync(string accId, string costCentre = "", string locId = "")
        {
            // A blank ID or a missing row returns null rather than 0, so callers can tell an
            // uncached account from a zero balance; a NULL column value reads as 0.
            if (string.IsNullOrWhiteSpace(accId)) return null;
            costCentre ??= "";
            locId ??= "";
            // Cost centre and location must match exactly, so a balance kept under blank keys is
            // not found when a cost centre is passed.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = '{PelbeVanDb.MEs(accId)}' AND `cost_centre` = '{PelbeVanDb.MEs(costCentre)}' AND `loc_id` = '{PelbeVanDb.MEs(locId)}' LIMIT 1;",
                r => new CachedAmountRow(r.IsDBNull(0) ? 0.0 : r.GetDouble(0)));
            if (rows == null || rows.Count == 0) return null;
            return rows[0].Amount;
        }

        /// <summary>
        /// Ensures <see cref="AccountsModel._allAccList"/> is loaded, recomputes stored nets from the ledger for one account,
        /// and returns the cached stored net from <c>account_balance</c>.
        /// </summary>
        public static async Task<double> RefreshAndGetCachedBalanceAsync(string accId, string costCentre = "", string locId = "", bool skipLoadAllAccounts = false)
        {
            // A blank ID returns 0 without touching the table.
            if (string.IsNullOrWhiteSpace(accId)) return 0;
            // Callers that have just loaded the account list can pass skipLoadAllAccounts to avoid
            // loading it again.
            if (!skipLoadAllAccounts)
                await AccountsModel._allAccList.LoadAllAccounts();
            await RecomputeStoredAndForecastForSingleAccountAsync(accId, costCentre, locId);
            // If no row exists after the recompute, the missing value reads as 0.
            return (await TryGetCachedBalanceAsync(accId, costCentre, locId)) ?? 0;
        }

        /// <summary>
        /// Returns the stored-only net (debit_total − credit_total) from account_balance without loading
        /// forecast columns. Returns null if no cache row exists.
        /// </summary>
        public static async Task<double?> TryGetCachedStoredNetAsync(string accId, string costCentre = "", string locId = "")
        {
            if (string.IsNullOrWhiteSpace(accId)) return null;
            costCentre ??= "";
            locId ??= "";
            // Reads the same current_balance column with the same keys as
            // TryGetCachedBalanceAsync, so both methods return the same value.
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = '{PelbeVanDb.MEs(accId)}' AND `cost_centre` = '{PelbeVanDb.MEs(costCentre)}' AND `loc_id` = '{PelbeVanDb.MEs(locId)}' LIMIT 1;",
                r => new CachedAmountRow(r.IsDBNull(0) ? 0.0 : r.GetDouble(0)));
            if (rows == null || rows.Count == 0) return null;
            return rows[0].Amount;
        }

        /// <summary>Recomputes stored and forecast totals from the ledger for each distinct account.</summary>
        public static async Task RecomputeBalancesFromLedgerAsync(IEnumerable<string> accIds, string costCentre = "", string locId = "")
        {
            if (accIds == null) return;
            // Blank IDs and repeats are dropped so each account is recomputed once; every account
            // uses the same cost centre and location.
            var list = accIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            if (list.Count == 0) return;
            
            // Accounts are processed one at a time, each with its own reads and one upsert, so the
            // time grows with the length of the list.
            foreach (var acc in list)
            {
                await RecomputeStoredAndForecastForSingleAccountAsync(acc, costCentre, locId);
            }
        }

        public static async Task RecomputeStoredAndForecastForSingleAccountAsync(string accId, string costCentre = "", string locId = "")
        {
            if (string.IsNullOrWhiteSpace(accId)) return;
            var lqm = new LargeQueryModel();
            // Stored totals cover everything up to the last tick of today (23:59:59.9999999), and
            // forecast totals start at midnight tomorrow, so no posting falls into both ranges or
            // into neither.
            var endOfToday = (DateTime.Today.AddDays(1)).AddTicks(-1);
            var startForecast = DateTime.Today.AddDays(1);
            var (sD, sC) = await lqm.AccountDebitCredit(accId, costCentre, DateTime.MinValue, endOfToday, true);
            var (fD, fC) = await lqm.AccountDebitCredit(accId, costCentre, startForecast, DateTime.MaxValue, true);
            // Cheque amounts the ledger query counted as stored are moved to forecast: with stored
            // debit 500 and deferred debit 200, debit_total becomes 300 and forecast_debit gains
            // 200, leaving each side's stored-plus-forecast sum unchanged.
            var (deferDr, deferCr) = await GetChequeDeferredDrCrForAccountAsync(accId);
            sD = sD - deferDr;
            sC = sC - deferCr;
            fD = fD + deferDr;
            fC = fC + deferCr;
            // The next recheck epoch is computed from all of the account's postings, whatever
            // their cost centre, and is written in the same upsert.
            var nextEpoch = await ComputeNextRecheckEpochStringAsync(accId);
            await UpsertBalanceRowFullAsync(accId, sD, sC, fD, fC, nextEpoch, costCentre, locId);
        }

        private static async Task<(double deferDr, double deferCr)> GetChequeDeferredDrCrForAccountAsync(string accId)
        {
            // Picks cheque rows for the account posted on or before today that are still held
            // back: either the status is Issued or Deposited, or the status is missing or Cleared
            // (or moredetails is not valid JSON) and the cheque date is after today.
            const string qTmpl =
                "SELECT `AccountDr`, `AccountCr`, `Amount` FROM `acctransaction` " +
                "WHERE (`AccountDr` = '{0}' OR `AccountCr` = '{0}') " +
                "AND `ccc` = 'Cheque' AND `PelbevanRef` NOT IN ('Disable','Opening') " +
                "AND DATE(`date`) <= CURDATE() AND (" +
                "(JSON_VALID(`moredetails`) AND `moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')) OR " +
                "((NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.CheqStatus','') IN ('','Cleared')) " +
                "AND `chqdate` IS NOT NULL AND DATE(`chqdate`) > CURDATE()));";
            double defD = 0, defC = 0;
            await foreach (var (dr, cr, amt) in PelbeVanDb.MySQLStreamAsync(
                               string.Format(qTmpl, PelbeVanDb.MEs(accId)),
                               r => (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
                                   r.IsDBNull(2) ? 0.0 : r.GetDouble(2))))
            {
                // Zero amounts are skipped. An account in AccountCr adds to the deferred debit and
                // one in AccountDr to the deferred credit, matching the side mapping in
                // ApplyAcctransactionLineMetaDeltasAsync.
                if (amt == 0) continue;
                if (cr == accId) defD += amt;
                if (dr == accId) defC += amt;
            }

            return (defD, defC);
        }

        private static async Task<string> ComputeNextRecheckEpochStringAsync(string accId)
        {
            // Finds the earliest date after today among the account's postings. A cheque uses its
            // chqdate unless that is null or a zero date, and journal rows use their Date;
            // disabled and opening rows are left out, and the ChequeStatusRules predicate is
            // appended to the acctransaction part.
            var sql =
                "\r\nSELECT MIN(x.d) AS md FROM (\r\n" +
                "  SELECT CASE WHEN `ccc` = 'Cheque' AND `chqdate` IS NOT NULL AND CAST(`chqdate` AS CHAR) NOT IN ('','0000-00-00','0000-00-00 00:00:00') " +
                "THEN DATE(`chqdate`) ELSE DATE(`date`) END AS d\r\n" +
                "  FROM `acctransaction` WHERE (`AccountDr` = '" + PelbeVanDb.MEs(accId) + "' OR `AccountCr` = '" + PelbeVanDb.MEs(accId) + "') " +
                "AND `PelbevanRef` NOT IN ('Disable','Opening')" + ChequeStatusRules.SqlExcludeRejectedPredicate("") + "\r\n" +
                "  UNION ALL\r\n" +
                "  SELECT DATE(`Date`) AS d FROM `journal` WHERE `ParticulerId` = '" + PelbeVanDb.MEs(accId) +
                "' AND COALESCE(`moredetails`->>'$.status','active') != 'disable'\r\n" +
                ") x WHERE x.d > CURDATE();";
            var s = await PelbeVanDb.MySQLStringAsync(sql);
            // An empty or NULL result, meaning no future postings, returns an empty string, and so
            // does a value that does not parse.
            if (string.IsNullOrWhiteSpace(s) || s == "NULL") return "";
            if (!DateTime.TryParse(s, out var md)) return "";
            // The date with its time removed is converted, so the account becomes due from the
            // start of that day.
            return PelbeVanHelper1.TimeToEpoch(md.Date).ToString();
        }

        public static async Task RefreshNextRecheckEpochForAccountAsync(string accId, string costCentre = "", string locId = "")
        {
            if (string.IsNullOrWhiteSpace(accId)) return;
            costCentre ??= "";
            locId ??= "";
            // Only next_recheck_epoch and last_updated change; if no row exists for these keys,
            // the UPDATE affects nothing and no row is created.
            var newNext = await ComputeNextRecheckEpochStringAsync(accId);
            var ts = EpochNow();
            await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `account_balance` SET `next_recheck_epoch` = '{PelbeVanDb.MEs(newNext)}', `last_updated` = '{ts}' WHERE `acc_id` = '{PelbeVanDb.MEs(accId)}' AND `cost_centre` = '{PelbeVanDb.MEs(costCentre)}' AND `loc_id` = '{PelbeVanDb.MEs(locId)}';");
        }

        /// <returns>Number of account rows re-balanced (may be 0 if none due).</returns>
        public static async Task<int> ProcessDueForecastRechecksAsync(int maxAccounts = 50)
        {
            var now = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
            // Epochs are stored as text, so the query casts them to numbers and skips empty and
            // '0' values, which mean nothing is due. A maxAccounts below 1 is raised to 1; with
            // the default, up to 50 rows are handled per call.
            var q =
                "SELECT `acc_id`, `cost_centre`, `loc_id` FROM `account_balance` WHERE `next_recheck_epoch` != '' " +
                "AND `next_recheck_epoch` != '0' AND CAST(`next_recheck_epoch` AS UNSIGNED) <= " +
                now.ToString(CultureInfo.InvariantCulture) + " LIMIT " +
                Math.Max(1, maxAccounts).ToString(CultureInfo.InvariantCulture) + ";";
            var n = 0;
            await foreach (var (aid, cc, li) in PelbeVanDb.MySQLStreamAsync(
                               q, r => (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1),
                                   r.IsDBNull(2) ? "" : r.GetString(2))))
            {
                // The recompute rewrites next_recheck_epoch to the next future date or to empty,
                // so a processed row does not come back until that later date arrives.
                await RecomputeStoredAndForecastForSingleAccountAsync(aid, cc, li);
                n++;
            }

            // The count is the number of rows recomputed, 0 when none were due.
            return n;
        }

        /// <summary>
        /// Alias of RecomputeBalancesFromLedgerAsync with the same arguments.
        /// </summary>
        public static Task RefreshBalancesAsync(IEnumerable<string> accIds, string costCentre = "", string locId = "")
            => RecomputeBalancesFromLedgerAsync(accIds, costCentre, locId);
    }
}
