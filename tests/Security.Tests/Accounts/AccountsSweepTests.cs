using Security.Tests.VM;
using ZendeRix.VM.Finance;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Accounts;

/// <summary>Sweep of jobs 13-16 (accounts, GST, HRM, reports) on a new database of its own.</summary>
[Collection("db")]
public class AccountsSweepTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    [Fact]
    public async Task Cash_flow_shows_a_payment_from_the_till_as_cash_out()
    {
        string till = await Account("Shop till", 3, 16), rent = await Account("Shop rent", 15, 168);
        // The Payment window's Submit: paid to the rent account out of the till.
        var voucher = new FinanceVoucherVM("", "", "Payment", "");
        await VmDb.Until(() => Task.FromResult(voucher.PaymentAccountList?.Any() == true));
        voucher.payeeID = rent;
        voucher.PayeeDetails.PayeeName = "Shop rent";
        voucher.ccc = "Cash";
        voucher.AccountCr = till;
        voucher.Amount = 300;
        await VmDb.Run(voucher, "SavePayment", false);

        var report = new CashFlowReportVM();
        await VmDb.Until(() => Task.FromResult(report.Rows.Any(r => r.AccountId == till)));
        var row = report.Rows.Single(r => r.AccountId == till);
        Assert.Equal((0d, 300d, -300d), (row.CashIn, row.CashOut, row.Closing));
        await report.ToggleRowAsync(row);
        Assert.Equal((0d, 300d), (Assert.Single(row.Entries).CashIn, row.Entries[0].CashOut));
    }
}
