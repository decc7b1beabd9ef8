/*
 * Builds report views from the rows in WholeTrialBal: grouped totals at four drill-down levels,
 * income and expenditure lists chosen by group id range, and both sides of the balance sheet, each
 * led by a synthetic row for closing stock or profit/loss. BalanceSheetLiability can run the four
 * profit and loss passes itself to get that row, and AddBalanceSheetDifference compares the two
 * side totals and builds a hint text explaining any mismatch. The load methods fill each
 * transaction source up to an end date, then arrange and notify the matching view. AccountBalance
 * and AccountDebitCredit reuse LoadAccountStatement and sum the resulting rows.
 */
using ICSharpCode.SharpZipLib.Zip;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM.Finance;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.LargeQueryModel;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        #region Profit & Loss Data

        /// <summary>
        /// Picks the deepest level whose argument is not null or "All", testing from the top, so
        /// later arguments are ignored once an earlier one is "All". Each branch replaces
        /// GroupStatement with one row per key, summing opening, Debit and Credit.
        /// </summary>
        private void ArrangeGroupStatement(string mainGroupType, string mainGroupId, string subGroupId)
        {
            if (mainGroupType is null or "All")
            {
                GroupStatement = WholeTrialBal.GroupBy(x => x.MainHead).Select(x => new GroupStatement { MainHead = x.Key, Openingbal = x.Sum(y => y.opening), Debit = x.Sum(y => y.Debit), Credit = x.Sum(y => y.Credit) }).ToList();
            }
            else if (mainGroupId is null or "All")
            {

                // One row per main group within the chosen head; the group name is found by
                // matching the key against the sub-group list's gid.
                GroupStatement = WholeTrialBal.Where(x => x.MainHead == mainGroupType).GroupBy(x => x.MainGroupID).Select(x => new GroupStatement
                {

                    MainHead = x.FirstOrDefault()?.MainHead ?? "",
                    MainGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.gid == x.Key)?.Group ?? "",
                    Openingbal = x.Sum(y => y.opening),
                    Debit = x.Sum(y => y.Debit),
                    Credit = x.Sum(y => y.Credit)
                }).ToList();
            }
            else if (subGroupId is null or "All")
            {
                // Filters on mainGroupId alone and looks up names by matching each SubGroupID key
                // against the sub-group list's id.
                GroupStatement = WholeTrialBal.Where(x => x.MainGroupID == mainGroupId).GroupBy(x => x.SubGroupID).Select(x => new GroupStatement
                {
                    MainHead = x.FirstOrDefault()?.MainHead ?? "",
                    MainGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == x.Key)?.Group ?? "",
                    MainSubGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == x.Key)?.subGroup ?? "",
                    Openingbal = x.Sum(y => y.opening),
                    Debit = x.Sum(y => y.Debit),
                    Credit = x.Sum(y => y.Credit)
                }).ToList();
            }
            else
            {
                // One row per account within the head, group and sub-group; group and sub-group
                // names come from subGroupId, so they are the same on every row.
                GroupStatement = WholeTrialBal.Where(x => x.MainHead == mainGroupType && x.MainGroupID == mainGroupId && x.SubGroupID == subGroupId).GroupBy(x => x.AccID).Select(x => new GroupStatement
                {
                    MainHead = x.FirstOrDefault()?.MainHead ?? "",
                    MainGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == subGroupId)?.Group ?? "",
                    MainSubGroup = AccountsModel._allAccList._accSubGroups?.FirstOrDefault(y => y.id == subGroupId)?.subGroup ?? "",
                    AccName = x.FirstOrDefault()?.Name ?? "",
                    Openingbal = x.Sum(y => y.opening),
                    Debit = x.Sum(y => y.Debit),
                    Credit = x.Sum(y => y.Credit),
                }).ToList();
            }
        }

        /// <summary>
        /// Takes rows with gid 14 to 17 that have any period debit or credit. opening is set to 0,
        /// so only period movement is carried.
        /// </summary>
        private void IncomeExpenditure_Expenditure()
        {
            // Clearing first makes repeated calls replace the list rather than append to it.
            IE_Expenditure.Clear();
            IE_Expenditure.AddRange(
                   WholeTrialBal.Where(x => x.gid >= 14 && x.gid <= 17 && (x.Debit != 0 || x.Credit != 0)).ToList()
                    .Select(x => new TBSingle
                    {
                        AccID = x.AccID,
                        MainGroupID = x.MainGroupID,
                        Name = x.Name,
                        _date = x._date,
                        SubGroupID = x.SubGroupID,
                        opening = 0,
                        Debit = x.Debit,
                        Credit = x.Credit
                    }).ToList()
            );
        }
        /// <summary>
        /// Same shape as the expenditure list but for gid 11 to 13.
        /// </summary>
        private void IncomeExpenditure_Income()
        {
            IE_Income.Clear();
            IE_Income.AddRange(
                   WholeTrialBal.Where(x => x.gid >= 11 && x.gid <= 13 && (x.Debit != 0 || x.Credit != 0)).ToList()
                    .Select(x => new TBSingle
                    {
                        AccID = x.AccID,
                        MainGroupID = x.MainGroupID,
                        Name = x.Name,
                        _date = x._date,
                        SubGroupID = x.SubGroupID,
                        opening = 0,
                        Debit = x.Debit,
                        Credit = x.Credit
                    }).ToList()
            );
        }

        private void BalanceSheetAsset()
        {

            BSAssets.Clear();

            // Closing stock is the summed BuyingTotal. A positive total goes to Debit and a
            // negative one to Credit as its absolute value, so -250 becomes Credit 250, and zero
            // leaves both at 0.
            var scTT = TrialBalStockClosing.Sum(x => x.BuyingTotal);
            BSAssets.Add(new TBSingle
            {
                AccID = "CloseStock_999",
                Name = "Closing Stock",
                opening = 0,
                Credit = scTT < 0 ? scTT * -1 : 0,
                Debit = scTT > 0 ? scTT : 0,
            });
            // Keeps gid up to 5 except sid 7, dropping rows whose balance rounds to zero at the
            // currency decimals; with 2 decimals a balance of 0.004 is dropped.
            BSAssets.AddRange(
                    WholeTrialBal.Where(x => x.gid <= 5 && x.sid != 7 && Math.Round(x.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) != 0).ToList()
                     .Select(x => new TBSingle
                     {
                         AccID = x.AccID,
                         MainGroupID = x.MainGroupID,
                         Name = x.Name,
                         _date = x._date,
                         SubGroupID = x.SubGroupID,
                         opening = x.opening,
                         Debit = x.Debit,
                         Credit = x.Credit
                     }).ToList()
            );
        }

        /// <summary>
        /// NaN marks "not supplied". Only plCredit is tested, so when a caller passes it, plDebit
        /// and plLabel are used exactly as passed.
        /// </summary>
        private void BalanceSheetLiability(double plCredit = double.NaN, double plDebit = double.NaN, string plLabel = null)
        {
            BSLiability.Clear();
            if (double.IsNaN(plCredit))
            {
                // The footer values and NettProfitOrLoss are read only after these four passes
                // have run.
                ProfitLossDirectExpense(ProfitLossType.DebitCreditOnly, true);
                ProfitLossDirectIncome(ProfitLossType.DebitCreditOnly, true);
                ProfitLossIndirectExpense(ProfitLossType.DebitCreditOnly);
                ProfitLossIndirectIncome(ProfitLossType.DebitCreditOnly);

                // Values are negated, but zero stays 0 so no negative zero is produced; an
                // indirect expense footer of 1200 gives plCredit -1200.
                plCredit = PLIndirectExpenseFooterValue == 0 ? 0 : (PLIndirectExpenseFooterValue * -1);
                plDebit = PLIndirectIncomeFooterValue == 0 ? 0 : (PLIndirectIncomeFooterValue * -1);
                plLabel = NettProfitOrLoss;
            }
            BSLiability.Add(new TBSingle
            {
                AccID = "ProfitLoss_999",
                Name = plLabel,
                opening = 0,
                Credit = plCredit,
                Debit = plDebit
            });
            // Keeps gid 6 to 10 with a nonzero rounded balance and negates Debit and Credit, so
            // Credit 500 becomes -500; zero is kept as 0.
            BSLiability.AddRange(
                    WholeTrialBal.Where(x => x.gid >= 6 && x.gid <= 10 && Math.Round(x.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) != 0).ToList()
                     .Select(x => new TBSingle
                     {
                         AccID = x.AccID,
                         MainGroupID = x.MainGroupID,
                         Name = x.Name,
                         _date = x._date,
                         SubGroupID = x.SubGroupID,
                         opening = x.opening,
                         Debit = x.Debit == 0 ? 0 : x.Debit * -1,
                         Credit = x.Credit == 0 ? 0 : x.Credit * -1
                     }).ToList()
            );
        }

        /// <summary>
        /// Liability total minus asset total, rounded to the currency decimals; positive means
        /// liabilities are larger.
        /// </summary>
        public double BSDifference { get; private set; }

        private void AddBalanceSheetDifference()
        {
            int _d = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            double diff = Math.Round(BSLiabilitySum - BSAssetsSum, _d);
            BSDifference = diff;
            BSDifferenceText = string.Empty;
            // A tallying sheet still notifies, so any earlier hint text shown by the view is
            // cleared.
            if (diff == 0) { NotifyBSDifference(); return; }

            //Break the reason down: find a difference in opening balances
            //and mention it in the hint text. Best-effort only.
            double openingDelta = AccountsModel._allAccList.SnapshotUsersList().Sum(CompanyOpening);
            //Include manual Opening Balance Contra entries (skip the BS_DIFF pair,
            //which IS the difference).
            foreach (var t in tbTranx.TranxData)
            {
                // Only entries tagged OBContra (case-insensitive) count toward the opening delta.
                if (!string.Equals(t.PelbevanRef, "OBContra", StringComparison.OrdinalIgnoreCase)) continue;
                // The BS_DIFF entry is skipped because it posts the difference itself and would
                // cancel it out.
                if (string.Equals(t.RefNo, "BS_DIFF", StringComparison.Ordinal)) continue;
                // ToAcc adds the amount and FromAcc subtracts it, so an entry with both sides set
                // nets to zero.
                if (!string.IsNullOrEmpty(t.ToAcc)) openingDelta += t.Amt;
                if (!string.IsNullOrEmpty(t.FromAcc)) openingDelta -= t.Amt;
            }
            openingDelta = Math.Round(openingDelta, _d);

            string cause;
            // If the opening delta matches the difference by magnitude within 0.01, it alone is
            // named as the cause. For example, diff 100.00 and openingDelta -100.00 gives the
            // first message, while an openingDelta of 40.00 gives the mixed message.
            if (openingDelta != 0 && Math.Abs(Math.Abs(openingDelta) - Math.Abs(diff)) < 0.01)
                cause = "a difference in opening balances";
            else if (openingDelta != 0)
                cause = $"a difference in opening balances ({Math.Abs(openingDelta):N2}) and unbalanced entries";
            else
                cause = "unbalanced entries";

            // The sign of diff picks the wording; the amount is shown as an absolute value with
            // two decimals.
            string head = diff > 0 ? "Liabilities exceed Assets" : "Assets exceed Liabilities";
            BSDifferenceText = $"Balance Sheet does not tally: {head} by {Math.Abs(diff):N2} ({cause}). " +
                              "Fix posts this amount to 'Opening Balance Equity'.";
            NotifyBSDifference();
        }

        private void NotifyBSDifference()
        {
            OnPropertyChanged(nameof(BSDifference));
            OnPropertyChanged(nameof(BSDifferenceText));
        }

        public void RemoveZeroBalance()
        {
            // Removes rows whose rounded Debit and Credit are both zero, whatever their opening
            // balance.
            WholeTrialBal.RemoveAll(x => Math.Round(x.Credit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) == 0 && Math.Round(x.Debit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) == 0);
        }

        #endregion

        public async Task LoadCreditReport(DateTime _toDate)
        {
            // The end date is stretched to the last tick of its day, so 5 March becomes 5 March
            // 23:59:59.9999999. MaxValue is left alone because adding a day to it would throw.
            if (_toDate != DateTime.MaxValue)
            {
                _toDate = _toDate.Date.AddDays(1).AddTicks(-1);
            }

            // Loads from the earliest date; a false result only raises an alert and nothing is
            // thrown.
            if (!await LoadTrialBalanceData(DateTime.MinValue, _toDate, false, true, false))
            {
                cs.MessageBox2.GetService().Alert("Error loading Trial Balance data!", "", Constants.MessageType.Notification);
            }
        }

        public async Task LoadAccountStatement(DateTime _fromDate, DateTime _toDate, string AccId, bool ShowOpening,
           string Costcentre, bool skipLoadMaster = false)
        {
            // Built-in accounts take their own path before the re-entry guard and without the
            // end-date stretch, so they are never blocked by a running load.
            if (IsBuiltInAccount(AccId))
            {
                if (_fromDate > _toDate)
                {
                    ZendeRix.cs.MessageBox2.GetService()
                        .Alert("Invalid date selection!", "", MessageType.Notification);
                    return;
                }
                Opening = ShowOpening;
                await LoadBuiltInStatementAsync(_fromDate, _toDate, AccId);
                ReloadAccStatementView();
                return;
            }
            // A second call during a load returns after a short notice instead of waiting.
            if (isLoadingAccStatement)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Loading in progress...!", "", 2);
                return;
            }
            isLoadingAccStatement = true;
            try
            {
            if (_fromDate > _toDate)
            {
                ZendeRix.cs.MessageBox2.GetService()
                    .Alert("Invalid date selection!", "", MessageType.Notification);
                isLoadingAccStatement = false;
                return;
            }

            if (_toDate != DateTime.MaxValue)
            {
                _toDate = _toDate.Date.AddDays(1).AddTicks(-1);
            }

            // The stretched end date is stored, and later loads in this method read toDate rather
            // than the argument.
            fromDate = _fromDate;
            toDate = _toDate;
            Opening = ShowOpening;

            if (!skipLoadMaster)
            {
                await AccountsModel._allAccList.LoadAccSubGroup();
                await AccountsModel._allAccList.LoadAllAccounts();
            }

            // "all" becomes a quoted, comma-separated list of every cost-centre id, for example
            // 'A', 'B', or an empty string when there are none.
            if (string.Equals(Costcentre, "all", StringComparison.OrdinalIgnoreCase))
            {
                var allIds = PelbevanPref._CostCentreList.GetAllIds();
                Costcentre = allIds.Any() ? string.Join(", ", allIds.Select(x => $"'{x}'")) : string.Empty;
            }
            else if (!string.IsNullOrEmpty(Costcentre))
            {
                // A single cost centre is quoted first, and its child ids are appended in the same
                // form, for example 'X', 'Y'.
                Costcentre = $"'{Costcentre}'";
                var allIds = PelbevanPref._CostCentreList.GetChildIds(Costcentre, true);
                if (allIds.Any())
                {
                    Costcentre += $", {string.Join(", ", allIds.Select(x => $"'{x}'"))}";
                }
            }

            // A missing account list counts as not virtual.
            bool isVirtualAccount = AccountsModel._allAccList?.UsersListContainsVirtualAccount(AccId) ?? false;

            await LoadOpeningOutletsAsync();

            // The trial balance is rebuilt only when the masters were reloaded above.
            if (!skipLoadMaster)
            {
                AllAccountsToTrialBalance(_fromDate, _toDate);
            }

            // Every source is loaded up to toDate only; fromDate is not passed to these loaders.
            await tbSales.LoadDetailedData(toDate, AccId, "", Costcentre, isVirtualAccount, OutletScope.Books);
            await tbPurchases.LoadDetailedData(toDate, AccId, "", Costcentre, isVirtualAccount, OutletScope.Books);
            await tbExpense.LoadDetailedData(toDate, AccId, Costcentre);
            await tbTranx.LoadDetailedData(toDate, AccId, Costcentre);
            await tbJournal.LoadDetailedData(toDate, AccId, Costcentre);
            await tbStockTransfer.LoadData(toDate, AccId, null, null, OutletScope.Books);

            // Combines the loaded sources into the statement, then notifies both grouped views.
            ArrangeAccountStatement(AccId, isVirtualAccount);
            ReloadAccStatementView();
            }
            finally
            {
            isLoadingAccStatement = false;
            }
        }

        /// <summary>
        /// Runs a full statement load with ShowOpening false and returns total debit minus total
        /// credit. With no dates it covers all time. It also overwrites fromDate, toDate and the
        /// statement views.
        /// </summary>
        public async Task<double> AccountBalance(string accId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null)
        {
            fromDate ??= DateTime.MinValue;
            toDate ??= DateTime.MaxValue;
            await LoadAccountStatement(fromDate.Value, toDate.Value, accId, false, Costcentre);
            double dr = AccStatement.Sum(x => x.Debit);
            double cr = AccStatement.Sum(x => x.Credit);
            return dr - cr;
        }

        /// <summary>
        /// Same as AccountBalance, but returns both totals and can skip reloading masters and the
        /// trial balance.
        /// </summary>
        public async Task<(double, double)> AccountDebitCredit(string accId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null, bool skipLoadMaster = false)
        {
            fromDate ??= DateTime.MinValue;
            toDate ??= DateTime.MaxValue;
            await LoadAccountStatement(fromDate.Value, toDate.Value, accId, false, Costcentre, skipLoadMaster);
            double dr = AccStatement.Sum(x => x.Debit);
            double cr = AccStatement.Sum(x => x.Credit);
            return (dr, cr);
        }

        public void ReloadAccStatementView()
        {
            OnPropertyChanged(nameof(_tempAccStatementIGrouped));
            OnPropertyChanged(nameof(groupedAccStatement));
        }

        #region Stock Statement Detailed
        public async Task LoadDetailedStock(DateTime? _fromDate = null, DateTime? _toDate = null, string AccId = "", string uid = "", bool reloadItems = true)
        {

            // A call during a running load returns silently, without a notice.
            if (isLoadingDetailedStock) return;
            isLoadingDetailedStock = true;
            try
            {

            // Missing dates become the full range; only toDate is passed to the loaders below.
            fromDate = _fromDate.HasValue ? (DateTime)_fromDate : DateTime.MinValue;
            toDate = _toDate.HasValue ? (DateTime)_toDate : DateTime.MaxValue;

            // Items can be left unreloaded when the caller knows they are current.
            if (reloadItems)
            {
                await PelbeVanItemHelper.LoadItems();
            }

            // These loads use the stock-location scope with no cost-centre filter.
            await tbSales.LoadDetailedData(toDate, AccId, uid, "", false, OutletScope.StockLocations);
            await tbPurchases.LoadDetailedData(toDate, AccId, uid, "", false, OutletScope.StockLocations);
            await tbProduction.LoadData(toDate, uid, null, OutletScope.StockLocations);
            await tbStockTransfer.LoadData(toDate, AccId, uid, null, OutletScope.StockLocations);
            // Direct-GRN line items aren't covered by the builders above,
            // include them so their qty/cost land in this ledger.
            await LoadGrnStockLines(toDate, AccId, uid);

            // The ledger is built from all loaded sources using the stored dates, then StockReport
            // is notified.
            ArrangeStock(fromDate, toDate, uid);
            OnPropertyChanged(nameof(StockReport));
            }
            finally
            {
            isLoadingDetailedStock = false;
            }
        }
        #endregion
    }

}
