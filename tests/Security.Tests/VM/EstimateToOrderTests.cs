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
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`,`invoicenoOrder`) VALUES ('', 500, 80);");
        var est = new InvoiceMainDatas(SalesWindowType.Trading);
        est.Data.Add(new InvoiceData { uid = "3101", Name = "Cement bag", Code = "C1", qty = 3, price = 12 });
        est.inputchenge();
        new UC_EstimateSaveVM(est, new CancellationTokenSource()).EstimateSave(false);
        await VmDb.Until(() => Task.FromResult(est.InvoiceSaveSuccess));

        var vm = new SalesPiplineVM();
        await vm.LoadPipline("estimate", "Estimate");
        vm.SelectedEstimate = vm.EstimateMainList.First(x => x.BillNo == est.InvoiceNo);
        await VmDb.Run(vm, "ConvertEstimateToOrder"); // ConvertEstimateToOrder_Btn

        string order = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoOrder, "81");
        Assert.Equal("Converted", await VmDb.Str("SELECT `invoicetype` FROM `estimate` WHERE `InvoiceNo` = @no;", ("@no", est.InvoiceNo)));
        Assert.Equal("Cement bag|3|36", await VmDb.Str(
            "SELECT CONCAT(`Item`, '|', `Qty`, '|', `GTotal`+0) FROM `orders` WHERE `InvoiceNo` = @no;", ("@no", order)));
        Assert.Equal("SalesOrder", await VmDb.Str("SELECT `mode` FROM `moredetails` WHERE `Table` = 'orders' AND `RefNo` = @no;", ("@no", order)));
        // The screen shows the new order and the estimate as converted once the conversion is done.
        Assert.Contains(vm.OrdersMainList, x => x.BillNo == order);
        Assert.Equal("Converted", vm.EstimateMainList.First(x => x.BillNo == est.InvoiceNo).Converted);
    }
}
