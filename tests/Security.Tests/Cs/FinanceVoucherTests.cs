using System.Reflection;
using Security.Tests.Db;
using Security.Tests.Setup;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM.Finance;

namespace Security.Tests.Cs;

/// <summary>
/// A receipt voucher saved as the voucher window saves it (its Save command) posts its acctransaction row.
/// The balance refresh that follows the save reads `moredetails`->>'$.CheqStatus', which MariaDB lacks, so balances are not checked here.
/// </summary>
[Collection("db")]
public class FinanceVoucherTests
{
    [Fact]
    public async Task Receipt_takes_the_next_receipt_number_and_posts_payee_debit_cash_credit()
    {
        var screen = new Schema.Recorder();
        MessageBox2.SetService(screen);
        await Schema.Tables("invoiceno", "acctransaction", "journal", "userlog", "accounts", "customer", "supplier", "staff_register", "account_balance");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string next = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.receipt);
        string payee = "C" + Guid.NewGuid().ToString("N")[..8];

        var vm = new FinanceVoucherVM("", "", "Receipt", "");
        // The window's own load fills the payment accounts in the background; the user picks after it.
        var loaded = new TaskCompletionSource();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(FinanceVoucherVM.PaymentAccountList)) loaded.TrySetResult(); };
        await Task.WhenAny(loaded.Task, Task.Delay(5000));
        vm.payeeID = payee;
        vm.PayeeDetails.PayeeName = "Anna";
        vm.AccountCr = "-1";
        vm.Amount = 250;
        vm.Particular = "Advance";
        // The Save command runs SavePayment(); the command object itself raises WPF's CommandManager, which does not run here.
        await (Task)typeof(FinanceVoucherVM).GetMethod("SavePayment", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vm, new object[] { false })!;

        var p = new Dictionary<string, object?> { ["@d"] = payee };
        Assert.Equal($"-1|Receipt|250|Cash|{ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.receipt, next)}",
            await PelbeVanDb.MySQLStringAsync("SELECT CONCAT(`AccountCr`, '|', `Type`, '|', `Amount`, '|', `ccc`, '|', `entryno`) FROM `acctransaction` WHERE `AccountDr` = @d;", p));
    }
}
