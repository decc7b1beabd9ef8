using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Transport;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: vehicle expenses (TransportExpensesVM). An expense is booked against the
/// trip picked on its form; the form a save leaves behind starts with no trip.
/// </summary>
[Collection("db")]
public class TransportExpenseTripTests
{
    public TransportExpenseTripTests(DbFixture db) { }

    [Fact]
    public async Task The_next_expense_after_one_booked_on_a_trip_is_not_booked_on_that_trip()
    {
        using var db = new OwnDb(); // its own counters: other tests reset `invoiceno`
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "supplier", "invoiceno", "cost_centres", "userlog", "pelbevan_pref", "accounts", "expence", "acctransaction", "account_balance", "journal", "customer", "sales_items", "staff_register");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The trip counter column as the transport pages add it (they check for it once a run).
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `transporttrip` INT NOT NULL DEFAULT 100000; INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string tag = Guid.NewGuid().ToString("N")[..6];
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `items` (`UID`,`Name`,`porc`,`SellingPrice`,`Description`,`dated`,`moredetails`) VALUES (@u,@n,'service',1500,'',NOW(),'{}');" +
            "INSERT INTO `accounts` (`id`,`AccountName`,`Group`,`subGroup`,`OpDate`,`Opening`,`moredetails`) VALUES (@c,@cn,8,52,CURDATE(),0,'{}');",
            new Dictionary<string, object?> { ["@u"] = "S" + tag, ["@n"] = "Haulage " + tag, ["@c"] = "C" + tag, ["@cn"] = "Cash " + tag }), PelbeVanDb.LastError);
        var truck = new TransportVehicle { VehicleNo = "KA07" + tag, ServiceUid = "S" + tag };
        Assert.Equal("", await PelbeVanTransport.SaveVehicleAsync(truck, new DesktopTransportNumberSource()));
        var (err, tripNo) = await PelbeVanTransport.SaveTripAsync(new TransportTrip { VehicleId = truck.Id, ServiceUid = "S" + tag, TripDate = DateTime.Today }, "test");
        Assert.Equal("", err);

        var vm = new TransportExpensesVM();
        await VmDb.Until(async () => { await Task.Yield(); return !vm.Busy && vm.Vehicles.Any(v => v.Id == truck.Id) && vm.Categories.Count > 0; });
        vm.Vehicle = vm.Vehicles.First(v => v.Id == truck.Id);
        await VmDb.Until(async () => { await Task.Yield(); return vm.VehicleTrips.Any(t => t.Id == tripNo); });
        vm.Trip = vm.VehicleTrips.First(t => t.Id == tripNo);
        vm.PaidFrom = new TransportPick("C" + tag, "Cash " + tag, "Cash / bank");
        vm.Amount = 400;
        await VmDb.Run(vm, "SaveExpenseAsync"); // Save: booked on the trip

        vm.PaidFrom = new TransportPick("C" + tag, "Cash " + tag, "Cash / bank");
        vm.Amount = 250;
        await VmDb.Run(vm, "SaveExpenseAsync"); // Save the next expense, no trip picked

        Assert.Equal(tripNo + "|", await VmDb.Str(
            "SELECT GROUP_CONCAT(COALESCE(`moredetails`->>'$.Transport.TripNo','') ORDER BY `Amount` DESC SEPARATOR '|') FROM `expence` WHERE `moredetails`->>'$.Transport.VehicleId' = @v;",
            ("@v", truck.Id)));
    }
}
