/*
 * Runs the Credit Note flow, a return with no bill behind it. An item goes through the same
 * helpers the page's item box uses, with quantity 2, and is then saved. The test checks that the
 * saved return line carries the item with a negative quantity. The return prefix and its numbering
 * row are seeded first, so the saved number is known.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Sales;

/// <summary>The Credit Note page (MW_SalesReturn over a SalesReturnNoRef bill): a return with no bill.</summary>
[Collection("db")]
public class StandaloneReturnTests
{
    /// <summary>
    /// The fixture is taken only so xUnit hands over the shared fixture of the "db" collection.
    /// </summary>
    public StandaloneReturnTests(DbFixture db) { }

    [Fact]
    public async Task An_item_taken_in_by_the_return_pages_item_box_is_saved_as_returned()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "R7";
        // The prefix's row is deleted before the insert, so a rerun leaves one ReturnNo row for
        // R7.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='R7'; INSERT INTO `invoiceno` (`global_pref`,`ReturnNo`) VALUES ('R7', 700);");

        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturnNoRef);
        ret.PrepareSalesReturnWindow(); // the page's DataContext
        // The item box (UC_Trade_ItemSearch.AddAsync) with 2 in its quantity box.
        ret._InvoiceData.qty = 2;
        // The quantity is set on the working line before the item is converted into it, as the
        // item box's quantity field would be.
        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(ret, false, new ItemsMain { UID = "7701", Name = "Desk lamp", code = "DL7", SellingPrice = 40 });
        // This moves the working line into the bill's list, which the save then writes.
        await PelbeVanInvoiceHelper.InvoiceDataToList(ret);
        await VmDb.Run(ret, "SaveReturnAsync", false); // ReturnSaveBtn

        Assert.True(ret.InvoiceSaveSuccess, screen.ToString());
        // A return line is stored with a negative quantity, so 2 taken in reads -2.
        Assert.Equal("Desk lamp|-2", await VmDb.Str(
            "SELECT CONCAT(`Item`, '|', `Qty`+0) FROM `sales_items` WHERE `InvoiceNo` = @no AND `invoicetype` = 'Return';", ("@no", ret.InvoiceNo)));
    }
}
