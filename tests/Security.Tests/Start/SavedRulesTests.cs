using Newtonsoft.Json;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.More;

namespace Security.Tests.Start;

/// <summary>The login's outlet choice reads the saved rules and the user's powers back into PelbevanPref.</summary>
[Collection("db")]
public class SavedRulesTests
{
    public SavedRulesTests(DbFixture db) { }

    [Fact]
    public async Task Choosing_the_outlet_loads_the_saved_org_rules_and_the_users_powers()
    {
        VmDb.Screen();
        await VmDb.Tables("pelbevan_pref", "powers", "userlog", "login");
        string role = "Till " + Guid.NewGuid().ToString("N")[..8];
        var denied = new UserPowers();
        denied.sales.salesDiscount = false;
        // The role and its login as the staff power and staff login screens store them.
        Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `powers` (`power`, `deatails`, `moredetails`) VALUES (@p, '[]', @m);",
            new Dictionary<string, object?> { ["@p"] = role, ["@m"] = JsonConvert.SerializeObject(denied) }));
        string user = "u" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `login` (`staff_name`,`username`,`pwd`,`Au`,`log_v`,`moredetails`) VALUES ('Till', @u, @p, @a, 'v2', '{}');",
            new Dictionary<string, object?> { ["@u"] = user, ["@p"] = ZendeRixHelper.Encrypt("pw", ""), ["@a"] = role }));

        // The organisation rules screen saves the rules and, with shift closing on, the role's closing right.
        PelbevanPref._orgRules ??= new();
        var vm = new OrganizationRulesVM();
        await vm.ListPower();
        vm.TempRules.customerCreditLimitAmount = 750;
        vm.TempRules.OrgClosing.shiftClosing = true;
        var power = vm._listStaffPowerAll.Single(p => p._power == role);
        power.shiftClose = false;
        power.changesInShift = true;
        await VmDb.Run(vm, "SaveClick");

        // A restart (or a database switch) leaves the holders empty.
        PelbevanPref._orgRules = null;
        PelbevanPref._accessLimit = new UserPowers();

        var check = await LoginVM.CheckCredentialsAsync(user, "pw");
        Assert.True(check.Success, check.Reason);
        PelbevanPref._runtime.LoginData.userpower = check.UserPower;
        int.TryParse(check.UserId, out int loginId);
        var outlet = (await PelbeVanBranches.AllowedForLoginAsync(loginId))[0];
        Assert.True(await LoginVM.ChooseBranchAsync(check.UserId, outlet));

        Assert.Equal(750, PelbevanPref._orgRules.customerCreditLimitAmount);
        Assert.True(PelbevanPref._orgRules.OrgClosing.shiftClosing);
        Assert.False(PelbevanPref._accessLimit.shiftClose);
        Assert.False(PelbevanPref._accessLimit.sales.salesDiscount);
        Assert.True(PelbevanPref._accessLimit.sales.invPay);
    }
}
