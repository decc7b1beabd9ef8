/*
 * Database tests of CRM screens: two Leads Report searches, a subscription line added with the
 * ungroup-items setting on, the lead window's saved fields, and the Complaint Report. Report saves
 * one lead, builds LeadsReportVM, loads its staff list and picks the "Lead Date" mode, which is
 * how the page opens. Each report test then sets filters and calls LeadingSearch. The subscription
 * test installs the SubscriptionDialog proxy from CrmLeadsSubscriptionTests so the dialog's dates
 * are set without a window, and restores the old service afterwards. The lead window test reads
 * the window's XAML to learn which LeadsModel property each control binds to, then sets it
 * directly.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Crm;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Crm;

/// <summary>CRM: the Leads Report's filters, the lead window, a subscription sold with ungrouped lines, the Complaint Report.</summary>
[Collection("db")]
public class CrmLeadsReportComplaintTests
{
    public CrmLeadsReportComplaintTests(DbFixture db) { }

    /// <summary>The leads saved, then the Leads Report page as it opens (staff list loaded, lead date).</summary>
    private static async Task<LeadsReportVM> Report(LeadsModel lead)
    {
        VmDb.Screen();
        await VmDb.Tables("leads", "staff_register", "pelbevan_pref");
        // The save must succeed; otherwise a missing row would fail the search assertions for a
        // reason unrelated to the filters.
        Assert.True(await PelbevanCRMHelper2.SaveLeads(lead, new CusMoreLis()));
        var vm = new LeadsReportVM();
        // The staff list is loaded before any filter is set, because the filters below pick staff
        // by name while the lead stores the id S71.
        await vm.ReportSearch.LoadStaffList();
        // This chooses which of the lead's dates the report's from/to range applies to.
        vm.ReportSearch.DateFormat = "Lead Date";
        return vm;
    }

    [Fact]
    public async Task Leads_Report_staff_filters_picked_by_name_list_that_staffs_leads()
    {
        using var db = new OwnDb(); // the payroll tests count on the staff they add alone
        await VmDb.Tables("staff_register");
        // INSERT IGNORE keeps a rerun from failing when S71 is already there.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `staff_register` (`id`,`idstaff_register`,`fname_staff`,`dob_staff`,`joindate`,`OpeningDate`,`moredetails`) " +
                                        "VALUES ('S71','S71','Meera',CURDATE(),CURDATE(),CURDATE(),'{}');");
        // All three staff roles hold S71, so each of the three name filters has to match the same
        // lead.
        var vm = await Report(new LeadsModel { FullName = "Staff Lead", Mobile = "9000007101", LeadingStaff = "S71", SalesAgent = "S71", AssignedTo = "S71" });
        vm.ReportSearch.LeadingStaff = vm.ReportSearch.SalesAgent = vm.ReportSearch.AssignedTo = "Meera"; // the three staff combos

        await vm.LeadingSearch(); // Search

        Assert.Contains(vm.LeadsReportView, l => l.FullName == "Staff Lead");
    }

    [Fact]
    public async Task Leads_Report_by_reminder_date_keeps_a_reminder_later_in_the_To_day()
    {
        // The reminder is at 15:00 today. A search that stopped at the start of the To day would
        // miss it.
        var vm = await Report(new LeadsModel { FullName = "Rem Lead", Mobile = "9000007102", RemDate = DateTime.Today.AddHours(15) });
        vm.ReportSearch.DateFormat = "Reminder Date"; // today to today

        await vm.LeadingSearch(); // Search

        Assert.Contains(vm.LeadsReportView, l => l.FullName == "Rem Lead");
    }

    [Fact]
    public async Task Subscription_added_with_ungrouped_lines_gets_its_dates_from_the_dialog()
    {
        VmDb.Screen();
        // The dialog service and UngroupItems are static and shared, so both are saved here and
        // restored in finally.
        var (dialogs, ungroup) = (PelbeVanInvoiceHelper2._currentService, PelbevanPref._runtime.salesSettings.UngroupItems);
        // DispatchProxy.Create builds an IPelbeVanInvoiceHelper whose every call lands in
        // SubscriptionDialog.Invoke.
        PelbeVanInvoiceHelper2.SetService(DispatchProxy.Create<IPelbeVanInvoiceHelper, CrmLeadsSubscriptionTests.SubscriptionDialog>());
        PelbevanPref._runtime.salesSettings.UngroupItems = true; // the "ungroup items" setting
        try
        {
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            // The quantity is set on the entry line before the item is copied into it and moved to
            // the list.
            inv._InvoiceData.qty = 1;
            var yoga = new ItemsMain { UID = "SUB72", Name = "Yoga monthly", code = "SUB72", SellingPrice = 1200, porc = ItemsType.Subscription };
            yoga.moredetails.Sub.Val = 1;
            yoga.moredetails.Sub.Period = "M";
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, yoga);
            await PelbeVanInvoiceHelper.InvoiceDataToList(inv);

            // The proxy sets sub_end to today plus one month, so equality shows the ungrouped line
            // took the dialog's dates. Single also shows that one item gave exactly one line.
            Assert.Equal(DateTime.Today.AddMonths(1), inv.Data.Single().moreDetails.sub_end);
        }
        finally { (PelbeVanInvoiceHelper2._currentService, PelbevanPref._runtime.salesSettings.UngroupItems) = (dialogs, ungroup); }
    }

    [Fact]
    public async Task Lead_window_saves_the_status_and_reminder_date_picked_in_it()
    {
        VmDb.Screen();
        await VmDb.Tables("leads", "pelbevan_pref");
        var vm = new LeadsWindowVM();
        vm.leadsMain.FullName = "Picker Lead";
        vm.leadsMain.Mobile = "9000007103";
        // What picking in the window does: the value lands where the control's binding points.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent!;
        // The loop above climbs from the test's output folder to the folder holding Security.sln,
        // so the XAML path is relative to that folder.
        string xaml = File.ReadAllText(Path.Combine(dir.FullName, "001_PelbeVan/src/CRM/LeadsWindow.xaml"));
        // Pick finds the first element matching the control pattern whose attribute is bound to
        // leadsMain.X, and sets property X on vm.leadsMain. The ?. skips the set when the captured
        // name is no LeadsModel property.
        void Pick(string control, string attr, object value)
        {
            string field = Regex.Match(xaml, $@"<{control}[^>]*\b{attr}=""\{{Binding leadsMain\.(\w+)\}}""").Groups[1].Value;
            typeof(LeadsModel).GetProperty(field)?.SetValue(vm.leadsMain, value);
        }
        // One status is picked through two bindings: its idx goes where SelectedValue points, and
        // its StatusAdd text goes where Text points.
        var status = new AddStatus { idx = "71", StatusAdd = "Hot" }; // one of CurrentStatusList
        Pick("ComboBox[^>]*CurrentStatusList[^>]*SelectedValuePath=\"idx\"", "SelectedValue", status.idx);
        Pick("ComboBox[^>]*CurrentStatusList[^>]*DisplayMemberPath=\"StatusAdd\"", "Text", status.StatusAdd);
        Pick("DatePicker x:Name=\"RemDate\"", "SelectedDate", DateTime.Today.AddDays(2));

        await VmDb.Run(vm, "AddClick"); // Lead Save

        // The expected text is the status id 71, the name Hot in the first StatusList entry, and
        // the reminder date. LEFT(..., 10) keeps only the yyyy-MM-dd part of the stored RemDate.
        Assert.Equal("71|Hot|" + DateTime.Today.AddDays(2).ToString("yyyy-MM-dd"), await VmDb.Str(
            "SELECT CONCAT(`moredetails`->>'$.Status', '|', `moredetails`->>'$.StatusList[0].Status', '|', LEFT(`moredetails`->>'$.RemDate', 10)) " +
            "FROM `leads` WHERE `moredetails`->>'$.Mobile' = '9000007103';"));
    }

    [Fact]
    public async Task Complaint_registered_today_is_in_the_complaint_report_up_to_today()
    {
        VmDb.Screen();
        await VmDb.Tables("complaints", "customer", "pelbevan_pref", "staff_register");
        // The complaint is saved for customer C71, the id the report rows are searched for.
        Assert.True(await PelbevanCRMHelper2.SaveComplaintRegister(new vmCustomerComplaints { Customer_names = "Comp Cust", cusid = "C71", complaints = "Broken hinge" })); // register, Save
        // Both ends of the range are today, so the complaint registered just now must fall inside
        // it.
        var vm = new ComplaintReportVM { Datefrom = DateTime.Today, Dateto = DateTime.Today };

        await vm.ComplaintListView(); // Search

        Assert.Contains(vm.Data, c => c.cusid == "C71");
    }
}
