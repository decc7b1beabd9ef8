/*
 * Tests the invoice report and the return window where bill 3 and return 3 share a number. Desk
 * resets the tables, sets the counter prefix and asserts the seed SQL ran. EditAndSaveReturn3
 * loads the saved return into a return-mode window and saves it, as the preview's Edit would.
 * PrintOptionWindow replaces the helper service for one call to record the e-way bill summary
 * query. The tests check that each action takes only the bill's or the return's own rows and
 * postings.
 */
using System.Reflection;
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>Sales: the invoice report's reprint, and a bill and a return of one number opened, returned and edited apart.</summary>
[Collection("db")]
public class SalesBillReturnSameNumberTests
{
    public SalesBillReturnSameNumberTests(DbFixture db) { }

    // Bill 3 (Blue pen, two days ago) and return 3 (Lamp, today, saved first), as in one database.
    const string BillAndReturn3 =
        "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
        "('1002','Lamp',-1,20,-20,CURDATE(),'3',3,'Return',990002,'paid','{}'), ('1001','Blue pen',1,99.5,99.5,CURDATE() - INTERVAL 2 DAY,'3',3,'Bill1',990001,'paid','{}'); " +
        "INSERT INTO `moredetails` (`MoreDetails`,`Table`,`mode`,`RefNo`) VALUES ('{\"Orderx\":{\"RtnAcc\":\"0\"}}','sales_items','Return','3');";

    static async Task Desk(string rows)
    {
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog",
            "items", "customer", "accounts", "account_balance", "customerpoint", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The seed result is asserted, so a failed insert stops the test here instead of showing
        // up later as a missing row.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(rows));
    }

