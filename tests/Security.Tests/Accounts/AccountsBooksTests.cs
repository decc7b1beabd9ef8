/*
 * Runs the account screens against a MySQL database made fresh for this test class. NewBooks
 * creates and prepares the database, then swaps the program-wide SettingsModel._mySql over to it.
 * DisposeAsync restores the old settings and drops the database. Each test seeds its own rows
 * through direct SQL or the small helpers, drives a view model (reaching private handlers by
 * reflection where needed), and then checks either the view model's figures or the stored rows.
 * All tests share one database, so every check is limited to the rows that test made.
 */
using System.Reflection;
using MySqlConnector;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Finance;

namespace Security.Tests.Accounts;

/// <summary>
/// A new database as the setup window makes it (the embedded schema), the program's settings pointed at it for the
/// class, with what the first login's update adds that these screens read: the branch schema pass (outlet columns,
/// the fixed asset register) and account_balance's audit column.
/// </summary>
public sealed class NewBooks : IAsyncLifetime
{
    /// <summary>
    /// Only the server, port, user and password come from here: SECURITY_TEST_DB if it is set,
    /// otherwise a local server. The database name is never put in this builder.
    /// </summary>
    private readonly MySqlConnectionStringBuilder _server = new(Environment.GetEnvironmentVariable("SECURITY_TEST_DB")
                                                                ?? "server=127.0.0.1;port=3306;user=pelbevan;password=pelbevan");
    /// <summary>
    /// Ten hex characters of a new GUID, so runs against the same server never collide on a name.
    /// </summary>
    private readonly string _db = "sec_books_" + Guid.NewGuid().ToString("N")[..10];
    /// <summary>
    /// The settings that were in force before; DisposeAsync puts them back.
    /// </summary>
    private MySqlSettingsMain? _before;

    /// <summary>
    /// Order matters: the old settings are saved, the database is created, the settings are pointed
    /// at it, and only then do the schema pass, the ALTER and the subgroup load run, since none of
    /// them is given a server or database of its own.
    /// </summary>
    public async Task InitializeAsync()
    {
        _before = SettingsModel._mySql;
        // If the database cannot be created or filled, the fixture fails with the wizard's own
        // message.
        var (ok, message) = await SetupWizardHelper.CreateAndCloneDbAsync(_server.Server, _server.Port.ToString(), _server.UserID, _server.Password, _db);
        Assert.True(ok, message);
        // The same settings fill both the list entry and MysqlTemp, so either one the program
        // reads points at the new database.
        var settings = new MySqlSettings { Host = _server.Server, Port = _server.Port.ToString(), Username = _server.UserID, Password = _server.Password, DataBase = _db, charset = "utf8mb4", AllowUserVariables = true };
        var main = new MySqlSettingsMain();
        main.Mysql.Add(settings);
        main.MysqlTemp = settings.ShallowCopy();
        SettingsModel._mySql = main;
        // The branch pass must report success, or no test in the class runs.
        Assert.True(await PelbeVanBranchSchema.EnsureAsync(""));
        // IF NOT EXISTS keeps this harmless when the schema already has the column.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `account_balance` ADD COLUMN IF NOT EXISTS `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP;");
        await AccountsModel._allAccList.LoadAccSubGroup();
    }

    /// <summary>
    /// The settings are restored before the drop, so nothing is left pointing at a database that no
    /// longer exists.
    /// </summary>
    public async Task DisposeAsync()
    {
        SettingsModel._mySql = _before!;
        // This connection string names no database, so it opens at server level and can drop the
        // test database.
        await using var c = new MySqlConnection(_server.ConnectionString);
        await c.OpenAsync();
        await new MySqlCommand($"DROP DATABASE IF EXISTS `{_db}`;", c).ExecuteNonQueryAsync();
    }
}

