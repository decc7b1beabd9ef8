/*
 * Database tests for CRM and desk flows: the Leads Report run as an Admin login, loyalty points
 * under the card-only rule, the customer-wise selling search, the booking page's save, and a
 * subscription sold on the desk and then found by the subscription report. SubscriptionDialog is a
 * DispatchProxy set as the invoice helper's service. When the subscription edit window would open,
 * it fills the line's start and end dates instead; CrmLeadsReportComplaintTests reuses it. Tests
 * that change static settings save the old values and restore them in finally. Tests that seed
 * rows use their own counter prefixes, ids and numbers, so their checks do not meet other tests'
 * data.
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
using ZendeRix.VM.Services;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Crm;

/// <summary>The Admin's leads, card-only loyalty at the desk, customer-wise selling, the booking page's draft, sold subscriptions.</summary>
[Collection("db")]
public class CrmLeadsSubscriptionTests
{
    public CrmLeadsSubscriptionTests(DbFixture db) { }

    /// <summary>The subscription dialog as the desk opens it: the user sets a month from today.</summary>
    public class SubscriptionDialog : DispatchProxy
    {
        /// <summary>
        /// Only OpenSubScriptionEditWindow is handled. Any other method gets a completed Task if it
        /// returns Task, and null otherwise.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            if (m!.Name != "OpenSubScriptionEditWindow") return m.ReturnType == typeof(Task) ? Task.CompletedTask : null;
            // The first argument is the invoice line. Its moreDetails gets today as start and
            // today plus one month as end, and AddMonths clamps to the last day of a shorter
            // month.
            var md = ((InvoiceData)args![0]!).moreDetails;
            (md.sub_start, md.sub_end) = (DateTime.Today, DateTime.Today.AddMonths(1));
            // The window call's awaited result is true, as when the user confirms the dialog.
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task Leads_saved_today_are_in_the_Admins_Leads_Report_from_today_to_today()
    {
        VmDb.Screen();
        await VmDb.Tables("leads", "login", "staff_register", "customer", "pelbevan_pref");
        // The login row with id 391 is the Admin account the report runs as; INSERT IGNORE lets
        // reruns pass.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `login` (`id`,`staff_name`,`staff_power`,`staff_id`,`Name`,`username`,`pwd`,`Au`,`log_v`,`moredetails`) " +
                                        "VALUES (391,'Admin','admin','1','Admin','Admin39','x','admin','v2','{}');");
        // The access limits and the login user are static, so they are kept here and put back in
        // finally.
        var (power, user) = (PelbevanPref._accessLimit, PelbevanPref._runtime.LoginData.userId);
        PelbevanPref._accessLimit = new UserPowers(); // a new database has no `powers` row
        PelbevanPref._runtime.LoginData.userId = "391";
        try
        {
            // Two leads are saved with LeadingStaff "5", and each save must report success.
            foreach (var (name, mob) in new[] { ("Lead Anu", "9000003901"), ("Lead Biju", "9000003902") })
                Assert.True(await PelbevanCRMHelper2.SaveLeads(new LeadsModel { FullName = name, Mobile = mob, LeadingStaff = "5" }, new CusMoreLis()));

            var vm = new LeadsReportVM();
            vm.ReportSearch.DateFormat = "Lead Date"; // as the page opens
            await vm.LeadingSearch(); // Search, today to today

            // Only names starting "Lead " are kept, and they are sorted, because the shared
            // database may hold other leads from today and the report's order is not checked.
            Assert.Equal(new[] { "Lead Anu", "Lead Biju" }, vm.LeadsReportView.Select(l => l.FullName).Where(n => n.StartsWith("Lead ")).OrderBy(n => n));
        }
        finally { (PelbevanPref._accessLimit, PelbevanPref._runtime.LoginData.userId) = (power, user); }
    }

    [Fact]
    public async Task Under_the_card_only_rule_a_customer_without_a_card_earns_no_points_at_the_desk()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "customer", "accounts", "customerpoint");
        // The counter prefix LN picks the `invoiceno` row that the next statement resets to 390 on
        // every run.
        SettingsModel._PelbevanSet.CounterPref = "LN";
        // Unlike LY-1 in the card test, customer LN-1 is inserted with no UID; that is the
        // customer without a card.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='LN'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('LN', 390);" +
            "INSERT IGNORE INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('LN-1','Beena','9000003903',CURRENT_DATE,CURRENT_DATE,'{}');");
        var (points, cardOnly) = (PelbevanPref._SalesPoint, PelbevanPref._orgRules.LoyaltyCardOnly);
        // Same slab as the card test, where a 500 bill earns 5 points. Here any `customerpoint`
        // row for LN-1 would mean points were earned.
        PelbevanPref._SalesPoint = new SalesPoint { isActive = true, PointSlab = 100 };
        PelbevanPref._orgRules.LoyaltyCardOnly = true;
        try
        {
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            await PelbeVanInvoiceHelper.SelectCustomer(inv, "LN-1");
            // The line goes straight into Data, and inputchenge is called after it so
            // totalSumRound covers the 500 line.
            inv.Data.Add(new InvoiceData { uid = "3901", Name = "Kettle", Code = "K39", qty = 1, price = 500 });
            inv.inputchenge();
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
            // The payment total is set to the rounded bill total before CalcTotalBalance works out
            // the balance.
            inv.invPay.invTotal = inv.totalSumRound;
            inv.invPay.CalcTotalBalance();
            await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1);

            // screen.ToString() is the failure message, so a failed save shows what the screen
            // reported.
            Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
            Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `customerpoint` WHERE `cusid` = 'LN-1';"));
        }
        finally { (PelbevanPref._SalesPoint, PelbevanPref._orgRules.LoyaltyCardOnly) = (points, cardOnly); }
    }

    [Fact]
    public async Task Customer_wise_search_lists_the_customers_bills()
    {
        using var db = new OwnDb(); // the search lists every bill of the day; other tests' bills stay out
        VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "items");
        // Four lines are seeded. Bill 39001 has Pen 10 and Ink 10, bill 39002 has Pen 30, and bill
        // 39003 belongs to Other Shop.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`Total`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`CosName`,`ccc`,`moredetails`) VALUES " +
            "('1','Pen',1,10,10,10,CURDATE(),'39001',39001,'Bill1',3900101,'paid','Anil Kumar','Cash','{}'), ('2','Ink',2,5,10,10,CURDATE(),'39001',39001,'Bill1',3900102,'paid','Anil Kumar','Cash','{}'), " +
            "('1','Pen',3,10,30,30,CURDATE(),'39002',39002,'Bill1',3900201,'paid','Anil Kumar','Cash','{}'), ('1','Pen',1,10,10,10,CURDATE(),'39003',39003,'Bill1',3900301,'paid','Other Shop','Cash','{}');");
        // The customer is chosen by name only, which the search matches against CosName.
        var vm = new CustWiseSellProdVM { SelectCustomer = new CustomerModel { Name = "Anil Kumar" } }; // UC_CustomerSearch pick

        await vm.SearchCommand.ExecuteAsync(null); // Search

        // The expected rows are 39001 with 10 + 10 = 20 and 39002 with 30, in that order; 39003 is
        // absent because its customer differs.
        Assert.Equal(new[] { ("39001", 20d), ("39002", 30d) }, vm.SellprodModelList.Select(r => (r.InvoiceNo, r.Total)));
    }

    [Fact]
    public async Task Customer_wise_search_with_no_grouping_box_ticked_lists_one_row_per_bill()
    {
        using var db = new OwnDb(); // the search lists every bill of the day; other tests' bills stay out
        VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "items");
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`Total`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`CosName`,`ccc`,`moredetails`) VALUES " +
            "('1','Pen',1,10,10,10,CURDATE(),'39101',39101,'Bill1',3910101,'paid','Anil Kumar','Cash','{}'), ('2','Ink',2,5,10,10,CURDATE(),'39101',39101,'Bill1',3910102,'paid','Anil Kumar','Cash','{}'), " +
            "('1','Pen',3,10,30,30,CURDATE(),'39102',39102,'Bill1',3910201,'paid','Anil Kumar','Cash','{}');");
        // With GroupInvoice false, bill 39101's two lines must still come back as one row
        // totalling 20.
        var vm = new CustWiseSellProdVM { SelectCustomer = new CustomerModel { Name = "Anil Kumar" }, GroupInvoice = false }; // the page's Invoice box unticked

        await vm.SearchCommand.ExecuteAsync(null); // Search

        Assert.Equal(new[] { ("39101", 20d), ("39102", 30d) }, vm.SellprodModelList.Select(r => (r.InvoiceNo, r.Total)));
    }

    [Fact]
    public async Task Booking_saves_the_date_and_phone_typed_into_the_pages_form()
    {
        using var db = new OwnDb(); // ServiceBookingVMTests counts on no booking made today before its own
        VmDb.Screen();
        await VmDb.Tables("invoiceno", "pelbevan_pref", "acctransaction");
        // This creates `service_booking` if it is missing and adds the booking counter columns to
        // `invoiceno`. The IF NOT EXISTS clauses make the statement safe to repeat.
        await PelbeVanDb.MySQLWorkAsync(
            "CREATE TABLE IF NOT EXISTS `service_booking` (`id` int NOT NULL AUTO_INCREMENT, `BookingNo` varchar(50) NOT NULL DEFAULT '', " +
            "`TokenNo` int NOT NULL DEFAULT 0, `BookingType` varchar(50) NOT NULL DEFAULT '', `CustomerName` varchar(200) NOT NULL DEFAULT '', " +
            "`CustomerPhone` varchar(50) NOT NULL DEFAULT '', `BookingTime` datetime NOT NULL, `EndTime` datetime NOT NULL, " +
            "`DurationMin` int NOT NULL DEFAULT 30, `Resource` varchar(100) NOT NULL DEFAULT '', `Status` varchar(20) NOT NULL DEFAULT 'Pending', " +
            "`Notes` varchar(500) NOT NULL DEFAULT '', `moredetails` json NOT NULL, `created_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP, " +
            "`updated_at` datetime NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP, PRIMARY KEY (`id`)) ENGINE=InnoDB; " +
            "ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `booking` int NOT NULL DEFAULT 10000, ADD COLUMN IF NOT EXISTS `bookingtoken` int NOT NULL DEFAULT 0;");
        // Bookings are enabled with only the Appointment type. The wait below expects the new view
        // model's draft to take that type.
        Assert.True(await BookingSystemHelper.SaveSettingsAsync(new BookingSystemSettings { Enabled = true, EnabledTypes = { "Appointment" } }));
        var vm = new ServiceBookingVM();
        // The draft's type and the chosen time slot are filled asynchronously after construction,
        // so typing waits for both.
        await VmDb.Until(() => Task.FromResult(vm.Draft?.BookingType == "Appointment" && vm.SelectedTimeSlot != ""));

        // What typing into the page's boxes does: the value lands where the box's binding points.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent!;
        string xaml = File.ReadAllText(Path.Combine(dir.FullName, "001_PelbeVan/src/Pages/Services/ServiceBookingPage.xaml"));
        // Type finds the first binding path ending in .field, walks each segment but the last by
        // reflection from vm, then sets the last property to value.
        void Type(string field, object value)
        {
            // [\w.]* allows a path of any depth. The \b keeps the field from matching a longer
            // property name that starts with it.
            var path = Regex.Match(xaml, @"\{Binding ([\w.]*\." + field + @")\b").Groups[1].Value.Split('.');
            object? target = vm;
            foreach (var p in path[..^1]) target = target?.GetType().GetProperty(p)?.GetValue(target);
            // The null-forgiving operator makes a wrong final property name throw. A null object
            // along the path makes ?. skip the set.
            target?.GetType().GetProperty(path[^1])!.SetValue(target, value);
        }
        vm.CustomerSearch = "Ravi";
        Type("BookingDate", DateTime.Today.AddDays(1));
        Type("CustomerPhone", "9000003904");

        // LastSavedBookingNo, set by this save, is the key the check below looks the row up by.
        await VmDb.Run(vm, "SaveBookingAsync"); // Save Booking

        // DATE() gives the yyyy-MM-dd form, so the booking must be on tomorrow's date with the
        // typed phone number.
        Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + "|9000003904", await VmDb.Str(
            "SELECT CONCAT(DATE(`BookingTime`), '|', `CustomerPhone`) FROM `service_booking` WHERE `BookingNo` = @no;", ("@no", vm.LastSavedBookingNo)));
    }

    [Fact]
    public async Task Subscription_sold_on_the_desk_is_listed_by_the_subscription_report()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "customer", "accounts", "customerpoint");
        SettingsModel._PelbevanSet.CounterPref = "SB";
        PelbevanPref._accessLimit.sales.invPay = true;
        // The SB counter is reset to 395 and customer SB-1 is seeded, the name the report row must
        // show.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='SB'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('SB', 395);" +
            "INSERT IGNORE INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('SB-1','Gym Member','9000003905',CURRENT_DATE,CURRENT_DATE,'{}');");
        var dialogs = PelbeVanInvoiceHelper2._currentService;
        // The same dialog proxy sets the subscription's dates as the item is added.
        PelbeVanInvoiceHelper2.SetService(DispatchProxy.Create<IPelbeVanInvoiceHelper, SubscriptionDialog>());
        try
        {
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            await PelbeVanInvoiceHelper.SelectCustomer(inv, "SB-1");
            inv._InvoiceData.qty = 1;
            var gym = new ItemsMain { UID = "SUB39", Name = "Gym monthly", code = "SUB39", SellingPrice = 1500, porc = ItemsType.Subscription };
            gym.moredetails.Sub.Val = 1;
            gym.moredetails.Sub.Period = "M";
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, gym);
            await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
            inv.invPay.invTotal = inv.totalSumRound;
            inv.invPay.CalcTotalBalance();
            // The save button is a command whose Execute returns nothing, so success is polled
            // with VmDb.Until. It is then asserted, with the screen's text as the message, in case
            // the wait ended without success.
            inv.TradeSaveBtn.Execute(null);
            await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
            Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        }
        finally { PelbeVanInvoiceHelper2._currentService = dialogs; }

        // The report is built after the proxy is restored, so it reads only what the save stored.
        var report = new SubscriptionReportVM();
        await VmDb.Run(report, "SearchClick"); // Search

        // Assert.Single needs exactly one Gym monthly row, and that row must name the customer
        // picked on the bill.
        var row = Assert.Single(report.SubscriptionList, r => r.Item == "Gym monthly");
        Assert.Equal("Gym Member", row.Customer);
    }
}
