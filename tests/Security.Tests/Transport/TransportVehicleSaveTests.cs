/*
 * Drives the new-vehicle page's view model the way its screen does. The test seeds one service
 * item and one supplier, waits for the page's form, then fills and saves it twice: once for an
 * owned vehicle and once for a hired one. It then checks the page's messages and its row list.
 * Each run tags its rows with a random six-character suffix, so rows from earlier runs are told
 * apart.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Transport;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: the new-vehicle page (TransportNewVehicleVM) offers the services and the
/// suppliers its combos bind; a vehicle saved with a picked service, and a hired one with a picked
/// owner, is listed.
/// </summary>
[Collection("db")]
public class TransportVehicleSaveTests
{
    public TransportVehicleSaveTests(DbFixture db) { }

    [Fact]
    public async Task A_vehicle_with_its_service_and_a_hired_one_with_its_owner_are_listed()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "supplier", "invoiceno", "cost_centres", "userlog", "pelbevan_pref");
        // INSERT IGNORE keeps an existing counter row and adds the empty-prefix row only when
        // nothing conflicts.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string tag = Guid.NewGuid().ToString("N")[..6];
        // The service is an items row whose porc is 'service'. LastError is the assert's message,
        // so a failed insert shows the database's own error.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `items` (`UID`,`Name`,`porc`,`SellingPrice`,`Description`,`dated`,`moredetails`) VALUES (@u,@n,'service',1500,'',NOW(),'{}');" +
            "INSERT INTO `supplier` (`SupplierId`,`Supplier`,`OpeningDate`,`moredetails`) VALUES (@s,@sn,CURDATE(),'{}');",
            new Dictionary<string, object?> { ["@u"] = "S" + tag, ["@n"] = "Haulage " + tag, ["@s"] = "P" + tag, ["@sn"] = "Roadline " + tag }), PelbeVanDb.LastError);
        // Called after the direct insert, so the held supplier list is brought up to date before
        // the page reads Suppliers.
        await SupplierModel._SupplierList.LastUpdated();

        var vm = new TransportNewVehicleVM();
        // Editing is filled in the background. Task.Yield lets the page's pending work run between
        // checks, and waiting avoids writing into a null form.
        await VmDb.Until(async () => { await Task.Yield(); return vm.Editing != null; });
        vm.Editing!.VehicleNo = "KA01" + tag;
        // The id is taken from the page's own Services list by display name, as the combo would
        // pick it, rather than from the known UID.
        vm.Editing.ServiceUid = vm.Services.First(s => s.Name == "Haulage " + tag).Id; // service combo
        await vm.SaveCommand.ExecuteAsync(null);
        vm.Editing!.VehicleNo = "KA02" + tag;
        vm.Editing.Ownership = "Hired";
        vm.Editing.ServiceUid = vm.Services.First(s => s.Name == "Haulage " + tag).Id;
        vm.Editing.OwnerSupplierId = vm.Suppliers.First(s => s.Supplier == "Roadline " + tag).SupplierId; // owner combo
        await vm.SaveCommand.ExecuteAsync(null);

        // Both saves must report success: exactly two messages end in " saved".
        Assert.Equal(2, screen.Said.Count(m => m.EndsWith(" saved")));
        // Numbers are matched upper-cased, e.g. "KA01" plus "a1b2c3" is listed as "KA01A1B2C3".
        Assert.Contains(vm.Rows, v => v.VehicleNo == ("KA01" + tag).ToUpperInvariant() && v.ServiceUid == "S" + tag && !v.IsHired);
        // The hired row is found by its supplier's name, so the list resolves OwnerSupplierId back
        // to the supplier.
        Assert.Contains(vm.Rows, v => v.VehicleNo == ("KA02" + tag).ToUpperInvariant() && v.IsHired && v.OwnerName == "Roadline " + tag);
    }
}
