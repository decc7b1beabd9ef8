using System.Reflection;
using Security.Tests.Db;
using Security.Tests.Setup;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Finance;

namespace Security.Tests.Cs;

/// <summary>
/// The SQL trial balance (Msql.TrialBalance, read by the customer balance report and the account group
/// statement) gives an account its opening before the period and the period's postings: here a customer's opening
/// and a receipt voucher saved as the voucher window saves it.
/// </summary>
[Collection("db")]
public class TrialBalanceTests
{
    [Fact]
    public async Task Customer_row_holds_its_opening_and_the_voucher_posted_in_the_period()
    {
        var screen = new Schema.Recorder();
        MessageBox2.SetService(screen);
        await Schema.Tables("invoiceno", "acctransaction", "journal", "userlog", "accounts", "customer", "supplier", "staff_register", "account_balance",
            "sales_items", "inventory", "moredetails", "expence", "stocktransfer", "accgroups", "accgroupmain");
        // The account list reads account_balance.created_at, the audit column update 5.2.0.75 adds to every table.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `account_balance` ADD COLUMN IF NOT EXISTS `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP;");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string cus = "C" + Guid.NewGuid().ToString("N")[..8];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customer` (`id`, `Name`, `DueDate`, `opening`, `openingDate`, `moredetails`) VALUES (@c, 'Anna', '2020-01-01', 100, '2020-01-01', '{}');",
            new Dictionary<string, object?> { ["@c"] = cus });

        var vm = new FinanceVoucherVM("", "", "Receipt", "");
        var loaded = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FinanceVoucherVM.PaymentAccountList)) loaded.TrySetResult(); };
        await Task.WhenAny(loaded.Task, Task.Delay(5000));
        vm.payeeID = cus;
        vm.PayeeDetails.PayeeName = "Anna";
        vm.AccountCr = "-1";
        vm.Amount = 250;
        vm.Particular = "Advance";
        await (Task)typeof(FinanceVoucherVM).GetMethod("SavePayment", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, new object[] { false })!;

        string today = DateTime.Today.ToString("yyyy-MM-dd");
        async Task<string> Row(string from, bool withOpening) => await PelbeVanDb.MySQLStringAsync(
            $"SELECT CONCAT(`Name`, '|', `openingbal`, '|', `DEBIT`, '|', `CREDIT`) FROM ({Msql.TrialBalance(from, today, "GST", withOpening, "GroupStatement")})x WHERE `accID` = @c;",
            new Dictionary<string, object?> { ["@c"] = cus });
        // The voucher saves the payee in AccountDr, the side credited (as account_balance stores it).
        Assert.Equal("Anna|100|0|250", await Row(today, true));
        Assert.Equal("Anna|0|0|250", await Row(today, false));
        Assert.Equal("-250", await PelbeVanDb.MySQLStringAsync("SELECT `current_balance` FROM `account_balance` WHERE `acc_id` = @c;", new Dictionary<string, object?> { ["@c"] = cus }));
        // From before the opening date the opening itself is a period debit.
        Assert.Equal("Anna|0|100|250", await Row("2019-01-01", true));
    }
}
