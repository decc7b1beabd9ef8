/*
 * Drives payroll and attendance screens against the database set up by the NewBooks fixture. A
 * stored payroll run is paid one staff member at a time through the salary expense page and then
 * deleted from the payroll report. A journal-posted run is deleted and posted again under a JV
 * journal prefix. Attendance entered on the sheet or by a card punch must show in the report's
 * opening today-to-today range, and a filtered bulk delete is checked. Setup writes directly to
 * staff_register and moredetails, and outcomes are read back by counting expence, journal and
 * staff_attendance rows.
 */
using Newtonsoft.Json;
using Security.Tests.Accounts;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Hrm;
using static Security.Tests.Accounts.AccountsBooksTests;

namespace Security.Tests.Hrm;

/// <summary>A part-paid payroll run, a run's Delete under a journal prefix, today's attendance report.</summary>
[Collection("db")]
public class PayrollAttendanceTests : IClassFixture<NewBooks>
{
    [Fact]
    public async Task Second_staff_member_is_paid_after_the_first_and_Delete_removes_both_expenses()
    {
        // Yes is passed so that confirmation prompts, such as the report's Delete, go ahead; the
        // screen's text serves as the message of each failing assertion.
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        string till = await Account("Payroll till", 3, 16);
        var run = new PayRollMoredetails { Month = "November", Year = 2026, payrollSlaryStaff = {
            new PayRollStaffSalaryModel { StaffId = "4101", StaffName = "Arun", NetSal = 20000 },
            new PayRollStaffSalaryModel { StaffId = "4102", StaffName = "Bina", NetSal = 18000 } } };
        // The run is stored as JSON in moredetails under PayRoll with RefNo 200001, the number the
        // report rows are matched on later.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES (@j, 'PayRoll', 'PayRoll', '200001');",
            new Dictionary<string, object?> { ["@j"] = JsonConvert.SerializeObject(run) });

        // The salary payment page: Arun alone first, then Bina.
        var vm = new PayrollExpenceVM();
        await vm.LoadMonthList();
        // Unchecking Bina (index 1) makes the first save pay Arun alone.
        vm.payrollSlaryStaff[1].IsSelectExpence = false;
        (vm.ExpSingle.ExpenceEntry.Account, vm.ExpSingle.ExpenceEntry.PayeeRef) = (till, "Nov salary");
        Assert.True(await PelbevanHRMHelper2.SavePayrollExpence(vm), screen.ToString());
        // After the first save only Arun's row is closed to further expense; Bina's stays open for
        // the second save.
        Assert.Equal(new[] { false, true }, vm.payrollSlaryStaff.Select(x => x.IsEnableExp));
        (vm.ExpSingle.ExpenceEntry.Account, vm.ExpSingle.ExpenceEntry.PayeeRef) = (till, "Nov salary");
        Assert.True(await PelbevanHRMHelper2.SavePayrollExpence(vm), screen.ToString());
        // Bina's salary must end up as exactly one expense row.
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `expence` WHERE `Payee` = '4102';"));

