/*
 * Tests that drive finance view models on a fresh books database (the NewBooks fixture) the way
 * their pages do: the day book's account filter, reopening a saved two-line expense for edit, the
 * cash flow row button that opens an account statement, and a customer statement built from sales
 * rows. Accounts come from the shared Account helper, and expenses are saved through Expense. Page
 * wiring is read from the XAML files, so a renamed binding or handler fails the test. The
 * statement test replaces the main helper service with a recording proxy whose list of opened
 * account ids is static.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Accounts;

/// <summary>Accounts: the day book's account, a multi-line expense edited, the cash flow's statement.</summary>
[Collection("db")]
public class AccountsDayBookStatementTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    /// <summary>
    /// Walks up from the test output folder until it finds the folder holding Security.sln, then
    /// reads the page markup from the Finance pages folder under it. If no folder up the chain
    /// holds the file, Parent becomes null and the loop throws.
    /// </summary>
    private static string Xaml(string page)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent!;
        return File.ReadAllText(Path.Combine(dir.FullName, "001_PelbeVan/src/Pages/Finance", page));
    }

    /// <summary>A two-line expense paid from account <paramref name="from"/> (named <paramref name="name"/>), saved as the expense window saves it; its number.</summary>
    private static async Task<string> Expense(string from, string name, double a, double b)
    {
        // The same rent account is the payee of both lines.
        string rent = await Account("Day book rent", 15, 168);
        var exp = new ExpenceMainModel();
        exp.ExpenceEntry.Account = from;
        exp.ExpenceEntry.AccountRef = name;
        // The tuple sets payee and amount on the one shared entry, and a shallow copy of it is
        // added as a line. With a = 400 and b = 150, two lines of 400 and 150 are saved.
        foreach (var amount in new[] { a, b }) { (exp.ExpenceEntry.Payee, exp.ExpenceEntry.Amount) = (rent, amount); exp.AddExp(exp.ExpenceEntry.ShallowCopy()); }
        await exp.SaveExpense(false);
        // The expense id the save leaves on the entry; the edit test reloads the expense with it.
        return exp.ExpenceEntry.ExpenseId;
    }

    [Fact]
    public async Task Day_book_lists_the_account_picked_in_its_box()
    {
        string cash = await Account("Day cash", 3, 16), bank = await Account("Day bank", 3, 21);
        await Expense(cash, "Day cash", 400, 150);
        await Expense(bank, "Day bank", 300, 0);
        var vm = new DayBookVM();
        // Waits for the view model's opening load to settle on "All" before the account is picked
        // below.
        await VmDb.Until(() => Task.FromResult(vm.Account == "All"));
        // Picking "Day cash" in the page's account box: the item's SelectedValuePath lands in the SelectedValue binding.
        var box = Regex.Match(Xaml("DayBook.xaml"), @"<ComboBox ItemsSource=""\{Binding (\w+)\}"" DisplayMemberPath=""Name"" SelectedValuePath=""(\w+)"" SelectedValue=""\{Binding (\w+)\}""");
        // The regex groups give the items property (1), the value path (2) and the bound property
        // (3). The picked account's value path is then written into the bound property as the
        // binding would write it.
        var items = (IEnumerable<AllAccounts>)typeof(DayBookVM).GetProperty(box.Groups[1].Value)!.GetValue(vm)!;
        var picked = items.Single(x => x.Name == "Day cash");
        typeof(DayBookVM).GetProperty(box.Groups[3].Value)!.SetValue(vm, typeof(AllAccounts).GetProperty(box.Groups[2].Value)!.GetValue(picked));

        await VmDb.Run(vm, "SearchClick"); // Search Btn

        // Only Day cash's lines count: 400 + 150 = 550. The filter leaves out Day bank's 300.
        Assert.Equal(550, vm.TotalCredit);
    }

    [Fact]
    public async Task Multi_line_expense_opens_for_edit_with_its_paying_account()
    {
        string cash = await Account("Edit cash", 3, 16);
        string no = await Expense(cash, "Edit cash", 200, 80);

        var main = await ExpenceMainModel.LoadAsync(no); // the report's Edit opens ExpenceEntry2 with this

        // Both lines come back, with the paying account id and its name put back in the account
        // search box.
        Assert.Equal((2, cash, "Edit cash"), (main.expenceList.Count, main.ExpenceEntry.Account, main.ExpenceEntry.SearchAccRef));
    }

    public class StatementWindow : ItemsMasterVMTests.Quiet
    {
        /// <summary>
        /// Static so the test can read it; DispatchProxy builds the instance itself. Each
        /// viewAccStatement call adds its first argument here and is then passed on to the base
        /// class.
        /// </summary>
        internal static readonly List<string> Opened = new();
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            if (m!.Name == "viewAccStatement") Opened.Add((string)a![0]!);
            return base.Invoke(m, a);
        }
    }

    [Fact]
    public async Task Cash_flow_row_button_opens_the_account_statement()
    {
        string bank = await Account("Flow statement bank", 3, 21);
        var vm = new CashFlowReportVM();
        await VmDb.Until(() => Task.FromResult(vm.Rows.Any(r => r.AccountId == bank)));
        // The page's row template holds a button wired to OpenStatement_Click, which hands its row to OpenStatement.
        Assert.Matches(@"<DataGrid x:Name=""CashFlowGrid""[\s\S]*<DataTemplate>\s*<Button [^>]*Click=""OpenStatement_Click""", Xaml("CashFlowReport.xaml"));
        // From here on, helper calls go through StatementWindow, so viewAccStatement calls are
        // recorded.
        PelbeVanMainHelper2.SetService(DispatchProxy.Create<IPelbeVanMainHelper, StatementWindow>());

        vm.OpenStatement(vm.Rows.Single(r => r.AccountId == bank));

        Assert.Equal(new[] { bank }, StatementWindow.Opened);
    }

    [Fact]
    public async Task Customer_statement_lists_each_bill_a_sale_as_a_debit_and_a_return_as_a_credit()
    {
        // A customer id unique to this run keeps other tests' sales rows out of the statement.
        string cus = "C" + Guid.NewGuid().ToString("N")[..8];
        // Invoice S1 has two lines of 100 and 50. R1 is a return of 30 for the same customer.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`Item`,`GTotal`,`Date`,`InvoiceNo`,`invoicetype`,`BillStatus`,`CosName`,`Cosid`,`ccc`,`moredetails`) VALUES " +
            "('Pen',100,CURDATE(),'S1','Bill1','paid','Ravi',@c,'Credit','{}'), ('Ink',50,CURDATE(),'S1','Bill1','paid','Ravi',@c,'Credit','{}'), " +
            "('Pen',30,CURDATE(),'R1','Return','paid','Ravi',@c,'Credit','{}');",
            new Dictionary<string, object?> { ["@c"] = cus });

        var statement = new FinanceModel.ListStatementModel();
        await statement.LoadData(cus);

        // Bill lines are summed per invoice, so S1 is a debit of 150. The return is a credit kept
        // negative, at -30.
        Assert.Equal(new[] { ("S1", "Ravi", 150d, 0d), ("R1", "Ravi", 0d, -30d) },
            statement.Data.OrderByDescending(x => x.InvNo).Select(x => (x.InvNo, x.Name, x.Debit, x.Credit)));
        // Balance is 150 - 30 = 120.
        Assert.Equal(120, statement.AccBal);
    }
}
