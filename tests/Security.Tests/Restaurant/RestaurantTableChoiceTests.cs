/*
 * Runs a restaurant POS invoice through the table-order flow against the test database. It seeds
 * one floor, selects it, and runs the private click handlers by name in the screen's order. It
 * then picks table T3 on the chooser, waits for the booking and invoice number, adds one line and
 * saves the KOT. Finally it reads the active tables back and checks that T3 holds exactly this
 * invoice.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;

namespace Security.Tests.Restaurant;

/// <summary>A table order takes the table chosen on the desk's table chooser.</summary>
[Collection("db")]
public class RestaurantTableChoiceTests
{
    public RestaurantTableChoiceTests(DbFixture db) { }

    [Fact]
    public async Task A_table_picked_on_the_chooser_carries_the_KOT_order_to_that_table()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "orders", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available");
        // The counter prefix set here is the key of the numbering row inserted next, and INSERT
        // IGNORE leaves any row already present in place.
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        PelbevanPref._FloorList.Data.Clear();
        // The test relies on TableNo 3 giving the floor a table with id T3, because the Single
        // lookup below throws unless exactly one table matches.
        PelbevanPref._FloorList.AddData(new SingleFloor { Id = 1, FloorName = "Ground", TableNo = 3 });
        var floor = PelbevanPref._FloorList.Data[0];
        PelbevanPref._FloorList.SelectedFloor = floor;

        var inv = new InvoiceMainDatas(SalesWindowType.RestaurantPOS);
        // The order type is chosen before the tables panel opens, just as on the desk, and
        // ShowTable then confirms the chooser is showing.
        _ = VmDb.Run(inv, "RestOrderTypeBtnClick", "Table Order"); // Table Order
        _ = VmDb.Run(inv, "RestTablesClick"); // Tables on the restaurant row
        Assert.True(inv.UI.ShowTable);
        var t3 = floor.TableList.Single(t => t.TableId == "T3");
        inv.RestSeatSelected.Execute(t3); // the chooser's table button
        // Choosing a table is not awaitable, so the test polls until T3 is on the order's bookings
        // and a number has been drawn, since the save and the final check both need the number.
        await VmDb.Until(() => Task.FromResult(inv.Orderx.BookingTables.Contains("T3") && !string.IsNullOrEmpty(inv.InvoiceNo)));
        inv.Data.Add(new InvoiceData { uid = "5004", Name = "Uttapam", Code = "U1", qty = 1, price = 50 });
        inv.inputchenge();
        await VmDb.Run(inv, "RestSaveKotClick");
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        // The tables are read back from the saved state rather than taken from the in-memory
        // booking, so the check covers what the KOT save stored.
        await PelbeVanInvoiceHelper.ActiveTables();
        // OrderNo is compared as a whole sequence, so T3 must hold this one invoice and nothing
        // else.
        Assert.Equal(new[] { inv.InvoiceNo }, floor.TableList.Single(t => t.TableId == "T3").OrderNo);
    }
}
