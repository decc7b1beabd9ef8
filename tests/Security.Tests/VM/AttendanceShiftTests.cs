/*
 * Checks that saving a day's attendance sheet copies a staff member's default shift into the
 * attendance row. The staff row is inserted directly, and the held HRM data is refreshed. The
 * sheet is then loaded, the staff member ticked, the sheet built and saved in the order the page
 * uses. The result is read back with SQL.
 */
using Newtonsoft.Json;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace Security.Tests.VM;

/// <summary>
/// The attendance page takes a day's sheet as it does (its staff list, the staff ticked, the sheet built by
/// LoadAttendenceEmployee, Save): a staff member on a shift gets the shift's times and id.
/// </summary>
[Collection("db")]
public class AttendanceShiftTests
{
    public AttendanceShiftTests(DbFixture db) { }

    [Fact]
    public async Task Staff_on_a_shift_is_saved_with_the_shift_times_and_id()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("staff_register", "staff_attendance", "invoiceno", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string id = "S" + Guid.NewGuid().ToString("N")[..6];
        var more = new HRMmoreDetails { DefaultShiftId = 7 };
        var w = more.WorkingX;
        (w.Enable, w.sun, w.mon, w.tue, w.wed, w.thu, w.fri, w.sat) = (true, true, true, true, true, true, true, true);
        var from = new TimeSpan(9, 30, 0); var to = new TimeSpan(17, 45, 0);
        (w.sunF, w.monF, w.tueF, w.wedF, w.thuF, w.friF, w.satF) = (from, from, from, from, from, from, from);
        (w.sunT, w.monT, w.tueT, w.wedT, w.thuT, w.friT, w.satT) = (to, to, to, to, to, to, to);
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`,`status`) " +
            "VALUES (@id,@id,'Meera','1990-01-01','2020-01-01','2020-01-01',@m,'Active');",
            new Dictionary<string, object?> { ["@id"] = id, ["@m"] = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings) });
        // Refreshed after the direct insert and before LoadStaffList reads the staff.
        await PelbevanPref._hrmModel.LastUpdated();

        // A fixed day, matched by the att_date literal in the final query.
        var sheet = new StaffAttList { DefaultDate = new DateTime(2034, 3, 6) };
        await sheet.LoadStaffList();
        sheet.AddStaffList(id);
        await PelbevanHRMHelper2.LoadAttendenceEmployee(sheet);
        // SaveAttendence returns false on failure, and the screen's messages become the assert's
        // message.
        Assert.True(await sheet.SaveAttendence(), screen.ToString());

        // TimeSpan values come back as hh:mm:ss text, so shift id, check-in and check-out are
        // compared as one '|'-joined string.
        Assert.Equal("7|09:30:00|17:45:00", await VmDb.Str(
            "SELECT CONCAT(`shift_id`, '|', JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.TimeCheckIn')), '|', JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.TimeCheckOut'))) " +
            "FROM `staff_attendance` WHERE `staff_id` = @id AND `att_date` = '2034-03-06';", ("@id", id)));
    }
}
