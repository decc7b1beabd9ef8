/*
 * Builds ledger and stock reports on the partial LargeQueryModel: the liability side of the
 * balance sheet, account statements and balances, and per-item stock figures. An account statement
 * load stores the shared fromDate and toDate, may reload the master account lists, turns the
 * cost-centre argument into a quoted id list, fills the sales, purchase, expense, transaction,
 * journal and stock-transfer tables in turn, and then arranges the statement and notifies the
 * views. AccountBalance and AccountDebitCredit run that same load and sum the AccStatement it
 * leaves. The stock loaders use isLoading flags as re-entry guards, and LoadCurrentStock waits on
 * the flag that ReloadStockAvailable sets.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Finance;
using System.ComponentModel;
using System.Data;

namespace ZendeRix.Models;

public partial class LargeQueryModel : INotifyPropertyChanged
{
    /// <summary>
    /// With the default NaN credit, the profit-loss figures and label are computed here. When a
    /// number is passed, plDebit and plLabel are used exactly as given.
    /// </summary>
    private void BalanceSheetLiability(double plCredit = double.NaN, double plDebit = double.NaN, string plLabel = null)
    {
        BSLiability.Clear();
        if (double.IsNaN(plCredit))
        {
            ProfitLossDirectExpense(ProfitLossType.DebitCreditOnly, true);
            ProfitLossDirectIncome(ProfitLossType.DebitCreditOnly, true);
            ProfitLossIndirectExpense(ProfitLossType.DebitCreditOnly);
            ProfitLossIndirectIncome(ProfitLossType.DebitCreditOnly);
            // Multiplying 0.0 by -1 gives negative zero, so zero is kept as plain 0. A footer of
            // 1500 becomes a credit of -1500. The expense footer feeds the credit and the income
            // footer feeds the debit.
            plCredit = PLIndirectExpenseFooterValue == 0 ? 0 : PLIndirectExpenseFooterValue * -1;
            plDebit = PLIndirectIncomeFooterValue == 0 ? 0 : PLIndirectIncomeFooterValue * -1;
            plLabel = NettProfitOrLoss;
        }

        BSLiability.Add(new TBSingle()
        {
            AccID = "ProfitLoss_999",
            Name = plLabel,
            opening = 0,
            Credit = plCredit,
            Debit = plDebit
        });
        // Keeps trial-balance rows with gid 6 to 10 inclusive whose balance is non-zero after
        // rounding to the currency decimals. With 2 decimals, a balance of 0.004 rounds to 0 and
        // is dropped. Debit and credit are negated with the same zero guard, while opening is
        // copied unchanged.
        BSLiability.AddRange(WholeTrialBal
            .Where(x => x.gid is >= 6 and <= 10 && Math.Round(x.balance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) != 0)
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
            })
            .ToList()
        );
    }

    public void RemoveZeroBalance()
    {
        // A row is removed only when both sides round to zero, so a row with debit 5 and credit 5
        // stays.
        WholeTrialBal.RemoveAll(x => Math.Round(x.Credit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) == 0
            && Math.Round(x.Debit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) == 0);
    }

    public async Task LoadCreditReport(DateTime _toDate)
    {
        if (_toDate != DateTime.MaxValue)
        {
            // A midnight to-date becomes the last tick of that day, so entries made later that day
            // are included. MaxValue is skipped because adding a day to it would throw.
            _toDate = _toDate.Date.AddDays(1).AddTicks(-1);
        }
        if (!await LoadTrialBalanceData(DateTime.MinValue, _toDate, false, true))
        {
            MessageBox2.GetService().Alert("Error loading Trial Balance data!");
        }

    }

    public async Task LoadAccountStatement(DateTime _fromDate, DateTime _toDate, string AccId, bool ShowOpening, string Costcentre, bool skipLoadMaster = false)
    {
        // The flag is cleared when the load ends, also when a loader throws.
        if (isLoadingAccStatement) { MessageBox2.GetService().ShowN("Loading in progress...!"); return; }
        isLoadingAccStatement = true;
        try
        {
        if (_fromDate > _toDate)
        {
            MessageBox2.GetService().Alert("Invalid date selection!");
            isLoadingAccStatement = false;
            return;
        }
        if (_toDate != DateTime.MaxValue)
        {
            _toDate = _toDate.Date.AddDays(1).AddTicks(-1);
        }
        // These fields are shared with the rest of the model. Only toDate is handed to the table
        // loaders below.
        fromDate = _fromDate;
        toDate = _toDate;
        Opening = ShowOpening;
        if (!skipLoadMaster)
        {
            await AccountsModel._allAccList.LoadAccSubGroup();
            await AccountsModel._allAccList.LoadAllAccounts();
        }
        // The match ignores case. With ids A and B this gives "'A', 'B'", and with no ids it gives
        // an empty string.
        if (string.Equals(Costcentre, "all", StringComparison.OrdinalIgnoreCase))
        {
            List<string> allIds = PelbevanPref._CostCentreList.GetAllIds();
            if (allIds.Any())
            {
                Costcentre = string.Join(", ", allIds.Select(x => "'" + x + "'"));
            }
            else
            {
                Costcentre = string.Empty;
            }

        }
        else if (!string.IsNullOrEmpty(Costcentre))
        {
            // The value is quoted before GetChildIds receives it. With child C2, a cost centre C1
            // becomes "'C1', 'C2'".
            Costcentre = "'" + Costcentre + "'";
            List<string> childIdsList = PelbevanPref._CostCentreList.GetChildIds(Costcentre, true);
            if (childIdsList.Any())
            {
                Costcentre += ", ";
                Costcentre += string.Join(", ", childIdsList.Select(x => "'" + x + "'"));
            }
        }

        // A null account list counts as not virtual.
        bool isVirtualAccount = AccountsModel._allAccList?.UsersListContainsVirtualAccount(AccId) ?? false;
        if (!skipLoadMaster)
        {
            // Skipped together with the master reload, so the caller must have loaded these
            // already.
            AllAccountsToTrialBalance(_fromDate, _toDate);
        }
        // Each loader is awaited in turn, so ArrangeAccountStatement runs only after all six
        // tables are filled.
        await tbSales.LoadDetailedData(toDate, AccId, "", Costcentre, isVirtualAccount);
        await tbPurchases.LoadDetailedData(toDate, AccId, "", Costcentre, isVirtualAccount);
        await tbExpense.LoadDetailedData(toDate, AccId, Costcentre);
        await tbTranx.LoadDetailedData(toDate, AccId, Costcentre);
        await tbJournal.LoadDetailedData(toDate, AccId, Costcentre);
        await tbStockTransfer.LoadData(toDate, AccId, null, null);


        ArrangeAccountStatement(AccId, isVirtualAccount);
        ReloadAccStatementView();
        }
        finally
        {
        isLoadingAccStatement = false;
        }

    }

    /// <summary>
    /// Loads the statement without opening and returns debits minus credits. Debits of 300 and
    /// credits of 120 give 180. If another statement load is already running, the sums come from
    /// AccStatement as it stands at that moment.
    /// </summary>
    public async Task<double> AccountBalance(string accId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null)
    {
        fromDate ??= DateTime.MinValue;
        toDate ??= DateTime.MaxValue;
        await LoadAccountStatement(fromDate.Value, toDate.Value, accId, false, Costcentre);
        var debits = AccStatement.Sum(x => x.Debit);
        var credits = AccStatement.Sum(x => x.Credit);
        double balance = debits - credits;
        return balance;
    }

    /// <summary>
    /// Runs the same load as AccountBalance but returns both totals, and can skip the master
    /// reload.
    /// </summary>
    public async Task<(double Debits, double Credits)> AccountDebitCredit(string accId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null, bool skipLoadMaster = false)
    {
        fromDate ??= DateTime.MinValue;
        toDate ??= DateTime.MaxValue;
        await LoadAccountStatement(fromDate.Value, toDate.Value, accId, false, Costcentre, skipLoadMaster);
        var debits = AccStatement.Sum(x => x.Debit);
        var credits = AccStatement.Sum(x => x.Credit);
        return (debits, credits);
    }

    public void ReloadAccStatementView()
    {
        OnPropertyChanged("_tempAccStatementIGrouped");
        OnPropertyChanged("groupedAccStatement");
    }

    public async Task LoadDetailedStock(DateTime? _fromDate = null, DateTime? _toDate = null, string AccId = "", string uid = "", bool reloadItems = true)
    {
        // Returns silently while a detailed stock load is already running.
        if (isLoadingDetailedStock) return;
        isLoadingDetailedStock = true;
        try
        {
        // Null dates stand for the whole range. Unlike the statement load, toDate is not moved to
        // the end of its day here.
        fromDate = _fromDate ?? DateTime.MinValue;
        toDate = _toDate ?? DateTime.MaxValue;
        if (reloadItems)
        {
            await PelbeVanItemHelper.LoadItems();
        }
        await tbSales.LoadDetailedData(toDate, AccId, uid, "", false);
        await tbPurchases.LoadDetailedData(toDate, AccId, uid, "", false);
        await tbProduction.LoadData(toDate, uid, null);
        await tbStockTransfer.LoadData(toDate, AccId, uid, null);
        // Runs after all four tables are loaded.
        ArrangeStock(fromDate, toDate, uid);
        OnPropertyChanged("StockReport");
        }
        finally
        {
        isLoadingDetailedStock = false;
        }
    }

    public async Task<bool> ReloadStockAvailable(bool reloadTable)
    {
        if (isLoadingStockAvailable) return false;
        isLoadingStockAvailable = true;
        // The query is built even when reloadTable is false. In that case the table is untouched
        // and true is returned.
        string stockQuery = GenerateStockAvailableQuery(null, null);
        bool result = true;
        if (reloadTable)
        {
            // The truncate and the insert go out as one command text, so the table is emptied and
            // then refilled from the query.
            result = await PelbeVanDb.MySQLWorkAsync("TRUNCATE TABLE `stock_available`; INSERT INTO `stock_available` (uid, loc_id, batch_id, variant_id, stock_in, stock_out, stock_in_hold, stock_out_hold, last_updated) (" + stockQuery + ")", "", "");
        }
        isLoadingStockAvailable = false;
        return result;
    }

    public async Task LoadCurrentStock(DateTime? _fromDate = null, DateTime? _toDate = null, ItemsModel.LocationModel SelectedLocation = null)
    {
        // Polls every 25 ms instead of returning, so the caller waits for a running stock reload
        // or load to finish.
        while (isLoadingStockAvailable)
        {
            await Task.Delay(25);
        }
        isLoadingStockAvailable = true;
        try
        {
            string query = " SELECT `UID`, `LocId`, `BatchNo`, `VariantId`, `StockIn`, `StockOut`, `StockInHold`, `StockOutHold` FROM (" + GenerateStockAvailableQuery(_fromDate, _toDate) + ")x ";
            // Clears each item's temporary stock and cache first, so rows from an earlier load do
            // not remain.
            foreach (ItemsMain item in ItemsModel._itemList.ItemList)
            {
                item.TempStockAvailable?.Clear();
                item.InvalidateTempStockCache();
            }

            await foreach (StockAvailable rw in PelbeVanDb.MySQLStreamAsync<StockAvailable>(query, r => new StockAvailable
            {
                Uid = r.GetString("UID"),
                LocId = r.GetString("LocId"),
                BatchId = r.GetString("BatchNo"),
                VariantId = r.GetString("VariantId"),
                StockIn = r.GetDouble("StockIn"),
                StockOut = r.GetDouble("StockOut"),
                StockInHold = r.GetDouble("StockInHold"),
                StockOutHold = r.GetDouble("StockOutHold")
            }, "", null))
            {
                // Each streamed row is matched to its item by a linear search, and rows with no
                // matching item are skipped.
                ItemsMain item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == rw.Uid);
                if (item == null) continue;
                string locId = rw.LocId ?? "";
                // Strips repeated prefixes until only one LC_ remains. For example, LC_LC_LC_5
                // becomes LC_LC_5 and then LC_5.
                while (locId.StartsWith("LC_LC_"))
                {
                    locId = locId.Substring(3);
                }
                // Null stock values are stored as 0.
                item.AddTempStockAvailable(new StockAvailableModel
                {
                    UID = rw.Uid,
                    Loc_id = locId,
                    Batch_id = rw.BatchId,
                    Variant_id = rw.VariantId,
                    Stock_in = rw.StockIn.GetValueOrDefault(),
                    Stock_out = rw.StockOut.GetValueOrDefault(),
                    Stock_in_hold = rw.StockInHold.GetValueOrDefault(),
                    Stock_out_hold = rw.StockOutHold.GetValueOrDefault()
                });
            }
        }
        finally
        {
            isLoadingStockAvailable = false;
        }
    }

}
