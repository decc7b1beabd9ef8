/*
 * Backs a day book report screen that lists debit and credit entries between two dates, optionally
 * for one account, with totals and per-column visibility that persists. Construction starts
 * loading the account list without awaiting it, then restores the five column flags from
 * DayBookColumnVisibilityService, and each later flag change writes all five back. SearchBtn runs
 * SearchClick, which builds one UNION ALL SQL statement over transaction and expense tables,
 * streams the rows through PelbeVanDb.MySQLStreamAsync, and appends each one as a DayBook row to
 * DayBooklist. The totals are computed from DayBooklist on each read, so SearchClick raises their
 * change notifications once the list is filled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;


namespace ZendeRix.VM.Finance
{
    public partial class DayBookVM : ObservableObject
    {
        [ObservableProperty] private bool _isColumnSettingsOpen;
        [ObservableProperty] private int _accountIndex;
        /// <summary>
        /// These defaults of true apply only until LoadColumnVisibility overwrites them in the
        /// constructor.
        /// </summary>
        private bool _isDateVisible = true;
        private bool _isTypeVisible = true;
        private bool _isDescriptionVisible = true;
        private bool _isDebitVisible = true;
        private bool _isCreditVisible = true;
        public DayBookVM()
        {
            // The task is not awaited, so the constructor returns while accounts may still be
            // loading, and Account stays empty until that load completes.
            loadAccountAsync();
            LoadColumnVisibility();
        }
        /// <summary>
        /// Writes the backing fields directly instead of the properties, so restoring settings
        /// raises no change notifications and does not trigger SaveColumnVisibility.
        /// </summary>
        private void LoadColumnVisibility()
        {
            var settings = DayBookColumnVisibilityService.Load();
            _isDateVisible = settings.IsDateVisible;
            _isTypeVisible = settings.IsTypeVisible;
            _isDescriptionVisible = settings.IsDescriptionVisible;
            _isDebitVisible = settings.IsDebitVisible;
            _isCreditVisible = settings.IsCreditVisible;
        }

        /// <summary>
        /// Saves all five flags together, so changing one column rewrites the whole settings object
        /// from the current property values.
        /// </summary>
        private void SaveColumnVisibility()
        {
            DayBookColumnVisibilityService.Save(new DayBookColumnVisibilitySettings
            {
                IsDateVisible = IsDateVisible,
                IsTypeVisible = IsTypeVisible,
                IsDescriptionVisible = IsDescriptionVisible,
                IsDebitVisible = IsDebitVisible,
                IsCreditVisible = IsCreditVisible
            });
        }
        public bool IsDateVisible
        {
            get => _isDateVisible;
            set
            {
                // SetProperty returns true only when the value differs, so setting a column to its
                // current state neither notifies nor saves; the other four setters follow the same
                // rule.
                if (SetProperty(ref _isDateVisible, value))
                    SaveColumnVisibility();
            }
        }
        public bool IsTypeVisible
        {
            get => _isTypeVisible;
            set
            {
                if (SetProperty(ref _isTypeVisible, value))
                    SaveColumnVisibility();
            }
        }
        public bool IsDescriptionVisible
        {
            get => _isDescriptionVisible;
            set
            {
                if (SetProperty(ref _isDescriptionVisible, value))
                    SaveColumnVisibility();
            }
        }
        public bool IsDebitVisible
        {
            get => _isDebitVisible;
            set
            {
                if (SetProperty(ref _isDebitVisible, value))
                    SaveColumnVisibility();
            }
        }
        public bool IsCreditVisible
        {
            get => _isCreditVisible;
            set
            {
                if (SetProperty(ref _isCreditVisible, value))
                    SaveColumnVisibility();
            }
        }

        /// <summary>
        /// Raising Accountlist after the load matters because that getter rebuilds its list from
        /// AccountsModel on every read; setting Account to "All" afterwards selects the first fixed
        /// entry.
        /// </summary>
        private async Task loadAccountAsync()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            OnPropertyChanged(nameof(Accountlist));
            Account = "All";
        }

        /// <summary>
        /// The generated FromDate starts at whatever ZendeRixHelper.GetReportStartDate returns for
        /// today, and ToDate starts at today; both bound the inclusive outer date filter in
        /// SearchClick.
        /// </summary>
        [ObservableProperty]
        DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Today);
        [ObservableProperty]
        DateTime _toDate = DateTime.Today;

        /// <summary>
        /// SearchClick compares this value against account id columns, and an empty value or "All"
        /// means no account filter.
        /// </summary>
        [ObservableProperty]
        string _account = string.Empty;

        public IEnumerable<AllAccounts> Accountlist
        {
            get
            {
                // The two fixed entries always come first, so "All" stays at position zero ahead
                // of the loaded accounts; a new list is built on each read.
                List<AllAccounts> list = new List<AllAccounts>
                {
                    new AllAccounts { Name = "All", id = "All" },
                    new AllAccounts { Name = "Wallet / UPI / Card Receivable", id = "-2" }
                };

                // Only accounts whose GroupID is "3" and whose Status is not "Disabled" are
                // offered.
                var items = from x in AccountsModel._allAccList._usersList
                            where x.GroupID == "3" && x.Status != "Disabled"
                            select x;

                list.AddRange(items);
                return list;
            }
        }


        private ObservableCollection<DayBook> _DayBookList;
        public ObservableCollection<DayBook> DayBooklist
        {
            // The collection is created on first read, so callers see an empty collection instead
            // of null; the setter replaces it without raising a change notification.
            get => _DayBookList ?? (_DayBookList = new());
            set
            {
                _DayBookList = value;
            }
        }
        public partial class DayBook : ObservableObject
        {
            /// <summary>
            /// This is the row model for the grid: the date is kept as display text, while Debit
            /// and Credit stay numeric so the totals can sum them.
            /// </summary>
            [ObservableProperty] private string _date = string.Empty;
            [ObservableProperty] private string _description = string.Empty;
            [ObservableProperty] private string _ref = string.Empty;
            [ObservableProperty] private double _debit;
            [ObservableProperty] private double _credit;
            /// <summary>
            /// All fields are strings or doubles, so MemberwiseClone yields a copy whose later
            /// edits do not affect the original.
            /// </summary>
            public DayBook ShallowCopy()
            {
                return (DayBook)MemberwiseClone();
            }
        }

        public double TotalDebit
        {
            get
            {
                // Checks the backing field rather than DayBooklist, so reading a total does not
                // create the collection.
                if (_DayBookList == null || _DayBookList.Count == 0) { return 0; }
                // Rounds the sum to the currency's decimal places; for example, debits of 100.256
                // and 50 with 2 decimals give 150.26.
                return Math.Round(DayBooklist.Sum(r =>  Convert.ToDouble(r.Debit)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalCredit
        {
            get
            {
                if (_DayBookList == null || _DayBookList.Count == 0) { return 0; }
                return Math.Round(DayBooklist.Sum(r =>  Convert.ToDouble(r.Credit)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }

        }


        public double TotalBalance
        {
            get
            {
                if (_DayBookList == null || _DayBookList.Count == 0) { return 0; }
                // Subtracts the already rounded totals, so debits of 150.26 and credits of 20 give
                // a balance of 130.26; a positive result means more debit than credit.
                return TotalDebit - TotalCredit;
            }
        }


        private void AddToList(DayBook daybook)
        {
            // Adds a copy of the row and raises DayBooklist changed for each addition, so a search
            // with many rows raises one notification per row.
            DayBooklist?.Add(daybook.ShallowCopy());
            OnPropertyChanged(nameof(DayBooklist));
        }

        /// <summary>
        /// Keeps the command out of JSON serialization; each read of the property builds a new
        /// command that awaits SearchClick.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            get
            {
                return new RelayCommandAsync(async _ =>
                {
                    await SearchClick();
                }, null);
            }
        }

        private async Task SearchClick()
        {
            string filter1 = "";
            string filter1Y = "";
            string filter1X = "";
            string filter1Z = "";
            // Filters are added only for a real account selection: filter1 restricts the credit
            // side, and the other three restrict the debit side with different leading spacing.
            // The value passes through PelbeVanDb.MEs before being quoted into the SQL text.
            if (!string.IsNullOrWhiteSpace(Account) && Account != "All")
            {
                var acc = "'" + PelbeVanDb.MEs(Account) + "'";
                filter1 = $"  AND AccountCr = {acc}";
                filter1Z = $"  AND AccountDr = {acc}";
                filter1Y = $" AND AccountDr = {acc}";
                filter1X = $"AND AccountDr = {acc}";
            }


            // Expense rows carry their account in an `account` column, so they get a separate
            // filter instead of the AccountCr/AccountDr ones.
            string SourceAccLedQu = !string.IsNullOrWhiteSpace(Account) && Account != "All" ?
                    $"AND account = '{PelbeVanDb.MEs(Account)}'"
                    : "";
            // There are two variants of the branch restriction: the plain one for the unaliased
            // acctransaction and expence selects, and the aliased one for the selects that join on
            // c.
            string branchScopePlain = PelbeVanBranchScope.ReportAnd("`outlet_id`");
            string branchScopeJoin = PelbeVanBranchScope.ReportAnd("c.`outlet_id`");
           // Merges ids and display names from accounts, customers, staff and suppliers into one
           // lookup, so AccountCr and AccountDr ids can be turned into names whichever table they
           // come from.
           string accountsResolveSql =
        "SELECT `id`,`AccountName` FROM accounts  union all " +
        "SELECT `id`,`Name` FROM customer union all " +
        "SELECT `id`,  CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register union all " +
        "SELECT `SupplierId`,`Supplier`  FROM supplier ";

            // Each fragment starts with "union all" so it can be appended after the first SELECT
            // in BalanceQU. Receipts are grouped by date, type, both account names and voucher
            // number, and the description shows the lowest and highest Reference in the group,
            // with a dash between them when Reference is not empty. A debit id with no name falls
            // back to 'Cash', and a credit id with no name falls back to 'Error Id'.
            var gvWalletSALE =
                "union all SELECT  c.`date`," +
                "CONCAT(c.`Type`,' From ', COALESCE(b.AccountName, 'Cash'),' to ', COALESCE(a.AccountName, 'Error Id'),  ' ',  min(Reference), if(Reference!='','-',''), max(Reference) ) AS `Description`, " +
                "CONCAT(c.`perfix`, c.`entryno`) AS `Ref`,   ROUND(SUM(c.`Amount`), " + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") AS `Debit`, 0 AS `Credit` " +
                "FROM  `acctransaction` c " +
                "LEFT JOIN (" + accountsResolveSql + ") a ON c.AccountCr = a.id " +
                "LEFT JOIN (" + accountsResolveSql + ") b ON c.AccountDr = b.id  " +
                "LEFT JOIN staff_register sr ON sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) " +
                "WHERE  c.`Type` = 'Receipt'  AND c.`PelbevanRef` != 'UPI_CARD' AND c.`PelbevanRef` != 'Disable' " +
                filter1 +
                branchScopeJoin +
                " GROUP BY   c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName,  'Error Id')   , " +
                "c.`perfix`, c.`entryno` ";


            // Contra entries filtered on the credit account appear here as debits, with the
            // description reading from the credit account to the debit account.
            var gvWalletPurchase =
                "union all SELECT `date`," +
                "CONCAT(c.`Type`,' From ', COALESCE(a.AccountName, 'Error Id'),' to ', COALESCE(b.AccountName, 'Cash'),' ',  min(Reference), if(Reference!='','-',''), max(Reference) )  as 'Description'," +
                "CONCAT(`perfix`,`entryno`) as 'Ref',   ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ")  as 'Debit', 0 as 'credit' " +
                "FROM  `acctransaction` c " +
                "LEFT JOIN (" + accountsResolveSql + ") a ON c.AccountCr = a.id " +
                "LEFT JOIN (" + accountsResolveSql + ") b ON c.AccountDr = b.id " +
                "LEFT  JOIN staff_register sr ON sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) " +
                "WHERE  c.`Type` =   'Contra' AND c.`PelbevanRef` != 'Disable' " +
                filter1 +
                branchScopeJoin +
                " GROUP BY   c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName, 'Error Id'), c.`perfix`,  c.`entryno` ";


            // The same Contra rows appear again as credits when filtered on the debit account, so
            // an account on either side of a transfer sees it; without an account filter, each
            // Contra group is listed once as a debit and once as a credit.
            var gvWalletSALERETURN =
                "union all SELECT `date`," +
                "CONCAT(c.`Type`,' From ', COALESCE(a.AccountName, 'Error Id'),' to ', COALESCE(b.AccountName, 'Cash'),' ',  min(Reference), if(Reference!='','-',''), max(Reference) )  as 'Description'," +
                "CONCAT(`perfix`,`entryno`) as 'Ref',  0  as 'Debit',  ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as 'credit' " +
                "FROM `acctransaction` c " +
                "LEFT  JOIN (" + accountsResolveSql + ") a ON c.AccountCr = a.id " +
                "LEFT JOIN (" + accountsResolveSql + ") b ON c.AccountDr = b.id " +
                "LEFT JOIN staff_register sr   ON sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) " +
                "WHERE  c.`Type` = 'Contra' AND c.`PelbevanRef` != 'Disable' " +
                filter1Z +
                branchScopeJoin +
                " GROUP BY  c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName, 'Error Id'), c.`perfix`, c.`entryno` ";

            // Payments are credits filtered on the debit account; unlike the other fragments, this
            // one also groups by ccc.
            var gvWalletPURCHASERETURN =
                "union all SELECT `date`," +
                "CONCAT(c.`Type`,' From ', COALESCE(a.AccountName, 'Error Id'),' to ', COALESCE(b.AccountName, 'Cash'),' ',  min(Reference), if(Reference!='','-',''), max(Reference) )  as 'Description'," +
                "CONCAT(`perfix`,`entryno`) as 'Ref',  0  as 'Debit',  ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as 'credit' " +
                "FROM `acctransaction` c " +
                "LEFT JOIN  (" + accountsResolveSql + ") a ON c.AccountCr = a.id " +
                "LEFT JOIN (" + accountsResolveSql + ") b ON c.AccountDr = b.id " +
                "LEFT JOIN staff_register sr ON   sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) " +
                "WHERE  c.`Type` = 'Payment' AND c.`PelbevanRef` != 'Disable' " +
                filter1Z +
                branchScopeJoin +
                " GROUP BY   c.ccc, c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName, 'Error Id'), c.`perfix`, c.`entryno` ";




            // The inner selects are joined by union all and wrapped in one outer select, so the
            // date range and the ordering apply once to the grouped rows rather than to each
            // source table. Sales returns, purchases, expenses and payments are credits, while
            // invoices, purchase returns, orders and receipts are debits. Expenses count amount
            // plus tax percent, so 200 at 5 gives 210, and they are skipped only when moredetails
            // Status is 'disable'.
            string BalanceQU =
                " select * from (" +
                "" +
                $"SELECT `date`,CONCAT(`ccc`, ' Paid against Sales Return',   min(Reference), '-', max(Reference)) as 'Description',Type " +
                $" as 'Ref',0 as 'Debit',  ROUND(sum(Amount),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) as 'credit' FROM  " +
                $" `acctransaction` WHERE `Type` = 'ReturnInvoice' AND `PelbevanRef` IN ('Invoice','ReturnInvoice') {filter1X}{branchScopePlain} group by `date`, `ccc` " +

                $" union all SELECT `date`,CONCAT(`ccc`, ' Received on Sales',  min(Reference), '-', max(Reference)) as 'Description',Type as 'Ref' " +
                $" ,ROUND(sum(Amount),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal})  as 'Debit',  0 as 'credit' FROM  " +
                $" `acctransaction` WHERE `Type` = 'Invoice' AND `PelbevanRef` = 'Invoice' AND `PelbevanRef` != 'Disable' {filter1}{branchScopePlain} group by `date`, `ccc` " +

                $" union all SELECT `date`,CONCAT(`ccc`,' Paid on Purchase  ',  min(Reference), '-', max(Reference)) as 'Description',Type as 'Ref' " +
                $" , 0  as 'Debit', ROUND(sum(Amount),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) as'credit' FROM `acctransaction` " +
                $" WHERE `Type` = 'Purchase' AND `PelbevanRef` = 'Inventory' AND `PelbevanRef` != 'Disable' AND `Amount` != 0  {filter1Y}{branchScopePlain}  group by `date` " +

                $" union all SELECT `date`,CONCAT('  Received on Purchase Return ',  min(Reference), '-', max(Reference)) as 'Description',Type as 'Ref', " +
                $" ROUND(sum(Amount),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal})  as 'Debit', 0 as 'credit' FROM `acctransaction` WHERE " +
                $" `Type` = 'Purchase' AND `PelbevanRef` = 'PurchaseReturn' AND `PelbevanRef` != 'Disable' {filter1Y}{branchScopePlain} group by `date` " +

                $" union all  SELECT `Date`, CONCAT(`PayeeName`,'   ', `PayeeRef`,  min(expid), '--', max(expid)) as 'Description','Expense' as 'Ref', 0 as 'Debit', " +
                $" ROUND(sum(Amount+(Amount*tax/100)),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) as'credit' FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') {SourceAccLedQu}{branchScopePlain}  group  " +
                $" by `Date`,`acoountref` " +

                $" union all SELECT `date`,CONCAT(`Type`,' ' ,`Particular`,  min(Reference), '-', max(Reference)) as 'Description',CONCAT(`PelbevanRef`,`Reference`) as 'Ref' " +
                $" ,  ROUND(sum(Amount),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) as 'Debit', 0 as 'credit' FROM `acctransaction` WHERE  " +
                $" `Type` = 'Order' AND `PelbevanRef` != 'Disable' {filter1}{branchScopePlain} group by `date` " +

                gvWalletSALE + gvWalletPurchase + gvWalletSALERETURN + gvWalletPURCHASERETURN +

                $") xx where (`date` between '{FromDate.ToString("yyyy-MM-dd")}' and '{ToDate.ToString("yyyy-MM-dd")}') order by `date`";



            // Clearing first makes each search replace the previous rows instead of appending to
            // them.
            DayBooklist?.Clear();

            bool RowCount = false;
            // Rows are handled one at a time as they arrive; the mapper reads columns by name, so
            // the SQL aliases must match the DayReportDataFlow property names.
            await foreach (var r in PelbeVanDb.MySQLStreamAsync<DayReportDataFlow>(
                            BalanceQU,
                            r => new DayReportDataFlow
                            {
                                Date = r.GetDateTime(nameof(DayReportDataFlow.Date)),
                                Description = r.GetString(nameof(DayReportDataFlow.Description)),
                                Ref = r.GetString(nameof(DayReportDataFlow.Ref)),
                                Debit = r.GetDouble(nameof(DayReportDataFlow.Debit)),
                                Credit = r.GetDouble(nameof(DayReportDataFlow.Credit))
                            }))
            {
                RowCount = true;
                // A null date becomes empty text and null amounts become zero, so every row shows
                // a value in each column.
                var row = new DayBook
                {
                    Date = r.Date?.ToString("dd-MM-yyyy") ?? string.Empty,
                    Ref = r.Ref,
                    Description = r.Description,
                    Debit = r.Debit ?? 0,
                    Credit = r.Credit ?? 0
                };
                AddToList(row.ShallowCopy());
            }
            // The totals are computed on read, so these notifications make bound views recompute
            // them once, after the whole result is loaded.
            OnPropertyChanged(nameof(TotalCredit));
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalBalance));
        }


    }
}
