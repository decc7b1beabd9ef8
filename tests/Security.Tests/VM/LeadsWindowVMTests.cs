using Security.Tests.Db;
using ZendeRix.VM.Crm;

namespace Security.Tests.VM;

/// <summary>CRM lead: the lead window's view-model saves a new lead.</summary>
[Collection("db")]
public class LeadsWindowVMTests
{
    public LeadsWindowVMTests(DbFixture db) { }

    [Fact]
    public async Task New_lead_is_stored_under_its_own_row_id_with_its_first_status_in_the_history()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("leads", "pelbevan_pref");
        var vm = new LeadsWindowVM();
        vm.leadsMain.FullName = "Asha Menon";
        vm.leadsMain.Mobile = "9876500001";
        vm.leadsMain.Status = "1";
        vm.leadsMain.StatusName = "New";

        await VmDb.Run(vm, "AddClick"); // LeadSaveCommand

        Assert.Contains("Lead saved Successfully", screen.Said);
        // Later edits update the row WHERE `id` = idx, so the stored idx must be the row's id.
        Assert.Equal("1|New", await VmDb.Str(
            "SELECT CONCAT(JSON_VALUE(`moredetails`, '$.idx') = CAST(`id` AS CHAR), '|', JSON_VALUE(`moredetails`, '$.StatusList[0].Status')) " +
            "FROM `leads` WHERE JSON_VALUE(`moredetails`, '$.Mobile') = '9876500001';"));
    }
}
