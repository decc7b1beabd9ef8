using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Transport;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: the workshop's job cards (TransportWorkshopVM). Close saves the form
/// before it asks; a declined close leaves that saved card open, and the next save updates it.
/// </summary>
[Collection("db")]
public class TransportWorkshopJobTests
{
    public TransportWorkshopJobTests(DbFixture db) { }

    [Fact]
    public async Task A_new_job_saved_by_a_declined_close_is_not_saved_again_as_a_second_card()
    {
        using var db = new OwnDb(); // its own counters: other tests reset `invoiceno`
        var screen = VmDb.Screen(); // the close prompt is answered No
        await VmDb.Tables("items", "supplier", "invoiceno", "cost_centres", "userlog", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string tag = Guid.NewGuid().ToString("N")[..6];
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `items` (`UID`,`Name`,`porc`,`SellingPrice`,`Description`,`dated`,`moredetails`) VALUES (@u,@n,'service',1500,'',NOW(),'{}');",
            new Dictionary<string, object?> { ["@u"] = "S" + tag, ["@n"] = "Haulage " + tag }), PelbeVanDb.LastError);
        var truck = new TransportVehicle { VehicleNo = "KA05" + tag, ServiceUid = "S" + tag };
        Assert.Equal("", await PelbeVanTransport.SaveVehicleAsync(truck, new DesktopTransportNumberSource()));

        var vm = new TransportWorkshopVM();
        await VmDb.Until(async () => { await Task.Yield(); return vm.Vehicles.Any(v => v.Id == truck.Id) && vm.DueSummary != ""; });
        await vm.OpenAsync(); // Refresh, so the first load's blank form is in before the form is filled
        vm.JobVehicle = vm.Vehicles.First(v => v.Id == truck.Id);
        vm.JobComplaint = "Brakes " + tag;

        await VmDb.Run(vm, "CloseJobAsync");  // Close: saved, then No at the prompt
        vm.JobWorkDone = "Pads changed";
        await VmDb.Run(vm, "SaveJobAsync");   // Save

        Assert.True("1" == await VmDb.Str("SELECT COUNT(*) FROM `transport_job` WHERE `complaint` = @c;", ("@c", "Brakes " + tag)), screen.ToString());
        Assert.Equal("Pads changed", await VmDb.Str("SELECT `work_done` FROM `transport_job` WHERE `complaint` = @c;", ("@c", "Brakes " + tag)));
    }
}
