/*
 * Two restaurant tests share two helpers. Kot prepares the tables, seeds the invoice counters and
 * sends a one-line KOT for a table. Settle runs Payment and then Settle, and waits for the save.
 * The first test adds a sale row and a return row under the KOT's number, reopens the order from
 * the order list and settles it. The second sends a second KOT from the same screen, checks the
 * kitchen display, then settles.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.Restaurant;

/// <summary>Settling a running order opened again, and one just sent as a KOT.</summary>
[Collection("db")]
public class RestaurantReopenSettleTests
{
    public RestaurantReopenSettleTests(DbFixture db) { }

    private static async Task<InvoiceMainDatas> Kot(string table)
    {
        await VmDb.Tables("invoiceno", "orders", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "";
        // A plain INSERT that sets the order counter to 2 and the invoice counter to 40.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`invoicenoOrder`,`invoiceno`) VALUES ('', 2, 40);");
        var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS);
        inv.Orderx.Flr = "1";
        inv.Orderx.BookingTables = new List<string> { table };
        inv.Data.Add(new InvoiceData { uid = "5005", Name = "Poori", Code = "P1", qty = 2, price = 20 });
        // Called after the line is added, as an input change on the screen would be.
        inv.inputchenge();
        await VmDb.Run(inv, "RestSaveKotClick"); // KOT
        return inv;
    }

    private static async Task Settle(InvoiceMainDatas inv)
    {
        // Cleared first, so the wait below can only succeed on this settle's save.
        inv.InvoiceSaveSuccess = false;
        // Payment is started without being awaited. Settle is then invoked by reflection because
        // RestSaveClick is non-public.
        _ = VmDb.Run(inv, "RestPaymentClick"); // Payment
        inv.GetType().GetMethod("RestSaveClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(inv, new object?[] { null }); // Settle
        // Waits for success and for IsSaving to drop, so the queries that follow read the saved
        // rows.
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess && !inv.IsSaving));
    }

    [Fact]
    public async Task Settling_a_reopened_order_leaves_the_sale_and_return_of_its_number()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        string no = (await Kot("T8")).InvoiceNo;
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`moredetails`) VALUES " +
            "('1001','Blue pen',1,100,100,CURDATE(),@no,3,'PosBill',990001,'{}'), ('1002','Lamp',-1,20,-20,CURDATE(),@no,3,'Return',990002,'{}'); " +
            "INSERT INTO `moredetails` (`MoreDetails`,`Table`,`RefNo`,`mode`) VALUES ('{}','sales_items',@no,'PosBill');",
            new Dictionary<string, object?> { ["@no"] = no });

        // Fills _curOrders.curData, the list the Open button picks the order from.
        await SalesModelStatic._curOrders.LoadOrderList(); // Orders
        var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS);
        inv.SingleOrderBtn.Execute(SalesModelStatic._curOrders.curData.Single(o => o.InvoiceNo == no)); // Open
        // BillForamtVis turning true is the signal that the reopened order has loaded.
        await VmDb.Until(() => Task.FromResult(inv.UI.BillForamtVis));
        await Settle(inv);

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // After settling, the number must hold exactly the seeded sale of 100 and return of -20,
        // plus one moredetails row.
        Assert.Equal("PosBill|100;Return|-20;1", await VmDb.Str(
            "SELECT CONCAT(GROUP_CONCAT(CONCAT(`invoicetype`, '|', ROUND(`GTotal`)) ORDER BY `invoicetype` SEPARATOR ';'), ';', (SELECT COUNT(*) FROM `moredetails` WHERE `Table` = 'sales_items' AND `RefNo` = @no)) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", no)));
    }

    [Fact]
    public async Task KOTs_then_Settle_on_the_same_screen_keep_one_order_and_leave_none_open()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        var inv = await Kot("T9");
        // The order number is kept before settling, for the orders and kitchen display checks.
        string no = inv.InvoiceNo;
        inv.Data.Add(new InvoiceData { uid = "5006", Name = "Tea", Code = "T1", qty = 1, price = 10 });
        inv.inputchenge();
        await VmDb.Run(inv, "RestSaveKotClick"); // KOT for the added line
        using var kds = new KdsVM();
        await kds.LoadAsync();
        // One kitchen order with two lines: Poori from the first KOT and Tea from the second.
        Assert.Equal(2, Assert.Single(kds.Orders, o => o.InvoiceNo == no).Lines.Count);
        await Settle(inv);

        Assert.Equal("2|PosBill|paid", await VmDb.Str(
            "SELECT CONCAT(COUNT(*), '|', MIN(`invoicetype`), '|', MIN(`BillStatus`)) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
        // No orders row may remain for the settled number.
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `orders` WHERE `InvoiceNo` = @no;", ("@no", no)));
        await kds.LoadAsync();
        Assert.DoesNotContain(kds.Orders, o => o.InvoiceNo == no);
    }
}
