/*
 * Two database tests on stock figures. The first switches the thread to a culture that writes 1,5
 * and hands a 1.5 stock-out change to UpdateStockAvailable. It restores the culture in a finally
 * block, then reads the stored pair back as text. The second seeds 10 bought and 3 sold for
 * variant 2 of one item, loads items and adds that variant's library entry by hand. It then
 * refreshes stock and expects 7. Each test tags its rows with a fresh uid so shared tables don't
 * mix runs.
 */
using System.Globalization;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;

namespace Security.Tests.StockDelta;

/// <summary>The live stock table takes each saved bill's stock change as it is.</summary>
[Collection("db")]
public class StockDeltaTests
{
    /// <summary>
    /// xUnit hands in the DbFixture for the "db" collection; the body keeps nothing from it.
    /// </summary>
    public StockDeltaTests(DbFixture db) { }

    [Fact]
    public async Task Fractional_stock_change_on_a_comma_decimal_pc_is_stored_as_it_is()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("stock_available");
        // K plus six hex characters of a new GUID gives a key that no other row in the shared
        // table carries.
        string uid = "K" + Guid.NewGuid().ToString("N")[..6];
        // Both cultures are kept so the finally block can put them back even when the update
        // throws.
        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("de-DE"); // a PC that writes 1,5
        try
        {
            // 1.5 kg sold: the bill's save hands the change to the live stock table
            await PelbeVanItemHelper.UpdateStockAvailable(new List<StockAvailableModel>
            {
                new() { UID = uid, Loc_id = "", Variant_id = "", Batch_id = "", Stock_in = 0, Stock_out = 1.5 },
            });
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
        }

        // The screen's messages are the failure text, so a failed read shows what the save
        // reported.
        Assert.True("0|1.5" == await VmDb.Str("SELECT CONCAT(`stock_in` + 0, '|', `stock_out` + 0) FROM `stock_available` WHERE `uid` = @u;", ("@u", uid)), screen.ToString());
    }

    [Fact]
    public async Task Variant_entry_shows_the_stock_of_all_its_stock_rows_added()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "location", "items", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "goodsreceipt", "sales_items", "orders", "stocktransfer", "preproduction", "lpo", "category", "maincat", "pelbevan_pref");
        string uid = "V" + Guid.NewGuid().ToString("N")[..6];
        // Red (variant 2, one code for all variants): 10 bought, 3 sold under its code R.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`moredetails`) VALUES (@u, CONCAT('Shirt ', @u), 'NOS', '{}'); " +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, CONCAT('P', @u), NOW(), @u, 'Shirt', 10, 0, 'Purchase', '', '{\"VIdx\": 2}'); " +
            "INSERT INTO `sales_items` (`InvoiceNo`,`Date`,`ItemID`,`Qty`,`Bundle`,`BillStatus`,`invoicetype`,`moredetails`) VALUES (CONCAT('S', @u), NOW(), @u, 3, 1, '', 'Sales', '{\"VIdx\": \"2\", \"VCode\": \"R\", \"MultiCode\": true}');",
            new Dictionary<string, object?> { ["@u"] = uid });
        await PelbeVanItemHelper.LoadItems();
        // VIdx 2 and VCode R match the purchase's and the sale's moredetails; the sale stores the
        // index as the string "2".
        var red = new ItemsModel.ItemsSearchLibrary { UID = uid, Name = "Shirt", IsVariant = true, Variant = new ItemsModel.ItemMoreVariant { VIdx = 2, VName = "Red", VCode = "R", SingleCode = true } };
        ItemsModel._itemList.ItemSearchList.Add(red); // its entry in the item library

        await PelbeVanItemHelper.RefreshItemStock();

        // 10 bought minus 3 sold gives 7.
        Assert.True(red.Stock == 7, screen + " stock " + red.Stock);
    }
}
