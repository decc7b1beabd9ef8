/*
 * Three CRM tests, each on its own database. One checks the redeem window's point total when no
 * RewardPoints settings are stored. The other two check the Leads Report's staff-name columns,
 * search box and status dropdown. Report seeds staff S82 named Anitha and saves one lead. It loads
 * both the staff and status lists before setting the "Lead Date" mode, as the page does on
 * opening.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;

namespace Security.Tests.Crm;

/// <summary>CRM: points redeem, the Leads Report's staff names and status choices.</summary>
[Collection("db")]
public class CrmRedeemLeadsReportTests
{
    public CrmRedeemLeadsReportTests(DbFixture db) { }

    [Fact]
    public async Task Redeem_window_keeps_the_customers_points_with_no_reward_settings_stored()
    {
        using var db = new OwnDb(); // no RewardPoints row
        VmDb.Screen();
        await VmDb.Tables("pelbevan_pref", "customerpoint");
        // One `customerpoint` row of 150 is the whole point history of C81.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customerpoint` (`biller`,`amount`,`cusid`,`date`,`giftcardno`,`id`,`narration`) VALUES ('1',150,'C81',CURDATE(),'','','Sale');");

        var vm = new CusRedeemVM("C81"); // Redeem for the customer
        // Points load after construction, so the check waits until the total is no longer zero.
        await VmDb.Until(() => Task.FromResult(vm.Salespoint.Totalpoint != 0));

        Assert.Equal(150, vm.Salespoint.Totalpoint); // "Points: 150"
    }

    /// <summary>The Leads Report page as it opens (staff and status lists loaded), after one lead is saved.</summary>
    private static async Task<LeadsReportVM> Report(LeadsModel lead)
    {
        VmDb.Screen();
        await VmDb.Tables("leads", "staff_register", "pelbevan_pref");
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`) " +
                                        "VALUES ('S82','S82','Anitha',CURDATE(),CURDATE(),CURDATE(),'{}');");
        // The lead is saved after the staff row exists, so its S82 ids have a name to resolve to.
        Assert.True(await PelbevanCRMHelper2.SaveLeads(lead, new CusMoreLis()));
        var vm = new LeadsReportVM();
        await vm.ReportSearch.LoadStaffList();
        await vm.ReportSearch.StatusLoad();
        vm.ReportSearch.DateFormat = "Lead Date";
        return vm;
    }

    [Fact]
    public async Task Leads_Report_shows_and_searches_the_staff_names_of_the_ids_a_lead_holds()
    {
        using var db = new OwnDb();
        var vm = await Report(new LeadsModel { FullName = "Named Lead", Mobile = "9000008201", LeadingStaff = "S82", AssignedTo = "S82", SalesAgent = "S82" });

        await vm.LeadingSearch(); // Search
        // The search box is set after the search. The single row expected below shows it filters
        // LeadsReportView without a new search, and the lowercase "anitha" still matches Anitha.
        vm.ReportSearch.SearchData = "anitha"; // search box

        var row = Assert.Single(vm.LeadsReportView);
        // All three columns show the staff name for the id S82 stored in the lead.
        Assert.Equal("Anitha|Anitha|Anitha", $"{row.Staff}|{row.Assigned}|{row.Sales1}"); // Staff, Assigned, Sales agent columns
    }

    [Fact]
    public async Task Leads_Report_status_choice_is_the_status_name_and_filters_by_it()
    {
        using var db = new OwnDb();
        // The lead stores the status id 82 in Status and the text in StatusName; the dropdown and
        // the filter work with the text.
        var vm = await Report(new LeadsModel { FullName = "Hot Lead", Mobile = "9000008202", Status = "82", StatusName = "Hot" }); // picked in the lead window

        // After StatusLoad on a fresh database, the dropdown holds only the saved lead's status
        // name.
        Assert.Equal(new[] { "Hot" }, vm.ReportSearch.StatusList); // status dropdown
        vm.ReportSearch.Status = "Hot";
        await vm.LeadingSearch(); // Search

        Assert.Contains(vm.LeadsReportView, l => l.FullName == "Hot Lead");
    }
}
