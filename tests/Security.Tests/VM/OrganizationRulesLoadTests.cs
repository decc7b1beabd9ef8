/*
 * Checks that rules saved from the organisation rules view-model are loaded by a new instance. The
 * test edits the order-number prefix and the customer credit limit in TempRules, runs SaveClick by
 * name, and then builds a second view-model. That view-model must show both values in a rules
 * object separate from the shared PelbevanPref._orgRules.
 */
using Security.Tests.Db;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.More;

namespace Security.Tests.VM;

/// <summary>Organisation rules: the rules pages open on the rules saved from them.</summary>
[Collection("db")]
public class OrganizationRulesLoadTests
{
    public OrganizationRulesLoadTests(DbFixture db) { }

    [Fact]
    public async Task Rules_saved_on_the_pages_load_back_into_a_new_rules_screen()
    {
        VmDb.Screen();
        await VmDb.Tables("pelbevan_pref", "powers", "userlog");
        // The shared rules object is created only if it is null, so the view-model always has an
        // object to work from.
        PelbevanPref._orgRules ??= new();
        var pages = new OrganizationRulesVM();
        pages.TempRules.invNoF.PrefDO = "DSP";
        pages.TempRules.customerCreditLimitAmount = 750;
        await VmDb.Run(pages, "SaveClick");

        var again = new OrganizationRulesVM();

        Assert.Equal((750, "DSP"), (again.TempRules.customerCreditLimitAmount, again.TempRules.invNoF.PrefDO));
        // The new screen edits a separate object, so changes made on the page do not reach the
        // shared rules until they are saved.
        Assert.NotSame(PelbevanPref._orgRules, again.TempRules);
    }
}
