/*
 * A per-account cash and bank summary built by LoadAsync from a single query, in which each figure
 * is the sum of correlated subqueries over acctransaction, expence and journal. Results are read
 * into a temporary list and only then swapped into Rows, after which the five totals are raised by
 * hand. Each CashFlowRow loads its own entries lazily through ToggleRowAsync and keeps them until
 * the next LoadAsync, which replaces every row object. FromDate and ToDate feed both queries and
 * OpenStatement, but changing them does not reload anything by itself.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// Cash flow per cash and bank account (account group 3) over FromDate..ToDate: the opening
    /// balance, money in (debits), money out (credits), the net movement and the closing balance of
    /// each account (Rows) and their totals. A row expands (ToggleRowAsync) into its entries of the
    /// period; OpenStatement opens the account's statement for the period.
    /// </summary>
    public partial class CashFlowReportVM : ObservableObject
    {
        /// <summary>
        /// Defaults to the first day of the current month, so the initial load covers
        /// month-to-date.
        /// </summary>
        [ObservableProperty] public partial DateTime FromDate { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        [ObservableProperty] public partial DateTime ToDate { get; set; } = DateTime.Today;
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public ObservableCollection<CashFlowRow> Rows { get; set; } = new();

        public double TotalOpening => Rows.Sum(x => x.Opening);
        public double TotalCashIn => Rows.Sum(x => x.CashIn);
        public double TotalCashOut => Rows.Sum(x => x.CashOut);
        public double TotalNetMovement => Rows.Sum(x => x.NetMovement);
        public double TotalClosing => Rows.Sum(x => x.Closing);

        public CashFlowReportVM()
        {
            // The initial load is not awaited; a click on search while it runs is dropped by the
            // IsLoading guard.
            _ = LoadAsync();
        }

        /// <summary>Reloads the rows for the current period.</summary>
        public async Task LoadAsync()
        {
            // Prevents overlapping loads from interleaving their Clear and Add on Rows.
            if (IsLoading) return;
            try
            {
                IsLoading = true;
                // Dates are sent as yyyy-MM-dd text. The period columns use BETWEEN, which
                // includes both ends, while the opening uses < @from, so no entry is counted
                // twice.
                var parameters = new Dictionary<string, object?>
                {
                    ["@from"] = FromDate.ToString("yyyy-MM-dd"),
                    ["@to"] = ToDate.ToString("yyyy-MM-dd"),
                    ["@forecast"] = string.Join(",", ChequeStatusRules.ForecastStatuses)
                };
                // As the ledger reads them: the report's outlets, and no uncleared cheque in the opening.
                string tr = Helper.OpeningOutletHelper.ReportAccTransAnd("t"), ex = PelbeVanBranchScope.ReportAnd("e.`outlet_id`"), jr = PelbeVanBranchScope.ReportAnd("j.`outlet_id`");
                // The opening balance is the stored Opening plus acctransaction entries before the
                // period, where a credit to the account adds and a debit subtracts, minus expenses
                // paid from it, plus journal debit minus credit. Cheques whose CheqStatus is in
                // the forecast list are left out of the opening only; invalid JSON counts as no
                // status. Example: Opening 1000, earlier credit 500, debit 200, expense 100,
                // journal debit 50 gives 1250. CashIn is credits plus journal debits; CashOut is
                // debits plus expenses plus journal credits.
                string sql = "SELECT a.`id` AS 'AccountId', a.`Name` AS 'AccountName', COALESCE(g.`subGroup`,'') AS 'SubGroupLabel', "
                    + "a.`Opening` + COALESCE((SELECT SUM(IF(t.`AccountCr` = a.`id`, t.`Amount`, -t.`Amount`)) FROM `acctransaction` t "
                    + "  WHERE (t.`AccountDr` = a.`id` OR t.`AccountCr` = a.`id`) AND t.`PelbevanRef` != 'Disable' AND t.`date` < @from" + tr
                    + "  AND NOT FIND_IN_SET(TRIM(COALESCE(JSON_UNQUOTE(JSON_EXTRACT(CASE WHEN JSON_VALID(t.`moredetails`) THEN t.`moredetails` ELSE '{}' END, '$.CheqStatus')), '')), @forecast)), 0) "
                    + "- COALESCE((SELECT SUM(e.`Amount`) FROM `expence` e WHERE e.`account` = a.`id` AND COALESCE(e.`md`, '') != 'Disable' AND e.`Date` < @from" + ex + "), 0) "
                    + "+ COALESCE((SELECT SUM(j.`Debit` - j.`Credit`) FROM `journal` j WHERE j.`ParticulerId` = a.`id` AND j.`Date` < @from" + jr + "), 0) AS 'Opening', "
                    + "COALESCE((SELECT SUM(t.`Amount`) FROM `acctransaction` t WHERE t.`AccountCr` = a.`id` AND t.`PelbevanRef` != 'Disable' "
                    + "  AND t.`date` BETWEEN @from AND @to" + tr + "), 0) "
                    + "+ COALESCE((SELECT SUM(j.`Debit`) FROM `journal` j WHERE j.`ParticulerId` = a.`id` AND j.`Date` BETWEEN @from AND @to" + jr + "), 0) AS 'CashIn', "
                    + "COALESCE((SELECT SUM(t.`Amount`) FROM `acctransaction` t WHERE t.`AccountDr` = a.`id` AND t.`PelbevanRef` != 'Disable' "
                    + "  AND t.`date` BETWEEN @from AND @to" + tr + "), 0) "
                    + "+ COALESCE((SELECT SUM(e.`Amount`) FROM `expence` e WHERE e.`account` = a.`id` AND COALESCE(e.`md`, '') != 'Disable' AND e.`Date` BETWEEN @from AND @to" + ex + "), 0) "
                    + "+ COALESCE((SELECT SUM(j.`Credit`) FROM `journal` j WHERE j.`ParticulerId` = a.`id` AND j.`Date` BETWEEN @from AND @to" + jr + "), 0) AS 'CashOut' "
                    + "FROM (" + Msql.AllAccounts(true) + ") a LEFT JOIN `accgroups` g ON CAST(g.`id` AS CHAR) = a.`SubGroupID` "
                    + "WHERE a.`GroupID` = '3' ORDER BY a.`Name`;";

                // Collecting first means a query that fails partway leaves the previous rows on
                // screen.
                var rows = new List<CashFlowRow>();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, PelbeVanDb.ReadRow<CashFlowRow>, parameters: parameters))
                    rows.Add(row);

                Rows.Clear();
                foreach (var row in rows)
                    Rows.Add(row);
                // The totals are computed over Rows and do not raise change notifications on their
                // own, so they are raised after the refill.
                OnPropertyChanged(nameof(TotalOpening));
                OnPropertyChanged(nameof(TotalCashIn));
                OnPropertyChanged(nameof(TotalCashOut));
                OnPropertyChanged(nameof(TotalNetMovement));
                OnPropertyChanged(nameof(TotalClosing));
            }
            catch (Exception ex)
            {
                // After an error Rows keeps whatever it showed before.
                await MessageBox2.GetService().ShowMD(ex.Message, "Cash flow");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Expands or collapses a row. Its entries of the period are loaded the first time it
        /// expands.
        /// </summary>
        public async Task ToggleRowAsync(CashFlowRow row)
        {
            if (row == null) return;
            // Collapsing keeps Entries, so expanding again shows them without a new query.
            if (row.IsExpanded)
            {
                row.IsExpanded = false;
                return;
            }
            if (!row.EntriesLoaded)
            {
                try
                {
                    var parameters = new Dictionary<string, object?>
                    {
                        ["@acc"] = row.AccountId,
                        ["@from"] = FromDate.ToString("yyyy-MM-dd"),
                        ["@to"] = ToDate.ToString("yyyy-MM-dd")
                    };
                    // The column aliases come from the first SELECT, and the expense and journal
                    // branches fill them by position. The final ORDER BY sorts the whole union, so
                    // entries on the same date are ordered by ids that come from three different
                    // tables.
                    string sql = "SELECT t.`date` AS 'Date', t.`Type` AS 'Type', CONCAT(t.`perfix`, t.`entryno`) AS 'EntryNo', t.`Particular` AS 'Particular', "
                        + "IF(t.`AccountCr` = @acc, t.`Amount`, 0) AS 'CashIn', IF(t.`AccountDr` = @acc, t.`Amount`, 0) AS 'CashOut', t.`id` AS 'RowId' "
                        + "FROM `acctransaction` t WHERE (t.`AccountDr` = @acc OR t.`AccountCr` = @acc) AND t.`PelbevanRef` != 'Disable' "
                        + "AND t.`date` BETWEEN @from AND @to " + Helper.OpeningOutletHelper.ReportAccTransAnd("t")
                        // Expenses paid from the account (money out) and its journal lines (debit in, credit out), as the ledger reads them.
                        + "UNION ALL SELECT e.`Date`, 'Expense', e.`expid`, e.`PayeeName`, 0, e.`Amount`, e.`id` FROM `expence` e "
                        + "WHERE e.`account` = @acc AND COALESCE(e.`md`, '') != 'Disable' AND e.`Date` BETWEEN @from AND @to " + PelbeVanBranchScope.ReportAnd("e.`outlet_id`") + " "
                        + "UNION ALL SELECT j.`Date`, 'Journal', j.`jvno`, j.`Narration`, j.`Debit`, j.`Credit`, j.`id` FROM `journal` j "
                        + "WHERE j.`ParticulerId` = @acc AND j.`Date` BETWEEN @from AND @to " + PelbeVanBranchScope.ReportAnd("j.`outlet_id`") + " ORDER BY `Date`, `RowId`;";
                    // Cleared first so a retry after a failed read does not keep a partial list.
                    row.Entries.Clear();
                    await foreach (var entry in PelbeVanDb.MySQLStreamAsync(sql, PelbeVanDb.ReadRow<CashFlowEntry>, parameters: parameters))
                        row.Entries.Add(entry);
                    row.EntriesLoaded = true;
                }
                catch (Exception ex)
                {
                    await MessageBox2.GetService().ShowMD(ex.Message, "Cash flow");
                    // On failure the row stays collapsed and EntriesLoaded stays false, so the
                    // next click tries again.
                    return;
                }
            }
            row.IsExpanded = true;
        }

        /// <summary>Opens the statement of the row's account for the report period.</summary>
        public void OpenStatement(CashFlowRow row)
        {
            // Rows without an account id open nothing.
            if (row == null || string.IsNullOrEmpty(row.AccountId)) return;
            PelbeVanMainHelper2.GetService().viewAccStatement(row.AccountId, FromDate, ToDate);
        }
    }

    /// <summary>One cash or bank account of the cash flow report.</summary>
    public partial class CashFlowRow : ObservableObject
    {
        public string AccountId { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string SubGroupLabel { get; set; } = "";
        public double Opening { get; set; }
        public double CashIn { get; set; }
        public double CashOut { get; set; }
        public double NetMovement => CashIn - CashOut;
        /// <summary>
        /// Example: Opening 1250, CashIn 400, CashOut 220 gives NetMovement 180 and Closing 1430.
        /// </summary>
        public double Closing => Opening + NetMovement;

        /// <summary>Whether the row shows its entries (Entries).</summary>
        [ObservableProperty] public partial bool IsExpanded { get; set; }
        /// <summary>
        /// Set only after every entry is read, and reset only when LoadAsync builds new rows.
        /// </summary>
        public bool EntriesLoaded { get; set; }
        public ObservableCollection<CashFlowEntry> Entries { get; set; } = new();
    }

    /// <summary>One entry of a cash or bank account within the period.</summary>
    public class CashFlowEntry
    {
        public DateTime Date { get; set; }
        public string Type { get; set; } = "";
        public string EntryNo { get; set; } = "";
        public string Particular { get; set; } = "";
        public double CashIn { get; set; }
        public double CashOut { get; set; }
    }
}