        // The payroll report's Delete takes both expenses with the run.
        var report = new PayrollReportVM();
        // The report fills its rows in the background, so this polls until the run appears.
        await VmDb.Until(() => Task.FromResult(report.Rows.Any(r => r.PayrollRefNo == "200001")));
        // Invokes the non-public delete handler with the run's row, as the report's Delete does.
        await VmDb.Run(report, "OnDeletePayrollAsync", report.Rows.Single(r => r.PayrollRefNo == "200001"));
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `expence` WHERE `Payee` IN ('4101', '4102');"));
    }

    [Fact]
    public async Task Delete_of_a_run_under_a_journal_prefix_removes_its_journal_and_a_rerun_posts_once()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`salary_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`,`status`) " +
            "VALUES ('4201','E42','Chitra','30000','1990-01-01','2020-01-01','2020-01-01','{\"WageType\":\"Monthly\"}','Active');");
        await PelbevanPref._hrmModel.LastUpdated();
        PelbevanPref._orgRules.BasicPayAccId = "SAL";
        // The journal prefix lives in a static settings object, so it is reset in finally to keep
        // it from other tests.
        PelbevanPref._orgRules.invNoF.PrefJnl = "JV";
        try
        {
            async Task Post()
            {
                var vm = new PayrollVM();
                // A Present record spanning the page's own date range gives E42 attendance for the
                // period being posted.
                PelbevanPref._staffAttendenceList.DefaultAttendence.Add(new StaffAttModel { StaffId = "E42", Datefrm = vm.dateFrom, Dateto = vm.dateTo, Status = "Present" });
                await PelbevanHRMHelper2.LoadEmployees(vm);
                Assert.True(await PelbevanHRMHelper2.SavePayrolJour(vm), screen.ToString());
            }
            await Post();
            var report = new PayrollReportVM();
            await VmDb.Until(() => Task.FromResult(report.Rows.Any()));
            await VmDb.Run(report, "OnDeletePayrollAsync", report.Rows.First());
            // Journal lines are matched on the staff row's id, 4201, not on the register code E42.
            Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `journal` WHERE `ac` = '4201';"));

            // Run again, as the Delete message invites: the salary is posted once.
            await Post();
            // Exactly one line after the rerun: the deleted run's journal neither comes back nor
            // doubles the new one.
            Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `journal` WHERE `ac` = '4201';"));
        }
        finally { PelbevanPref._orgRules.invNoF.PrefJnl = ""; }
    }

    [Fact]
    public async Task Todays_attendance_is_listed_by_a_today_to_today_report()
    {
        var screen = VmDb.Screen();
        var sheet = new StaffAttList();
        // A 9:00 check-in dated today.
        sheet.AddStaffAtt(new StaffAttModel { StaffId = "E43", Datefrm = DateTime.Today.AddHours(9), TimeCheckIn = TimeSpan.FromHours(9), Status = "Present" });
        Assert.True(await sheet.SaveAttendence(), screen.ToString());

        // The report page as it opens: today to today.
        var report = new StaffAttendenceReportVM();
        await PelbevanHRMHelper2.LoadAttendenceReport(report);
        // Exactly one row for E43, and it is dated today.
        Assert.Equal(DateTime.Today, Assert.Single(report.staffAttModels, x => x.StaffId == "E43").Datefrm.Date);
    }

    [Fact]
    public async Task Card_punch_today_is_listed_by_a_today_to_today_report()
    {
        var screen = VmDb.Screen();
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`salary_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`,`status`) " +
            "VALUES ('4401','E44','Devi','30000','1990-01-01','2020-01-01','2020-01-01','{}','Active');");
        var punch = await PelbeVanCards.PunchAsync("E44", DateTime.Today.AddHours(9), "");
        // IsIn marks the punch as a check-in; on failure the punch error and the screen text form
        // the message.
        Assert.True(punch.IsIn, punch.Error + screen);

        // The report page as it opens: today to today.
        var report = new StaffAttendenceReportVM();
        await PelbevanHRMHelper2.LoadAttendenceReport(report);
        Assert.Equal(DateTime.Today, Assert.Single(report.staffAttModels, x => x.StaffId == "E44").Datefrm.Date);
    }

    [Fact]
    public async Task Delete_selected_takes_only_the_checked_rows_the_current_status_filter_shows()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        var sheet = new StaffAttList();
        sheet.AddStaffAtt(new StaffAttModel { StaffId = "E45", Datefrm = DateTime.Today.AddHours(9), TimeCheckIn = TimeSpan.FromHours(9), Status = "Present" });
        sheet.AddStaffAtt(new StaffAttModel { StaffId = "E46", Datefrm = DateTime.Today.AddHours(9), Status = "Absent" });
        Assert.True(await sheet.SaveAttendence(), screen.ToString());
        var report = new StaffAttendenceReportVM();
        await PelbevanHRMHelper2.LoadAttendenceReport(report);

        // Check all under Present, then check all under Absent and delete the selection.
        report.FilterCmd.Execute("Present");
        report.SelectAllRows = true;
        report.FilterCmd.Execute("Absent");
        report.SelectAllRows = true;
        // Delete runs in the background, so the next line polls the table until E46 is gone.
        report.DeleteSelectedBtn.Execute(null);
        await VmDb.Until(async () => await VmDb.Str("SELECT COUNT(*) FROM `staff_attendance` WHERE `staff_id` = 'E46';") == "0");
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `staff_attendance` WHERE `staff_id` = 'E46';"));
        // E45 was checked but hidden by the Absent filter, so it survives.
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `staff_attendance` WHERE `staff_id` = 'E45';"));
    }
}
