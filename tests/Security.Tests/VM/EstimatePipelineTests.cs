/*
 * Checks that saving an estimate takes the next estimate number and writes only to the `estimate`
 * table, and that the pipeline view-model lists estimates, refuses to delete a converted one and
 * hides a deleted one. Both tests seed the `invoiceno` counter row first, so expected numbers can
 * be worked out from the seeded value. Estimates are created through the shared SaveEstimate
 * helper, which drives the estimate dialog's view-model. The pipeline test then edits one stored
 * row directly, reloads the list and runs the delete command twice, checking both the screen
 * messages and the stored `BillStatus`.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using ZendeRix.VM.Sales;

namespace Security.Tests.VM;

/// <summary>
/// Estimates, orders, pipeline: the estimate dialog's view-model saves an estimate, and
/// the pipeline screen's view-model lists and deletes estimates.
/// </summary>
[Collection("db")]
public class EstimatePipelineTests
{
    public EstimatePipelineTests(DbFixture db) { }

    /// <summary>
    /// Builds a trading invoice with one line (uid 3001, qty 2) and saves it the way the dialog
    /// does. It returns only after the save has finished, so callers can read the estimate's number
    /// and totals straight away.
    /// </summary>
    private static async Task<InvoiceMainDatas> SaveEstimate(string name, double price)
    {
        var inv = new InvoiceMainDatas(SalesWindowType.Trading);
        inv.Data.Add(new InvoiceData { uid = "3001", Name = name, Code = "E1", qty = 2, price = price });
        inv.inputchenge();
        var closed = new CancellationTokenSource();
        // EstimateSave is not awaited, so saving carries on after it returns. Cancelling the token
        // is the signal that closes the dialog, which is why it is checked here, before the wait
        // on InvoiceSaveSuccess.
        new UC_EstimateSaveVM(inv, closed).EstimateSave(false); // SaveBtn
        Assert.True(closed.IsCancellationRequested);
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
        return inv;
    }

    [Fact]
    public async Task Estimate_takes_the_estimate_series_and_books_no_money_or_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "estimate", "moredetails", "acctransaction", "batches", "jobcard", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The counter row is replaced with known values: the estimate series at 70 and the sales
        // series at 5, so a later change to either one shows up.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`,`invoiceno`) VALUES ('', 70, 5);");

        var inv = await SaveEstimate("Tile 60x60", 45);

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        Assert.Equal(BillMode.Estimate, inv.BillMode);
        // Only the estimate counter moves, from 70 to 71, and the sales counter stays at 5. The
        // saved invoice number is 71 with the configured prefix and suffix applied.
        Assert.Equal("71|5", await VmDb.Str("SELECT CONCAT(`invoicenoEstimate`, '|', `invoiceno`) FROM `invoiceno` WHERE `global_pref` = '';"));
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoEstimate, "71"), inv.InvoiceNo);
        // GTotal is qty 2 times price 45, which is 90. Adding 0 prints the number without trailing
        // decimals so the string can be compared exactly.
        Assert.Equal("Estimate|Tile 60x60|2|90", await VmDb.Str(
            "SELECT CONCAT(`invoicetype`, '|', `Item`, '|', `Qty`, '|', `GTotal`+0) FROM `estimate` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
        // An estimate is only a quote: nothing goes to the books or the stock.
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `acctransaction` WHERE `Reference` = @no;", ("@no", inv.InvoiceNo)));
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `stock_available` WHERE `uid` = '3001';"));
    }

    [Fact]
    public async Task Pipeline_lists_estimates_refuses_to_delete_a_converted_one_and_drops_a_deleted_one()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "estimate", "moredetails", "acctransaction", "batches", "jobcard", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`) VALUES ('', 200);");
        var open = await SaveEstimate("Paint 4L", 30);
        var done = await SaveEstimate("Brush", 5);
        // Writing 'Converted' directly into the row reproduces the state a conversion leaves
        // behind, without running the conversion itself.
        await PelbeVanDb.MySQLWorkAsync("UPDATE `estimate` SET `invoicetype` = 'Converted' WHERE `InvoiceNo` = @no;", new Dictionary<string, object?> { ["@no"] = done.InvoiceNo });

        var vm = new SalesPiplineVM();
        await vm.LoadPipline("estimate", "Estimate"); // SearchEstimate_Btn
        var rows = vm.EstimateMainList.ToList();
        // Open estimates first, converted ones sink to the bottom; each carries its total.
        Assert.Equal(open.InvoiceNo, rows[^2].BillNo);
        Assert.Equal(60, rows[^2].Total);
        Assert.Equal(done.InvoiceNo, rows[^1].BillNo);

        vm.SelectedEstimate = rows[^1];
        // The delete command is invoked by name on the view-model. For a converted estimate it
        // must show the refusal and leave BillStatus unchanged.
        await VmDb.Run(vm, "DeleteEstimate"); // DeleteEstimate_Btn
        Assert.Contains("Can't Delete !! Selected estimate is Converted.", screen.Said);
        Assert.NotEqual("Disable", await VmDb.Str("SELECT `BillStatus` FROM `estimate` WHERE `InvoiceNo` = @no;", ("@no", done.InvoiceNo)));

        vm.SelectedEstimate = vm.EstimateMainList.First(x => x.BillNo == open.InvoiceNo);
        await VmDb.Run(vm, "DeleteEstimate");
        // An open estimate is not removed from the table. Its BillStatus becomes 'Disable' and it
        // disappears from the view-model's list.
        Assert.Equal("Disable", await VmDb.Str("SELECT `BillStatus` FROM `estimate` WHERE `InvoiceNo` = @no;", ("@no", open.InvoiceNo)));
        Assert.DoesNotContain(vm.EstimateMainList, x => x.BillNo == open.InvoiceNo);
    }
}
