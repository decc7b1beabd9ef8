/*
 * Builds an account transaction report for a chosen date range. SearchClick sends one SQL union
 * over expence, journal and acctransaction records and joins each row to an account name. It
 * streams the rows into ResultList as Transmodel items and then works out TotalDebit, TotalCredit
 * and Balance from that list. The search and reload commands both run this same search, which
 * always clears the list first.
 */
using System;
using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.cs;


namespace ZendeRix.VM.Finance
{
    public partial class AccountTransactionReportVM : ObservableObject
    {
        /// <summary>
        /// Lower bound of the range; its starting value comes from
        /// ZendeRixHelper.GetReportStartDate applied to the current time.
        /// </summary>
        [ObservableProperty]
        private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Now);

        /// <summary>
        /// Upper bound of the range; only its date part reaches the query, because SearchClick
        /// formats it as yyyy-MM-dd.
        /// </summary>
        [ObservableProperty]
        private DateTime _dateTo = DateTime.Now;

        /// <summary>
        /// Sum of Debit over ResultList after a search, or 0 when the search returned no rows.
        /// </summary>
        [ObservableProperty]
        private double _totalDebit;

        [ObservableProperty]
        private double _totalCredit;

        /// <summary>
        /// Credit minus debit, so a negative value means debits outweigh credits.
        /// </summary>
        [ObservableProperty]
        private double _balance;

        /// <summary>
        /// Each read of this property builds a new command object around the same search.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(async _ => await SearchClick());

        [JsonIgnore]
        public IAsyncCommand ReloadBtn => new RelayCommandAsync(async _ => await SearchClick());

        private ObservableCollection<Transmodel> _res;

        public ObservableCollection<Transmodel> ResultList
        {
            // Created on first read, so the Clear and Add calls in SearchClick always have a
            // collection to work on.
            get => _res ??= new ObservableCollection<Transmodel>();
            set
            {
                if (_res != value)
                {
                    _res = value;
                }
            }
        }

        /// <summary>
        /// Raises a ResultList change notification after every single add, not once per search.
        /// </summary>
        private void AddToList(Transmodel res)
        {
            ResultList?.Add(res.ShallowCopy());

            OnPropertyChanged("ResultList");
        }

        private async Task SearchClick()
        {

            // Both bounds go into the query as date-only strings, so the time of day on DateFrom
            // or DateTo is dropped.
            string fromdate = DateFrom.ToString("yyyy-MM-dd");

            string todate = DateTo.ToString("yyyy-MM-dd");

            // accquery supplies the account rows joined on id to fill Name. The first fragment is
            // appended to the WHERE clause of the expence and journal branches, and the second to
            // every acctransaction branch.
            string accquery = Models.Msql.AllAccounts(true);
            string outletAndImportance = PelbeVanBranchScope.ReportAnd("`outlet_id`");
            string reportOutletAndScope = PelbeVanFinanceHelper2.ReportAccTransAnd("");

            // Each expence and acctransaction record gives two rows: a credit of Amount against
            // one account column and a debit of Amount against the other. For example, an amount
            // of 100 becomes one 100 credit row and one 100 debit row. Journal rows keep their own
            // Debit and Credit. The left outer join keeps rows whose BeneID matches no account.
            string query = @"select `mode`,`Narration`,Date(`date`) AS 'Date',`BeneID`, `Debit`, `Credit`,`RefNo`,`Name`,`created_at` from (
                SELECT 'Expence' as 'mode',`PayeeRef` as 'Narration',date,COALESCE(`account`,'error id') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',`RefNo`,`created_at`  FROM `expence` WHERE `Amount` != 0 AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable')" + outletAndImportance + @"
                union all
                SELECT 'Expence',`PayeeRef` as 'Narration',date,COALESCE(`Payee`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',`RefNo`,`created_at`  FROM `expence` WHERE `Amount` != 0 AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable')" + outletAndImportance + @"
                UNION ALL
                SELECT 'Journal',`Narration`,`Date`,`ParticulerId`,`Debit`,`Credit`,`jvno`,`created_at` FROM `journal` WHERE IFNULL( JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.status')),'') <> 'disable'" + outletAndImportance + @"
                union all
                SELECT 'Sales',`Particular` as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',CONCAT('INVOICE# ',`Reference`),`created_at` FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Invoice' AND `PelbevanRef`!='Disable'" + reportOutletAndScope + @"
                union all
                SELECT 'Sales',`Particular` as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',CONCAT('INVOICE# ',`Reference`),`created_at`  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Invoice' AND `PelbevanRef`!='Disable'" + reportOutletAndScope + @"
                union all
                SELECT 'Purchase',CONCAT('Bill No. ',`Particular`) as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',CONCAT('INVENTORY# ',`Reference`),`created_at`  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`='Purchase' AND `PelbevanRef`!='Disable'" + reportOutletAndScope + @"
                union all
                SELECT 'Purchase',CONCAT('Bill No. ',`Particular`) as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',CONCAT('INVENTORY# ',`Reference`),`created_at`  FROM `acctransaction` WHERE `Amount` != 0  AND `Type`='Purchase' AND `PelbevanRef`!='Disable'" + reportOutletAndScope + @"
                union all
                SELECT `Type`,`Particular` as 'Narration',date,COALESCE(`AccountDr`,'0') as 'BeneID', 0 as 'Debit', `Amount` as 'Credit',COALESCE(IF(CONCAT(`perfix`,`entryno`)!='0',CONCAT(`perfix`,`entryno`),`Reference`)),`created_at`  FROM `acctransaction` WHERE `Amount` != 0 AND `Type`!='Purchase' AND `Type`!='Invoice' AND COALESCE(`PelbevanRef`,'') != 'Disable'" + reportOutletAndScope + @"
                union all
                SELECT `Type`,`Particular` as 'Narration',date,COALESCE(`AccountCr`,'0') as 'BeneID', `Amount` as 'Debit', 0 as 'Credit',COALESCE(IF(CONCAT(`perfix`,`entryno`)!='0',CONCAT(`perfix`,`entryno`),`Reference`)),`created_at`  FROM `acctransaction` WHERE `Amount` != 0  AND `Type`!='Purchase' AND `Type`!='Invoice' AND COALESCE(`PelbevanRef`,'') != 'Disable'" + reportOutletAndScope + @"
                )x
                left outer join (" + accquery + @")a on x.`BeneID` = a.`id`
                WHERE `date` Between '" + fromdate + "' AND '" + todate + "' ORDER BY `date`,`created_at`,`RefNo`,`Narration`,`Debit`";


