/*
 * Sends a KOT of 2 Vada at 15 for table T7, then reopens it on a fresh screen as the table chooser
 * would. It then runs Payment and Settle. The check is that one paid cash sale row holds the order
 * and the kitchen display no longer lists it.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Sales;

namespace Security.Tests.Restaurant;

/// <summary>Paying a restaurant (KOT) order on the restaurant screen.</summary>
[Collection("db")]
public class RestaurantSettleTests
{
    public RestaurantSettleTests(DbFixture db) { }

    [Fact]
    public async Task A_settled_table_order_becomes_a_paid_sale_and_leaves_the_kitchen_display()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "orders", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        // INSERT IGNORE keeps an existing invoiceno row.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        var kot = new InvoiceMainDatas(SalesWindowType.RestaurantPOS);
        kot.Orderx.Flr = "1";
        kot.Orderx.BookingTables = new List<string> { "T7" };
        kot.Data.Add(new InvoiceData { uid = "5003", Name = "Vada", Code = "V1", qty = 2, price = 15 });
        kot.inputchenge();
        await VmDb.Run(kot, "RestSaveKotClick"); // KOT
        Assert.True(kot.InvoiceSaveSuccess, screen.ToString());
        string orderNo = kot.InvoiceNo;

        // The table chooser reopens the running order at its table, then Payment and Settle.
        var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS);
        // OnRestActiveSeatSelected is non-public and returns a Task, so it is invoked by
        // reflection, cast and awaited.
        await (Task)inv.GetType().GetMethod("OnRestActiveSeatSelected", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(inv, new object[] { new SingleTable { TableId = "T7" }, orderNo })!;
        // 2 × 15 = 30 is the rounded total loaded from the running order.
        Assert.Equal(30, inv.totalSumRound);
        // Cleared so the wait below sees only this settle's save.
        inv.InvoiceSaveSuccess = false;
        // Payment is left running unawaited while Settle is invoked.
        _ = VmDb.Run(inv, "RestPaymentClick");
        inv.GetType().GetMethod("RestSaveClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(inv, new object?[] { null });
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess && !inv.IsSaving));

        // The single sale row must be PosBill, paid in cash with payment 30, for 2 Vada.
        Assert.Equal("PosBill|paid|Cash|30|Vada|2", await VmDb.Str(
            "SELECT CONCAT(`invoicetype`, '|', `BillStatus`, '|', `ccc`, '|', `payment`, '|', `Item`, '|', ROUND(`Qty`)) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
        using var kds = new KdsVM();
        await kds.LoadAsync();
        // The settled order must be gone from the kitchen display.
        Assert.DoesNotContain(kds.Orders, o => o.InvoiceNo == orderNo);
    }
}
