/*
 * Holds the state of an account statement screen: the account chosen from a filtered search list,
 * the date range, the opening and cost-centre options, and the loaded statement. LoadStatement
 * asks LargeQueryModel for the account's lines and reads the account's sale and purchase bills
 * into RightSideData. ReloadView then rebuilds the grouped rows and raises change notices for
 * every computed total. BuildStatementGroups splits each group's running balance back into
 * per-line balances, and EnsureEntryItemsForExportAsync fills bill items into groups on demand
 * before a detailed export. Dispose resets the screen to its defaults rather than releasing
 * anything.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using System.Windows.Input;

namespace ZendeRix.VM;

public partial class AccStatementVM : IDisposable, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #region Observable Properties
    private AccountTypes _accountType = AccountTypes.Account;
    /// <summary>
    /// StatementHeading is computed from this value, so the setter goes through
    /// OnAccountTypeChanged, which raises both names.
    /// </summary>
    public AccountTypes accountType
    {
        get => _accountType;
        set
        {
            if (_accountType == value) return;
            _accountType = value;
            OnAccountTypeChanged();
        }
    }

    public void OnAccountTypeChanged()
    {
        OnPropertyChanged(nameof(accountType));
        OnPropertyChanged(nameof(StatementHeading));
    }

    public string StatementHeading
    {
        get
        {
            // Customer, Supplier and Staff each have their own translation key; Account and any
            // other value fall through to the general heading.
            if (accountType == AccountTypes.Customer) return ZendeRixHelper.SwitchLanguage("Customerstatement");
            if (accountType == AccountTypes.Supplier) return ZendeRixHelper.SwitchLanguage("Supplierstatement");
            if (accountType == AccountTypes.Staff) return ZendeRixHelper.SwitchLanguage("StaffStatement");
            return ZendeRixHelper.SwitchLanguage("AccountStatement");
        }
    }

    private AllAccounts _selectedAccount;
    public AllAccounts SelectedAccount
    {
        get => _selectedAccount!;
        set
        {
            if (_selectedAccount == value) return;
            _selectedAccount = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// The range starts at the report start date for today and, below, ends today; Dispose restores
    /// both of these defaults.
    /// </summary>
    private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
    public DateTime DateFrom
    {
        get => _dateFrom;
        set
        {
            if (_dateFrom == value) return;
            _dateFrom = value;
            OnPropertyChanged();
        }
    }

    private DateTime _dateTo = DateTime.Today;
    public DateTime DateTo
    {
        get => _dateTo;
        set
        {
            if (_dateTo == value) return;
            _dateTo = value;
            OnPropertyChanged();
        }
    }

    private bool _ShowOpening = true;
    public bool ShowOpening
    {
        get => _ShowOpening;
        set
        {
            if (_ShowOpening == value) return;
            _ShowOpening = value;
            OnPropertyChanged();
            // Turning the opening on or off only rebuilds the view from data already loaded, and
            // TotalOpening reads zero while it is off; the flag is also passed to the next
            // LoadStatement query.
            ReloadView();
        }
    }

    private bool _searchPopup = false;
    public bool SearchPopup
    {
        get => _searchPopup;
        set
        {
            if (_searchPopup == value) return;
            _searchPopup = value;
            OnPropertyChanged();
        }
    }

    private bool _showProgress;
    public bool ShowProgress
    {
        get => _showProgress;
        set
        {
            if (_showProgress == value) return;
            _showProgress = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The initial layout comes from the saved settings.
    /// </summary>
    private bool _ClassicView = SettingsModel._PelbevanSet.ClassicViewAccStatement;
    public bool ClassicView
    {
        get => _ClassicView;
        set
        {
            if (_ClassicView == value) return;
            _ClassicView = value;
            OnPropertyChanged();
        }
    }

    private bool _showDetailView;
    /// <summary>Each statement group shows its lines and the items of its bills (the export follows it).</summary>
    public bool ShowDetailView
    {
        get => _showDetailView;
        set
        {
            if (_showDetailView == value) return;
            _showDetailView = value;
            OnPropertyChanged();
        }
    }

    private string _Costcentre = string.Empty;
    public string Costcentre
    {
        get => _Costcentre;
        set
        {
            if (_Costcentre == value) return;
            _Costcentre = value;
            OnPropertyChanged();
        }
    }


    private string _SearchKey = "";
    public string SearchKey
    {
        get => _SearchKey;
        set
        {
            if (_SearchKey == value) return;
            _SearchKey = value;
            OnPropertyChanged();
            // AccountSearchList has no backing field, so it is raised here to make the list query
            // again with the new key.
            OnPropertyChanged(nameof(AccountSearchList));
        }
    }

    private bool _costcenterBool = PelbevanPref._orgRules.costCenter;
    public bool CostcenterBool
    {
        get => _costcenterBool;
        set
        {
            if (_costcenterBool == value) return;
            _costcenterBool = value;
            OnPropertyChanged();
        }
    }

    private DataTable _rightSideData;
    public DataTable RightSideData
    {
        get => _rightSideData!;
        set
        {
            if (_rightSideData == value) return;
            _rightSideData = value;
            OnPropertyChanged();
        }
    }
    //properties
    private IList<AllAccounts> FilterSearchList
    {
        get
        {
            // Customer, Supplier and Staff get a filtered copy; any other type returns the shared
            // account list itself.
            if (accountType == AccountTypes.Customer) {
                return AccountsModel._allAccList._usersList.Where(x => x.AccType == AccountTypes.Customer).ToList();
            }
            if (accountType == AccountTypes.Supplier) {
                return AccountsModel._allAccList._usersList.Where(x => x.AccType == AccountTypes.Supplier).ToList();
            }
            if (accountType == AccountTypes.Staff) {
                return AccountsModel._allAccList._usersList.Where(x => x.AccType == AccountTypes.Staff).ToList();
            }
            return AccountsModel._allAccList._usersList;
        }
    }

    public IList<AllAccounts> AccountSearchList
    {
        get
        {
           // Tier one holds names that start with the key, sorted by name with leading spaces
           // ignored, so these come first in the result.
           var staOrder = FilterSearchList.Where(x => x.Name.ToLower().StartsWith(SearchKey.ToLower())).OrderBy(x => x.Name.TrimStart()).AsQueryable();
            // Tier two holds accounts whose address or mobile number contains the key, or whose id
            // equals the lowercased key.
            var others = FilterSearchList.Where(x => x.Address.ToLower().Contains(SearchKey.ToLower()) || x.MobNo.ToLower().Contains(SearchKey.ToLower()) || x.id == SearchKey.ToLower()).AsQueryable();
            var SearchKey2 = SearchKey.ToLower().Replace(" ", "");
            // Tier three matches the key with its spaces removed anywhere in the name, address or
            // mobile, and leaves out names already caught by tier one; for example, with key
            // "ali", "Ali Traders" falls in tier one and "Khalid" in tier three.
            var contains = FilterSearchList.Where(x => x.Name.ToLower().Contains(SearchKey2) || (x.Address.ToLower().Contains(SearchKey2) || x.MobNo.ToLower().Contains(SearchKey2) || (x.id == SearchKey2 && !x.Name.ToLower().StartsWith(SearchKey)) || (x.Address.ToLower().Contains(SearchKey) || x.MobNo.ToLower().Contains(SearchKey) || x.id == SearchKey)) && !x.Name.ToLower().StartsWith(SearchKey)).OrderBy(x => x.Name).AsQueryable();

            // GroupBy on id keeps the first occurrence, so an account matched by several tiers is
            // listed once, at its earliest tier.
            return staOrder.Concat(others).Concat(contains).GroupBy(x => x.id).Select(g => g.First()).ToList();
        }

    }
    /// <summary>
    /// Holds the loaded statement lines and groups that every total and group below reads; the
    /// setter raises its notice even when the value is unchanged.
    /// </summary>
    private LargeQueryModel _large = new();
    public LargeQueryModel large
    {
        get => _large;
        set
        {
            _large = value;
            OnPropertyChanged();
        }
    }
    /// <summary>
    /// All totals are computed on each read from large.AccStatement, which is why ReloadView raises
    /// each of them by name.
    /// </summary>
    public double TotalOpening => !ShowOpening ? 0.0 : large.AccStatement.Sum(x => x.opening);
    public double TotalDebit => large.AccStatement.Sum(x => x.Debit);
    /// <summary>
    /// The format is "N" plus the currency's decimal count; with 2 decimals, 1234.5 becomes
    /// "1,234.50" under the invariant culture.
    /// </summary>
    public string TotalDebitString => TotalDebit.ToString("N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal.ToString(), CultureInfo.InvariantCulture);
    public double TotalCredit => large.AccStatement.Sum(x => x.Credit);
    public string TotalCreditString => TotalCredit.ToString("N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal.ToString(), CultureInfo.InvariantCulture);
    /// <summary>
    /// For example, an opening of 100 with debits of 50 and credits of 30 gives 100 + 50 - 30 =
    /// 120.
    /// </summary>
    public double FinalBalance => (TotalOpening + TotalDebit) - TotalCredit;
    public string FinalBalanceString => FinalBalance.ToString("N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal.ToString(), CultureInfo.InvariantCulture);
    /// <summary>
    /// The opening is not counted here, and a tie between credits and debits gives "Cr".
    /// </summary>
    public string CreditDebit => TotalCredit >= TotalDebit ? "Cr" : "Dr";
    #endregion Observable
    #region Constructor
    public AccStatementVM()
    {

    }
    #endregion Constructor

    public async Task LoadStatement()
    {
        // The ShowProgress check keeps a second load from starting while one is running, and
        // without an account nothing is queried.
        if (ShowProgress) return;
        if (SelectedAccount == null) return;

        ShowProgress = true;
        await large.LoadAccountStatement(DateFrom, DateTo, SelectedAccount.id, ShowOpening, Costcentre);
        // LoadRightSideData is not awaited, so RightSideData may arrive after ShowProgress has
        // gone back to false.
        LoadRightSideData();
        ReloadView();
        ShowProgress = false;
    }

    private void ReloadView()
    {
        // large must rebuild its own grouped view first, because BuildStatementGroups reads
        // large.groupedAccStatement.
        large.ReloadAccStatementView();
        BuildStatementGroups();
        OnPropertyChanged(nameof(TotalOpening));
        OnPropertyChanged(nameof(TotalDebit));
        OnPropertyChanged(nameof(TotalCredit));
        OnPropertyChanged(nameof(CreditDebit));
        OnPropertyChanged(nameof(FinalBalance));
        OnPropertyChanged(nameof(TotalDebitString));
        OnPropertyChanged(nameof(TotalCreditString));
        OnPropertyChanged(nameof(FinalBalanceString));
    }
    public async void LoadRightSideData()
    {
        // The account id is escaped with MySqlHelper.EscapeString before it is placed inside the
        // quoted SQL literals below.
        var accountId = MySql.Data.MySqlClient.MySqlHelper.EscapeString(SelectedAccount.id ?? "");
        // The query unions sale invoices totalled per InvoiceNo with purchases totalled per InvId
        // for this account, skips disabled bills, tags each row with its table and type, and
        // orders the rows by date, then by id.
        RightSideData = await PelbeVanDb.MySQLSelectAda($"SELECT `id`,`mode`,DATE_FORMAT(`date`,'%d/%m/%Y') AS 'date',`Total`,`table`, `type`  FROM ( " +

            $"SELECT InvoiceNo AS 'id', `invoicetype` AS 'mode', `date`, SUM(GTotal) AS Total, 'sales_items' AS 'table', 'Sale' AS 'type' FROM `sales_items` s " +
            $"WHERE `Cosid` = '{accountId}' AND `BillStatus` != 'Disable' GROUP BY InvoiceNo " +

            $"UNION ALL " +

            $"SELECT InvId AS 'id', `Ref` AS 'mode', `Date` AS 'date', SUM(`TotalPrice`) AS Total, 'inventory' AS 'table', 'Purchase' AS 'type' FROM `inventory` s " +
            $"WHERE `SupplierId` = '{accountId}' AND `Ref` != 'Disable' GROUP BY InvId) " +
            $"x ORDER BY `x`.`date` ASC, `id`", true);
    }

    #region Old VM

    /// <summary>
    /// Both collections are cleared and refilled by BuildStatementGroups on every ReloadView.
    /// </summary>
    public ObservableCollection<AccStatement> Data { get; set; } = new();
    public ObservableCollection<AccStatementListTemp> groupedAccStatement { get; set; } = new();

    /// <summary>
    /// Resetting SearchKey to empty also raises AccountSearchList, so the search list shows every
    /// account of the current type again.
    /// </summary>
    public void Dispose()
    {
        Data.Clear();
        groupedAccStatement.Clear();
        DateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today);
        DateTo = DateTime.Today;
        ShowProgress = false;
        SelectedAccount = null;
        SearchPopup = false;
        SearchKey = "";
    }

    #endregion Old VM

    #region Statement groups
    /// <summary>The statement groups as the screen lists them (one per document and day), for the export.</summary>
    public IList<AccStatementListTemp> FilteredGroupedAccStatement => groupedAccStatement.ToList();

    /// <summary>
    /// Fills Data (one row per statement line) and groupedAccStatement (the lines of one document
    /// on one day together, with the running balance) from the loaded statement.
    /// </summary>
    private void BuildStatementGroups()
    {
        Data.Clear();
        groupedAccStatement.Clear();
        var lines = large.AccStatement;
        // The loop runs over a copy of large's groups; each group's members are the statement
        // lines that share its GroupingKey.
        foreach (var g in large.groupedAccStatement.ToList())
        {
            var members = string.IsNullOrEmpty(g.GroupingKey)
                ? new List<LargeQueryModel.TBSingle> { g }
                : lines.Where(x => x.GroupingKey == g.GroupingKey).ToList();
            // A group with an empty key, or with no matching lines, stands for itself as its only
            // member.
            if (members.Count == 0) members.Add(g);
            // The balance before the group, then each line's own balance after it.
            double balance = g.RunningBalance - members.Sum(x => x.opening + x.Debit - x.Credit);
            var rows = new List<AccStatement>();
            foreach (var l in members)
            {
                // For example, with a group RunningBalance of 500 and members of debit 200 and
                // credit 50, the start is 500 - 150 = 350, then 550 after the first line and 500
                // after the second, so the last row ends at the group's balance.
                balance += l.opening + l.Debit - l.Credit;
                var row = ToStatementRow(l, balance);
                rows.Add(row);
                Data.Add(row);
            }
            groupedAccStatement.Add(new AccStatementListTemp { ListData = rows });
        }
        OnPropertyChanged(nameof(Data));
        OnPropertyChanged(nameof(groupedAccStatement));
        OnPropertyChanged(nameof(FilteredGroupedAccStatement));
    }

    /// <summary>A statement line as the screen shows it; an opening goes to the debit or credit side by its sign.</summary>
    private static AccStatement ToStatementRow(LargeQueryModel.TBSingle l, double balance) => new()
    {
        id = l.LinkTo?.Ref ?? l.refNo,
        tablename = l.LinkTo?.Table ?? l.table,
        Date = l._date == default ? "" : l._date.ToString("dd/MM/yyyy"),
        Reference = l.refNo,
        AccountName = l.Name,
        Naration = l.Memo,
        Details = l.PaymentLabel,
        Debit = l.Debit + Math.Max(l.opening, 0),
        Credit = l.Credit + Math.Max(-l.opening, 0),
        Balance = balance,
        LinkTo = l.LinkTo
    };

    /// <summary>
    /// These tables are read by InvoiceNo with the same item columns, and the lookup ignores case;
    /// a table name is placed into the SQL only when it is in this set.
    /// </summary>
    private static readonly HashSet<string> SaleLineTables = new(StringComparer.OrdinalIgnoreCase) { "sales_items", "sales", "orders", "estimate" };

    /// <summary>
    /// Reads the item lines of every listed sale or purchase bill that has none yet, so the
    /// detailed export can print them under their statement line.
    /// </summary>
    public async Task EnsureEntryItemsForExportAsync()
    {
        // The loop runs over a copy, so groups are read as they stood when the export began.
        foreach (var group in groupedAccStatement.ToList())
        {
            if (group.EntryItemsLoaded) continue;
            var top = group.TopModel;
            // The linked document's table and number are preferred over the row's own table and
            // reference.
            string table = top?.LinkTo?.Table ?? top?.tablename ?? "";
            string docNo = top?.LinkTo?.Ref ?? top?.Reference ?? "";
            // The flag is set before any query, so a group with no document number or an unknown
            // table is marked done and skipped on later calls.
            group.EntryItemsLoaded = true;
            if (string.IsNullOrEmpty(docNo)) continue;

            string sql;
            // Sale tables are matched by InvoiceNo; the inventory branch accepts either InvNo or
            // InvId compared as text, and excludes disabled rows.
            if (SaleLineTables.Contains(table))
                sql = $"SELECT `Item` AS 'ItemName', `Qty` AS 'ItemQty', `Price` AS 'Rate', `GTotal` AS 'GTotal' FROM `{table.ToLowerInvariant()}` WHERE `InvoiceNo` = @no ORDER BY `slno`;";
            else if (string.Equals(table, "inventory", StringComparison.OrdinalIgnoreCase))
                sql = "SELECT `Itemname` AS 'ItemName', `Qty` AS 'ItemQty', `ItemBuyingPrice` AS 'Rate', `TotalPrice` AS 'GTotal' FROM `inventory` " +
                      "WHERE (`InvNo` = @no OR CAST(`InvId` AS CHAR) = @no) AND `Ref` != 'Disable' ORDER BY `slno`;";
            else continue;

            // The document number is bound as the @no parameter, and a null result is stored as an
            // empty list.
            var items = await PelbeVanDb.MySQLSelectTAsync(sql, r => new AccStatementEntryItem
            {
                ItemName = PelbeVanDb.SafeStr(r, "ItemName"),
                ItemQty = ZendeRixHelper.ToDouble(r["ItemQty"]),
                Rate = ZendeRixHelper.ToDouble(r["Rate"]),
                GTotal = ZendeRixHelper.ToDouble(r["GTotal"])
            }, parameters: new Dictionary<string, object?> { ["@no"] = docNo });
            group.EntryItemList = items ?? new List<AccStatementEntryItem>();
        }
    }
    #endregion Statement groups

    /// <summary>
    /// An account picked in the search list (mouse up or Enter, 001 Pages/Finance/vmAccStatement):
    /// it becomes the statement's account, the search popup closes and the statement loads.
    /// </summary>
    public ICommand MouseUpBtn => new RelayCommand<AllAccounts>(async account =>
    {
        // A null pick is ignored; otherwise the popup closes before the load starts.
        if (account == null) return;
        SelectedAccount = account;
        SearchPopup = false;
        await LoadStatement();
    });
}