            // Clearing before streaming makes a reload replace the earlier results rather than add
            // to them.
            ResultList?.Clear();

            // Set once the stream yields at least one row.
            bool RowCount = false;

            // Rows are mapped as they arrive. Only name is checked for null, because a row with no
            // matching account leaves it empty after the outer join.
            await foreach (var item in PelbeVanDb.MySQLStreamAsync(
                query,
                r => new Models.Sealed.AccountTransactionDataFlow
                {
                    mode = r.GetString("mode"),
                    Narration = r.GetString("Narration"),
                    Date = r.GetDateTime("Date"),
                    BeneID = r.GetString("BeneID"),
                    Debit = r.GetDouble("Debit"),
                    Credit = r.GetDouble("Credit"),
                    RefNo = r.GetString("RefNo"),
                    Name = r.IsDBNull("name") ? string.Empty : r.GetString("name")
                }))
            {
                RowCount = true;

                // Turns the raw row into a display row. The date is shown day first, and null text
                // or amounts fall back to an empty string or 0.
                var res = new Transmodel
                {
                    Date = item.Date.Value.Date.ToString("dd-MM-yyyy"),

                    Name = item.Name ?? string.Empty,

                    Narration = item.Narration ?? string.Empty,

                    Debit = item.Debit ?? 0,

                    Credit = item.Credit ?? 0,

                    Ref = item.RefNo ?? string.Empty,

                    Mode = item.mode ?? ""
                };
                AddToList(res.ShallowCopy());
            }

            // With no rows the totals are reset to 0 here, and the list is already empty from the
            // Clear above.
            if (!RowCount)
            {
                TotalDebit = 0;
                TotalCredit = 0;
                Balance = 0;
                return;
            }
            // Totals come from the list, not from the query. For example, debits of 500 and 200
            // with one credit of 300 give TotalDebit 700, TotalCredit 300 and Balance -400.
            TotalDebit = ResultList.Sum(x => x.Debit);
            TotalCredit = ResultList.Sum(x => x.Credit);

            Balance = TotalCredit - TotalDebit;
        }

        public partial class Transmodel : ObservableObject
        {
            /// <summary>
            /// One display row of the report; each field raises change notifications through its
            /// generated property.
            /// </summary>
            [ObservableProperty]
            private string _date = string.Empty;

            [ObservableProperty]
            private string _name = string.Empty;

            [ObservableProperty]
            private string _mode = string.Empty;

            [ObservableProperty]
            private string _ref = string.Empty;

            [ObservableProperty]
            private string _narration = string.Empty;

            [ObservableProperty]
            private double _credit;

            [ObservableProperty]
            private double _debit;

            /// <summary>
            /// MemberwiseClone copies the string and double fields into a new object, so setting a
            /// property on one row does not change the other.
            /// </summary>
            public Transmodel ShallowCopy()
            {
                return (Transmodel)MemberwiseClone();
            }
        }


    }
}
