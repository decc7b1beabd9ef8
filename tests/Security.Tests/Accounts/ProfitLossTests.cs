/*
 * Posts two balanced journals and checks how the Profit & Loss page splits them into direct and
 * indirect sides. Sales of 1500 less purchases of 1000 gives a gross profit of 500, carried to the
 * indirect income side. Adding commission of 300 and taking off rent of 500 leaves a net profit of
 * 300. Both indirect footers therefore total 800: gross 500 plus commission 300 on one side, rent
 * 500 plus the 300 net on the other.
 */
using Security.Tests.VM;
using ZendeRix.VM.Finance;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Accounts;

/// <summary>The Profit &amp; Loss page (ProfitLossVM) on a new database of its own.</summary>
[Collection("db")]
public class ProfitLossTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    [Fact]
    public async Task Search_lists_each_sides_accounts_with_the_gross_and_net_profit()
    {
        string bank = await Account("Bank", 3, 21), purchases = await Account("Purchases", 17, 176), sales = await Account("Sales", 11, 103);
        string rent = await Account("Rent", 15, 168), commission = await Account("Commission received", 12, 110);
        // Each journal balances: 1000 + 500 debit against 1500 credit, then 1800 debit against
        // 1500 + 300 credit.
        await Journal((purchases, 1000, 0), (rent, 500, 0), (bank, 0, 1500));
        await Journal((bank, 1800, 0), (sales, 0, 1500), (commission, 0, 300));

        var vm = new ProfitLossVM();
        await vm.PL.LoadProfitAndLoss(vm.fromDate, vm.toDate); // the page's Search
        (string, double)[] Rows(IEnumerable<ZendeRix.Models.ProfitOrLoss> list) => list.Select(x => (x.Name, x.Amount)).ToArray();
        Assert.Equal(new[] { ("Opening Stock", 0d), ("Purchases", 1000d) }, Rows(vm.ExpenseDirectCollection));
        Assert.Equal(new[] { ("Sales", 1500d), ("Closing Stock", 0d) }, Rows(vm.IncomeDirectCollection));
        Assert.Equal(new[] { ("Rent", 500d) }, Rows(vm.ExpenseIndirectCollection));
        Assert.Equal(new[] { ("Gross Profit b/f", 500d), ("Commission received", 300d) }, Rows(vm.IncomeIndirectCollection));
        Assert.Equal(("Net Profit", 800d, 800d), (vm.PL.PLIndirectExpenseFooterText, vm.PL.PLIndirectExpenseFooterTotal, vm.PL.PLIndirectIncomeFooterTotal));
    }
}
