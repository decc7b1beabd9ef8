/*
 * Checks the pipeline view-model's conversion of a saved estimate into a sales order, first
 * without a kitchen printer and then with one. Each test uses its own database, seeds the estimate
 * and order counters, saves an estimate through the estimate dialog's view-model, reloads the
 * pipeline and runs the convert command by name. The first test checks the estimate's new type,
 * the order rows, the `moredetails` record and both on-screen lists. The second adds the printer
 * columns and a `print_queue` table, turns the KOT settings on for the duration of the test, and
 * checks that exactly one KOT job is queued for the new order.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using ZendeRix.VM.Sales;

namespace Security.Tests.VM;

/// <summary>Estimates, orders, pipeline: the pipeline screen's view-model converts an estimate to a sales order.</summary>
[Collection("db")]
public class EstimateToOrderTests
{
    public EstimateToOrderTests(DbFixture db) { }

    [Fact]
    public async Task Converting_an_estimate_makes_a_sales_order_and_marks_the_estimate_converted()
    {
        using var db = new OwnDb(); // the pipeline lists every estimate; other tests' estimates stay out
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "estimate", "orders", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The estimate series starts at 500 and the order series at 80. The estimate therefore
        // becomes 501 and the order it is converted into becomes 81.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`,`invoicenoOrder`) VALUES ('', 500, 80);");
        var est = new InvoiceMainDatas(SalesWindowType.Trading);
        est.Data.Add(new InvoiceData { uid = "3101", Name = "Cement bag", Code = "C1", qty = 3, price = 12 });
        est.inputchenge();
        // The save finishes in the background. The estimate's number is only known after
        // InvoiceSaveSuccess turns true, which the next line waits for.
        new UC_EstimateSaveVM(est, new CancellationTokenSource()).EstimateSave(false);
        await VmDb.Until(() => Task.FromResult(est.InvoiceSaveSuccess));

        var vm = new SalesPiplineVM();
        await vm.LoadPipline("estimate", "Estimate");
        vm.SelectedEstimate = vm.EstimateMainList.First(x => x.BillNo == est.InvoiceNo);
        await VmDb.Run(vm, "ConvertEstimateToOrder"); // ConvertEstimateToOrder_Btn

        // The order number is the order counter, 80 plus one, with the order series' prefix and
        // suffix applied. The order row's GTotal is qty 3 times price 12, which is 36.
        string order = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoOrder, "81");
        Assert.Equal("Converted", await VmDb.Str("SELECT `invoicetype` FROM `estimate` WHERE `InvoiceNo` = @no;", ("@no", est.InvoiceNo)));
        Assert.Equal("Cement bag|3|36", await VmDb.Str(
            "SELECT CONCAT(`Item`, '|', `Qty`, '|', `GTotal`+0) FROM `orders` WHERE `InvoiceNo` = @no;", ("@no", order)));
        // The conversion also writes a `moredetails` record that ties the order number to the
        // 'SalesOrder' mode in the `orders` table.
        Assert.Equal("SalesOrder", await VmDb.Str("SELECT `mode` FROM `moredetails` WHERE `Table` = 'orders' AND `RefNo` = @no;", ("@no", order)));
        // The screen shows the new order and the estimate as converted once the conversion is done.
        Assert.Contains(vm.OrdersMainList, x => x.BillNo == order);
        Assert.Equal("Converted", vm.EstimateMainList.First(x => x.BillNo == est.InvoiceNo).Converted);
    }

    [Fact]
    public async Task Converting_an_estimate_with_KOT_on_sends_the_new_orders_KOT_to_the_kitchen_printer()
    {
        // Like the first test, this one gets a database of its own, so the pipeline list holds
        // only the estimate saved here.
        using var db = new OwnDb();
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "estimate", "orders", "sales_items", "items", "category", "maincat", "subcat", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        // The printer columns are added to `maincat`, `subcat` and `items` without a guard.
        // `category` uses IF NOT EXISTS and gets only `printer_id`.
        await PelbeVanDb.MySQLWorkAsync(string.Concat(new[] { "maincat", "subcat", "items" }.Select(t => // the printer columns update 5.2.0.81 adds
            $"ALTER TABLE `{t}` ADD COLUMN `printer` VARCHAR(255) NOT NULL DEFAULT '', ADD COLUMN `printer_id` VARCHAR(255) NULL DEFAULT NULL;")) +
            "ALTER TABLE `category` ADD COLUMN IF NOT EXISTS `printer_id` VARCHAR(255) NULL DEFAULT NULL;");
        // The queue table is created here with the columns the final assert reads: PrinterID,
        // JobType, RefTable and RefInvoiceNo.
        await PelbeVanDb.MySQLWorkAsync("CREATE TABLE `print_queue` (`id` int NOT NULL AUTO_INCREMENT PRIMARY KEY, `PrinterID` int, `JobType` varchar(30), `RefTable` varchar(60), `RefInvoiceNo` varchar(60), " +
            "`RefMode` varchar(30), `BillFormat` varchar(150), `Category` varchar(150), `RequestedByPC` varchar(150), `moredetails` json);");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`,`invoicenoOrder`) VALUES ('', 600, 90);");
        var est = new InvoiceMainDatas(SalesWindowType.Trading);
        est.Data.Add(new InvoiceData { uid = "3201", Name = "Veg biryani", Code = "B1", qty = 2, price = 150 });
        est.inputchenge();
        new UC_EstimateSaveVM(est, new CancellationTokenSource()).EstimateSave(false);
        await VmDb.Until(() => Task.FromResult(est.InvoiceSaveSuccess));

        // These four settings are shared state. Their values are saved here and restored in the
        // finally block, so later tests see them unchanged even if an assert fails.
        var set = SettingsModel._PelbevanSet;
        (bool desk, bool group, bool remote, int id) = (set.KotPrintOnDesktop, set.PrintKOTGroupPrinter, set.KOTPrinterIsRemote, set.KOTPrinterRemoteId);
        (set.KotPrintOnDesktop, set.PrintKOTGroupPrinter, set.KOTPrinterIsRemote, set.KOTPrinterRemoteId) = (true, true, true, 5); // the KOT printer is the print server's printer 5
        try
        {
            // ShowKOT is set on the view-model before the conversion, so the conversion runs with
            // the KOT option on.
            var vm = new SalesPiplineVM { ShowKOT = true }; // the pipeline's KOT tick
            await vm.LoadPipline("estimate", "Estimate");
            vm.SelectedEstimate = vm.EstimateMainList.First(x => x.BillNo == est.InvoiceNo);
            await VmDb.Run(vm, "ConvertEstimateToOrder"); // ConvertEstimateToOrder_Btn

            string order = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoOrder, "91");
            // GROUP_CONCAT returns a single value, so equality means exactly one queued job. Its
            // printer is 5, from KOTPrinterRemoteId, and it refers to the new order, which is 90
            // plus one, 91.
            Assert.Equal("5|KOT|orders|" + order, await VmDb.Str(
                "SELECT GROUP_CONCAT(CONCAT(`PrinterID`, '|', `JobType`, '|', `RefTable`, '|', `RefInvoiceNo`)) FROM `print_queue`;"));
            await Task.Delay(TimeSpan.FromSeconds(31)); // the queue's 30 s template re-check runs on this database before it is dropped, not in a later test
        }
        finally { (set.KotPrintOnDesktop, set.PrintKOTGroupPrinter, set.KOTPrinterIsRemote, set.KOTPrinterRemoteId) = (desk, group, remote, id); }
    }
}
