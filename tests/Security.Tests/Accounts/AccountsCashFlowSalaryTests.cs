/*
 * Drives view models against a database of the test class's own, set up by the NewBooks fixture,
 * and checks what they write. One test pays rent from a till through the Payment voucher's save,
 * then reads the payment back as cash out in the cash flow report. The other stores a payroll run
 * as JSON in `moredetails` and posts its salaries as an expense through the salary payment page,
 * then checks that a second post is refused.
 */
using Newtonsoft.Json;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Hrm;
using ZendeRix.VM.Finance;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Accounts;

/// <summary>Accounts, GST, HRM and reports on a new database of its own.</summary>
[Collection("db")]
public class AccountsCashFlowSalaryTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    [Fact]
    public async Task Cash_flow_shows_a_payment_from_the_till_as_cash_out()
    {
        string till = await Account("Shop till", 3, 16), rent = await Account("Shop rent", 15, 168);
        // The Payment window's Submit: paid to the rent account out of the till.
        var voucher = new FinanceVoucherVM("", "", "Payment", "");
        // The voucher fills its account list without being awaited, so the test polls until the
        // list holds something before it sets any fields.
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
        // The till starts with no money, so paying 300 out of it gives cash in 0, cash out 300 and
        // a closing of 0 - 300 = -300.
        Assert.Equal((0d, 300d, -300d), (row.CashIn, row.CashOut, row.Closing));
        // The row's entries are read only after ToggleRowAsync has been awaited; the single entry
        // must carry the same 0 in and 300 out as the row.
        await report.ToggleRowAsync(row);
        Assert.Equal((0d, 300d), (Assert.Single(row.Entries).CashIn, row.Entries[0].CashOut));
    }

    [Fact]
    public async Task Salaries_posted_as_expenses_cannot_be_posted_again()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        string till = await Account("Salary till", 3, 16);
        // A saved payroll run as the payroll page stores it.
        var run = new PayRollMoredetails { Month = "March", Year = 2026, payrollSlaryStaff = { new PayRollStaffSalaryModel { StaffId = "3001", StaffName = "Ravi", NetSal = 31000 } } };
        // The run is stored the way the payroll page keeps it, serialized to JSON under Table and
        // mode 'PayRoll', so that LoadMonthList can read it back.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES (@j, 'PayRoll', 'PayRoll', '100001');",
            new Dictionary<string, object?> { ["@j"] = JsonConvert.SerializeObject(run) });

        // The salary payment page: the newest run, the paying account and the payee reference, then Save.
        var vm = new PayrollExpenceVM();
        await vm.LoadMonthList();
        vm.ExpSingle.ExpenceEntry.Account = till;
        vm.ExpSingle.ExpenceEntry.PayeeRef = "March salary";
        Assert.True(await PelbevanHRMHelper2.SavePayrollExpence(vm), screen.ToString());

        // After the first save the only staff line is no longer enabled for posting, the second
        // save returns false, and `expence` still holds one row for payee 3001.
        Assert.False(Assert.Single(vm.payrollSlaryStaff).IsEnableExp);
        Assert.False(await PelbevanHRMHelper2.SavePayrollExpence(vm));
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `expence` WHERE `Payee` = '3001';"));
    }
}
