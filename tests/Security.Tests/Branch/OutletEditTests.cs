/*
 * Two database tests drive the outlet screen's view model the way a user would. Each saves a new
 * outlet, calls the non-public Edit method by reflection as the edit button does, changes fields,
 * and saves again. The first test checks the stored columns and the JSON in `moredetails`, both by
 * SQL and through PelbeVanBranches.GetAsync. The second turns on the sync settings, also disables
 * the outlet, and counts the UPDATE statements left in the `syc` table. It puts the static
 * settings back in a finally block, so later tests in the "db" collection see the old values.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.More;

namespace Security.Tests.Branch;

/// <summary>Branches: the Outlets screen (BranchManagementVM) edits an outlet through PelbeVanBranches.</summary>
[Collection("db")]
public class OutletEditTests
{
    /// <summary>
    /// The DbFixture parameter joins the class to the "db" collection's shared fixture; the
    /// constructor keeps nothing from it.
    /// </summary>
    public OutletEditTests(DbFixture db) { }

    [Fact]
    public async Task Editing_an_outlet_saves_its_fields_and_its_sharing_as_json()
    {
        using var db = new OwnDb();
        // The returned screen answers Yes to prompts and records what was said; its Said list is
        // checked for the update message.
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("location", "invoiceno", "accounts", "syc");
        var vm = new BranchManagementVM();
        // Series choices load asynchronously after construction, so SaveAsync is held back until
        // at least one has arrived.
        await VmDb.Until(async () => { await Task.Yield(); return vm.SeriesChoices.Count > 0; });
        vm.Code = "E5";
        vm.Name = "East";
        // This first save creates outlet E5. The second SaveAsync, which runs after Edit, updates
        // that outlet instead.
        await VmDb.Run(vm, "SaveAsync", null);

        // The outlet's id is only known after the save, so it is found in Branches by name.
        var east = vm.Branches.First(b => b.Name == "East");
        // The outlet is passed as Edit's only argument. This is what turns the next SaveAsync into
        // an update of this row and not a new outlet.
        vm.GetType().GetMethod("Edit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(vm, new object[] { east }); // EditBtn
        vm.Name = "East Side";
        vm.Address = "Quay 4";
        vm.ShareStock = true;
        await VmDb.Run(vm, "SaveAsync", null); // SaveBtn

        Assert.Contains("Outlet updated", screen.Said);
        // CONCAT joins the three columns with '|' so one scalar query checks them all. The code E5
        // must survive an edit that only changed name and address.
        Assert.Equal("E5|East Side|Quay 4", await VmDb.Str("SELECT CONCAT(`code`, '|', `name`, '|', `address`) FROM `outlet` WHERE `id` = @id;", ("@id", east.Id)));
        // The sharing and offline settings are stored as JSON objects, not as quoted text.
        Assert.Equal("OBJECT|true|OBJECT", await VmDb.Str(
            "SELECT CONCAT(JSON_TYPE(JSON_EXTRACT(`moredetails`, '$.share')), '|', JSON_EXTRACT(`moredetails`, '$.share.stock'), '|', JSON_TYPE(JSON_EXTRACT(`moredetails`, '$.offline'))) FROM `outlet` WHERE `id` = @id;", ("@id", east.Id)));
        // Reading through PelbeVanBranches shows that the stored JSON parses back with ShareStock
        // true.
        Assert.True((await PelbeVanBranches.GetAsync(east.Id))!.ShareStock);
    }

    [Fact]
    public async Task An_outlet_edited_and_disabled_leaves_its_updates_in_the_sync_outbox()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("location", "invoiceno", "accounts", "syc");
        var set = SettingsModel._PelbevanSet;
        // The ??= creates _orgRules if it is null, so the tuple below can read and later restore
        // OrgSyncEnabled.
        PelbevanPref._orgRules ??= new();
        (bool syc, bool down, bool org) was = (set.Syc, set.SycDown, PelbevanPref._orgRules.OrgSyncEnabled);
        try
        {
            (set.Syc, set.SycDown, PelbevanPref._orgRules.OrgSyncEnabled) = (true, false, true);
            var vm = new BranchManagementVM();
            await VmDb.Until(async () => { await Task.Yield(); return vm.SeriesChoices.Count > 0; });
            vm.Code = "W7";
            vm.Name = "West";
            await VmDb.Run(vm, "SaveAsync", null);
            var west = vm.Branches.First(b => b.Name == "West");
            vm.GetType().GetMethod("Edit", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(vm, new object[] { west }); // EditBtn
            vm.Name = "West End";
            await VmDb.Run(vm, "SaveAsync", null); // SaveBtn
            // The outlet is looked up under its edited name, which also shows the edit reached
            // Branches; the toggle then disables it.
            await VmDb.Run(vm, "ToggleAsync", vm.Branches.First(b => b.Name == "West End")); // ToggleBtn: disable
        }
        finally
        {
            (set.Syc, set.SycDown, PelbevanPref._orgRules.OrgSyncEnabled) = was;
        }

        Assert.Contains("Outlet updated", screen.Said);
        // The doubled quotes are SQL escapes inside the LIKE string. The pattern matches an outlet
        // UPDATE that sets code 'W7' and name 'West End', and a count of 1 means the edit was
        // queued exactly once.
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `syc` WHERE `sycsys` = '' AND `sycsql` LIKE 'UPDATE `outlet` SET `code`=''W7'', `name`=''West End''%';"));
        // The disable is queued as its own statement, setting status to 'inactive' for one outlet
        // id.
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `syc` WHERE `sycsys` = '' AND `sycsql` LIKE 'UPDATE `outlet` SET `status`=''inactive'' WHERE `id`=%';"));
    }
}
