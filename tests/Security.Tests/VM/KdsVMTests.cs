/*
 * Checks that a restaurant table order saved with the KOT action shows up on the kitchen display
 * view-model. The test saves a RestaurantPOS invoice on floor 1 at table T4, builds a KdsVM and
 * awaits LoadAsync. It then finds the order by invoice number and checks its mode and its single
 * line.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.VM;

/// <summary>Kitchen display: a table order sent to the kitchen shows on the KDS board (KdsVM).</summary>
[Collection("db")]
public class KdsVMTests
{
    public KdsVMTests(DbFixture db) { }

    [Fact]
    public async Task Open_table_order_is_listed_on_the_kitchen_display_with_its_lines()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "orders", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        // The floor and the booked table are set before the save, making this a table order. Its
        // mode is expected to read 'TabOrder' on the board.
        var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS);
        inv.Orderx.Flr = "1";
        inv.Orderx.BookingTables = new List<string> { "T4" };
        inv.Data.Add(new InvoiceData { uid = "5002", Name = "Idli", Code = "I1", qty = 3, price = 20 });
        inv.inputchenge();
        // The KOT handler is invoked by name with a null argument, and the order is checked as
        // saved before the board is loaded.
        await VmDb.Run(inv, "RestSaveKotClick", null); // the restaurant screen's KOT
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        // KdsVM is disposable, so the using declaration disposes it at the end of the test.
        using var kds = new KdsVM();
        await kds.LoadAsync(); // the board's load (RefreshBtn)

        // Other orders may also be open, so the order is looked up by its invoice number, and
        // SingleOrDefault fails on duplicates.
        var order = kds.Orders.SingleOrDefault(o => o.InvoiceNo == inv.InvoiceNo);
        Assert.True(order != null, screen.ToString());
        Assert.Equal("TabOrder", order!.Mode);
        Assert.Equal(("Idli", 3d), (order.Lines.Single().Item, order.Lines.Single().Qty));
    }
}
