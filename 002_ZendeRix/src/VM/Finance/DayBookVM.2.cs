/*
 * Drives a day book screen: the user picks an account and a date range, and a search builds one
 * large SQL union over transaction, expense and lookup tables. It then streams the grouped rows
 * into DayBook entries and refreshes the debit, credit and balance totals. The account choices
 * come from a list loaded asynchronously when the view model is created, with two fixed entries
 * ahead of the loaded accounts. Five column visibility flags are read from saved settings at
 * construction and written back as a full set whenever one of them changes. Totals are computed on
 * read from the current rows, so the search raises their change notifications once, after all rows
 * are added.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySql.Data.MySqlClient;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;


namespace ZendeRix.VM.Finance
{
    public partial class DayBookVM : ObservableObject
    {
        // <summary>
        //  Column visibility flags; changing one through its property
        //  saves the column settings
        // </summary>

        bool _isDateVisible = true;
        bool _isTypeVisible = true;
        bool _isDescriptionVisible = true;
        bool _isDebitVisible = true;
        bool _isCreditVisible = true;

        /// <summary>
        /// This only tracks whether the settings panel is open; it is not part of the saved column
        /// settings.
        /// </summary>
        [ObservableProperty] private bool _isColumnSettingsOpen;



        // <summary>
        // Loads the column visibility from the saved settings
        // </summary>

        private void LoadColumnVisibility()
        {
            // The fields are assigned directly rather than through the properties, so loading
            // neither triggers a save nor raises change notifications.
            var settings = DayBookColumnVisibilityService.Load();

            _isDateVisible = settings.IsDateVisible;
            _isTypeVisible = settings.IsTypeVisible;
            _isDescriptionVisible = settings.IsDescriptionVisible;
            _isDebitVisible = settings.IsDebitVisible;
            _isCreditVisible = settings.IsCreditVisible;
        }

        // <summary>
        //  Calls and passes all columns the and their visibility preference
        //  to updates user preference
        // </summary>

        private void SaveColumnVisibility()
        {
            // Every save writes all five flags from their current property values, so changing one
            // column keeps the others as they are.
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
                // SetProperty returns true only when the value actually changed, so assigning the
                // same value again does not write the settings.
                if (SetProperty(ref _isDateVisible, value))
                {
                    SaveColumnVisibility();
                }
            }
        }

        public bool IsTypeVisible
        {
            get => _isTypeVisible;
            set
            {
                if (SetProperty(ref _isTypeVisible, value))
                {
                    SaveColumnVisibility();
                }
            }
        }

        public bool IsDescriptionVisible
        {
            get => _isDescriptionVisible;
            set
            {
                if (SetProperty(ref _isDescriptionVisible, value))
                {
                    SaveColumnVisibility();
                }
            }
        }

        public bool IsDebitVisible
        {
            get => _isDebitVisible;
            set
            {
                if (SetProperty(ref _isDebitVisible, value))
                {
                    SaveColumnVisibility();
                }
            }
        }

        public bool IsCreditVisible
        {
            get => _isCreditVisible;
            set
            {
                if (SetProperty(ref _isCreditVisible, value))
                {
                    SaveColumnVisibility();
                }
            }
        }



        // <summary>
        //  constructor to load all accounts and column settings
        // </summary>

        #region Constructor
        public DayBookVM()
        {

            // The account load is started but not awaited, so the constructor returns at once;
            // Account stays empty until the load finishes and sets it to "All".
            _ = loadAccountAsync();

            // Load saved preferences at startup

            LoadColumnVisibility();
        }
        #endregion


        // <summary>
        //  loads all accounts, refreshes the account list and selects "All"
        // </summary>

        [ObservableProperty] string _account = string.Empty;

        private async Task loadAccountAsync()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            // Accountlist is computed on each read, so raising its change here makes bound views
            // read it again now that the loaded accounts are present.
            OnPropertyChanged("Accountlist");
            // "All" is the value SearchClick treats as no account filter, so the first search
            // after loading covers every account.
            Account = "All";
        }

        // <summary>
        //  Accounts offered for selection on the screen
        // </summary>

        public IEnumerable<AllAccounts> Accountlist
        {
            get
            {
                // A new list is built on every read: the two fixed entries always come first,
                // followed by each loaded account whose GroupID is "3" and whose Status is not
                // "Disabled".
                var items = new List<AllAccounts>
                {
                    new AllAccounts{Name = "All",id = "All"},
                    new AllAccounts{Name = "Wallet / UPI / Card Receivable",id = "-2"}
                };

                var Expence = AccountsModel._allAccList._usersList.Where(x => x.GroupID == "3" && x.Status != "Disabled");
                items.AddRange(Expence);
                return items;
            }
        }

        [ObservableProperty] private int _accountIndex;



        // <summary>
        //  rows shown in the day book
        // </summary>

        private ObservableCollection<DayBook> _DayBookList;
        public ObservableCollection<DayBook> DayBooklist
        {
            // The collection is created empty on first read, so callers never get null through
            // this property; the setter does not raise a change notification.
            get => _DayBookList ??= [];
            set => _DayBookList = value;
        }


        // <summary>
        //  date range of the report
        // </summary>

        [ObservableProperty] private DateTime _fromDate = ZendeRix.cs.ZendeRixHelper.GetReportStartDate(DateTime.Today);
        [ObservableProperty] private DateTime _toDate = DateTime.Today;


        // <summary>
        // a single day book row
        // </summary>

        public partial class DayBook : ObservableObject
        {
            public DayBook ShallowCopy()
            {
                // MemberwiseClone copies every field value; the row fields are strings and
                // doubles, so editing the copy's values leaves the original unchanged.
                return (DayBook)this.MemberwiseClone();
            }
            [ObservableProperty] private string _date = string.Empty;
            [ObservableProperty] private string _description = string.Empty;
            [ObservableProperty] private string _ref = string.Empty;
            [ObservableProperty] private double _debit;
            [ObservableProperty] private double _credit;
        }

        public double TotalDebit
        {
            get
            {
                // An empty or not yet created list gives 0 without going through the lazy
                // DayBooklist getter.
                if (_DayBookList == null || _DayBookList.Count == 0) return 0;

                // Rows are summed and then rounded to the configured currency decimals; for
                // example, with 2 decimals, debits 1.004 and 2.003 sum to 3.007 and show as 3.01.
                return Math.Round(DayBooklist.Sum(r => Convert.ToDouble(r.Debit)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalCredit
        {
            get
            {
                if (_DayBookList == null || _DayBookList.Count == 0) return 0;

                // This follows the same rule as TotalDebit, applied to the Credit column.
                return Math.Round(DayBooklist.Sum(r => Convert.ToDouble(r.Credit)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalBalance
        {
            get
            {
                if (_DayBookList == null || _DayBookList.Count == 0) return 0;
                // Both totals are already rounded, so the balance is their plain difference; for
                // example, debit 150 and credit 40 give 110.
                return TotalDebit - TotalCredit;
            }
        }

        // <summary>
        //  Adds a copy of the entry to the list shown on screen
        // </summary>

        private void AddToList(DayBook daybook)
        {
            // The list stores a copy, so later changes to the passed instance do not reach the
            // displayed row; a change notification is raised for every added row.
            DayBooklist?.Add(daybook.ShallowCopy()); 
            OnPropertyChanged("DayBooklist");
        }


        // <summary>
        //  to execute the refresh command based on user entered details
        // </summary>

        [JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            // Each read of this property creates a new command that runs SearchClick.
            get => new RelayCommandAsync(async _ => await SearchClick());
        }


        // <summary>
        //  builds the day book query for the selected account and date range
        //  and fills the list
        // </summary>

        private async Task SearchClick()
        {
            // Date-wise Cash/Bank Summary (Receipt , Payment , Contra) 
            string cashBankFilter = "";
            string cashBankFilter1 = "";
            string cardFilter = "";
            string cardFilter1 = "";
            string accountValue = "";

            // With "All" or a null account every filter stays empty and all accounts are reported.
            // Otherwise the escaped account is quoted and matched on the credit side in
            // cashBankFilter and on the debit side in the other three filters.
            if (Account != null && Account != "All")
            {
                accountValue = "'" + MySqlHelper.EscapeString(Account) + "'";
                cashBankFilter = "  AND AccountCr = " + accountValue;
                cashBankFilter1 = "  AND AccountDr = " + accountValue;
                cardFilter = " AND AccountDr = " + accountValue;
                cardFilter1 = "AND AccountDr = " + accountValue;
            }


            // This builds a lookup of id and display name across accounts, customers, staff (first
            // and last name joined) and suppliers. It is joined twice below, as a for the credit
            // account and as b for the debit account.
            string abc = "SELECT `id`,`AccountName` FROM accounts ";
            abc += " union all SELECT `id`,`Name` FROM customer";
            abc += " union all SELECT `id`,  CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register";
            abc += " union all SELECT `SupplierId`,`Supplier`  FROM supplier ";

            // Receipts, excluding UPI_CARD and disabled rows, are grouped per date, account pair
            // and entry number and shown as debits. Missing names fall back to Cash or Error Id,
            // and the description ends with the lowest and highest Reference in the group.
            string a = "union all SELECT  c.`date`,CONCAT(c.`Type`,' From ', COALESCE(b.AccountName, 'Cash'),' to ', COALESCE(a.AccountName, 'Error Id'),  "
                + "' ',  min(Reference), if(Reference!='','-',''), max(Reference) ) AS `Description`, CONCAT(c.`perfix`, c.`entryno`) AS `Ref`,   "
                + "ROUND(SUM(c.`Amount`), "
                + PelbevanPref._runtime._CurrencyList.CurrencyDecimal
                + ") AS `Debit`, 0 AS `Credit` FROM  `acctransaction` c LEFT JOIN ("
                + abc
                + ") a ON c.AccountCr = a.id LEFT JOIN ("
                + abc
                + ") b ON c.AccountDr = b.id  LEFT JOIN staff_register sr ON sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$."
                + "recagent')) WHERE  c.`Type` = 'Receipt'  AND c.`PelbevanRef` != 'UPI_CARD' AND c.`PelbevanRef` != 'Disable' " +
                cashBankFilter
                + " GROUP BY   c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName,  'Error Id')   , c.`perfix`, c.`entryno` ";


            // Contra entries whose credit account matches the filter appear as debits. Together
            // with the next branch, when there is no account filter every contra group appears
            // once as a debit and once as a credit, so the two cancel in the balance.
            string b = "union all SELECT `date`,CONCAT(c.`Type`,' From ', COALESCE(a.AccountName, 'Error Id'),' to ', COALESCE(b.AccountName, 'Cash'),' ',  min(Reference), if(Reference!='','-',''), max(Reference) )  as 'Description'," +
                                "CONCAT(`perfix`,`entryno`) as 'Ref',   ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ")  as 'Debit', 0 as 'credit' FROM  `acctransaction` c LEFT JOIN (" + abc + ") a ON c.AccountCr = a.id LEFT JOIN (" + abc + ") " +
                                                   "b ON c.AccountDr = b.id LEFT  JOIN staff_register sr ON sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) WHERE  c.`Type` =   'Contra' AND c.`PelbevanRef` != 'Disable' " + cashBankFilter +
                    " GROUP BY   c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName, 'Error Id'), c.`perfix`,  c.`entryno` ";

            // Contra entries matched on the debit account are shown as credits.
            string c = "union all SELECT `date`,CONCAT(c.`Type`,' From ', COALESCE(a.AccountName, 'Error Id'),' to ', COALESCE(b.AccountName, 'Cash'),' ',  min(Reference), if(Reference!='','-',''), max(Reference) )  as 'Description',CONCAT(`perfix`,`entryno`) as 'Ref',  0  as 'Debit',  ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as 'credit' FROM `acctransaction` c LEFT  JOIN (" + abc + ") a ON c.AccountCr = a.id LEFT JOIN (" + abc + ") b ON c.AccountDr = b.id LEFT JOIN staff_register sr   ON sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) WHERE  c.`Type` = 'Contra' AND c.`PelbevanRef` != 'Disable' " + cashBankFilter1 + " GROUP BY  c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName, 'Error Id'), c.`perfix`, c.`entryno` ";

            // Payments matched on the debit account are shown as credits.
            string d = "union all SELECT `date`,CONCAT(c.`Type`,' From ', COALESCE(a.AccountName, 'Error Id'),' to ', COALESCE(b.AccountName, 'Cash'),' ',  min(Reference), if(Reference!='','-',''), max(Reference) )  as 'Description',CONCAT(`perfix`,`entryno`) as 'Ref',  0  as 'Debit',  ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as 'credit' FROM `acctransaction` c LEFT JOIN  (" + abc + ") a ON c.AccountCr = a.id LEFT JOIN (" + abc + ") b ON c.AccountDr = b.id LEFT JOIN staff_register sr ON   sr.idstaff_register = JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, '$.recagent')) WHERE  c.`Type` = 'Payment' AND c.`PelbevanRef` != 'Disable' " + cashBankFilter1 + "" +
                  " GROUP BY   c.ccc, c.`date`, c.`Type`,  COALESCE(b.AccountName, 'Cash'), COALESCE(a.AccountName, 'Error Id'), c.`perfix`, c.`entryno` ";


            // This string opens the outer derived table, so it must stay first when the query is
            // assembled, and its first branch fixes the output column names. Its branches give
            // sales returns and purchases as credits, and sales receipts, purchase returns and
            // orders as debits. Expenses appear as credits including tax, for example Amount 100
            // with tax 18 gives 118, and expense rows whose status is disable are left out.
            string i = $@" select * from (" +
                $"SELECT `date`,CONCAT(`ccc`, ' Paid against Sales Return',"
                + $"   min(Reference), '-', max(Reference)) as 'Description',Type " + $" as 'Ref',0 as 'Debit',  ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as 'credit' FROM  "
                + $" `acctransaction` WHERE `Type` = 'ReturnInvoice' AND `PelbevanRef` = 'Invoice' {cardFilter1} group by `date`, `ccc` "
                + $" union all SELECT `date`,CONCAT(`ccc`, ' Received on Sales',  min(Reference), '-', max(Reference)) as 'Description',Type as 'Ref' "
                + $" ,ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ")  as 'Debit',  0 as 'credit' FROM  "
                + $" `acctransaction` WHERE `Type` = 'Invoice' AND `PelbevanRef` = 'Invoice' AND `PelbevanRef` != 'Disable' {cashBankFilter} group by `date`, `ccc` "
                + $" union all SELECT `date`,CONCAT(`ccc`,' Paid on Purchase  ',  min(Reference), '-', max(Reference)) as 'Description',Type as 'Ref' "
                + $" , 0  as 'Debit', ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as'credit' FROM `acctransaction` "
                + $" WHERE `Type` = 'Purchase' AND `PelbevanRef` = 'Inventory' AND `PelbevanRef` != 'Disable' AND `Amount` != 0  {cardFilter}  group by `date` "
                + $" union all SELECT `date`,CONCAT('  Received on Purchase Return ',  min(Reference), '-', max(Reference)) as 'Description',Type as 'Ref', "
                + $" ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ")  as 'Debit', 0 as 'credit' FROM `acctransaction` WHERE "
                + $" `Type` = 'Purchase' AND `PelbevanRef` = 'PurchaseReturn' AND `PelbevanRef` != 'Disable' {cardFilter} group by `date` "
                + $" union all  SELECT `Date`, CONCAT(`PayeeName`,'   ', `PayeeRef`,  min(expid), '--', max(expid)) as 'Description','Expense' as 'Ref', 0 as 'Debit', "
                + $" ROUND(sum(Amount+(Amount*tax/100))," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + $") as'credit' FROM `expence` WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') {(Account != null && Account != "All" ? "AND account = " + accountValue : "")}  group  "
                + $" by `Date`,`acoountref` "
                + $" union all SELECT `date`,CONCAT(`Type`,' ' ,`Particular`,  min(Reference), '-', max(Reference)) as 'Description',CONCAT(`PelbevanRef`,`Reference`) as 'Ref' "
                + $" ,  ROUND(sum(Amount)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") as 'Debit', 0 as 'credit' FROM `acctransaction` WHERE  "
                + $" `Type` = 'Order' AND `PelbevanRef` != 'Disable' {cashBankFilter} group by `date` ";

            // The closing parenthesis ends the derived table opened in i. The date range is
            // applied to all unioned rows with an inclusive BETWEEN on yyyy-MM-dd strings, and
            // results come back ordered by date.
            string Query = i + a + b + c + d + $") xx where (`date` between '{FromDate.ToString("yyyy-MM-dd")}' and '{ToDate.ToString("yyyy-MM-dd")}') order by `date`";

            // Old rows are cleared before streaming so each search shows only its own results.
            DayBooklist?.Clear();

            bool RowCount = false;

            // Rows are read one at a time from the stream and added to the list as they arrive
            // rather than after the whole query completes.
            await foreach (DayReportDataFlow item in PelbeVanDb.MySQLStreamAsync(Query, r => new DayReportDataFlow
             {
                Date = r.GetDateTime("Date"),
                Description = r.GetString("Description"),
                Ref = r.GetString("Ref"),
                Debit = r.GetDouble("Debit"),
                Credit = r.GetDouble("Credit"),
            }))
            {
                RowCount = true;
                // Dates are shown as dd-MM-yyyy; a null date becomes an empty string and null
                // amounts become 0.
                DayBook daybook = new()
                {
                    Date = item.Date?.ToString("dd-MM-yyyy") ?? string.Empty,
                    Ref = item.Ref,
                    Description = item.Description,
                    Debit = item.Debit ?? 0,
                    Credit = item.Credit ?? 0
                };
                AddToList(daybook.ShallowCopy());
            }
            // Totals are computed on read, so one notification each after the loop refreshes them
            // once for the whole result, including an empty one.
            base.OnPropertyChanged("TotalCredit");
            base.OnPropertyChanged("TotalDebit");
            base.OnPropertyChanged("TotalBalance");
        }
    }
}
