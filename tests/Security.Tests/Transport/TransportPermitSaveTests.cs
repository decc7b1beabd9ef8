using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Transport;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: the mineral permit register (TransportPermitsVM). A saved permit stays the
/// one the form edits, even when its new values no longer match the search typed above the list.
/// </summary>
[Collection("db")]
public class TransportPermitSaveTests
{
    public TransportPermitSaveTests(DbFixture db) { }

    [Fact]
    public async Task A_permit_saved_out_of_the_searched_list_is_updated_by_the_next_save()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("userlog", "pelbevan_pref");
        string tag = Guid.NewGuid().ToString("N")[..6];

        var vm = new TransportPermitsVM();
        await VmDb.Until(async () => { await Task.Yield(); return vm.Units.Count > 0 && (vm.IsNew || vm.Selected != null); });
        vm.NewPermitCommand.Execute(null); // New permit
        vm.PermitNo = "TP" + tag;
        vm.Material = "Sand " + tag;
        vm.Unit = vm.Units[0];
        vm.QtyAllowed = 100;
        await vm.SavePermitCommand.ExecuteAsync(null); // Save

        vm.Search = "Sand " + tag; // the search box
        await VmDb.Until(async () => { await Task.Yield(); return vm.Permits.Count == 1 && vm.Selected?.PermitNo == "TP" + tag; });
        vm.Material = "Gravel " + tag;
        await vm.SavePermitCommand.ExecuteAsync(null); // Save: the permit leaves the searched list
        vm.Notes = "Second load";
        await vm.SavePermitCommand.ExecuteAsync(null); // Save again

        Assert.Equal("1|Gravel " + tag + "|Second load", await VmDb.Str(
            "SELECT CONCAT(COUNT(*), '|', MAX(`material`), '|', MAX(`notes`)) FROM `transport_permit` WHERE `permit_no` = @no;", ("@no", "TP" + tag)));
        Assert.DoesNotContain(screen.Said, m => m.Contains("already in the register"));
    }
}
