using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Finance;

namespace Security.Tests.Cs;

/// <summary>
/// A receipt saved as the receipt window saves it (FinanceVoucherVM, the Submit button's SaveCommand) moves the
/// payee's and the cash account's stored balances; the balance sheet page's view-model (BalanceSheetVM, as the map makes
/// it) loads that voucher and still tallies.
/// </summary>
[Collection("db")]
public class AccountsBalanceTests
{
    public AccountsBalanceTests(DbFixture db) { }

    [Fact]
    public async Task Receipt_moves_the_payee_and_cash_balances_and_the_balance_sheet_tallies()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "acctransaction", "journal", "userlog", "accounts", "customer", "supplier", "staff_register", "account_balance",
            "sales_items", "inventory", "moredetails", "expence", "stocktransfer", "accgroups", "accgroupmain", "items", "login", "cost_centres", "preproduction");
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `account_balance` ADD COLUMN IF NOT EXISTS `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP;");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string cus = "C" + Guid.NewGuid().ToString("N")[..8], cash = "K" + cus[1..];
        // The customer and a cash account (an asset group).
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customer` (`id`, `Name`, `DueDate`, `opening`, `openingDate`, `moredetails`) VALUES (@c, 'Ravi', '2020-01-01', 0, '2020-01-01', '{}');" +
            "INSERT INTO `accounts` (`id`, `AccountName`, `Group`, `subGroup`, `OpDate`, `moredetails`) VALUES (@k, 'Cash Box', 4, 30, '2020-01-01', '{}');",
            new Dictionary<string, object?> { ["@c"] = cus, ["@k"] = cash });

        // Other tests share the database: the balance sheet before the receipt is what it must still tally to.
        var before = new BalanceSheetVM();
        await before.LoadBalanceSheet();

        var vm = new FinanceVoucherVM("", "", "Receipt", "");
        var loaded = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FinanceVoucherVM.PaymentAccountList)) loaded.TrySetResult(); };
        await Task.WhenAny(loaded.Task, Task.Delay(5000));
        vm.payeeID = cus;
        vm.PayeeDetails.PayeeName = "Ravi";
        vm.AccountCr = cash;
        vm.Amount = 400;
        await (Task)typeof(FinanceVoucherVM).GetMethod("SavePayment", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, new object[] { false })!;

        // The receipt is credited to the payee and debited to cash, in the stored balances and on the balance sheet alike.
        Assert.Equal("-400", await VmDb.Str("SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = @c;", ("@c", cus)));
        Assert.Equal("400", await VmDb.Str("SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = @k;", ("@k", cash)));

        var bs = new BalanceSheetVM();
        await bs.LoadBalanceSheet();
        Assert.Equal(-400, Assert.Single(bs.BS.BSAssets, x => x.AccID == cus).balance);
        Assert.Equal(400, Assert.Single(bs.BS.BSAssets, x => x.AccID == cash).balance);
        Assert.Equal(before.BS.BSDifference, bs.BS.BSDifference);
        Assert.DoesNotContain(screen.Said, x => x.Contains("Database"));
    }
}
