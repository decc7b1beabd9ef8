/*
 * Drives three CRM screens' view-models and helpers against the shared test database: a job card
 * saved through the invoice helper and read back by the job-card report, a ticket saved from the
 * ticket desk view-model, and the route schedule built from a route preference, a customer on that
 * route and an open order. Each test creates its tables with VmDb.Tables, records what the screen
 * shows through VmDb.Screen and seeds rows with raw SQL. It then drives the code as the page would
 * and checks both the stored rows and what the view-model exposes.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Crm;

namespace Security.Tests.Crm;

/// <summary>CRM and services: the job-card page's save, the ticket desk's customer ticket, the route schedule.</summary>
[Collection("db")]
public class CrmServicesTests
{
    /// <summary>
    /// The fixture parameter ties the class to the "db" collection; the tests themselves reach the
    /// database through static helpers.
    /// </summary>
    public CrmServicesTests(DbFixture db) { }

    [Fact]
    public async Task Job_card_saved_from_its_page_is_an_order_with_its_advance_and_is_in_the_job_card_report()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "orders", "sales_items", "moredetails", "acctransaction", "jobcard", "batches",
            "customer", "accounts", "supplier", "staff_register", "account_balance", "customerpoint", "pelbevan_pref");
        // The counter prefix is blanked to match the global_pref of the invoiceno row seeded next,
        // whose invoicenoOrder counter is set to 500.
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoOrder`) VALUES ('', 500);" +
            "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('JP-1','Meera Pillai','9000000027',CURRENT_DATE,CURRENT_DATE,'{}');");
        // The customer list is reloaded after the insert so the search below can find the new
        // customer.
        await PelbeVanInvoiceHelper.LoadAllCustomer(); // MW_Jobcard Loaded

        var inv = new InvoiceMainDatas(SalesWindowType.JobCard) { BillMode = BillMode.JobCard };
        inv.CustomerSearch = "meera"; // jcCustomerSearch
        // Single fails the test unless the search text matches exactly one customer, and its id is
        // the one picked.
        await PelbeVanInvoiceHelper.SelectCustomer(inv, inv.CustomerFilterList.Single().cosid); // jcCustomerList pick
        inv.Data.Add(new InvoiceData { uid = "S1", Name = "Screen repair", Code = "S1", qty = 1, price = 1500 });
        inv.inputchenge();
        // The advance is set on the order after the line has been totalled, so 1500 billed with
        // 400 paid leaves 1100 due.
        inv.Orderx.AdvanceAmount = 400; // UC_JobCardPayment's Advance
        await PelbeVanInvoiceHelper.SaveJobCard(inv); // its Pay (JCPaySaveBtn)

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // Adding 0 turns the JSON_VALUE text into a number before CONCAT, so the advance reads as
        // 400; the join finds the order's details row by its number and the table name.
        Assert.Equal("JobCard|JP-1|400", await VmDb.Str(
            "SELECT CONCAT(o.`invoicetype`, '|', o.`Cosid`, '|', JSON_VALUE(m.`MoreDetails`, '$.PayX.TAdv') + 0) FROM `orders` o " +
            "JOIN `moredetails` m ON m.`RefNo` = o.`InvoiceNo` AND m.`Table` = 'orders' WHERE o.`InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));

        var report = new JobCardMainReportModel(); // the job-card report's search
        await report.SearchJobCard();
        var card = report.JobCardMainResult.Single(x => x.cusid == "JP-1");
        // The report's balance is the total less the paid advance: 1500 - 400 = 1100.
        Assert.Equal(("Meera Pillai", 1500d, 400d, 1100d), (card.cusName, card.GTotal, card.TPaid, card.TBal));
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `jobcard`;"); // JobCardVMTests waits for its own first card
    }

    [Fact]
    public async Task New_ticket_for_a_chosen_customer_saves_and_is_listed()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("complaints", "pelbevan_pref", "staff_register", "customer", "supplier");
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) " +
                                        "VALUES ('TK-1','Nila Traders','9000000072',CURRENT_DATE,CURRENT_DATE,'{}');");
        var vm = new TicketDeskVM();
        // The draft is only edited once VmDb.Until sees its status become Open, after the
        // view-model's own startup work.
        await VmDb.Until(() => Task.FromResult(vm.Draft.Status == "Open"));
        vm.Draft.Subject = "Card reader offline";
        vm.Draft.Description = "The card reader at the front desk shows offline.";
        vm.Draft.AssignedStaffId = "7";
        // The customer is taken from the CrmStatic cache, so it must already hold the row inserted
        // above.
        vm.TicketCustomer = CrmStatic._customerList.AllCustomers.Single(c => c.id == "TK-1").ShallowCopy(); // UC_CustomerSearch pick

        await VmDb.Run(vm, "SaveTicketAsync"); // SaveTicketCommand

        Assert.Contains("Ticket saved.", screen.Said);
        // The saved ticket must come back in the list with the customer's id and name copied from
        // the picked customer.
        Assert.Contains(vm.Tickets, t => t.Subject == "Card reader offline" && t.CustId == "TK-1" && t.CustName == "Nila Traders");
    }

    [Fact]
    public async Task Route_schedule_lists_an_open_order_of_a_customer_on_the_route()
    {
        VmDb.Screen();
        await VmDb.Tables("orders", "moredetails", "customer", "pelbevan_pref");
        // Each DDL string is a private constant of PelbeVanBranchSchema read by reflection; if
        // either name stops matching, GetField returns null and the test throws here.
        foreach (var ddl in new[] { "CreateBranchSql", "CreateRouteScheduleSql" }) // as the login's schema pass makes them
            await PelbeVanDb.MySQLWorkAsync((string)typeof(PelbeVanBranchSchema).GetField(ddl, BindingFlags.NonPublic | BindingFlags.Static)!.GetRawConstantValue()!);
        // Any old RoutCustomer row is removed first so the route list holds only RT-N; the
        // customer's cusmores.Rout names that route, and its order for 750 is dated today.
        await PelbeVanDb.MySQLWorkAsync(
            "DELETE FROM `pelbevan_pref` WHERE `mode` = 'RoutCustomer';" +
            "INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES ('RoutCustomer','{\"RouteListV2\":[{\"id\":\"RT-N\",\"name\":\"North Beach\",\"outlet\":0}]}');" +
            "INSERT INTO `customer` (`id`,`Name`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RS-1','Harbour Stores',CURRENT_DATE,CURRENT_DATE,'{\"cusmores\":{\"Rout\":\"RT-N\"}}');" +
            "INSERT INTO `orders` (`InvoiceNo`,`Date`,`Cosid`,`CosName`,`GTotal`,`moredetails`) VALUES ('RS-ORD-1',CURRENT_DATE,'RS-1','Harbour Stores',750,'{}');");

        var vm = new RouteScheduleVM();
        await vm.LoadAsync(); // Refresh

        var day = vm.Rows.Single(r => r.RouteName == "North Beach");
        // One row is expected for the route today: one order worth 750.
        Assert.Equal((DateTime.Today, 1, 750d), (day.Date, day.Orders, day.Amount));
    }
}
