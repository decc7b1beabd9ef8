/*
 * Tests the expense, credit note, cash flow and profit and loss view models on a database of the
 * class's own from NewBooks, setting their properties as the windows' bindings would. Expense
 * lines are built in one reused entry and added one by one. Cash flow figures are checked against
 * the account statement's balance. The profit and loss export is captured through a proxy file
 * service and opened as an Excel workbook with ClosedXML.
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

/// <summary>The expense window's model, the paying accounts offered, the cash flow and the P&amp;L export.</summary>
[Collection("db")]
public class AccountsExpenseCashFlowTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    [Fact]
    public async Task Expense_of_two_lines_paid_from_cash_saves_through_the_window_s_model()
    {
        string cash = await Account("Cash", 3, 16), rent = await Account("Office rent", 15, 168), power = await Account("Electricity", 15, 168);
        // ExpenceEntry2 as its boxes and lists bind its ExpenceMainModel: Loaded reads the accounts.
        var exp = new ExpenceMainModel();
        // The entry's account and payee searches read this shared account list, so it is loaded
        // before any search text is set.
        await AccountsModel._allAccList.LoadAllAccounts();
        var e = exp.ExpenceEntry;
        e.SearchAccRef = "Cash";
        e.TempSelectedAcc = e.PayeeAccountList.Single(a => a.id == cash); // the account list's click
        foreach (var (payee, name, amount) in new[] { (rent, "Office rent", 400d), (power, "Electricity", 150d) })
        {
            e.SearchPayee = name;
            e.TempSelectedItem = e.PayeeSearchList.Single(a => a.id == payee); // the payee list's click
            e.Amount = amount;
            // AddExp gets what ShallowCopy returns rather than e itself, because the loop goes on
            // to overwrite e's payee and amount for the next line.
            exp.AddExp(e.ShallowCopy()); // Add
        }
        await exp.SaveExpense(false);
        // Both lines are paid from cash: 400 + 150 gives the expected count and sum, 2|550.
        Assert.Equal("2|550", await VmDb.Str("SELECT CONCAT(COUNT(*), '|', SUM(`Amount`)) FROM `expence` WHERE `account` = @a;", ("@a", cash)));
    }

    [Fact]
    public async Task Credit_note_offers_cash_as_the_paying_account()
    {
        string cash = await Account("Cash drawer", 3, 16);
        var vm = new CreditNoteVM();
        // The credit note model loads accounts without being awaited; polling until the new
        // account is in the shared list keeps the search from running on a list without it.
        await VmDb.Until(() => Task.FromResult(AccountsModel._allAccList.GetUsersListAccountById(cash) != null));
        vm.ExpMain.ExpenceEntry.SearchAccRef = "Cash";
        Assert.Contains(vm.ExpMain.ExpenceEntry.PayeeAccountList, a => a.id == cash);
    }

    [Fact]
    public async Task Cash_flow_closes_on_the_ledger_with_an_expense_and_a_journal()
    {
        string bank = await Account("Flow bank", 3, 21), interest = await Account("Interest received", 12, 110), rent = await Account("Flow rent", 15, 168);
        await Journal((bank, 1000, 0), (interest, 0, 1000));
        var exp = new ExpenceMainModel();
        (exp.ExpenceEntry.Account, exp.ExpenceEntry.Payee, exp.ExpenceEntry.Amount) = (bank, rent, 300);
        await exp.SaveExpense(false);

        var ledger = new AccStatementVM { SelectedAccount = new AllAccounts { id = bank } };
        await ledger.LoadStatement();
        var report = new CashFlowReportVM();
        await VmDb.Until(() => Task.FromResult(report.Rows.Any(r => r.AccountId == bank)));
        var row = report.Rows.Single(r => r.AccountId == bank);
        // The journal puts 1000 into the bank and the expense takes 300 out, so the statement's
        // final balance and the report's closing must both be 1000 - 300 = 700.
        Assert.Equal((700d, 700d), (ledger.FinalBalance, row.Closing));
        await report.ToggleRowAsync(row);
        // Ordering by cash out puts the journal (0 out) before the expense (300 out), so the check
        // does not hang on the order in which the report loads its entries.
        Assert.Equal(new[] { (1000d, 0d), (0d, 300d) }, row.Entries.Select(x => (x.CashIn, x.CashOut)).OrderBy(x => x.CashOut));
    }

    [Fact]
    public async Task Profit_and_loss_export_prints_the_net_profit_positive()
    {
        string bank = await Account("Fees bank", 3, 21), fees = await Account("Fees received", 12, 110), rent = await Account("Shop rent", 15, 168);
        await Journal((rent, 500, 0), (bank, 99500, 0), (fees, 0, 100000));
        var vm = new ProfitLossVM();
        await vm.PL.LoadProfitAndLoss(vm.fromDate, vm.toDate); // the page's Search

        // The proxy is set as the IPelbeVanHelper1 service, so the bytes the export writes are
        // taken from its Written task rather than from a file.
        var files = DispatchProxy.Create<IPelbeVanHelper1, SalesReportExportTests.FileSide>();
        PelbeVanHelper2.SetService(files);
        await PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.ProfitAndLoss, vm, null!);
        // The 30-second WaitAsync makes a missing export fail the test with a timeout instead of
        // hanging it.
        using var book = new XLWorkbook(new MemoryStream(await ((SalesReportExportTests.FileSide)(object)files).Written.Task.WaitAsync(TimeSpan.FromSeconds(30))));
        var label = book.Worksheet(1).CellsUsed().Single(c => c.GetString() == "Net Profit");
        // Income of 100000 against rent of 500 leaves a net profit of 99500; the cell right of the
        // label must be positive, and its text is the failure message.
        Assert.True(label.CellRight().GetDouble() > 0, label.CellRight().GetString());
    }
}
