/*
 * These tests cover InvoiceReportVM opened under the "Estimate Report" title. The first test saves
 * an estimate through UC_EstimateSaveVM next to a paid Bill1 from the same day. It expects the
 * report to list only the estimate, with Table "estimate". The second test sends the disable
 * command a null row and a row whose Mode is null. It expects the confirmation both times instead
 * of an exception. OwnDb keeps other tests' rows out of the listing.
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

/// <summary>The Estimate Report menu entry: the invoice report under the estimate title.</summary>
[Collection("db")]
public class EstimateOrderReportTests
{
    public EstimateOrderReportTests(DbFixture db) { }

    [Fact]
    public async Task The_estimate_report_lists_a_saved_estimate_and_not_a_bill()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await VmDb.Tables("invoiceno", "estimate", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "items", "customer");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The estimate counter starts at 40. The sales_items row is a paid bill dated today, so it
        // falls inside the report's date range and must still be left out.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`) VALUES ('', 40);" +
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`moredetails`) VALUES " +
            "('1001','Blue pen',1,100,100,CURDATE(),'7',7,'Bill1',990007,'paid','{}');");
        var est = new InvoiceMainDatas(SalesWindowType.Trading);
        est.Data.Add(new InvoiceData { uid = "3001", Name = "Tile 60x60", Code = "E1", qty = 2, price = 45 });
        est.inputchenge();
        // EstimateSave is not awaited, so the next line polls InvoiceSaveSuccess until the save
        // finishes.
        new UC_EstimateSaveVM(est, new CancellationTokenSource()).EstimateSave(false); // SaveBtn
        await VmDb.Until(() => Task.FromResult(est.InvoiceSaveSuccess));

        using var vm = new InvoiceReportVM("Estimate Report") { DateFrom = DateTime.Today, DateTo = DateTime.Today };
        // LoadInvoiceReport runs only after BillmodeSerialized is set. Running it sooner would
        // race the VM's own setup.
        await VmDb.Until(() => Task.FromResult(vm.BillmodeSerialized != null)); // its initialize (the page's Loaded) is done
        await vm.LoadInvoiceReport(); // Search

        // The estimate is listed from its own table; the day's bill is not.
        var row = Assert.Single(vm.InvoiceReportMain); // the list the page shows
        Assert.Equal(est.InvoiceNo, row.InvoiceNo);
        Assert.Equal("estimate", row.Table);
    }

    [Fact]
    public async Task Disable_with_no_row_or_a_row_without_mode_asks_first_instead_of_throwing()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen(); // the confirmation is answered No
        await VmDb.Tables("invoiceno", "estimate", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "items", "customer");
        using var vm = new InvoiceReportVM("Estimate Report") { DateFrom = DateTime.Today, DateTo = DateTime.Today };
        await VmDb.Until(() => Task.FromResult(vm.BillmodeSerialized != null));

        // A null parameter stands for no selected row.
        vm.EstDisableBtn.Execute(null!);
        vm.EstDisableBtn.Execute(new InvoiceReportSingle { InvoiceNo = "7", Mode = null! });

        // Exactly two confirmations show that both calls reached the question and neither threw
        // first. The screen answers No, so nothing is disabled.
        Assert.Equal(2, screen.Said.Count(m => m == "Are you sure want Disable this?"));
    }
}
