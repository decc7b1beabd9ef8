/*
 * Keeps a per-account cache of debit, credit and forecast totals in the MySQL account_balance
 * table, keyed by account id, cost centre and location. Callers fetch ledger lines as
 * AccTranLineMeta or journal tuples and pass them with sign +1 or -1 to the Apply methods. Those
 * methods total the lines per account, split each amount into actual or forecast by its effective
 * date, and add the result with an insert-or-accumulate upsert. Forecast amounts stay pending
 * until their date arrives, and next_recheck_epoch records the earliest future date so
 * ProcessDueForecastRechecksAsync can recompute the account from the ledger when that date comes.
 * Full rebuilds either recompute every loaded account or truncate the table and reload it from
 * trial balance snapshots, and both finish by marking accounts dirty through GalnorioCreditHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using System.Runtime.CompilerServices;
using MySqlConnector;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.cs;

/// <summary>
/// Cached account totals in the MySQL <c>account_balance</c> table, updated from acctransaction, journal and expense line deltas.
/// </summary>
public static class PelbeVanAccountBalanceHelper
{
    /// <summary>Columns read into <see cref="AccTranLineMeta"/>; <c>CheqStatus</c> comes from JSON moredetails (NULL when moredetails is not valid JSON).</summary>
    private const string AcctranLineSelectCols =
        "`AccountDr`, `AccountCr`, `Amount`, `date`, `chqdate`, `ccc`, " +
        "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.CheqStatus' ELSE NULL END AS `CheqStatus`";

    /// <summary>
    /// Current local time as the integer from PelbeVanHelper1.TimeToEpoch, turned into a string
    /// because last_updated and next_recheck_epoch are written as quoted text.
    /// </summary>
    private static string EpochNow() => PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString();

    /// <summary>
    /// Rows with non-empty <paramref name="ccc"/>: effective date is cheque date when ccc is Cheque and chqdate is meaningful; otherwise row date.
    /// Empty <paramref name="ccc"/>: effective date is always <paramref name="rowDate"/>.
    /// </summary>
    public static DateTime GetEffectiveLedgerDate(DateTime rowDate, DateTime? chqDate, string? ccc)
    {
        // All four tests must pass; otherwise the row date is used. A non-Cheque ccc, a missing
        // chqdate, or a placeholder year at or before 1900 (DateTime.MinValue has year 1) all fall
        // back to the row date. Example: a Cheque row entered today with a chqdate five days ahead
        // gets that later day's midnight, so it sits five days in the future in any comparison
        // with today.
        if (!string.IsNullOrEmpty(ccc) &&
            ccc.Equals("Cheque", StringComparison.OrdinalIgnoreCase) &&
            chqDate.HasValue && chqDate.Value.Year > 1900)
            return chqDate.Value.Date;
        // The time of day is dropped on both paths, so comparisons with DateTime.Today work on
        // whole days.
        return rowDate.Date;
    }

    /// <summary>Add signed deltas to the current and forecast totals of one account row (insert or accumulate).</summary>
    public static async Task ApplyBalanceDeltasAsync(string? accId, double debit, double credit, double forecastDebit, double forecastCredit, string costCentre = "", string locId = "", string cs = "")
    {
        // A blank account id writes nothing. Null cost centre and location become empty strings,
        // so the key matches rows written with the default ''.
        if (string.IsNullOrWhiteSpace(accId)) return;
        if (costCentre == null) costCentre = "";
        if (locId == null) locId = "";
        // Skipping an all-zero call avoids a pointless upsert, dirty mark and recheck query. NaN
        // is not equal to 0, so a NaN argument gets past this test and is stopped by the guard
        // below.
        if ((debit == 0 && credit == 0 && forecastDebit == 0 && forecastCredit == 0)) return;

        // Guard against NaN/Infinity
        if (double.IsNaN(debit) || double.IsNaN(credit) || double.IsNaN(forecastDebit) || double.IsNaN(forecastCredit) ||
            double.IsInfinity(debit) || double.IsInfinity(credit) || double.IsInfinity(forecastDebit) || double.IsInfinity(forecastCredit))
            return;

        string ts = EpochNow();
        // Insert-or-accumulate: a new (acc_id, cost_centre, loc_id) row starts at the given deltas
        // with an empty next_recheck_epoch, and an existing row adds each delta to its stored
        // total. ON DUPLICATE KEY fires only through a unique key over those columns. Numbers use
        // the invariant culture, so a comma decimal separator never reaches the SQL.
        // next_recheck_epoch is absent from the update list, so an existing row keeps its epoch
        // here. Example: a debit_total of 300 plus a debit of -120 becomes 180.
        string upsert =
            "INSERT INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`, `forecast_debit`, `forecast_credit`, `next_recheck_epoch`, `last_updated`) VALUES (" +
            $"'{PelbeVanDb.MEs(accId)}', '{PelbeVanDb.MEs(costCentre)}', '{PelbeVanDb.MEs(locId)}', {debit.ToString(CultureInfo.InvariantCulture)}, {credit.ToString(CultureInfo.InvariantCulture)}, " +
            $"{forecastDebit.ToString(CultureInfo.InvariantCulture)}, {forecastCredit.ToString(CultureInfo.InvariantCulture)}, '', '{ts}') " +
            "ON DUPLICATE KEY UPDATE " +
            "`debit_total` = `debit_total` + VALUES(`debit_total`), " +
            "`credit_total` = `credit_total` + VALUES(`credit_total`), " +
            "`forecast_debit` = `forecast_debit` + VALUES(`forecast_debit`), " +
            "`forecast_credit` = `forecast_credit` + VALUES(`forecast_credit`), " +
            "`last_updated` = VALUES(`last_updated`);";
        // The return value of MySQLWorkAsync is discarded. The dirty mark and the recheck below
        // follow once the write has been awaited.
        _ = await PelbeVanDb.MySQLWorkAsync(upsert, "", cs).ConfigureAwait(false);
        // The touched account is marked dirty after its row changes. MarkDirtyAsync receives only
        // the account id, not the cost centre or location.
        await ZendeRix.Helper.GalnorioCreditHelper.MarkDirtyAsync(accId).ConfigureAwait(false);
        // Only forecast movements can change the earliest future date. The recheck epoch is
        // therefore recomputed only when a forecast delta is non-zero, and actual-only changes
        // keep the stored epoch.
        if (forecastDebit != 0 || forecastCredit != 0)
            await RefreshNextRecheckEpochForAccountAsync(accId, costCentre, locId, cs).ConfigureAwait(false);
    }

    /// <summary>
    /// Apply aggregated net delta to the balance cache for each Dr/Cr account.
    /// <paramref name="sign"/> = +1 when adding lines to the ledger, -1 when removing.
    /// Legacy overload: treats all rows as rowDate = today with empty ccc.
    /// Prefer <see cref="ApplyAcctransactionLineMetaDeltasAsync"/> with rows that include ccc / chqdate columns.
    /// </summary>
    public static Task ApplyAcctransactionLineDeltasAsync(
        IEnumerable<(string AccountDr, string AccountCr, double Amount)>? lines, int sign, string costCentre = "", string locId = "")
    {
        // Null input does nothing. Each legacy tuple becomes a line dated today with no cheque
        // date and an empty ccc, so none takes the cheque path, and each is classified against
        // today by ChequeStatusRules.IsForecastLine.
        if (lines == null) return Task.CompletedTask;
        var rows = lines.Select(x => new AccTranLineMeta(x.AccountDr, x.AccountCr, x.Amount, DateTime.Today, null, ""))
            .ToList();
        return ApplyAcctransactionLineMetaDeltasAsync(rows, sign, costCentre, locId);
    }

    /// <summary>Like <see cref="ApplyAcctransactionLineDeltasAsync"/> but evaluates each line against today for forecast vs actual.</summary>
    public static async Task ApplyAcctransactionLineMetaDeltasAsync(
        IEnumerable<AccTranLineMeta>? lines, int sign, string costCentre = "", string locId = "")
    {
        if (lines == null) return;
        // Today is read once, so every line in the batch is classified against the same day even
        // if the loop crosses midnight.
        var todayDate = DateTime.Today;
        // Per-account running sums keyed by exact (ordinal) account id. Cur/Fin hold actual
        // debit/credit and ForeCur/ForeFin hold forecast debit/credit. Summing first gives one
        // upsert per account instead of one per line.
        var agg = new Dictionary<string, (double Cur, double Fin, double ForeCur, double ForeFin)>(StringComparer.Ordinal);
        foreach (var t in lines)
        {
            // Zero, NaN and infinite amounts are dropped line by line, so one bad row cannot
            // corrupt an account's sum.
            if (t.Amount == 0 || double.IsNaN(t.Amount) || double.IsInfinity(t.Amount)) continue;
            // Cheque lines whose status ChequeStatusRules.IsExcluded rejects add nothing. The ccc
            // test ignores case, as in GetEffectiveLedgerDate.
            if (!string.IsNullOrEmpty(t.Ccc) && string.Equals(t.Ccc, "Cheque", StringComparison.OrdinalIgnoreCase) &&
                ChequeStatusRules.IsExcluded(t.CheqStatus))
                continue;
            var eff = GetEffectiveLedgerDate(t.RowDate, t.ChqDate, t.Ccc);
            // Forecast classification uses the effective date, so a cheque line brings its cheque
            // date, not its entry date, into this decision.
            var isForecast = ChequeStatusRules.IsForecastLine(t.Ccc, t.CheqStatus, eff, todayDate);
            // The sign turns the same lines into an add (+1) or a removal (-1). Example: removing
            // a 250 line gives v = -250, which the upsert adds to the stored totals and so
            // subtracts 250.
            double v = sign * t.Amount;
            // The AccountCr column feeds the debit-side totals and AccountDr the credit-side
            // totals. GetChequeDeferredDrCrForAccountAsync uses the same mapping, so these deltas
            // match the full recompute's cheque deferral. Example: a 100 line with Dr A and Cr B
            // adds 100 to B's debit side and 100 to A's credit side.
            if (!string.IsNullOrWhiteSpace(t.AccountCr))
                Acc(t.AccountCr, isDebitSide: true);
            if (!string.IsNullOrWhiteSpace(t.AccountDr))
                Acc(t.AccountDr, isDebitSide: false);

            // Local function that captures v and isForecast from the current line. Tuples are
            // value types, so the modified copy p must be written back into agg or the change is
            // lost. A missing key starts from four zeros.
            void Acc(string id, bool isDebitSide)
            {
                if (string.IsNullOrWhiteSpace(id)) return;
                if (!agg.TryGetValue(id, out var p))
                    p = (0, 0, 0, 0);
                // Each amount lands in exactly one bucket: forecast or actual, debit side or
                // credit side.
                if (isForecast)
                {
                    if (isDebitSide) p.ForeCur += v; else p.ForeFin += v;
                }
                else
                {
                    if (isDebitSide) p.Cur += v; else p.Fin += v;
                }
                agg[id] = p;
            }
        }

        // If no lines survive the filters, no database work is done.
        if (agg.Count == 0) return;

        foreach (var kv in agg)
        {
            var d = kv.Value;
            // Sums can cancel to zero, for example when equal +v and -v lines for an account
            // appear in one batch. Such accounts are skipped.
            if (d.Cur == 0 && d.Fin == 0 && d.ForeCur == 0 && d.ForeFin == 0) continue;
            // Accounts are written one after another. No cs is passed, so ApplyBalanceDeltasAsync
            // runs with its empty default.
            await ApplyBalanceDeltasAsync(kv.Key, d.Cur, d.Fin, d.ForeCur, d.ForeFin, costCentre, locId).ConfigureAwait(false);
        }
    }

    /// <summary>Raw journal lines: (Dr account id, Debit, Credit) for a single JVNO.</summary>
    public static async Task ApplyJournalLedgerDeltasAsync(
        IEnumerable<(string DrAcc, double Debit, double Credit)>? rows, int sign, string costCentre = "", string locId = "")
    {
        // Null rows do nothing. Every row is stamped with today's date, and the meta overload
        // treats only dates after today as future, so none of these legs becomes forecast.
        if (rows == null) return;
        await ApplyJournalLedgerMetaDeltasAsync(
            rows.Select(r => (r.DrAcc, r.Debit, r.Credit, DateTime.Today)),
            sign, costCentre, locId).ConfigureAwait(false);
    }

    /// <summary>
    /// Totals journal legs per account id into actual or forecast debit/credit, then upserts each
    /// account through ApplyBalanceDeltasAsync with the given sign, cost centre, location and
    /// connection string. There is no cheque handling: a leg is forecast exactly when its date is
    /// after today.
    /// </summary>
    public static async Task ApplyJournalLedgerMetaDeltasAsync(
        IEnumerable<(string DrAcc, double Debit, double Credit, DateTime RowDate)>? rows, int sign, string costCentre = "", string locId = "", string cs = "")
    {
        if (rows == null) return;
        var today = DateTime.Today;
        var agg = new Dictionary<string, (double Cur, double Fin, double ForeCur, double ForeFin)>(StringComparer.Ordinal);
        foreach (var (DrAcc, Debit, Credit, RowDate) in rows)
        {
            // Legs without an account id are ignored.
            if (string.IsNullOrWhiteSpace(DrAcc)) continue;
            // Journal Debit and Credit stay on their own sides, with no column swap as in the
            // acctransaction path. The sign is applied before the zero test, and a leg is skipped
            // only when both values are zero.
            double d = sign * Debit, c = sign * Credit;
            if (d == 0 && c == 0) continue;
            // Example: with sign -1, a leg dated tomorrow with Debit 500 adds -500 to ForeCur. The
            // same leg dated today would add -500 to Cur.
            bool forecast = RowDate.Date > today;
            if (!agg.TryGetValue(DrAcc!, out var p))
                p = (0, 0, 0, 0);
            if (forecast)
            {
                p.ForeCur += d;
                p.ForeFin += c;
            }
            else
            {
                p.Cur += d;
                p.Fin += c;
            }
            agg[DrAcc!] = p;
        }
        // Zero sums are not filtered here, but ApplyBalanceDeltasAsync returns early for them.
        foreach (var kv in agg)
        {
            var d = kv.Value;
            await ApplyBalanceDeltasAsync(kv.Key, d.Cur, d.Fin, d.ForeCur, d.ForeFin, costCentre, locId, cs).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sum of <c>GTotal</c> on <c>sales_items</c> for one invoice, excluding disabled bills.
    /// </summary>
    public static async Task<double> FetchSalesInvoiceGrandTotalAsync(string? invoiceNo)
    {
        if (string.IsNullOrWhiteSpace(invoiceNo)) return 0;
        var s = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(invoiceNo) + "' AND `BillStatus`!='Disable';");
        return ZendeRixHelper.ToDouble(s);
    }

    /// <summary>
    /// Same pattern for purchases: sums TotalPrice over every inventory row with this number, with
    /// no status filter, and returns 0 for a blank number.
    /// </summary>
    public static async Task<double> FetchInventoryPurchaseTotalAsync(string? invNo)
    {
        if (string.IsNullOrWhiteSpace(invNo)) return 0;
        var s = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(SUM(`TotalPrice`),0) FROM `inventory` WHERE `InvNo`='" + PelbeVanDb.MEs(invNo) + "';");
        return ZendeRixHelper.ToDouble(s);
    }

    /// <summary>
    /// Selects one invoice's lines whose PelbevanRef is the given ref or 'wallet' and whose Type is
    /// the given type or 'Roundoff', so round-off and wallet legs come with the invoice. The NOT IN
    /// clause matters only when pelbevanRef is itself Disable or Opening.
    /// </summary>
    public static async Task<List<AccTranLineMeta>> FetchInvoiceAcctransactionLinesAsync(string invoiceNo, string accType, string pelbevanRef)
    {
        string sql =
            "SELECT " + AcctranLineSelectCols + " FROM `acctransaction` WHERE " +
            "`Reference` = '" + PelbeVanDb.MEs(invoiceNo) + "' AND `PelbevanRef` IN ('" + PelbeVanDb.MEs(pelbevanRef) + "','wallet') " +
            "AND `Type` IN ('" + PelbeVanDb.MEs(accType) + "','Roundoff') AND `PelbevanRef` NOT IN ('Disable','Opening');";
        return await FetchAcctransactionLineMetaInnerAsync(sql).ConfigureAwait(false);
    }

    /// <summary>
    /// Purchase lines for one inventory reference: PurchaseReturn rows when isPurchaseReturn is
    /// true, otherwise Inventory rows. PelbevanRef is already pinned to one of those two values, so
    /// the NOT IN test removes nothing more.
    /// </summary>
    public static async Task<List<AccTranLineMeta>> FetchPurchaseAcctransactionLinesAsync(string? inventoryRef, bool isPurchaseReturn)
    {
        string saleref = isPurchaseReturn ? "PurchaseReturn" : "Inventory";
        string sql =
            "SELECT " + AcctranLineSelectCols + " FROM `acctransaction` WHERE " +
            "`Reference` = '" + PelbeVanDb.MEs(inventoryRef!) + "' AND `Type` = 'Purchase' " +
            "AND `PelbevanRef` = '" + saleref + "' AND `PelbevanRef` NOT IN ('Disable','Opening');";
        return await FetchAcctransactionLineMetaInnerAsync(sql).ConfigureAwait(false);
    }

    /// <summary>All non-disabled purchase-type lines for an inventory batch (<c>Type='Purchase'</c>, any <c>PelbevanRef</c> except Disable/Opening and the debit note's PurchaseReturn; with <paramref name="debitNote"/> the debit note's lines only).</summary>
    public static async Task<List<AccTranLineMeta>> FetchAllPurchaseAcctransactionLinesAsync(string? inventoryRef, bool debitNote = false)
    {
        // Both branches fix Type to Purchase. The default branch takes every ref except Disable,
        // Opening and PurchaseReturn, so normal purchase legs and debit-note legs are fetched and
        // applied separately.
        string sql =
            "SELECT " + AcctranLineSelectCols + " FROM `acctransaction` WHERE " +
            "`Reference` = '" + PelbeVanDb.MEs(inventoryRef!) + "' AND `Type` = 'Purchase' " +
            (debitNote ? "AND `PelbevanRef` = 'PurchaseReturn';" : "AND `PelbevanRef` NOT IN ('Disable','Opening','PurchaseReturn');");
        return await FetchAcctransactionLineMetaInnerAsync(sql).ConfigureAwait(false);
    }

    /// <summary>
    /// Generic fetch by exact Reference and Type that skips Disable and Opening rows.
    /// </summary>
    public static Task<List<AccTranLineMeta>> FetchAcctransactionLinesByReferenceAndTypeAsync(string reference, string typeEquals)
    {
        string sql = "SELECT " + AcctranLineSelectCols + " FROM `acctransaction` WHERE `Reference` = '" + PelbeVanDb.MEs(reference) +
                     "' AND `Type` = '" + PelbeVanDb.MEs(typeEquals) + "' AND `PelbevanRef` NOT IN ('Disable','Opening');";
        return FetchAcctransactionLineMetaInnerAsync(sql);
    }

    /// <summary>All non-Disable <c>acctransaction</c> lines for one bill — fetch before disable in edit (void) paths.</summary>
    public static Task<List<AccTranLineMeta>> FetchAcctransactionLinesBeforeInvoiceDisableAsync(string reference, bool ordersTable)
    {
        // The Type list depends on the table the bill lives in. Order bills pick up
        // 'orders'/'Order' legs, invoice bills pick up 'Invoice'/'ReturnInvoice' legs, and both
        // include 'Roundoff'. The lines must be read while their PelbevanRef is not yet Disable,
        // because this filter no longer returns them after that, and they could not be replayed
        // with sign -1.
        string types = ordersTable
            ? "'orders','Order','Roundoff'"
            : "'Invoice','ReturnInvoice','Roundoff'";
        string sql = "SELECT " + AcctranLineSelectCols + " FROM `acctransaction` WHERE `Reference` = '" + PelbeVanDb.MEs(reference) +
                     "' AND `Type` IN (" + types + ") AND `PelbevanRef` NOT IN ('Disable','Opening');";
        return FetchAcctransactionLineMetaInnerAsync(sql);
    }

    /// <summary>Fetch a single acctransaction line by id (for post-update delta calculation).</summary>
    public static Task<List<AccTranLineMeta>> FetchAcctransactionLineByIdAsync(string? id)
    {
        // A blank id returns an empty list without a query. LIMIT 1 means the list holds at most
        // one line.
        if (string.IsNullOrWhiteSpace(id)) return Task.FromResult(new List<AccTranLineMeta>());
        string sql = "SELECT " + AcctranLineSelectCols + " FROM `acctransaction` WHERE `id` = '" + PelbeVanDb.MEs(id) + "' LIMIT 1;";
        return FetchAcctransactionLineMetaInnerAsync(sql);
    }

    public static async Task<List<AccTranLineMeta>> FetchExpenseLinesByExpIdAsync(string expId)
    {
        // An empty id or '0' returns no lines. Rows whose moredetails Status is 'disable' are
        // skipped, and COALESCE keeps rows that have no Status. The reader below depends on this
        // column order: account, Payee, Amount, Date, tax, CreditNote, Type, interstate.
        if (string.IsNullOrEmpty(expId) || expId == "0") return new List<AccTranLineMeta>();
        string sql = "SELECT `account`, `Payee`, `Amount`, `Date`, COALESCE(`tax`, 0) AS `tax`, " +
                     "COALESCE(`moredetails`->>'$.CreditNote','false') AS `IsCreditNote`, " +
                     "COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`,'$.Type')),'') AS `ExpType`, " +
                     "COALESCE(`moredetails`->>'$.interstate', 'false') AS `IsInterState` " +
                     "FROM `expence` WHERE `expid` = '" + PelbeVanDb.MEs(expId) + "' AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Status')), '') != 'disable';";
        var list = new List<AccTranLineMeta>();
        // The tax regime defaults to GST when the preference or its rules object is missing.
        // ToUpper makes the checks below ignore case.
        string taxType = (PelbevanPref._govRules?.TaxType ?? "GST").ToUpper();
        
        // Each row is read into a named tuple. Date falls back to today when it is NULL or
        // unreadable, and each flag is true only for the exact strings tested.
        await foreach (var meta in PelbeVanDb.MySQLStreamAsync(sql, reader => (
            account: reader.IsDBNull(0) ? "" : reader.GetString(0),
            payee: reader.IsDBNull(1) ? "" : reader.GetString(1),
            amount: reader.IsDBNull(2) ? 0d : reader.GetDouble(2),
            date: SafeGetDateTime(reader, 3, DateTime.Today),
            tax: reader.IsDBNull(4) ? 0d : reader.GetDouble(4),
            isCreditNote: !reader.IsDBNull(5) && reader.GetString(5) == "true",
            isSchemaCreditNote: !reader.IsDBNull(6) && reader.GetString(6) == "SchemaCreditNote",
            isInterState: !reader.IsDBNull(7) && (reader.GetString(7) == "true" || reader.GetString(7) == "1")
        )))
        {
            // Credit notes, flagged by CreditNote or by Type SchemaCreditNote, are split into a
            // gross leg and net-of-tax legs. Other expenses stay a single line.
            if (meta.isCreditNote || meta.isSchemaCreditNote)
            {
                double taxAmount = meta.tax;
                // The stored amount is treated as tax-inclusive and tax as a percentage. Example:
                // amount 118 at tax 18 gives base round(118 / 1.18, 2) = 100 and computedTax 18.
                // With tax 0 or below, base equals the amount and no tax legs are added.
                double baseAmount = taxAmount > 0 ? Math.Round(meta.amount / (1 + (taxAmount / 100)), 2) : meta.amount;
                double computedTax = taxAmount > 0 ? Math.Round(meta.amount - baseAmount, 2) : 0;

                // The payee takes the full amount on the AccountDr side and the expense account
                // takes the base on the AccountCr side. This is the reverse of the plain expense
                // line at the bottom.
                list.Add(new AccTranLineMeta(meta.payee, "", meta.amount, meta.date, null, ""));
                list.Add(new AccTranLineMeta("", meta.account, baseAmount, meta.date, null, ""));
                // Tax legs are written only when computed tax is positive. They use account ids
                // built from a prefix plus the rate, the same prefixes
                // SeedVirtualTaxAccountIdsAsync creates rows for.
                if (computedTax > 0)
                {
                    if (taxType == "GST")
                    {
                        if (meta.isInterState)
                        {
                            // Interstate GST posts the whole tax to one IPIGST account. Example:
                            // in the 118 case, rate 18 gives id IPIGST18 carrying 18.
                            list.Add(new AccTranLineMeta("", "IPIGST" + taxAmount.ToString(), computedTax, meta.date, null, ""));
                        }
                        else
                        {
                            // Intrastate GST halves both the rate and the amount. SGST takes what
                            // is left after rounding CGST, so the two legs add back to
                            // computedTax. Example: 18 tax at rate 18 gives IPCGST9 = 9 and
                            // IPSGST9 = 9.
                            double half = taxAmount / 2.0;
                            double cgst = Math.Round(computedTax / 2.0, 2);
                            double sgst = computedTax - cgst;
                            list.Add(new AccTranLineMeta("", "IPCGST" + half.ToString(), cgst, meta.date, null, ""));
                            list.Add(new AccTranLineMeta("", "IPSGST" + half.ToString(), sgst, meta.date, null, ""));
                        }
                    }
                    else if (taxType == "VAT")
                    {
                        // VAT posts the whole tax to one IPVAT account named by its rate. Any
                        // other tax type writes no tax legs, leaving only the payee and base legs.
                        list.Add(new AccTranLineMeta("", "IPVAT" + taxAmount.ToString(), computedTax, meta.date, null, ""));
                    }
                }
            }
            else
            {
                // Plain expense: account on the AccountDr side, payee on the AccountCr side, full
                // amount, no cheque data.
                list.Add(new AccTranLineMeta(meta.account, meta.payee, meta.amount, meta.date, null, ""));
            }
        }

        return list;
    }

    /// <summary>Payment-style rows: same key columns as Payment post (voucher date, entryno, Type=mode, Reference in list).</summary>
    public static async Task<List<AccTranLineMeta>> FetchAcctransactionReceiptVoucherAsync(string dateYmd, string entryno, string accountMode, string referenceInClause)
    {
        // referenceInClause goes into the IN (...) list as given, so the caller must pass it
        // already written as a quoted, comma-separated list. A blank value returns an empty list.
        if (string.IsNullOrWhiteSpace(referenceInClause)) return new List<AccTranLineMeta>();
        string sql = "SELECT " + AcctranLineSelectCols +
                     " FROM `acctransaction` WHERE `date` = '" + PelbeVanDb.MEs(dateYmd) + "' AND `entryno` = '" + PelbeVanDb.MEs(entryno) + "' " +
                     "AND `Type` = '" + PelbeVanDb.MEs(accountMode) + "' AND `Reference` IN (" + referenceInClause + ") " +
                     "AND `PelbevanRef` NOT IN ('Disable','Opening');";
        return await FetchAcctransactionLineMetaInnerAsync(sql).ConfigureAwait(false);
    }

    /// <summary>Single journal: one row per leg (account id, Debit, Credit, date).</summary>
    public static async Task<List<(string AccId, double Debit, double Credit, DateTime RowDate)>> FetchJournalLinesByJvnoAsync(string jvno, string cs = "")
    {
        // A blank jvno returns an empty list. Legs whose moredetails status is 'disable' are
        // skipped, and a missing status counts as active.
        if (string.IsNullOrWhiteSpace(jvno)) return new List<(string, double, double, DateTime)>();
        string sql = "SELECT `ParticulerId`, `Debit`, `Credit`, `Date` FROM `journal` WHERE `jvno` = '" + PelbeVanDb.MEs(jvno) +
                     "' AND COALESCE(`moredetails`->>'$.status','active') != 'disable';";
        var list = new List<(string AccId, double Debit, double Credit, DateTime RowDate)>();
        // Nulls become '' or 0 and an unreadable date becomes today. Unlike the acctransaction
        // fetches, this one passes cs through to the stream.
        await foreach (var r in PelbeVanDb.MySQLStreamAsync(sql,
            r => (
                AccId: r.IsDBNull(0) ? "" : r.GetString(0),
                Debit: r.IsDBNull(1) ? 0 : r.GetDouble(1),
                Credit: r.IsDBNull(2) ? 0 : r.GetDouble(2),
                RowDate: SafeGetDateTime(r, 3, DateTime.Today)), cs))
        {
            list.Add(r);
        }
        return list;
    }

    // Reads Dr/Cr/Amount/date/chqdate/ccc/CheqStatus columns into AccTranLineMeta.
    private static async Task<List<AccTranLineMeta>> FetchAcctransactionLineMetaInnerAsync(string sql)
    {
        // The ordinals below follow the column order in AcctranLineSelectCols. Reordering that
        // constant would make this reader silently misread rows.
        var list = new List<AccTranLineMeta>();
        await foreach (var t in PelbeVanDb.MySQLStreamAsync(sql,
            r =>
            {
                // chqdate stays null when it is NULL or unreadable, and GetEffectiveLedgerDate
                // then falls back to the row date.
                DateTime? chq = SafeGetNullableDateTime(r, 4);
                string cheqStatus = "";
                // CheqStatus is read only when the query returns a seventh column that is not
                // NULL. A NULL comes from invalid JSON or an absent key, and CheqStatus then stays
                // empty.
                if (r.FieldCount > 6 && !r.IsDBNull(6))
                    cheqStatus = r.GetString(6) ?? "";
                return (
                    AccountDr: r.IsDBNull(0) ? "" : r.GetString(0),
                    AccountCr: r.IsDBNull(1) ? "" : r.GetString(1),
                    Amount: r.IsDBNull(2) ? 0 : r.GetDouble(2),
                    RowDate: SafeGetDateTime(r, 3, DateTime.Today),
                    ChqDate: chq,
                    Ccc: r.IsDBNull(5) ? "" : r.GetString(5),
                    CheqStatus: cheqStatus);
            }))
            list.Add(new AccTranLineMeta(t.AccountDr, t.AccountCr, t.Amount, t.RowDate, t.ChqDate, t.Ccc, t.CheqStatus));

        return list;
    }

    /// <summary>Overwrite the row for one account (+cost/loc) with stored totals, forecast totals and next recheck epoch.</summary>
    private static async Task UpsertBalanceRowFullAsync(
        string accId, double currentDebit, double currentCredit, double forecastDebit, double forecastCredit,
        string? nextRecheckEpoch, string costCentre, string locId)
    {
        // Same normalization as ApplyBalanceDeltasAsync. A null epoch is stored as '', which
        // ProcessDueForecastRechecksAsync treats as nothing due.
        if (string.IsNullOrWhiteSpace(accId)) return;
        if (costCentre == null) costCentre = "";
        if (locId == null) locId = "";
        string ts = EpochNow();
        if (nextRecheckEpoch == null) nextRecheckEpoch = "";
        // Unlike the accumulating upsert, this overwrites every total and the recheck epoch. The
        // row then equals the freshly computed values whatever deltas were applied before.
        string insQ =
            "INSERT INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`, `forecast_debit`, `forecast_credit`, `next_recheck_epoch`, `last_updated`) VALUES (" +
            $"'{PelbeVanDb.MEs(accId)}', '{PelbeVanDb.MEs(costCentre)}', '{PelbeVanDb.MEs(locId)}', {currentDebit.ToString(CultureInfo.InvariantCulture)}, {currentCredit.ToString(CultureInfo.InvariantCulture)}, " +
            $"{forecastDebit.ToString(CultureInfo.InvariantCulture)}, {forecastCredit.ToString(CultureInfo.InvariantCulture)}, '{PelbeVanDb.MEs(nextRecheckEpoch)}', '{ts}') " +
            "ON DUPLICATE KEY UPDATE " +
            "`debit_total` = VALUES(`debit_total`), `credit_total` = VALUES(`credit_total`), " +
            "`forecast_debit` = VALUES(`forecast_debit`), `forecast_credit` = VALUES(`forecast_credit`), " +
            "`next_recheck_epoch` = VALUES(`next_recheck_epoch`), `last_updated` = VALUES(`last_updated`);";
        // Uses MySQLWorkAsync with no connection string, and its result is ignored.
        _ = await PelbeVanDb.MySQLWorkAsync(insQ).ConfigureAwait(false);
        await ZendeRix.Helper.GalnorioCreditHelper.MarkDirtyAsync(accId).ConfigureAwait(false);
    }

    /// <summary>
    /// Row holder so MySQLSelectTAsync can return the single balance value as a list element.
    /// </summary>
    private sealed class CachedAmountRow
    {
        public CachedAmountRow(double amount) => Amount = amount;
        public double Amount { get; }
    }

    /// <summary>
    /// Immutable line snapshot built by every acctransaction and expense fetch and read by
    /// ApplyAcctransactionLineMetaDeltasAsync. Ccc and CheqStatus are never null after
    /// construction. The account ids are kept as given, so consumers test them with
    /// IsNullOrWhiteSpace.
    /// </summary>
    public readonly struct AccTranLineMeta
    {
        /// <summary>
        /// Six-argument form for built lines, such as legacy tuples and expenses, that carry no
        /// cheque status. It chains with null, which becomes ''.
        /// </summary>
        public AccTranLineMeta(string accountDr, string accountCr, double amount, DateTime rowDate, DateTime? chqDate, string ccc)
            : this(accountDr, accountCr, amount, rowDate, chqDate, ccc, null)
        {
        }

        public AccTranLineMeta(string accountDr, string accountCr, double amount, DateTime rowDate, DateTime? chqDate, string ccc, string? cheqStatus)
        {
            AccountDr = accountDr;
            AccountCr = accountCr;
            Amount = amount;
            RowDate = rowDate;
            ChqDate = chqDate;
            Ccc = ccc ?? "";
            CheqStatus = cheqStatus ?? "";
        }

        public string AccountDr { get; }
        public string AccountCr { get; }
        public double Amount { get; }
        public DateTime RowDate { get; }
        public DateTime? ChqDate { get; }
        public string Ccc { get; }
        /// <summary>Cheque status value (e.g. Issued, Cleared, Deposited); empty = missing JSON / not cheque meta.</summary>
        public string CheqStatus { get; }
    }

    /// <summary>MySQL <c>account_balance</c> current balance for one account + costcentre + location. Null if missing.</summary>
    public static async Task<double?> TryGetCachedBalanceAsync(string accId, string costCentre = "", string locId = "")
    {
        // Reads current_balance for the exact (account, cost centre, location) key. Null means no
        // row exists, while a row holding NULL in that column returns 0.
        if (string.IsNullOrWhiteSpace(accId)) return null;
        if (costCentre == null) costCentre = "";
        if (locId == null) locId = "";
        string sql = "SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = '" +
                     PelbeVanDb.MEs(accId) + "' AND `cost_centre` = '" + PelbeVanDb.MEs(costCentre) +
                     "' AND `loc_id` = '" + PelbeVanDb.MEs(locId) + "' LIMIT 1;";
        var res = await PelbeVanDb.MySQLSelectTAsync(sql,
            r => new CachedAmountRow(r.IsDBNull(0) ? 0 : r.GetDouble(0)));
        if (res == null || res.Count == 0) return null;
        return res[0].Amount;
    }

    /// <summary>Recompute one account from the ledger, then return its cached balance (0 if missing).</summary>
    public static async Task<double> RefreshAndGetCachedBalanceAsync(string accId, string costCentre = "", string locId = "", bool skipLoadAllAccounts = false)
    {
        // A blank id returns 0 without touching the database.
        if (string.IsNullOrWhiteSpace(accId)) return 0;
        // Loading the account list can be skipped when the caller has just loaded it, for example
        // in a loop over many accounts.
        if (!skipLoadAllAccounts)
            await AccountsModel._allAccList.LoadAllAccounts().ConfigureAwait(false);
        await RecomputeStoredAndForecastForSingleAccountAsync(accId, costCentre, locId).ConfigureAwait(false);
        var cached = await TryGetCachedBalanceAsync(accId, costCentre, locId).ConfigureAwait(false);
        // A row that is still missing after the recompute yields 0.
        return cached.GetValueOrDefault();
    }

    /// <summary>Earliest future ledger date (cheque date for cheques, else row date; plus journal dates) for one account, as epoch string; empty if none.</summary>
    private static async Task<string> ComputeNextRecheckEpochStringAsync(string accId, string cs = "")
    {
        // Unions future dates from acctransaction and from active journal legs, keeps dates after
        // today and takes the earliest. The acctransaction date is chqdate for Cheque rows with a
        // real chqdate, otherwise the row date, with the
        // ChequeStatusRules.SqlExcludeRejectedPredicate clause appended. The account is matched on
        // either side, and cost centre and location are ignored. Example: a cheque due in three
        // days and a journal leg due in ten give the three-day date.
        string s = await PelbeVanDb.MySQLStringAsync(
            "\r\nSELECT MIN(x.d) AS md FROM (\r\n" +
            "  SELECT CASE WHEN `ccc` = 'Cheque' AND `chqdate` IS NOT NULL AND CAST(`chqdate` AS CHAR) NOT IN ('','0000-00-00','0000-00-00 00:00:00') THEN DATE(`chqdate`) ELSE DATE(`date`) END AS d\r\n" +
            "  FROM `acctransaction` WHERE (`AccountDr` = '" + PelbeVanDb.MEs(accId) + "' OR `AccountCr` = '" + PelbeVanDb.MEs(accId) + "') AND `PelbevanRef` NOT IN ('Disable','Opening')" +
            ChequeStatusRules.SqlExcludeRejectedPredicate("") +
            "\r\n  UNION ALL\r\n" +
            "  SELECT DATE(`Date`) AS d FROM `journal` WHERE `ParticulerId` = '" + PelbeVanDb.MEs(accId) + "' AND COALESCE(`moredetails`->>'$.status','active') != 'disable'\r\n" +
            ") x WHERE x.d > CURDATE();", cs).ConfigureAwait(false);
        // With no future date, MIN yields NULL, which arrives as empty or 'NULL'. Both map to '',
        // meaning nothing to recheck. Otherwise the result is the epoch of that day's midnight.
        if (string.IsNullOrWhiteSpace(s) || s == "NULL") return "";
        if (!DateTime.TryParse(s, out var next)) return "";
        return PelbeVanHelper1.TimeToEpoch(next.Date).ToString();
    }

    /// <summary>
    /// Updates <c>next_recheck_epoch</c> for one account from remaining forecast legs (cheques pending / future ledger dates).
    /// </summary>
    public static async Task RefreshNextRecheckEpochForAccountAsync(string accId, string costCentre = "", string locId = "", string cs = "")
    {
        if (string.IsNullOrWhiteSpace(accId)) return;
        if (costCentre == null) costCentre = "";
        if (locId == null) locId = "";
        // The UPDATE touches only an existing row; if no row exists for this key, nothing is
        // written.
        string epoch = await ComputeNextRecheckEpochStringAsync(accId, cs).ConfigureAwait(false);
        string ts = EpochNow();
        string q = "UPDATE `account_balance` SET `next_recheck_epoch` = '" + PelbeVanDb.MEs(epoch) +
                   "', `last_updated` = '" + ts + "' WHERE `acc_id` = '" + PelbeVanDb.MEs(accId) +
                   "' AND `cost_centre` = '" + PelbeVanDb.MEs(costCentre) + "' AND `loc_id` = '" + PelbeVanDb.MEs(locId) + "';";
        _ = await PelbeVanDb.MySQLWorkAsync(q, "", cs).ConfigureAwait(false);
    }

    /// <summary>Recompute up to <paramref name="maxAccounts"/> rows whose <c>next_recheck_epoch</c> is due. Returns the number processed.</summary>
    public static async Task<int> ProcessDueForecastRechecksAsync(int maxAccounts = 50)
    {
        int nowEpoch = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
        // A row is due when its epoch is set (not '' or '0') and at or before now. maxAccounts
        // below 1 is raised to 1. The recompute moves the epoch to a day after today or clears it,
        // so a processed row is not selected again today.
        string sql = "SELECT `acc_id`, `cost_centre`, `loc_id` FROM `account_balance` WHERE `next_recheck_epoch` != '' AND `next_recheck_epoch` != '0' AND CAST(`next_recheck_epoch` AS UNSIGNED) <= " +
                     nowEpoch.ToString(CultureInfo.InvariantCulture) + " LIMIT " +
                     Math.Max(1, maxAccounts).ToString(CultureInfo.InvariantCulture) + ";";
        int processed = 0;
        await foreach (var (accId, cc, loc) in PelbeVanDb.MySQLStreamAsync(sql,
            r => (
                r.IsDBNull(0) ? "" : r.GetString(0),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.IsDBNull(2) ? "" : r.GetString(2))))
        {
            // Recomputes with the row's own cost centre and location. The row is counted whether
            // or not anything changed.
            await RecomputeStoredAndForecastForSingleAccountAsync(accId, cc, loc).ConfigureAwait(false);
            processed++;
        }
        return processed;
    }

    /// <summary>MySQL stored current balance for a single account id at given cost centre and location.</summary>
    public static async Task<double?> TryGetCachedStoredNetAsync(string accId, string costCentre = "", string locId = "")
    {
        // Reads the same current_balance column with the same key and the same null/0 rules as
        // TryGetCachedBalanceAsync.
        if (string.IsNullOrWhiteSpace(accId)) return null;
        if (costCentre == null) costCentre = "";
        if (locId == null) locId = "";
        string sql = "SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = '" +
                     PelbeVanDb.MEs(accId) + "' AND `cost_centre` = '" + PelbeVanDb.MEs(costCentre) +
                     "' AND `loc_id` = '" + PelbeVanDb.MEs(locId) + "' LIMIT 1;";
        var res = await PelbeVanDb.MySQLSelectTAsync(sql,
            r => new CachedAmountRow(r.IsDBNull(0) ? 0 : r.GetDouble(0)));
        if (res == null || res.Count == 0) return null;
        return res[0].Amount;
    }

    /// <summary>Recompute stored + forecast for given accounts at the given cost centre and location.</summary>
    public static async Task RecomputeBalancesFromLedgerAsync(IEnumerable<string>? accIds, string costCentre = "", string locId = "")
    {
        if (accIds == null) return;
        // Blank ids are dropped and duplicates removed, so each account is recomputed once.
        var list = accIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        if (list.Count == 0) return;
        foreach (string id in list)
            await RecomputeStoredAndForecastForSingleAccountAsync(id, costCentre, locId).ConfigureAwait(false);
    }

    /// <summary>
    /// Full recompute for one account: stored = ledger up to end of today, forecast = from tomorrow on;
    /// cheques still pending are moved from stored to forecast.
    /// </summary>
    public static async Task RecomputeStoredAndForecastForSingleAccountAsync(string accId, string costCentre = "", string locId = "")
    {
        if (string.IsNullOrWhiteSpace(accId)) return;
        // The scope returned by PelbeVanBranchScope.PushReport is held until the method returns,
        // then disposed.
        using var _ = PelbeVanBranchScope.PushReport(0, null);
        var lqm = new LargeQueryModel();
        // Stored covers everything through the last tick of today and forecast starts at
        // tomorrow's midnight, so the two ranges meet with no overlap or gap.
        DateTime storedEnd = DateTime.Today.AddDays(1).AddTicks(-1);
        DateTime startForecast = DateTime.Today.AddDays(1);
        // Both ranges use the same account and cost centre. locId is not passed to
        // AccountDebitCredit and is used only in the final upsert key.
        var (sD, sC) = await lqm.AccountDebitCredit(accId, costCentre, DateTime.MinValue, storedEnd, true).ConfigureAwait(false);
        var (fD, fC) = await lqm.AccountDebitCredit(accId, costCentre, startForecast, DateTime.MaxValue, true).ConfigureAwait(false);
        // Pending cheques dated up to today fall inside the stored range, so their amounts are
        // moved from stored to forecast. Their account match ignores cost centre. Example: a
        // stored debit of 1000 with a pending 200 cheque on that side gives stored 800 and adds
        // 200 to forecast debit.
        var (deferredDr, deferredCr) = await GetChequeDeferredDrCrForAccountAsync(accId).ConfigureAwait(false);
        sD -= deferredDr;
        sC -= deferredCr;
        fD += deferredDr;
        fC += deferredCr;
        // The recheck epoch is computed in the same pass, so the row's next due date fits the new
        // forecast.
        string nextEpoch = await ComputeNextRecheckEpochStringAsync(accId).ConfigureAwait(false);
        // Overwrites the whole row, replacing any drift left by earlier incremental deltas.
        await UpsertBalanceRowFullAsync(accId, sD, sC, fD, fC, nextEpoch, costCentre, locId).ConfigureAwait(false);
    }

    /// <summary>Cheque lines dated up to today that are still pending (Issued/Deposited, or future cheque date); (debit side, credit side) for one account.</summary>
    private static async Task<(double Debit, double Credit)> GetChequeDeferredDrCrForAccountAsync(string accId)
    {
        // Cheque rows dated up to today count as pending in two cases. Either their status is
        // Issued or Deposited, or they have no usable status (invalid JSON, empty or Cleared) and
        // a cheque date after today. As in the delta path, an AccountCr match adds to debit and an
        // AccountDr match adds to credit. A row naming the account on both sides adds to both.
        string sql = "SELECT `AccountDr`, `AccountCr`, `Amount` FROM `acctransaction` WHERE (`AccountDr` = '" + PelbeVanDb.MEs(accId) +
                     "' OR `AccountCr` = '" + PelbeVanDb.MEs(accId) + "') AND `ccc` = 'Cheque' AND `PelbevanRef` NOT IN ('Disable','Opening') " +
                     "AND DATE(`date`) <= CURDATE() AND ((JSON_VALID(`moredetails`) AND `moredetails`->>'$.CheqStatus' IN ('Issued','Deposited')) " +
                     "OR ((NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.CheqStatus','') IN ('','Cleared')) AND `chqdate` IS NOT NULL AND DATE(`chqdate`) > CURDATE()));";
        double debit = 0;
        double credit = 0;
        await foreach (var (accountDr, accountCr, amount) in PelbeVanDb.MySQLStreamAsync(sql,
            r => (
                r.IsDBNull(0) ? "" : r.GetString(0),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.IsDBNull(2) ? 0d : r.GetDouble(2))))
        {
            if (amount == 0) continue;
            if (accountCr == accId) debit += amount;
            if (accountDr == accId) credit += amount;
        }
        return (debit, credit);
    }

    /// <summary>
    /// Recomputes stored + forecast for the given ids (delegates to <see cref="RecomputeBalancesFromLedgerAsync"/>).
    /// </summary>
    public static Task RefreshBalancesAsync(IEnumerable<string>? accIds, string costCentre = "", string locId = "")
        => RecomputeBalancesFromLedgerAsync(accIds, costCentre, locId);
    /// <summary>
    /// Process-wide flag, set once seeding succeeds or does not apply. Later calls then return at
    /// once unless force is true.
    /// </summary>
    private static bool _virtualTaxIdsSeeded;

    public static async Task SeedVirtualTaxAccountIdsAsync(bool force = false)
    {
        if (_virtualTaxIdsSeeded && !force) return;
        
        // The tax type is compared in lower case with an empty default. A missing rules object
        // therefore takes the last branch and marks seeding done without a query.
        string taxType = (ZendeRix.Models.Sealed.PelbevanPref._govRules?.TaxType ?? "").ToLower();
        string q;
        if (taxType == "vat")
        {
            // VAT ids: OPVAT/OPCESS from sales items (normal and return bills separately),
            // IPVAT/IPCESS from inventory (normal and return), and IPVAT from active expenses,
            // each with the earliest date for that rate. The string ends with ')x GROUP BY
            // x.`id`;', which closes the derived table opened in the INSERT below and merges ids
            // that several branches produce.
            q = "SELECT CONCAT('OPVAT',`Vat`) AS 'id', MIN(`Date`) AS 'd' FROM `sales_items` WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` != 'Return' GROUP BY `Vat` " +
                "UNION ALL SELECT CONCAT('OPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` " +
                "UNION ALL SELECT CONCAT('OPVAT',`Vat`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `Vat` != 0 AND `invoicetype` = 'Return' GROUP BY `Vat` " +
                "UNION ALL SELECT CONCAT('OPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` " +
                "UNION ALL SELECT CONCAT('IPVAT',`Tax`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPCESS',`Cess`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Cess` != 0 GROUP BY `Cess` " +
                "UNION ALL SELECT CONCAT('IPVAT',`Tax`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPCESS',`Cess`), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Cess` != 0 GROUP BY `Cess` " +
                "UNION ALL SELECT CONCAT('IPVAT',`tax`), MIN(`Date`) FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 GROUP BY `tax` " +
                ")x GROUP BY x.`id`;";
        }
        else if (taxType == "gst")
        {
            // GST ids use the same scheme. Sales rates give OPCGST/OPSGST/OPIGST/OPCESS. Inventory
            // and expense tax rates are halved into IPCGST/IPSGST for intrastate rows and kept
            // whole as IPIGST for interstate rows, plus IPCESS for inventory cess. Inventory uses
            // its intersate flag and expenses use moredetails interstate.
            q = "SELECT CONCAT('OPCGST',`CGST`) AS 'id', MIN(`Date`) AS 'd' FROM `sales_items` WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` != 'Return' GROUP BY `CGST` " +
                "UNION ALL SELECT CONCAT('OPSGST',`SGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` != 'Return' GROUP BY `SGST` " +
                "UNION ALL SELECT CONCAT('OPIGST',`IGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` != 'Return' GROUP BY `IGST` " +
                "UNION ALL SELECT CONCAT('OPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` != 'Return' GROUP BY `cess` " +
                "UNION ALL SELECT CONCAT('OPCGST',`CGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `CGST` != 0 AND `invoicetype` = 'Return' GROUP BY `CGST` " +
                "UNION ALL SELECT CONCAT('OPSGST',`SGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `SGST` != 0 AND `invoicetype` = 'Return' GROUP BY `SGST` " +
                "UNION ALL SELECT CONCAT('OPIGST',`IGST`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `IGST` != 0 AND `invoicetype` = 'Return' GROUP BY `IGST` " +
                "UNION ALL SELECT CONCAT('OPCESS',`cess`), MIN(`Date`) FROM `sales_items` WHERE `BillStatus`!='Disable' AND `cess` != 0 AND `invoicetype` = 'Return' GROUP BY `cess` " +
                "UNION ALL SELECT CONCAT('IPCGST',(`Tax`/2)+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPSGST',(`Tax`/2)+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPIGST',`Tax`+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPCESS',`Cess`+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` != 'Return' AND `Cess` != 0 GROUP BY `Cess` " +
                "UNION ALL SELECT CONCAT('IPCGST',(`Tax`/2)+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPSGST',(`Tax`/2)+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPIGST',`Tax`+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` " +
                "UNION ALL SELECT CONCAT('IPCESS',`Cess`+0), MIN(`Date`) FROM `inventory` WHERE `Ref` != 'Disable' AND `Mode` = 'Return' AND `Cess` != 0 GROUP BY `Cess` " +
                "UNION ALL SELECT CONCAT('IPCGST',(`tax`/2)+0), MIN(`Date`) FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 AND COALESCE(moredetails->>'$.interstate','false') != 'true' GROUP BY `tax` " +
                "UNION ALL SELECT CONCAT('IPSGST',(`tax`/2)+0), MIN(`Date`) FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 AND COALESCE(moredetails->>'$.interstate','false') != 'true' GROUP BY `tax` " +
                "UNION ALL SELECT CONCAT('IPIGST',`tax`+0), MIN(`Date`) FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `tax` != 0 AND COALESCE(moredetails->>'$.interstate','false') = 'true' GROUP BY `tax` " +
                ")x GROUP BY x.`id`;";
        }
        else
        {
            // Neither VAT nor GST: there is nothing to seed, so the flag is set at once.
            _virtualTaxIdsSeeded = true;
            return;
        }

        // INSERT IGNORE adds only ids with no row yet at empty cost centre and location, leaving
        // existing totals untouched. created_at is the earliest source date, or NOW() when that is
        // NULL. The flag is set only when the write reports success, so a failed seed runs again
        // on the next call.
        if (await PelbeVanDb.MySQLWorkAsync(
            "INSERT IGNORE INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `last_updated`, `created_at`) " +
            $"SELECT x.`id`, '', '', '{EpochNow()}', COALESCE(MIN(x.`d`), NOW()) FROM ({q}").ConfigureAwait(false))
            _virtualTaxIdsSeeded = true;
    }

    /// <summary>
    /// Recomputes stored + forecast for every loaded account (cost centre and location empty)
    /// via <see cref="RecomputeBalancesFromLedgerAsync"/>.
    /// </summary>
    public static async Task RebuildAllAsync()
    {
        // Account groups and accounts are loaded before _usersList is read. These awaits keep the
        // caller's context, unlike the ConfigureAwait(false) calls elsewhere.
        await AccountsModel._allAccList.LoadAccSubGroup();
        await AccountsModel._allAccList.LoadAllAccounts();
        // A null account list gives an empty id list, so the rebuild then only marks everything
        // dirty.
        var ids = AccountsModel._allAccList._usersList?.Select(x => x.id).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList()
                  ?? new List<string>();
        // Suppress per-account outbox entries during the rebuild; everything is marked dirty once at the end.
        GalnorioCreditHelper.SuppressOutbox = true;
        // finally restores SuppressOutbox even if a recompute throws. In that case the exception
        // also skips MarkAllDirtyAsync below.
        try
        {
            await RecomputeBalancesFromLedgerAsync(ids).ConfigureAwait(false);
        }
        finally
        {
            GalnorioCreditHelper.SuppressOutbox = false;
        }
        // One bulk dirty mark replaces the per-account marks suppressed above.
        await GalnorioCreditHelper.MarkAllDirtyAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Rebuild account_balance from trial balance data
    /// (<see cref="LargeQueryModel.LoadTrialBalanceData"/> over the full date range, once for stored and once for overall totals).
    /// </summary>
    public static async Task<bool> ResetTotalAccountBalanceFromTrialBalanceAsync()
    {
        // The report scope lasts for the whole rebuild and is disposed on return, including the
        // early false returns.
        using var _ = PelbeVanBranchScope.PushReport(0, null);
        // Build both TB snapshots.
        await AccountsModel._allAccList.LoadAccSubGroup().ConfigureAwait(false);
        await AccountsModel._allAccList.LoadAllAccounts().ConfigureAwait(false);

        var lqmStored = new LargeQueryModel();
        // Both snapshots cover the full date range and differ only in the last argument: the first
        // supplies stored totals and the second overall totals. If either load fails, the method
        // returns false before the truncate, so existing balances survive.
        bool okStored = await lqmStored.LoadTrialBalanceData(DateTime.MinValue, DateTime.MaxValue, false, false, false).ConfigureAwait(false);
        if (!okStored) return false;

        var lqmTotal = new LargeQueryModel();
        bool okTotal = await lqmTotal.LoadTrialBalanceData(DateTime.MinValue, DateTime.MaxValue, false, false, true).ConfigureAwait(false);
        if (!okTotal) return false;

        // Full table reset, then insert only account-level totals (cost/loc always empty string for this path).
        await PelbeVanDb.MySQLWorkAsync("TRUNCATE TABLE `account_balance`;").ConfigureAwait(false);

        // Trial balance rows are indexed by account id. When an id appears more than once, only
        // its first row is used.
        var storedByAccId = lqmStored.WholeTrialBal
            .Where(x => !string.IsNullOrWhiteSpace(x.AccID))
            .GroupBy(x => x.AccID!)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var totalByAccId = lqmTotal.WholeTrialBal
            .Where(x => !string.IsNullOrWhiteSpace(x.AccID))
            .GroupBy(x => x.AccID!)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Write TB-derived totals for every loaded user account (zero if a user is missing in TB maps).
        var userIds = AccountsModel._allAccList._usersList?
            .Where(a => !string.IsNullOrWhiteSpace(a.id))
            .Select(a => a.id)
            .Distinct()
            .ToList() ?? new List<string>();
        string ts = EpochNow();
        const int insertBatch = 250;
        // Inserts value tuples in batches of 250. Example: 600 accounts give offsets 0, 250 and
        // 500, with batches of 250, 250 and 100.
        for (int offset = 0; offset < userIds.Count; offset += insertBatch)
        {
            var tuples = new List<string>(insertBatch);
            foreach (string? accId in userIds.Skip(offset).Take(insertBatch))
            {
                // A missing account leaves stored or overall null, and its totals below become 0.
                storedByAccId.TryGetValue(accId!, out var stored);
                totalByAccId.TryGetValue(accId!, out var overall);

                // Current/forecast decomposition:
                // Current  = stored total
                // Forecast = overall total - current total
                double storedDebit = stored != null ? stored.opening + stored.Debit : 0;
                double storedCredit = stored != null ? stored.Credit : 0;
                double totalDebit = overall != null ? overall.opening + overall.Debit : 0;
                double totalCredit = overall != null ? overall.Credit : 0;

                // The opening balance is folded into the debit side only. Example: stored opening
                // 100, Debit 50, Credit 30 and overall opening 100, Debit 80, Credit 30 give
                // current 150/30 and forecast 30/0.
                double forecastDebit = totalDebit - storedDebit;
                double forecastCredit = totalCredit - storedCredit;
                // The row carries the account's next recheck epoch, so ProcessDueForecastRechecksAsync
                // picks it up when its earliest future date arrives.
                string nextEpoch = await ComputeNextRecheckEpochStringAsync(accId!).ConfigureAwait(false);
                // Each tuple has empty cost centre and location, and its numbers use the invariant
                // culture. The recheck query runs once per account, so the loop costs one round
                // trip per account plus one insert per batch.
                tuples.Add(
                    $"('{PelbeVanDb.MEs(accId)}', '', '', {storedDebit.ToString(CultureInfo.InvariantCulture)}, {storedCredit.ToString(CultureInfo.InvariantCulture)}, {forecastDebit.ToString(CultureInfo.InvariantCulture)}, {forecastCredit.ToString(CultureInfo.InvariantCulture)}, '{PelbeVanDb.MEs(nextEpoch)}', '{ts}')");
            }

            // Guards against an INSERT with an empty VALUES list.
            if (tuples.Count == 0) continue;
            string insertFromTbSql =
                "INSERT INTO `account_balance` (`acc_id`, `cost_centre`, `loc_id`, `debit_total`, `credit_total`, `forecast_debit`, `forecast_credit`, `next_recheck_epoch`, `last_updated`) VALUES " +
                string.Join(", ", tuples) + ";";
            // A plain INSERT is enough here because the table was just truncated and userIds holds
            // no duplicates.
            await PelbeVanDb.MySQLWorkAsync(insertFromTbSql).ConfigureAwait(false);
        }

        // Tax ids are seeded after the account rows, with force set because the truncate removed
        // the earlier seeded rows. INSERT IGNORE keeps any account row already written under the
        // same id.
        await SeedVirtualTaxAccountIdsAsync(true).ConfigureAwait(false);
        // Every account is marked dirty once at the end.
        await GalnorioCreditHelper.MarkAllDirtyAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>Helpers for safe datetime extraction from MySQL readers.</summary>
    private static DateTime SafeGetDateTime(MySqlDataReader reader, int ordinal, DateTime defaultValue)
    {
        // NULL, or a value the reader cannot return as DateTime, gives the default. The catch
        // swallows any exception from GetDateTime.
        if (reader.IsDBNull(ordinal)) return defaultValue;
        try { return reader.GetDateTime(ordinal); } catch { return defaultValue; }
    }

    private static DateTime? SafeGetNullableDateTime(MySqlDataReader reader, int ordinal)
    {
        // Nullable variant: NULL and unreadable values both become null.
        if (reader.IsDBNull(ordinal)) return null;
        try
        {
            return reader.GetDateTime(ordinal);
        }
        catch
        {
            return null;
        }
    }



}
