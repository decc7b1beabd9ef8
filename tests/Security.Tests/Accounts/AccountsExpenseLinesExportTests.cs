/*
 * Tests that drive the expense window's model and the finance reports on the NewBooks database,
 * then check what reached the tables or the exported workbook. Window and AddLine replay the
 * window's clicks: they load the accounts and pick the paying account, then for each line pick a
 * payee, amount and cost centre before Add; SaveExpense then writes the rows. Export tests install
 * SalesReportExportTests.FileSide as the file helper service, so GenerateReport's Excel bytes come
 * back through its Written task and are opened with ClosedXML. The cash flow test adds outlet 2
 * and transaction rows, switches the branch scope, and sets both back in finally.
 */
using System.Reflection;
using ClosedXML.Excel;
using Security.Tests.HelperDir;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Finance;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Accounts;

/// <summary>Accounts: the expense window's lines, the P&amp;L export and the cash flow, on a new database of its own.</summary>
[Collection("db")]
public class AccountsExpenseLinesExportTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    /// <summary>ExpenceEntry2's model with the paying account picked in its list.</summary>
    private static async Task<ExpenceMainModel> Window(string? cash, string name)
    {
        var exp = new ExpenceMainModel();
        // Accounts are loaded before the paying account is looked up in PayeeAccountList below.
        await AccountsModel._allAccList.LoadAllAccounts();
        exp.ExpenceEntry.SearchAccRef = name;
        // Single throws unless exactly one listed account has the id. A null cash leaves the
        // paying account unpicked, for the test that picks it only after a line is added.
        if (cash != null) exp.ExpenceEntry.TempSelectedAcc = exp.ExpenceEntry.PayeeAccountList.Single(a => a.id == cash);
        return exp;
    }

    private static void AddLine(ExpenceMainModel exp, string payee, string name, double amount, string centre = "")
    {
        var e = exp.ExpenceEntry;
        // The search name is set before the pick, in the window's order.
        e.SearchPayee = name;
        e.TempSelectedItem = e.PayeeSearchList.Single(a => a.id == payee); // the payee list's click
        e.Amount = amount;
        e.cosMore.centres = centre; // the cost centre combo
        exp.AddExp(e.ShallowCopy()); // Add
    }

    [Fact]
    public async Task Expense_lines_keep_the_cost_centre_picked_for_each()
    {
        string cash = await Account("Centre cash", 3, 16), rent = await Account("Centre rent", 15, 168), power = await Account("Centre power", 15, 168);
        var exp = await Window(cash, "Centre cash");
        AddLine(exp, rent, "Centre rent", 400, "1");
        AddLine(exp, power, "Centre power", 150, "2");
        await exp.SaveExpense(false);
        // Centres are read back ordered by amount, largest first. Rent (400, centre 1) comes
        // before power (150, centre 2), giving 1|2.
        Assert.Equal("1|2", await VmDb.Str("SELECT GROUP_CONCAT(`moredetails`->>'$.centres' ORDER BY `Amount` DESC SEPARATOR '|') FROM `expence` WHERE `account` = @a;", ("@a", cash)));
    }

    [Fact]
    public async Task Expense_line_added_before_the_account_is_paid_from_the_account_picked()
    {
        string cash = await Account("Early cash", 3, 16), rent = await Account("Early rent", 15, 168);
        // The window opens with no paying account and an empty search.
        var exp = await Window(null, "");
        AddLine(exp, rent, "Early rent", 250);
        exp.ExpenceEntry.SearchAccRef = "Early cash";
        exp.ExpenceEntry.TempSelectedAcc = exp.ExpenceEntry.PayeeAccountList.Single(a => a.id == cash); // picked after Add, then Save
        await exp.SaveExpense(false);
        // The saved row must carry the account picked after Add, not the empty one current when
        // the line was added.
        Assert.Equal(cash, await VmDb.Str("SELECT `account` FROM `expence` WHERE `Payee` = @p;", ("@p", rent)));
    }

    [Fact]
    public async Task Profit_and_loss_export_prints_income_rows_as_the_page_shows_them()
    {
        string bank = await Account("Export bank", 3, 21), fees = await Account("Export fees", 12, 110);
        // The bank is debited 900 and the fees account credited 900, so fees appear as indirect
        // income of 900.
        await Journal((bank, 900, 0), (fees, 0, 900));
        var vm = new ProfitLossVM();
        await vm.PL.LoadProfitAndLoss(vm.fromDate, vm.toDate); // the page's Search
        Assert.Equal(900, vm.IncomeIndirectCollection.Single(x => x.Name == "Export fees").Amount);

        // Each export goes through a new FileSide; its Written task completes with the workbook
        // bytes and is awaited for at most 30 seconds.
        var files = DispatchProxy.Create<IPelbeVanHelper1, SalesReportExportTests.FileSide>();
        PelbeVanHelper2.SetService(files);
        await PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.ProfitAndLoss, vm, null!);
        using var book = new XLWorkbook(new MemoryStream(await ((SalesReportExportTests.FileSide)(object)files).Written.Task.WaitAsync(TimeSpan.FromSeconds(30))));
        // The amount is the cell to the right of the name cell, the same row layout the page
        // shows.
        Assert.Equal(900, double.Parse(book.Worksheet(1).CellsUsed().Single(c => c.GetString() == "Export fees").CellRight().GetString()));
    }

    [Fact]
    public async Task Expense_report_export_ends_with_its_count_and_total()
    {
        string cash = await Account("Report cash", 3, 16), rent = await Account("Report rent", 15, 168), power = await Account("Report power", 15, 168);
        var exp = await Window(cash, "Report cash");
        AddLine(exp, rent, "Report rent", 400);
        AddLine(exp, power, "Report power", 250);
        await exp.SaveExpense(false);
        var vm = new ExpenceReportVm();
        // Filter by paying account, load, then inputchange, as the page's search does. The export
        // should end with a Total row holding 400 + 250 = 650.
        vm.SearchExpence.Accounts = cash; // the report's account filter, then Search
        await PelbeVanFinanceHelper2.LoadExpenceReport(vm);
        vm.inputchange();

        var files = DispatchProxy.Create<IPelbeVanHelper1, SalesReportExportTests.FileSide>();
        PelbeVanHelper2.SetService(files);
        await PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.ExpenseReport, vm, null!);
        using var book = new XLWorkbook(new MemoryStream(await ((SalesReportExportTests.FileSide)(object)files).Written.Task.WaitAsync(TimeSpan.FromSeconds(30))));
        var total = book.Worksheet(1).CellsUsed().SingleOrDefault(c => c.GetString() == "Total");
        Assert.NotNull(total);
        Assert.Contains(total.WorksheetRow().CellsUsed(), c => c.GetString() == "650");
    }

    [Fact]
    public async Task Cost_centre_and_cheque_exports_end_with_their_totals()
    {
        var centre = new CostcenterStatementVM();
        // Rows are added directly, without a search, so the totals come from these rows alone.
        centre.AddCostCentreSingle(new CostCentresSingle { AccountName = "Rent", Debit = 480 }); // a row of its search
        var cheques = new ChequeReportVM();
        var searched = new TaskCompletionSource();
        // The cheque report starts a search when it is built. Waiting for its TotalAmount change
        // keeps that search from landing after the list is cleared and refilled below.
        cheques.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(cheques.TotalAmount)) searched.TrySetResult(); };
        await searched.Task.WaitAsync(TimeSpan.FromSeconds(30)); // its opening search is done
        cheques.ChequeReportList.Clear();
        cheques.AddChequeReport(new SingleChequeModel { Bank = "Town bank", Amount = 375 });

        // Each report is exported on its own; the test then looks for the total label and expects
        // the value somewhere on the same row.
        foreach (var (report, vm, label, value) in new (PelbeVanReports, object, string, string)[] { (PelbeVanReports.CostCenterStatement, centre, "Total Debit", "480"), (PelbeVanReports.ChequeReport, cheques, "Total Amount", "375") })
        {
            var files = DispatchProxy.Create<IPelbeVanHelper1, SalesReportExportTests.FileSide>();
            PelbeVanHelper2.SetService(files);
            await PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, report, vm, null!);
            using var book = new XLWorkbook(new MemoryStream(await ((SalesReportExportTests.FileSide)(object)files).Written.Task.WaitAsync(TimeSpan.FromSeconds(30))));
            var total = book.Worksheet(1).CellsUsed().SingleOrDefault(c => c.GetString() == label);
            Assert.True(total != null, report + " has no " + label);
            Assert.Contains(total.WorksheetRow().CellsUsed(), c => c.GetString() == value);
        }
    }

    [Fact]
    public async Task Cash_flow_of_an_outlet_agrees_with_the_ledger()
    {
        string bank = await Account("Outlet bank", 3, 21), party = await Account("Outlet party", 12, 110);
        // Outlet 2 is added for this test and set inactive again in finally.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `outlet` (`id`, `code`, `name`, `status`) VALUES (2, 'B2', 'Second', 'active');");
        // An uncleared cheque of last month, and this month's cash at outlet 2 and at main.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `acctransaction` (`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `ccc`, `PelbevanRef`, `moredetails`, `outlet_id`) VALUES " +
            "(DATE_SUB(CURDATE(), INTERVAL 40 DAY), '', @b, @p, '', 'Receipt', 300, 'Cheque', '', '{\"CheqStatus\":\"Deposited\"}', 2), " +
            "(CURDATE(), '', @b, @p, '', 'Receipt', 500, 'Cash', '', '{}', 2), (CURDATE(), '', @b, @p, '', 'Receipt', 200, 'Cash', '', '{}', 1);",
            new Dictionary<string, object?> { ["@b"] = bank, ["@p"] = party });
        // The branch cache is dropped and warmed again so outlet 2 is known before its filter is
        // pushed.
        PelbeVanBranchScope.Invalidate();
        await PelbeVanBranchScope.EnsureWarmAsync();
        try
        {
            // Disposed at the end of the try block, so the filter is gone before finally runs.
            using var outlet2 = PelbeVanBranchScope.PushReport(2, null); // the report's outlet filter
            var report = new CashFlowReportVM();
            await VmDb.Until(() => Task.FromResult(report.Rows.Any(r => r.AccountId == bank)));
            var row = report.Rows.Single(r => r.AccountId == bank);
            // The ledger is given the same dates as the report, so the two can be compared.
            var ledger = new AccStatementVM { SelectedAccount = new AllAccounts { id = bank }, DateFrom = report.FromDate, DateTo = report.ToDate };
            await ledger.LoadStatement();
            // Opening is 0 because the old uncleared cheque stays out. Closing is outlet 2's 500
            // cash alone, without main's 200; the cash flow row must agree.
            Assert.Equal((0d, 500d), (ledger.TotalOpening, ledger.FinalBalance));
            Assert.Equal((0d, 500d), (row.Opening, row.Closing));
        }
        finally
        {
            await PelbeVanDb.MySQLWorkAsync("UPDATE `outlet` SET `status` = 'inactive' WHERE `id` = 2;");
            PelbeVanBranchScope.Invalidate();
        }
    }
}
