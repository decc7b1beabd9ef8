/*
 * Checks the organisation rules Save. Two saves must leave one OrgRules row holding the latest
 * rules and put those rules in force. A reserved delivery prefix must be refused, with nothing
 * stored or replaced.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.More;

namespace Security.Tests.VM;

/// <summary>
/// Organisation rules: the rules screen's Save stores the rules in pelbevan_pref 'OrgRules'
/// (one row) and puts them in force; the program's readers of that row get them back.
/// </summary>
[Collection("db")]
public class OrganizationRulesVMTests
{
    public OrganizationRulesVMTests(DbFixture db) { }

    /// <summary>
    /// Concatenates every OrgRules row's moredetails, so comparing the result before and after
    /// catches a change to any row.
    /// </summary>
    private static Task<string> Stored() => VmDb.Str("SELECT GROUP_CONCAT(`moredetails`) FROM `pelbevan_pref` WHERE `mode` = 'OrgRules';");

    [Fact]
    public async Task Saved_rules_are_in_force_and_read_back_from_their_single_row()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("pelbevan_pref", "powers", "userlog");
        // The rules in force are static and can be null, for instance when this test runs first.
        PelbevanPref._orgRules ??= new();
        var vm = new OrganizationRulesVM();
        vm.TempRules.invNoF.PrefDO = "DLV";
        vm.TempRules.invNoF.MinDigits = 3;
        vm.TempRules.customerCreditLimitAmount = 100;
        await VmDb.Run(vm, "SaveClick");
        // A second save replaces the first: still one row, with the latest rules.
        vm.TempRules.invNoF.MinDigits = 5;
        vm.TempRules.invNoF.GpSep = "/";
        vm.TempRules.customerCreditLimitAmount = 500;
        await VmDb.Run(vm, "SaveClick");

        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `pelbevan_pref` WHERE `mode` = 'OrgRules';"));
        Assert.Equal(500, PelbevanPref._orgRules.customerCreditLimitAmount);
        // The rules put in force must be a separate object from the screen's editable TempRules.
        Assert.NotSame(vm.TempRules, PelbevanPref._orgRules);
        // The stored delivery number format carries the second save's prefix DLV, its 5 digits and
        // its '/' separator.
        Assert.Equal(new DeliveryNumberFormat("DLV", "", 5, "/", "first"), await PelbeVanDeliveryOrders.LoadNumberFormatAsync());
        Assert.Contains("Rules Updated", screen.Said);
    }

    [Fact]
    public async Task A_reserved_prefix_is_refused_and_nothing_is_saved()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("pelbevan_pref", "powers", "userlog");
        PelbevanPref._orgRules ??= new();
        var inForce = PelbevanPref._orgRules;
        string before = await Stored();
        var vm = new OrganizationRulesVM();
        vm.TempRules.invNoF.PrefDO = "DO";

        await VmDb.Run(vm, "SaveClick");

        Assert.Contains(screen.Said, m => m.Contains("reserved code"));
        Assert.Equal(before, await Stored());
        // After the refusal, the object in force is the very one captured before the save.
        Assert.Same(inForce, PelbevanPref._orgRules);
    }
}
