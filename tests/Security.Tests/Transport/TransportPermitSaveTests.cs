using System.Reflection;
using Security.Tests.Branch;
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

    [Fact]
    public async Task A_permit_saved_at_a_second_outlet_is_found_at_that_outlet()
    {
        using var db = new OwnDb(); // its own outlets
        VmDb.Screen();
        await VmDb.Tables("userlog", "pelbevan_pref");
        foreach (var ddl in new[] { "CreateBranchSql", "CreateLoginBranchSql" }) // as the login's schema pass makes them
            await PelbeVanDb.MySQLWorkAsync((string)typeof(PelbeVanBranchSchema).GetField(ddl, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!);
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `outlet` (`id`,`code`,`name`,`main_location_id`,`moredetails`) VALUES " +
            "(1,'MAIN','Main Outlet',1,'{\"counterPref\":\"\"}'), (2,'B2','Second',2,'{\"counterPref\":\"\"}');");
        await PelbeVanBranchScope.EnsureWarmAsync();
        using var atSecond = PelbeVanAuditContext.Push(null, 2); // working at outlet 2

        Assert.Equal("", await PelbeVanTransportPermits.SaveAsync(new TransportPermit { PermitNo = "TP-B2", Material = "Sand", QtyAllowed = 100 }));

        Assert.Equal("TP-B2", (await PelbeVanTransportPermits.GetAsync("TP-B2"))?.PermitNo);
    }
}