    /// <summary>The preview's Edit of a saved return: the return read into the return window (OpenInvoiceToEdit), then its Save.</summary>
    static async Task<InvoiceMainDatas> EditAndSaveReturn3()
    {
        // Number, Return mode and table are set before loading, since bill 3 and return 3 share
        // the number.
        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturn) { InvoiceNo = "3", BillMode = BillMode.Return, Table = "sales_items" };
        await ret.LoadInvoiceData("3");
        await VmDb.Run(ret, "SaveReturnAsync", false); // ReturnSaveBtn
        return ret;
    }

    [Fact]
    public async Task A_bill_without_saved_details_reprints_from_the_invoice_report()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "items", "customer");
        await PelbeVanDb.MySQLWorkAsync( // no moredetails row joins the bill
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('1001','Blue pen',1,100,100,CURDATE(),'8',8,'Bill1',990008,'paid','{}');");
        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today, DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        var print = PrintDesignModel._PrintDataTablelList.sales;
        print.Dispose();

        // Assert.Single checks that the report holds just this bill and also hands its row to
        // Reprint.
        vm.InvReprintBtn.Execute(Assert.Single(vm.InvoiceReportList)); // Invoice > Reprint
        await VmDb.Until(() => Task.FromResult(print.dt2 != null));

        Assert.Equal("Blue pen", Assert.Single(print.dt1).Item);
    }

    [Fact]
    public async Task The_previews_return_of_a_bill_takes_its_lines_and_not_a_return_of_its_number()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await Desk(BillAndReturn3);
        // The window starts in Bill1 mode because the preview's Return starts from the bill.
        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturn) { InvoiceNo = "3", Table = "sales_items", BillMode = BillMode.Bill1 };

        await PelbeVanInvoiceHelper.LoadReturnInvoice(ret, "3", "sales_items", BillMode.Bill1, false); // the bill's preview > Return

        // One joined string checks that the Blue pen line came over with quantity 1, the window
        // switched to Return, and it refers back to bill 3.
        Assert.Equal("Blue pen|1|Return|3", $"{Assert.Single(ret.Data).Name}|{ret.Data[0].qty}|{ret.BillMode}|{ret.Orderx.PrevInvno}");
    }

    [Fact]
    public async Task A_saved_return_opened_to_edit_saves_again_as_a_return()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await Desk(BillAndReturn3);

        var ret = await EditAndSaveReturn3();

        Assert.True(ret.InvoiceSaveSuccess, screen.ToString());
        // Ordering by invoicetype puts Bill1 before Return, and one live row of each shows the
        // re-save neither disabled the bill nor added a second return row.
        Assert.Equal("Bill1|1;Return|-1", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`invoicetype`, '|', `Qty`) ORDER BY `invoicetype` SEPARATOR ';') FROM `sales_items` WHERE `InvoiceNo` = '3' AND `BillStatus` != 'Disable';"));
    }

    [Fact]
    public async Task Editing_a_return_leaves_the_round_off_of_the_bill_of_its_number()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        // The bill's invoice and 0.5 roundoff postings and the return's posting all carry
        // reference 3, which the return's re-save has to tell apart.
        await Desk(BillAndReturn3 +
            "INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`,`Amount`,`date`,`Reference`,`PelbevanRef`,`Type`,`moredetails`) VALUES " +
            "('','0',100,CURDATE(),'3','Invoice','Invoice','{}'), ('','-4',0.5,CURDATE(),'3','Invoice','Roundoff','{}'), ('0','',20,CURDATE(),'3','ReturnInvoice','ReturnInvoice','{}');");

        Assert.True((await EditAndSaveReturn3()).InvoiceSaveSuccess, screen.ToString());

        // Only Invoice-referenced rows are read, and both must remain with their amounts of 100
        // and 0.5.
        Assert.Equal("Invoice|Invoice|100;Invoice|Roundoff|0.5", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`PelbevanRef`, '|', `Type`, '|', 0 + `Amount`) ORDER BY `Type` SEPARATOR ';') FROM `acctransaction` WHERE `PelbevanRef` = 'Invoice';"));
    }

    [Fact]
    public async Task A_bills_delivery_note_from_the_invoice_report_leaves_out_the_return_of_its_number()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await Desk(BillAndReturn3);
        // The range starts two days back so the bill, dated two days ago, appears alongside
        // today's return.
        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today.AddDays(-2), DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        var print = PrintDesignModel._PrintDataTablelList.sales;
        print.Dispose();

        vm.InvDlyNotBtn.Execute(vm.InvoiceReportList.Single(r => r.Mode == "Bill1")); // the bill's Delivery Note
        await VmDb.Until(() => Task.FromResult(print.dt2 != null));

        Assert.Equal("Blue pen", Assert.Single(print.dt1).Item);
    }

    /// <summary>The print-option window the E-way Bill opens: it keeps the summary query it is given.</summary>
    public class PrintOptionWindow : DispatchProxy
    {
        /// <summary>
        /// Query is static, so the recorded text can be read after the call without holding the
        /// proxy instance that DispatchProxy.Create builds.
        /// </summary>
        public static string Query = "";
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            // Only OpenSelectPrintOption is recorded, and its first argument is the summary query.
            if (m!.Name == "OpenSelectPrintOption") Query = (string)args![0]!;
            // Task-returning calls get a completed task so awaiting callers carry on, and every
            // other call returns null.
            return m.ReturnType == typeof(Task) ? Task.CompletedTask : null;
        }
    }

    [Fact]
    public async Task A_bills_e_way_bill_summary_leaves_out_the_return_of_its_number()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await Desk(BillAndReturn3);
        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today.AddDays(-2), DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        // The current service is saved so that the finally block can restore it for later tests.
        var windows = PelbeVanInvoiceHelper2._currentService;
        PelbeVanInvoiceHelper2.SetService(DispatchProxy.Create<IPelbeVanInvoiceHelper, PrintOptionWindow>());
        // Query is read right after Execute, so the test relies on the command reaching
        // OpenSelectPrintOption before Execute returns.
        try { vm.EwayBillBtn.Execute(vm.InvoiceReportList.Single(r => r.Mode == "Bill1")); } // the bill's E-way Bill
        finally { PelbeVanInvoiceHelper2._currentService = windows; }

        // The recorded query runs as a derived table with its trailing semicolon trimmed, and Blue
        // pen, quantity 1 and 99.50 match the bill, not the return's Lamp.
        Assert.Equal("Blue pen|1|99.50", await VmDb.Str($"SELECT CONCAT(`Description`, '|', 0 + `Qty`, '|', `GrandTotal`) FROM ({PrintOptionWindow.Query.TrimEnd(';')}) e;"));
    }
}
