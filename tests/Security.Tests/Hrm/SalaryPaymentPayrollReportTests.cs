/*
 * HRM tests on the shared database that use the account helpers and the NewBooks fixture from
 * AccountsBooksTests. When a salary's expense is disabled from the expense report, the salary is
 * offered for payment again. Deleting a paid payroll run from the report must bring the stored
 * balances of both the till and the salary account back to zero. The acquittance roll built from a
 * run must keep an other allowance and count provident fund under advances.
 */
using Newtonsoft.Json;
using Security.Tests.Accounts;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Hrm;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Hrm;

/// <summary>HRM: salary payment, payroll report.</summary>
[Collection("db")]
public class SalaryPaymentPayrollReportTests : IClassFixture<NewBooks>
{
    /// <summary>
    /// Writes a payroll run straight into moredetails, as serialised PayRollMoredetails with Table
    /// and mode set to PayRoll and the given RefNo, without using the payroll page.
    /// </summary>
    private static async Task SaveRun(string refNo, params (string Id, string Name, double Net)[] staff)
    {
        var run = new PayRollMoredetails { Month = "October", Year = 2026 };
        foreach (var s in staff) run.payrollSlaryStaff.Add(new PayRollStaffSalaryModel { StaffId = s.Id, StaffName = s.Name, NetSal = s.Net });
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES (@j, 'PayRoll', 'PayRoll', @r);",
            new Dictionary<string, object?> { ["@j"] = JsonConvert.SerializeObject(run), ["@r"] = refNo });
    }

    [Fact]
    public async Task A_salary_whose_expense_was_deleted_is_offered_again_on_the_payment_page()
    {
        // The screen recorder is given Yes as its answer, and its text serves as the failure
        // message on the saves below.
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        string till = await Account("Salary till", 3, 16);
        await SaveRun("300001", ("4301", "Devi", 15000));
        var vm = new PayrollExpenceVM();
        await vm.LoadMonthList();
        (vm.ExpSingle.ExpenceEntry.Account, vm.ExpSingle.ExpenceEntry.PayeeRef) = (till, "Oct salary");
        Assert.True(await PelbevanHRMHelper2.SavePayrollExpence(vm), screen.ToString());

        // The expense report's Delete disables the salary expense.
        string expId = await VmDb.Str("SELECT `expid` FROM `expence` WHERE `Payee` = '4301';");
        var row = new ExpenceReportListModel { ExpenseId = expId, TotalExpence = 15000 };
        // DeleteClick is private, so it is invoked by reflection on a fresh ExpenceReportVm; the
        // test then polls until the row's DisableExpence turns true.
        typeof(ExpenceReportVm).GetMethod("DeleteClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(new ExpenceReportVm(), new object[] { row });
        await VmDb.Until(() => Task.FromResult(row.DisableExpence));

        await vm.LoadMonthList();
        // After the disable, reloading the month list must show Devi's salary as payable again.
        Assert.True(vm.payrollSlaryStaff.Single(x => x.StaffId == "4301").IsEnableExp);
    }
    [Fact]
    public async Task Delete_of_a_paid_run_takes_its_journal_and_expenses_back_out_of_the_stored_balances()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        SettingsModel._PelbevanSet.CounterPref = "";
        string till = await Account("Run till", 3, 16), salary = await Account("Salaries", 4, 1);
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`salary_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`,`status`) " +
            "VALUES ('4401','E44','Farah','30000','1990-01-01','2020-01-01','2020-01-01','{\"WageType\":\"Monthly\"}','Active');");
        await PelbevanPref._hrmModel.LastUpdated();
        // Basic pay posts to the Salaries account, whose balance is checked after the delete.
        PelbevanPref._orgRules.BasicPayAccId = salary;
        var run = new PayrollVM { dateFrom = new DateTime(2026, 9, 1), dateTo = new DateTime(2026, 9, 30) };
        // Marks E44 present for the whole September run so LoadEmployees has attendance to pay
        // from.
        PelbevanPref._staffAttendenceList.DefaultAttendence.Add(new StaffAttModel { StaffId = "E44", Datefrm = run.dateFrom, Dateto = run.dateTo, Status = "Present" });
        await PelbevanHRMHelper2.LoadEmployees(run);
        Assert.True(await PelbevanHRMHelper2.SavePayrolJour(run), screen.ToString());
        var pay = new PayrollExpenceVM();
        await pay.LoadMonthList();
        (pay.ExpSingle.ExpenceEntry.Account, pay.ExpSingle.ExpenceEntry.PayeeRef) = (till, "Sep salary");
        Assert.True(await PelbevanHRMHelper2.SavePayrollExpence(pay), screen.ToString());
        // Paying from the till must have moved its cached balance off zero, so the zero balances
        // after the delete show the amounts were taken back out.
        Assert.NotEqual(0, await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(till));

        var report = new PayrollReportVM();
        // The report fills its rows asynchronously, so the test waits for the September run before
        // deleting it.
        await VmDb.Until(() => Task.FromResult(report.Rows.Any(r => r.PeriodLabel == "September 2026")));
        await VmDb.Run(report, "OnDeletePayrollAsync", report.Rows.Single(r => r.PeriodLabel == "September 2026"));
        Assert.Equal(0, await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(till));
        Assert.Equal(0, await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(salary));
    }
    [Fact]
    public async Task Acquittance_roll_keeps_an_other_allowance_and_counts_provident_fund_with_advances()
    {
        var run = new PayRollMoredetails { Month = "October", Year = 2026, NumDays = 31 };
        run.payrollSlaryStaff.Add(new PayRollStaffSalaryModel
        {
            StaffId = "4501", StaffName = "Gopi",
            EarningLines = { new() { ComponentName = "Basic Salary", EarnedAmount = 10000 }, new() { ComponentName = "Other Allowance", EarnedAmount = 1500 } },
            DeductionLines = { new() { ComponentName = "Provident Fund", EarnedAmount = 1200 } },
        });
        // From the lines, Other Allowance 1500 lands in CompanyAllowance and gross is 10000 + 1500
        // = 11500. There is no professional tax, and the 1200 provident fund is counted in Adv.
        var row = (await ZendeRix.Helper.PayrollReportExportHelper.BuildAcquittanceRowsAsync(run)).Single();
        Assert.Equal((1500d, 11500d, 0d, 1200d), (row.CompanyAllowance, row.GrossSalary, row.ProTax, row.Adv));
    }
}
