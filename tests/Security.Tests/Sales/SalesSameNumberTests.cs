/*
 * Seeds a bill and a return that share number 3, each with its own sales line and accounting rows.
 * It then disables the bill through the invoice report's command. The test checks that only the
 * bill's sales line and transactions changed, while the return's rows keep their status and
 * labels. It uses its own database so the report lists only these two documents.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>A bill and a return of the same number: a job on one leaves the other alone.</summary>
[Collection("db")]
public class SalesSameNumberTests
{
    /// <summary>
    /// The fixture is taken only so xUnit hands over the shared fixture of the "db" collection.
    /// </summary>
    public SalesSameNumberTests(DbFixture db) { }

    [Fact]
    public async Task Disabling_a_bill_from_the_invoice_report_leaves_the_return_of_its_number()
    {
        using var db = new OwnDb(); // the report lists every bill of the day; other tests' bills stay out
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        // Each document gets one sales line and two transactions, a main row and a Roundoff row.
        // PelbevanRef tells them apart, since Reference is '3' for all four.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('1001','Blue pen',1,100,100,CURDATE(),'3',3,'Bill1',990001,'paid','{}'), ('1002','Lamp',-1,20,-20,CURDATE(),'3',3,'Return',990002,'paid','{}'); " +
            "INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`,`Amount`,`date`,`Reference`,`PelbevanRef`,`Type`,`moredetails`) VALUES " +
            "('','0',100,CURDATE(),'3','Invoice','Invoice','{}'), ('','-4',0.5,CURDATE(),'3','Invoice','Roundoff','{}'), " +
            "('0','',20,CURDATE(),'3','ReturnInvoice','ReturnInvoice','{}'), ('-4','',0.5,CURDATE(),'3','ReturnInvoice','Roundoff','{}');");

        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today, DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        vm.DisableInvBtn.Execute(vm.InvoiceReportList.Single(r => r.InvoiceNo == "3" && r.Mode == "Bill1")); // the bill's Invoice > Disable
        // The disable runs in the background; the test waits for its completion message on the
        // recorder.
        await VmDb.Until(() => Task.FromResult(screen.Said.Contains("Invoice 3 disabled")));

        // The bill's line becomes Disable while the return's line stays paid.
        Assert.Equal("Bill1|Disable;Return|paid", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`invoicetype`, '|', `BillStatus`) ORDER BY `invoicetype` SEPARATOR ';') FROM `sales_items` WHERE `InvoiceNo` = '3';"));
        // Only the bill's two transactions get PelbevanRef Disable. Both ReturnInvoice rows keep
        // their labels.
        Assert.Equal("Disable|Invoice;Disable|Roundoff;ReturnInvoice|ReturnInvoice;ReturnInvoice|Roundoff", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`PelbevanRef`, '|', `Type`) ORDER BY `PelbevanRef`, `Type` SEPARATOR ';') FROM `acctransaction` WHERE `Reference` = '3';"));
    }
}
