using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Crm;

namespace Security.Tests.Crm;

/// <summary>State codes window (LeadsStateAdd): what it adds is what Save stores.</summary>
[Collection("db")]
public class CrmMendTests
{
    public CrmMendTests(DbFixture db) { }

    [Fact]
    public async Task A_state_code_added_for_a_new_country_is_kept_when_the_rules_are_saved()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("pelbevan_pref");
        var vm = new LeadsStateAddVM(); // the state codes window opens on a copy of the rules
        vm.TempRules.countryCode._tempSingle.country = "Oman";
        vm.TempRules.countryCode._tempSingle._tempSingle.code = "OM-MA";
        vm.TempRules.countryCode._tempSingle._tempSingle.name = "Muscat";

        typeof(LeadsStateAddVM).GetMethod("AddStateCodeClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(vm, null); // AddStateCodeBtn
        await VmDb.Run(vm, "SaveClick", null); // SaveBtn

        var oman = PelbevanPref._govRules.countryCode.countryList.FirstOrDefault(c => c.country == "Oman");
        Assert.True(oman != null, screen.ToString());
        Assert.Contains(oman!.list, s => s.code == "OM-MA" && s.name == "Muscat");
    }
}
