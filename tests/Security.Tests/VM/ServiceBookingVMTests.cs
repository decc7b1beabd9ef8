/*
 * Books through ServiceBookingVM against a service_booking table and invoiceno counter columns
 * created inside each case, with BookingSystemHelper settings enabling one booking type. The
 * view-model loads its draft and first time slot without being awaited. Each case therefore waits
 * on VmDb.Until before filling in the customer and calling the SaveBookingAsync handler. Each save
 * takes the next number from the booking counter and a token for the day. Stored rows are read
 * back by booking number and customer name.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Services;

namespace Security.Tests.VM;

/// <summary>Bookings: the service booking page books an appointment.</summary>
[Collection("db")]
public class ServiceBookingVMTests
{
    /// <summary>
    /// Only taken so the shared db collection fixture is set up first.
    /// </summary>
    public ServiceBookingVMTests(DbFixture db) { }

    [Fact]
    public async Task Appointments_take_the_next_booking_numbers_and_the_days_tokens_from_one()
    {
        var screen = VmDb.Screen();
        // Only the existing tables are created here; service_booking and the counter columns are
        // added by the statement below.
        await VmDb.Tables("invoiceno", "pelbevan_pref", "acctransaction");
        // An empty prefix matches the invoiceno row inserted below with global_pref ''.
        SettingsModel._PelbevanSet.CounterPref = "";
        // The booking table and counters as the program's update 5.2.0.79 adds them.
        await PelbeVanDb.MySQLWorkAsync(
            "CREATE TABLE IF NOT EXISTS `service_booking` (`id` int NOT NULL AUTO_INCREMENT, `BookingNo` varchar(50) NOT NULL DEFAULT '', " +
            "`TokenNo` int NOT NULL DEFAULT 0, `BookingType` varchar(50) NOT NULL DEFAULT '', `CustomerName` varchar(200) NOT NULL DEFAULT '', " +
            "`CustomerPhone` varchar(50) NOT NULL DEFAULT '', `BookingTime` datetime NOT NULL, `EndTime` datetime NOT NULL, " +
            "`DurationMin` int NOT NULL DEFAULT 30, `Resource` varchar(100) NOT NULL DEFAULT '', `Status` varchar(20) NOT NULL DEFAULT 'Pending', " +
            "`Notes` varchar(500) NOT NULL DEFAULT '', `moredetails` json NOT NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
            "`updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`id`)) ENGINE=InnoDB; " +
            "ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `booking` int NOT NULL DEFAULT 10000, ADD COLUMN IF NOT EXISTS `bookingtoken` int NOT NULL DEFAULT 0; " +
            "DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`booking`,`bookingtoken`) VALUES ('', 10000, 41);");
        // Only the Appointment type is enabled, so the draft opens on it.
        Assert.True(await BookingSystemHelper.SaveSettingsAsync(new BookingSystemSettings { Enabled = true, EnabledTypes = { "Appointment" } }));

        var vm = new ServiceBookingVM();
        // The draft and slot are filled by loading the view-model starts on construction; waiting
        // here keeps an empty draft from being saved.
        await VmDb.Until(() => Task.FromResult(vm.Draft?.BookingType == "Appointment" && vm.SelectedTimeSlot != ""));
        vm.Draft.CustomerName = "Meera";
        vm.Draft.CustomerPhone = "9000000001";

        await VmDb.Run(vm, "SaveBookingAsync"); // SaveBookingBtn

        // The booking counter was seeded at 10000, so the first save takes 10001, wrapped in the
        // booking series' prefix and suffix.
        string no = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(ZendeRix.Constants.VoucherRefMode.booking, "10001");
        // The token counter was seeded at 41, yet the row below holds token 1, in the first slot
        // at 09:00 today.
        Assert.Equal(no, vm.LastSavedBookingNo);
        // The day's token counter starts again at the day's first booking.
        Assert.Equal("1|Appointment|Pending|" + DateTime.Today.ToString("yyyy-MM-dd") + " 09:00:00", await VmDb.Str(
            "SELECT CONCAT(`TokenNo`, '|', `BookingType`, '|', `Status`, '|', `BookingTime`) FROM `service_booking` WHERE `BookingNo` = @no AND `CustomerName` = 'Meera';",
            ("@no", no)));

        // The day's second booking: the counter is not reset again.
        vm.Draft.CustomerName = "Kiran";
        // Same draft and slot with a new name: the number moves on to 10002 and the token to 2.
        await VmDb.Run(vm, "SaveBookingAsync");
        Assert.Equal("2", await VmDb.Str("SELECT `TokenNo` FROM `service_booking` WHERE `BookingNo` = @no AND `CustomerName` = 'Kiran';",
            ("@no", ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(ZendeRix.Constants.VoucherRefMode.booking, "10002"))));

        // An advance has no account to go to without a saved customer: refused, nothing stored.
        vm.Draft.CustomerName = "Walk-in";
        vm.Draft.AdvanceAmount = 100;
        // The save is refused before any row is written, which the count of zero checks.
        await VmDb.Run(vm, "SaveBookingAsync");
        Assert.Contains("Select a saved customer to take an advance.", screen.Said);
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `service_booking` WHERE `CustomerName` = 'Walk-in';"));
    }

    [Fact]
    public async Task A_table_booking_over_two_tables_counts_once_toward_the_day_limit()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "pelbevan_pref", "acctransaction");
        SettingsModel._PelbevanSet.CounterPref = "";
        // Table rows are cleared first, and the counter starts at 20000 with token 0, so the day
        // limit counts only what is booked here.
        await PelbeVanDb.MySQLWorkAsync(
            "CREATE TABLE IF NOT EXISTS `service_booking` (`id` int NOT NULL AUTO_INCREMENT, `BookingNo` varchar(50) NOT NULL DEFAULT '', " +
            "`TokenNo` int NOT NULL DEFAULT 0, `BookingType` varchar(50) NOT NULL DEFAULT '', `CustomerName` varchar(200) NOT NULL DEFAULT '', " +
            "`CustomerPhone` varchar(50) NOT NULL DEFAULT '', `BookingTime` datetime NOT NULL, `EndTime` datetime NOT NULL, " +
            "`DurationMin` int NOT NULL DEFAULT 30, `Resource` varchar(100) NOT NULL DEFAULT '', `Status` varchar(20) NOT NULL DEFAULT 'Pending', " +
            "`Notes` varchar(500) NOT NULL DEFAULT '', `moredetails` json NOT NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
            "`updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`id`)) ENGINE=InnoDB; " +
            "ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `booking` int NOT NULL DEFAULT 10000, ADD COLUMN IF NOT EXISTS `bookingtoken` int NOT NULL DEFAULT 0; " +
            "DELETE FROM `service_booking` WHERE `BookingType` = 'Table'; DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`booking`,`bookingtoken`) VALUES ('', 20000, 0);");
        // Two table bookings a day at most.
        Assert.True(await BookingSystemHelper.SaveSettingsAsync(new BookingSystemSettings { Enabled = true, EnabledTypes = { "Table" }, DailyLimit = 2 }));

        var vm = new ServiceBookingVM();
        // Waits as in the case above, here for the Table type.
        await VmDb.Until(() => Task.FromResult(vm.Draft?.BookingType == "Table" && vm.SelectedTimeSlot != ""));
        try
        {
            // One party on tables 5 and 6: one booking, one row per table.
            vm.SetPickedTables(new[] { "5", "6" }, "");
            vm.Draft.CustomerName = "Asha";
            vm.Draft.CustomerPhone = "9000000002";
            await VmDb.Run(vm, "SaveBookingAsync"); // SaveBookingBtn
            Assert.Equal("2", await VmDb.Str("SELECT COUNT(*) FROM `service_booking` WHERE `BookingType` = 'Table' AND `CustomerName` = 'Asha';"));

            // The day's second booking is within the limit of two.
            vm.SetPickedTables(new[] { "7" }, "");
            vm.Draft.CustomerName = "Bala";
            vm.Draft.CustomerPhone = "9000000003";
            // If each row counted toward the limit, the two rows above would already fill it and
            // this save would be refused; one stored row shows that the first booking counted
            // once.
            await VmDb.Run(vm, "SaveBookingAsync");
            Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `service_booking` WHERE `BookingType` = 'Table' AND `CustomerName` = 'Bala';"));
        }
        finally
        {
            // Today's bookings would hold off the day-token reset another case looks for.
            await PelbeVanDb.MySQLWorkAsync("DELETE FROM `service_booking` WHERE `BookingType` = 'Table';");
        }
    }
}
