/*
 * Checks that payroll posts a month's salary journal and refuses to post the same month twice, and
 * that a month which starts the financial year pays full salary for attendance saved in two parts.
 * Each test seeds the counters and one active monthly-wage staff row, then calls
 * _hrmModel.LastUpdated. Attendance is supplied before PelbevanHRMHelper2.LoadEmployees computes
 * each person's NetSal, and SavePayrolJour posts it. The financial-year start and the rows the
 * second test adds are put back in a finally block.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Hrm;

namespace Security.Tests.VM;

/// <summary>Payroll: a month's payroll run as its page loads and posts it.</summary>
[Collection("db")]
public class PayrollVMTests
{
    public PayrollVMTests(DbFixture db) { }

    [Fact]
    public async Task Monthly_run_posts_the_salary_journal_and_the_month_cannot_be_paid_twice()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("staff_register", "staff_attendance", "moredetails", "journal", "invoiceno", "pelbevan_pref", "acctransaction", "account_balance");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The journal counter starts at 100000, so the salary voucher becomes 100001. The staff
        // row's `id` is 3001, and that id is the account credited, while E1 is the staff id that
        // attendance is matched on.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`journal`) VALUES ('', 100000);" +
            "INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`salary_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`,`status`) " +
            "VALUES ('3001','E1','Ravi','31000','1990-01-01','2020-01-01','2020-01-01','{\"WageType\":\"Monthly\"}','Active');");
        await PelbevanPref._hrmModel.LastUpdated();
        // BasicPayAccId names the account that the salary is debited to, here SAL.
        PelbevanPref._orgRules.BasicPayAccId = "SAL";

        var vm = new PayrollVM();
        // The month's attendance as the attendance screens hold it: present throughout.
        PelbevanPref._staffAttendenceList.DefaultAttendence.Add(new StaffAttModel { StaffId = "E1", Datefrm = vm.dateFrom, Dateto = vm.dateTo, Status = "Present" });
        await PelbevanHRMHelper2.LoadEmployees(vm);
        var staff = Assert.Single(vm.Data);
        // Present throughout the period, the staff member is paid the full 31000 salary.
        Assert.Equal(31000, staff.NetSal);

        Assert.True(await PelbevanHRMHelper2.SavePayrolJour(vm), screen.ToString());
        // Salary debited, the staff account credited with the net pay, under the next journal number.
        string jv = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, "100001");
        // The rows are ordered by id: SAL is debited 31000 and account 3001 is credited 31000,
        // under voucher 100001.
        Assert.Equal("SAL:31000:0,3001:0:31000", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`ac`, ':', `Debit`, ':', `Credit`) ORDER BY `id`) FROM `journal` WHERE `jvno` = @jv;", ("@jv", jv)));
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `moredetails` WHERE `Table` = 'PayRoll' AND `mode` = 'PayRoll';"));

        // The same month again is refused and posts nothing.
        var again = new PayrollVM();
        await PelbevanHRMHelper2.LoadEmployees(again);
        // A new view-model for the same month is refused. The journal still holds only the two
        // rows from the first run.
        Assert.False(await PelbevanHRMHelper2.SavePayrolJour(again));
        Assert.Contains($"Salary for the month of {again.Month} {again.Year} is already settled.", screen.Said);
        Assert.Equal("2", await VmDb.Str("SELECT COUNT(*) FROM `journal` WHERE `ac` IN ('SAL', '3001');"));
    }

    [Fact]
    public async Task Payroll_page_opened_in_the_first_month_of_the_financial_year_pays_the_month_attended()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("staff_register", "staff_attendance", "moredetails", "journal", "invoiceno", "pelbevan_pref", "acctransaction", "account_balance");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`attendance`) VALUES ('', 100000);" +
            "INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`salary_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`,`status`) " +
            "VALUES ('3002','E2','Meena','31000','1990-01-01','2020-01-01','2020-01-01','{\"WageType\":\"Monthly\"}','Active');");
        await PelbevanPref._hrmModel.LastUpdated();
        // The financial-year start is saved here and put back in the finally block, so later tests
        // keep their own setting.
        var (fyM, fyD) = (PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD);
        // The financial year starts on the 1st of this month.
        (PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD) = (DateTime.Today.Month, 1);
        try
        {
            var vm = new PayrollVM();
            // This month's attendance as the attendance sheets save it: present on the 1st and from the 2nd to the month's end.
            var first = new StaffAttList();
            // The attendance is saved as two separate records, the 1st and then the 2nd to the
            // month's end. Pay must add both, and the sum gives the whole month.
            first.AddStaffAtt(new StaffAttModel { StaffId = "E2", Datefrm = vm.dateFrom, Dateto = vm.dateFrom, Status = "Present" });
            Assert.True(await first.SaveAttendence(), screen.ToString());
            var rest = new StaffAttList();
            rest.AddStaffAtt(new StaffAttModel { StaffId = "E2", Datefrm = vm.dateFrom.AddDays(1), Dateto = vm.dateTo, Status = "Present" });
            Assert.True(await rest.SaveAttendence(), screen.ToString());

            // The payroll page as it loads: the attendance, then the staff.
            await PelbevanHRMHelper2.Staff_AttendenceLoad();
            await PelbevanHRMHelper2.LoadEmployees(vm);
            // Present every day of a month that starts the financial year, the staff member is
            // paid the full 31000.
            Assert.Equal(31000, Assert.Single(vm.Data, x => x.id == "3002").NetSal);
        }
        finally
        {
            (PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD) = (fyM, fyD);
            // This staff member's row and attendance are deleted, so later tests sharing the
            // database do not see them, and LastUpdated is called again as it was at the start.
            await PelbeVanDb.MySQLWorkAsync("DELETE FROM `staff_register` WHERE `id` = '3002'; DELETE FROM `staff_attendance` WHERE `staff_id` = 'E2';");
            await PelbevanPref._hrmModel.LastUpdated();
        }
    }
}
