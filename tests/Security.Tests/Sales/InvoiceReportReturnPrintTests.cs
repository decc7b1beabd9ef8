/*
 * Exercises invoice report actions and the sales return save where a bill and a return share one
 * invoice number. Each test uses its own database and seeds sales_items and moredetails directly.
 * It then loads the report for the day and runs a row's command. The print tests first clear the
 * shared sales print data and wait for its totals table to refill, then check that only the lines
 * of the matching mode were printed.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>Sales: returns, estimates and orders, open bills, counters and the invoice report's actions.</summary>
[Collection("db")]
public class InvoiceReportReturnPrintTests
{
    public InvoiceReportReturnPrintTests(DbFixture db) { }

    [Fact]
    public async Task Reprinting_a_bill_from_the_invoice_report_prints_its_lines_without_the_return_of_its_number()
    {
        using var db = new OwnDb(); // the report lists every bill of the day; other tests' bills stay out
        VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "items", "customer");
        // Bill 3 and return 3 share the number and the date and differ only in invoicetype, so the
        // reprint has to choose by mode: the pen of 100, not the lamp of -20.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('1001','Blue pen',1,100,100,CURDATE(),'3',3,'Bill1',990001,'paid','{}'), ('1002','Lamp',-1,20,-20,CURDATE(),'3',3,'Return',990002,'paid','{}'); " +
            "INSERT INTO `moredetails` (`MoreDetails`,`RefNo`,`Table`,`mode`) VALUES ('{}','3','sales_items','Bill1'), ('{}','3','sales_items','Return');");
        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today, DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        var print = PrintDesignModel._PrintDataTablelList.sales;
        // The print data is a shared static, and clearing it first is what makes the later wait on
        // dt2 show that this command printed.
        print.Dispose();

        vm.InvReprintBtn.Execute(vm.InvoiceReportList.Single(r => r.Mode == "Bill1")); // the bill's Invoice > Reprint
        await VmDb.Until(() => Task.FromResult(print.dt2 != null));

        Assert.Equal("Blue pen", Assert.Single(print.dt1).Item);
        // A GTotalSum of 100 shows the return's -20 was not added in.
        Assert.Equal(100, print.dt2!.GTotalSum);
    }

    [Fact]
    public async Task Disabling_a_bill_from_the_invoice_report_takes_it_off_the_reloaded_list()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('1001','Blue pen',1,100,100,CURDATE(),'5',5,'Bill1',990005,'paid','{}');");
        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today, DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        Assert.Single(vm.InvoiceReportList);

        vm.DisableInvBtn.Execute(vm.InvoiceReportList[0]); // Invoice > Disable
        // The disable runs asynchronously, so the test polls until the reloaded list is empty.
        await VmDb.Until(() => Task.FromResult(vm.InvoiceReportList.Count == 0));

        Assert.Contains("Invoice 5 disabled", screen.Said);
        Assert.Empty(vm.InvoiceReportList); // the report is read again once the bill is disabled
    }

    [Fact]
    public async Task A_return_saved_and_printed_prints_its_own_lines_not_the_bill_of_its_number()
    {
        using var db = new OwnDb(); // return 1 beside bill 1, as a new database numbers them
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog", "items", "customer");
        SettingsModel._PelbevanSet.CounterPref = "";
        // ReturnNo starts at 0, so the next return is number 1, the same number as the bill seeded
        // below.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`ReturnNo`) VALUES ('', 0);");
        // The expected number is built with the same prefix and suffix rule the save applies, so
        // the test does not depend on the configured affixes.
        string no = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.ReturnNo, "1");
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('1001','Blue pen',3,10,30,CURDATE(),@no,1,'Bill1',1,'paid','{}');", new Dictionary<string, object?> { ["@no"] = no });
        var inv = new InvoiceMainDatas(SalesWindowType.SalesReturn) { BillMode = BillMode.Return };
        inv.Data.Add(new InvoiceData { uid = "1009", Name = "Lamp", Code = "X", qty = 1, price = 40, isReturn = true });
        inv.inputchenge();
        var print = PrintDesignModel._PrintDataTablelList.sales;
        print.Dispose();

        // Saving and printing in one step fills the print data from the new return's rows.
        await VmDb.Run(new UCReturnPayVM(inv, new StringContentBoolValueModel()), "RtnSavePrintClick"); // RtnSavePrintBtn

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        Assert.Equal(no, inv.InvoiceNo);
        // A single Lamp line shows the printout took the return's rows and not the Blue pen of
        // bill 1.
        Assert.Equal("Lamp", Assert.Single(print.dt1).Item);
    }
}