/// <summary>Accounts: the chart, ledger, balance sheet, voucher report, bank book and fixed asset register on a new database.</summary>
[Collection("db")]
public class AccountsBooksTests : IClassFixture<NewBooks>
{
    /// <summary>
    /// Collects what the program would have shown the user. Tests pass its text as an assertion
    /// message or check that it stayed empty.
    /// </summary>
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    /// <summary>
    /// Inserts the account row directly with an "A" plus eight hex characters id and returns that
    /// id; the opening is 0 unless given.
    /// </summary>
    internal static async Task<string> Account(string name, int group, int sub, double opening = 0)
    {
        string id = "A" + Guid.NewGuid().ToString("N")[..8];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `accounts` (`id`, `AccountName`, `Group`, `subGroup`, `OpDate`, `Opening`, `moredetails`) VALUES (@i, @n, @g, @s, CURDATE(), @o, '{}');",
            new Dictionary<string, object?> { ["@i"] = id, ["@n"] = name, ["@g"] = group, ["@s"] = sub, ["@o"] = opening });
        return id;
    }

    /// <summary>A receipt from a new customer into <paramref name="into"/>, saved as the receipt window's Submit saves it.</summary>
    private static async Task<string> Receipt(string into, double amount)
    {
        // The customer's id also serves as its name, so reports can be matched against the
        // returned value.
        string cus = "C" + Guid.NewGuid().ToString("N")[..8];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customer` (`id`, `Name`, `DueDate`, `opening`, `openingDate`, `moredetails`) VALUES (@c, @c, CURDATE(), 0, CURDATE(), '{}');",
            new Dictionary<string, object?> { ["@c"] = cus });
        var vm = new FinanceVoucherVM("", "", "Receipt", "");
        // Waits for the payment account list to arrive. The wait ends after 5 seconds without
        // throwing, so a slow load shows up later as a failed save or check.
        var loaded = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FinanceVoucherVM.PaymentAccountList)) loaded.TrySetResult(); };
        await Task.WhenAny(loaded.Task, Task.Delay(5000));
        vm.payeeID = cus;
        vm.PayeeDetails.PayeeName = cus;
        vm.AccountCr = into;
        vm.Amount = amount;
        // SavePayment is private and is called with false; the result is cast to Task and awaited.
        // If the method is renamed, GetMethod returns null and the call throws.
        await (Task)typeof(FinanceVoucherVM).GetMethod("SavePayment", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, new object[] { false })!;
        return cus;
    }

    /// <summary>A journal saved as the journal window saves its lines (account id, debit, credit).</summary>
    internal static async Task Journal(params (string Acc, double Dr, double Cr)[] lines)
    {
        var j = new JournalModels.JournalList { Narations = "Test journal" };
        // Each tuple becomes one line whose Particulars and ParticularsID are both the account id.
        foreach (var (acc, dr, cr) in lines)
            j.Data.Add(new JournalModels.JournalDatas { Particulars = acc, ParticularsID = acc, debit = dr, credit = cr });
        Assert.True(await j.AddJournl(false));
    }

    [Fact]
    public async Task New_account_goes_under_a_built_in_group()
    {
        var vm = new AccountAddVM();
        vm.Initialize();
        await VmDb.Until(() => Task.FromResult(vm.GroupList.Any()));
        vm.SelectedGroup = vm.GroupList.Single(g => g.Group == "Indirect Expenses");
        vm.SelectedSubGroup = vm.SubGroupList.Single(g => g.subGroup == "Commissions and fees");
        vm.NewAccount.AccountName = "Card commission";
        Assert.True(await vm.SaveAsync(), _screen.ToString());
        // The stored Group and subGroup of the new account, joined with "|".
        Assert.Equal("14|127", await VmDb.Str("SELECT CONCAT(`Group`, '|', `subGroup`) FROM `accounts` WHERE `AccountName` = 'Card commission';"));
    }

    [Fact]
    public async Task Journal_gives_each_account_its_own_side_in_the_ledger_and_the_stored_balance()
    {
        string rent = await Account("Rent", 15, 168), bank = await Account("Bank", 3, 21);
        await Journal((rent, 500, 0), (bank, 0, 500));

        var ledger = new AccStatementVM { SelectedAccount = new AllAccounts { id = rent } };
        await ledger.LoadStatement();
        // The rent account alone: its 500 debit and no credit.
        Assert.Equal((500d, 0d), (ledger.TotalDebit, ledger.TotalCredit));
        // The stored balances carry the sign: the debit side reads +500 and the credit side reads
        // -500.
        Assert.Equal(500, await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(rent));
        Assert.Equal(-500, await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(bank));
    }

    [Fact]
    public async Task Journal_dated_after_the_12th_opens_for_edit_and_saves_with_its_date()
    {
        string rent = await Account("Rent", 15, 168), bank = await Account("Bank", 3, 21);
        var j = new JournalModels.JournalList { Narations = "Test journal" };
        // A day above 12 cannot pass as a month, so a day and month swapped on load or save would
        // fail or move the date, and the final check catches either.
        j.JournalDatas.JDate = new DateTime(2026, 3, 25);
        j.Data.Add(new JournalModels.JournalDatas { Particulars = rent, ParticularsID = rent, debit = 300 });
        j.Data.Add(new JournalModels.JournalDatas { Particulars = bank, ParticularsID = bank, credit = 300 });
        Assert.True(await j.AddJournl(false));
        // AddJournl fills JournalNo on the lines it saves.
        string jvno = j.Data[0].JournalNo;

        // The journal report's edit: the voucher loaded and saved again untouched.
        var edit = new JournalModels.JournalList();
        await edit.load(jvno);
        Assert.True(await edit.AddJournl(true), _screen.ToString());
        // The earliest date still has to be the 25th, and a count of 2 shows the resave replaced
        // the two lines rather than adding two more.
        Assert.Equal("2026-03-25|2", await VmDb.Str("SELECT CONCAT(MIN(`Date`), '|', COUNT(*)) FROM `journal` WHERE `jvno` = @j;", ("@j", jvno)));
    }

    [Fact]
    public async Task Balance_sheet_difference_is_the_opening_balance()
    {
        // A baseline is taken first, because the shared database already holds other tests'
        // accounts; only the change is checked.
        var before = new BalanceSheetVM();
        await before.LoadBalanceSheet();
        // An opening credit with nothing against it, and a balanced income journal (the profit stands with the liabilities).
        await Account("Old loan", 8, 63, -5000);
        string cash = await Account("Till", 3, 16), income = await Account("Rent received", 12, 110);
        await Journal((cash, 200, 0), (income, 0, 200));

        var bs = new BalanceSheetVM();
        await bs.LoadBalanceSheet();
        Assert.Equal(5000, bs.BS.BSDifference - before.BS.BSDifference);
    }

    [Fact]
    public async Task Receipt_report_lists_a_receipt()
    {
        string cus = await Receipt(await Account("Cash box", 3, 16), 250);

        var report = new ReceiptReportVM("Receipt");
        // SearchClick is started with a null argument and not awaited, so the list is polled until
        // the receipt appears.
        typeof(ReceiptReportVM).GetMethod("SearchClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(report, new object?[] { null });
        await VmDb.Until(() => Task.FromResult(report.ReceiptMainReport.ReceiptList.Any(r => r.ReceiptFrom == cus)));
        Assert.Equal(250, Assert.Single(report.ReceiptMainReport.ReceiptList, r => r.ReceiptFrom == cus).Amount);
    }

    [Fact]
    public async Task Bank_book_shows_a_receipt_as_money_in()
    {
        string bank = await Account("City Bank", 3, 21);
        await Receipt(bank, 700);
        // The reconciliation page's book balance.
        Assert.Equal("700", await VmDb.Str($"SELECT ROUND(COALESCE(SUM(`Debit`-`Credit`),0),2) FROM ({Msql.insqlF(bank, "", "", "")}) d;"));
    }

    [Fact]
    public async Task Account_statement_names_the_customer_of_a_receipt_in_the_home_currency()
    {
        string bank = await Account("Town Bank", 3, 21);
        string cus = await Receipt(bank, 400);
        var books = new LargeQueryModel();
        await books.LoadAccountStatement(DateTime.Today.AddDays(-1), DateTime.Today, bank, false, "");
        // Exactly one row moves 400, and it must carry the customer's name.
        Assert.Equal(cus, Assert.Single(books.AccStatement, x => x.Debit + x.Credit == 400).Name);
    }

    [Fact]
    public async Task Account_statement_credits_the_cess_of_a_return_by_its_size()
    {
        string cus = "C" + Guid.NewGuid().ToString("N")[..8];
        // A return as the bill window saves it, negative: 100 back with 7 cess.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`TaxAmd`,`cess`,`Date`,`InvoiceNo`,`invoicetype`,`Cosid`,`moredetails`) " +
            "VALUES ('1','Pen',-1,100,-107,-7,7,CURDATE(),CONCAT('R', @c),'Return',@c,'{}');", new Dictionary<string, object?> { ["@c"] = cus });
        var books = new LargeQueryModel();
        await books.LoadAccountStatement(DateTime.Today.AddDays(-1), DateTime.Today, cus, false, "");
        Assert.Equal((0d, 7d), books.AccStatement.Where(x => x.Name == "Input CESS").Select(x => (x.Debit, Math.Round(x.Credit, 2))).Single());
    }

    [Fact]
    public async Task Fixed_asset_saved_is_listed_in_the_register()
    {
        var vm = new FixedAssetsVM();
        await VmDb.Until(() => Task.FromResult(vm.AssetLedgerGroups.Any()));
        // Runs a private handler that takes no arguments; the async ones go through VmDb.Run so
        // they can be awaited.
        void Do(string handler) => typeof(FixedAssetsVM).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, null);
        Do("AddAsset");
        vm.Editor.Name = "Delivery Van";
        Do("StartNewLedger");
        await VmDb.Run(vm, "CreateLedgerAsync");
        vm.Editor.Cost = 80000;
        vm.Editor.Rate = 15;
        await VmDb.Run(vm, "SaveAssetAsync");
        Assert.True(vm.Assets.Any(a => a.Name == "Delivery Van"), _screen.ToString());
    }

    [Fact]
    public async Task Receipt_opened_for_edit_with_a_discount_added_posts_the_discount_under_its_own_journal()
    {
        string cus = await Receipt(await Account("Cash drawer", 3, 16), 500);
        string id = await VmDb.Str("SELECT `id` FROM `acctransaction` WHERE `AccountDr` = @c;", ("@c", cus));

        // The receipt report's edit: the voucher opened, a discount of 50 entered, and saved.
        var vm = new FinanceVoucherVM(id, "", "Receipt", "");
        // Opened once the payee's balance shows, as the window shows it before a discount is typed.
        await VmDb.Until(() => Task.FromResult(vm.TempVoucherId == id && vm.PayeeDetails.accbalance == -500));
        vm.moredetails.Disc = 50;
        await (Task)typeof(FinanceVoucherVM).GetMethod("SavePayment", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, new object[] { false })!;

        // ->> unquotes the JSON value, and COALESCE turns a missing reference into "", which the
        // next assertion rejects.
        string jvno = await VmDb.Str("SELECT COALESCE(`moredetails`->>'$.journalRef', '') FROM `acctransaction` WHERE `id` = @i;", ("@i", id));
        Assert.NotEqual("", jvno);
        Assert.Equal("2", await VmDb.Str("SELECT COUNT(*) FROM `journal` WHERE `jvno` = @j;", ("@j", jvno)));
        // The receipt's 500 and the discount's 50 both come off the customer's stored balance.
        Assert.Equal("-550", await VmDb.Str("SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = @c;", ("@c", cus)));
    }

    [Fact]
    public async Task Journal_report_searches_a_quoted_folder_path()
    {
        string rent = await Account("Rent", 15, 168), bank = await Account("Bank", 3, 21);
        var j = new JournalModels.JournalList { Narations = @"Scan filed under 'D:\'" };
        j.Data.Add(new JournalModels.JournalDatas { Particulars = rent, ParticularsID = rent, debit = 80, Memo = @"Folder 'D:\'" });
        j.Data.Add(new JournalModels.JournalDatas { Particulars = bank, ParticularsID = bank, credit = 80 });
        Assert.True(await j.AddJournl(false));
        // Messages from the save are cleared, so only what the search shows is counted.
        _screen.Said.Clear();

        // The journal report's search boxes, each given the folder as written in the narration.
        var report = new JournalModels.JournalMainList();
        // The chained assignment gives all three boxes the same text, quotes and backslash
        // included; an empty Said afterwards means the search showed no error.
        report.SearchJournal.SearchJournalEntry = report.SearchJournal.MemoSearch = report.SearchJournal.NarrationSearch = @"'D:\'";
        await PelbeVanFinanceHelper2.SearchJournalReport(report);

        Assert.Empty(_screen.Said);
    }

    [Fact]
    public void Fixed_asset_taken_from_stock_costs_a_line_at_its_edited_unit_cost()
    {
        // The register's editor in "taken from stock" mode, with a line as Add puts it on the grid (2 at an average
        // cost of 100); then the line's unit cost is edited in the grid.
        var editor = new FixedAssetEditor { AcqMode = "stock" };
        // Two units at 100 each give a cost of 200 when RecalcStockCost runs.
        var line = new StockLineRow(editor) { Uid = "I1", Name = "Printer", UnitCost = 100, Qty = 2 };
        editor.AcqItems.Add(line);
        editor.RecalcStockCost();
        // After the edit the expected cost is 2 × 150 = 300, so the asset must follow the line's
        // edited cost and not the 200 worked out earlier.
        line.UnitCost = 150;
        Assert.Equal(300, editor.ToAsset().Cost);
    }
}
