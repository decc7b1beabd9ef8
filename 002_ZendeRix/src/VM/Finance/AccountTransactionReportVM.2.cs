/*
 * Builds an account transaction report for a date range. A search formats the two dates and runs
 * one SQL query that merges expense, journal and account-transaction rows into debit and credit
 * legs. It streams the results into ResultList as display rows and then sums that list into
 * TotalDebit, TotalCredit and Balance. Both commands run the same search, and each search clears
 * the list first, so the totals describe only the latest run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json.Serialization;

namespace ZendeRix.VM.Finance;

public partial class AccountTransactionReportVM : ObservableObject
{
    /// <summary>
    /// Only the date part of each bound reaches the query, as yyyy-MM-dd. BETWEEN is inclusive, so
    /// rows dated on the DateTo day are included.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Now);
    [ObservableProperty] private DateTime _dateTo = DateTime.Now;

    [ObservableProperty] private double _totalDebit;
    [ObservableProperty] private double _totalCredit;
    /// <summary>
    /// Set to TotalCredit minus TotalDebit after each search, and to zero when a search returns no
    /// rows.
    /// </summary>
    [ObservableProperty] private double _balance;

    private ObservableCollection<Transmodel> _res = [];

    [JsonIgnore]
    public IAsyncCommand SearchBtn => new RelayCommandAsync(async _ => await SearchClick());
    [JsonIgnore]
    public IAsyncCommand ReloadBtn => new RelayCommandAsync(async _ => await SearchClick());
    public ObservableCollection<Transmodel> ResultList
    {
        // A null backing field is replaced by an empty collection on read, so callers never get
        // null here.
        get => _res ??= [];
        set
        {
            if (_res != value)
            {
                _res = value;
            }
        }
    }
    private void AddToList(Transmodel res)
    {
        // The list stores its own copy of the row, and a change notification is raised for every
        // added row.
        ResultList?.Add(res.ShallowCopy());
        OnPropertyChanged(nameof(ResultList));
    }
    private async Task SearchClick()
    {
        var StartDate = $"{DateFrom:yyyy-MM-dd}";
        var EndDate = $"{DateTo:yyyy-MM-dd}";

        // The account list returned here is used as a subquery, joined on BeneID to supply the
        // account Name.
        var GetAllAccounts = Msql.AllAccounts(true);
        // Each expense row and each acctransaction row appears twice: once as a credit on one
        // account column and once as a debit on the other, so such a row adds its Amount to both
        // totals. Journal rows keep their own Debit and Credit. Rows marked disable are left out.
        // The left outer join keeps rows whose BeneID matches no account, giving them a null name.
        var Query = $@"select `mode`,`Narration`,Date(`date`) AS 'Date',`BeneID`, `Debit`, `Credit`,`RefNo`,`Name`,`created_at` from (
                SELECT 'Expence' as 'mode',`PayeeRef` as 'Narration',date,COALESCE(`account`,'error id') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',`RefNo`,`created_at`  FROM `expence` WHERE `Amount` != 0 AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable')
                union all
                SELECT 'Expence',`PayeeRef` as 'Narration',date,COALESCE(`Payee`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',`RefNo`,`created_at`  FROM `expence` WHERE `Amount` != 0 AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable')
                UNION ALL
                SELECT 'Journal',`Narration`,`Date`,`ParticulerId`,`Debit`,`Credit`,`jvno`,`created_at` FROM `journal` WHERE IFNULL( JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.status')),'') <> 'disable'
                union all
                SELECT 'Sales',`Particular` as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',CONCAT('INVOICE# ',`Reference`),`created_at` FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Invoice' AND `PelbevanRef`!='Disable'
                union all
                SELECT 'Sales',`Particular` as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',CONCAT('INVOICE# ',`Reference`),`created_at`  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Invoice' AND `PelbevanRef`!='Disable'
                union all
                SELECT 'Purchase',CONCAT('Bill No. ',`Particular`) as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',CONCAT('INVENTORY# ',`Reference`),`created_at`  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Purchase' AND `PelbevanRef`!='Disable'
                union all
                SELECT 'Purchase',CONCAT('Bill No. ',`Particular`) as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',CONCAT('INVENTORY# ',`Reference`),`created_at`  FROM `acctransaction` WHERE `Amount` != 0  AND `Type`='Purchase' AND `PelbevanRef`!='Disable'
                union all
                SELECT `Type`,`Particular` as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',COALESCE(IF(CONCAT(`perfix`,`entryno`)!='0',CONCAT(`perfix`,`entryno`),`Reference`)),`created_at`  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`!='Purchase' AND `Type`!='Invoice' AND COALESCE(`PelbevanRef`,'') != 'Disable'
                union all
                SELECT `Type`,`Particular` as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',COALESCE(IF(CONCAT(`perfix`,`entryno`)!='0',CONCAT(`perfix`,`entryno`),`Reference`)),`created_at`  FROM `acctransaction` WHERE `Amount` != 0  AND `Type`!='Purchase' AND `Type`!='Invoice' AND COALESCE(`PelbevanRef`,'') != 'Disable'
                )x
                left outer join ({GetAllAccounts})a on x.`BeneID` = a.`id`
                WHERE `date` Between '{StartDate}' AND '{EndDate}' ORDER BY `date`,`created_at`,`RefNo`,`Narration`,`Debit`";
        // Clearing first stops a repeated search or reload from appending to the previous results.
        ResultList?.Clear();
        var RowCount = false;
        // Rows arrive one at a time and are added as they stream, in date, created_at, RefNo,
        // Narration and Debit order. A null name from the join is read as an empty string.
        await foreach (AccountTransactionDataFlow s in PelbeVanDb.MySQLStreamAsync(Query, r => new AccountTransactionDataFlow
        {
            mode = r.GetString("mode"),
            Narration = r.GetString("Narration"),
            Date = r.GetDateTime("Date"),
            BeneID = r.GetString("BeneID"),
            Debit = r.GetDouble("Debit"),
            Credit = r.GetDouble("Credit"),
            RefNo = r.GetString("RefNo"),
            Name = r.IsDBNull("name") ? string.Empty : r.GetString("name"),
        }))
        {
            // Records that at least one row arrived, which decides below whether totals are summed
            // or zeroed.
            RowCount = true;
            // The date becomes a dd-MM-yyyy display string, and any null field falls back to an
            // empty string or 0.
            var Tm = new Transmodel
            {
                Date = $"{s.Date!.Value.Date:dd-MM-yyyy}",
                Name = s.Name ?? string.Empty,
                Narration = s.Narration ?? string.Empty,
                Debit = s.Debit ?? 0,
                Credit = s.Credit ?? 0,
                Ref = s.RefNo ?? string.Empty,
                Mode = s.mode ?? string.Empty
            };
            AddToList(Tm.ShallowCopy());
        }
        // With no rows, all three totals are reset to zero so values from a previous search do not
        // remain.
        if (!RowCount)
        {
            TotalDebit = 0;
            TotalCredit = 0;
            Balance = 0;
            return;
        }

        TotalDebit = ResultList.Sum(x => x.Debit);
        TotalCredit = ResultList.Sum(x => x.Credit);
        // Example: debits of 100 and 50 with a credit of 200 give TotalDebit 150, TotalCredit 200
        // and Balance 50.
        Balance = TotalCredit - TotalDebit;
    }
    public partial class Transmodel : ObservableObject
    {
        /// <summary>
        /// Holds one report line with display-ready values. Date is kept as a formatted string, not
        /// a DateTime.
        /// </summary>
        [ObservableProperty] private string _date = string.Empty;
        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _mode = string.Empty;
        [ObservableProperty] private string _ref = string.Empty;
        [ObservableProperty] private string _narration = string.Empty;
        [ObservableProperty] private double _credit = default;
        [ObservableProperty] private double _debit = default;

        /// <summary>
        /// MemberwiseClone copies every field. Because the fields are strings and doubles, setting
        /// a property on the copy leaves the original unchanged.
        /// </summary>
        public Transmodel ShallowCopy() => (Transmodel)MemberwiseClone();
    }
}
