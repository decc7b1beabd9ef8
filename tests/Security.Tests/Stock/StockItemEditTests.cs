/*
 * Three database tests on item and stock saves. The first loads a seeded item with Qty 7, sets its
 * selling price to 12, runs the bulk edit save and reads back quantity, price and price with tax.
 * The second seeds one transfer row of 3 and reads a purchase line's PurchaseStock as its location
 * changes. The third saves two goods receipts for one uid and sums their stored quantities.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using static ZendeRix.Models.InvetoryModel;

namespace Security.Tests.StockItemEdit;

/// <summary>Item bulk edit, the purchase line's stock by location, and the goods receipt save guard.</summary>
[Collection("db")]
public class StockItemEditTests
{
    public StockItemEditTests(DbFixture db) { }

    [Fact]
    public async Task Bulk_edited_item_saved_keeps_its_stored_quantity_and_price_with_tax()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items");
        string uid = "B" + Guid.NewGuid().ToString("N")[..6];
        var p = new Dictionary<string, object?> { ["@u"] = uid };
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`Qty`,`Description`,`dated`,`moredetails`) VALUES (@u, CONCAT('Soap ', @u), 'NOS', '7', '', NOW(), '{}');", p);
        await PelbeVanItemHelper.LoadItems();
        var item = ItemsModel._itemList.ItemList.Single(x => x.UID == uid);
        item.SellingPrice = 12;

        new BulkItemEditVM().SaveBulkItem(item);

        // Qty comes from the insert untouched. The insert sets no tax column, and the expected
        // price with tax equals the price, 12.
        Assert.Equal("7|12|12", await PelbeVanDb.MySQLStringAsync("SELECT CONCAT(`Qty`, '|', `SellingPrice`, '|', `SellingPriceWtax`) FROM `items` WHERE `UID` = @u;", p));
    }

    [Fact]
    public async Task Purchase_line_moved_from_one_location_to_another_shows_the_new_locations_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("goodsreceipt", "inventory", "itemvariant", "lpo", "orders", "preproduction", "sales_items", "stocktransfer");
        string uid = "T" + Guid.NewGuid().ToString("N")[..6];
        // 3 moved out of location 1 into location 7.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`transferdate`,`inout`,`transferid`,`moredetails`) " +
            "VALUES (@u, 'Rice', 3, '7', CURDATE(), 'Out', @u, '{\"LocId\":\"1\"}');", new Dictionary<string, object?> { ["@u"] = uid });
        var line = new InventoryData();
        line.AssignTempSelectedItemSilent(new ItemsModel.ItemsMain { UID = uid, Name = "Rice" });

        // Location 1 is the row's LocId, the side the 3 left, so the line shows -3. Location 7 is
        // loc_id, the side they reached, so it shows 3.
        line.InvDataMore.LocationId = "1";
        await PelbeVanInventoryHelper.OnItemBatchLocChanged(line);
        Assert.Equal(-3, line.PurchaseStock);
        line.InvDataMore.LocationId = "7";
        await PelbeVanInventoryHelper.OnItemBatchLocChanged(line);
        Assert.Equal(3, line.PurchaseStock);
    }

    [Fact]
    public async Task Goods_receipt_saved_twice_stores_both()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "goodsreceipt", "moredetails", "stock_available", "userlog", "lpo");
        // INSERT IGNORE adds the counters row but skips, without error, a row that collides on a
        // unique key.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string uid = "R" + Guid.NewGuid().ToString("N")[..6];
        // Each call builds a new one-line receipt dated today, so the two saves share no list
        // object.
        InvetoryList Receipt(double qty)
        {
            var grn = new InvetoryList { Date = DateTime.Today };
            grn.Data.Add(new InvetoryItem { uid = uid, NewItemname = "Oil", UpdatedQty = qty });
            return grn;
        }

        Assert.True(await PelbeVanInventoryHelper.SaveGoodsRecieptAsync(Receipt(2)), screen.ToString());
        Assert.True(await PelbeVanInventoryHelper.SaveGoodsRecieptAsync(Receipt(5)), screen.ToString());
        // 2 + 5 = 7: both rows are stored, and their sum is read back as the string 7.
        Assert.Equal("7", await PelbeVanDb.MySQLStringAsync("SELECT SUM(`Qty`) FROM `goodsreceipt` WHERE `uid` = @u;", new Dictionary<string, object?> { ["@u"] = uid }));
    }
}
