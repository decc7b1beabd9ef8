/*
 * Tests of stock figures built by LargeQueryModel, each seeding its own rows under a new item UID
 * so per-UID sums see no other test's rows. The detailed stock load fills each item's
 * TempStockView history in the static ItemsModel item list, where opening stock is summed.
 * ReloadStockAvailable rebuilds the stock_available table, and LoadTrialBalanceData fills the
 * stock closing and inter-outlet transfer lists. Two tests replace the static location list, and
 * one also the branch scope. Both are put back in finally, since other tests read the same static
 * state.
 */
using System.Collections.ObjectModel;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace Security.Tests.Accounts;

/// <summary>Stock in the books: the item stock ledger, the live stock table and the trial balance's stock value, on a new database.</summary>
[Collection("db")]
public class StockValueReportsTests : IClassFixture<NewBooks>
{
    private readonly VmDb.NoScreen _screen = VmDb.Screen();

    private static Task Sql(string sql, string uid) => PelbeVanDb.MySQLWorkAsync(sql, new Dictionary<string, object?> { ["@u"] = uid });

    [Fact]
    public async Task Ingredient_used_in_a_production_before_the_period_lowers_its_opening_stock()
    {
        string flour = "F" + Guid.NewGuid().ToString("N")[..6];
        // 3 loaves made last week, 2 of flour each.
        await Sql("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`moredetails`) VALUES (@u, CONCAT('Flour ', @u), 'KG', 1, 1, 1, '{}'); " +
            "INSERT INTO `preproduction` (`date`,`production_id`,`ItemIDPre`,`ItemNamePre`,`QuantityPre`,`moredetails`) VALUES (DATE_SUB(CURDATE(), INTERVAL 7 DAY), 'PR1', 'LOAF', 'Loaf', '3', JSON_OBJECT('prePrd', JSON_ARRAY(JSON_OBJECT('uid', @u, 'qty', 2))));", flour);

        // A period starting yesterday puts last week's production before it, so it falls into the
        // opening.
        await new LargeQueryModel().LoadDetailedStock(DateTime.Today.AddDays(-1), DateTime.Today, "", flour); // Item stock, from yesterday
        // 3 loaves × 2 of flour = 6 used, with nothing else on the item, so the opening is -6.
        Assert.Equal(-6, ItemsModel._itemList.ItemList.Single(x => x.uidx == flour).TempStockView.history.Sum(x => x.StockOpening));
    }

    [Fact]
    public async Task Stock_received_from_an_own_location_before_the_period_raises_its_opening_stock()
    {
        string jar = "J" + Guid.NewGuid().ToString("N")[..6];
        // 4 jars received last week from the company's store 77.
        await Sql("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`moredetails`) VALUES (@u, CONCAT('Jar ', @u), 'NOS', 1, 1, 1, '{}'); " +
            "INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`location`,`transferdate`,`inout`,`status`,`transferid`,`moredetails`) VALUES (@u, 'Jar', 4, '77', 'Store', DATE_SUB(CURDATE(), INTERVAL 7 DAY), 'In', '', CONCAT('T', @u), '{}');", jar);
        var locations = PelbevanPref._locationList.locations;
        // Store 77 is made the only own location for the load; the previous list is put back in
        // finally.
        PelbevanPref._locationList.locations = new ObservableCollection<ItemsModel.LocationModel> { new() { Id = "77" } };
        try
        {
            await new LargeQueryModel().LoadDetailedStock(DateTime.Today.AddDays(-1), DateTime.Today, "", jar); // Item stock, from yesterday
        }
        finally { PelbevanPref._locationList.locations = locations; }
        // 4 jars received before yesterday give an opening of 4.
        Assert.Equal(4, ItemsModel._itemList.ItemList.Single(x => x.uidx == jar).TempStockView.history.Sum(x => x.StockOpening));
    }

    [Fact]
    public async Task Rental_return_listing_its_codes_brings_each_code_back_into_hold()
    {
        string tent = "T" + Guid.NewGuid().ToString("N")[..6];
        // A rental return of two tents picked by code (A1, A2).
        await Sql("INSERT INTO `sales_items` (`InvoiceNo`,`invoicetype`,`Date`,`ItemID`,`Item`,`Qty`,`Bundle`,`BillStatus`,`moredetails`) VALUES " +
            "(CONCAT('R', @u), 'Return', CURDATE(), @u, 'Tent', -2, 1, '', '{\"porc\":\"Rental\",\"MultiCode\":true,\"VCodeList\":[\"A1\",\"A2\"]}');", tent);

        // On failure, the screen's text is the message, showing what the reload reported.
        Assert.True(await new LargeQueryModel().ReloadStockAvailable(true), _screen.ToString());
        // A return of -2 listing codes A1 and A2 is expected to put 2 back into hold.
        Assert.Equal("2", await VmDb.Str("SELECT SUM(`stock_in_hold`) + 0 FROM `stock_available` WHERE `uid` = @u;", ("@u", tent)));
    }

    [Fact]
    public async Task Purchase_with_variants_stocked_by_its_goods_receipt_is_counted_once()
    {
        string shirt = "S" + Guid.NewGuid().ToString("N")[..6];
        // 5 shirts (Small 2, Large 3) bought to be stocked by goods receipt, and the receipt of the 5.
        await Sql("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, CONCAT('P', @u), CURDATE(), @u, 'Shirt', 5, 0, 'Purchase', '', '{\"StockByGrn\":true}'); " +
            "INSERT INTO `itemvariant` (`mode`,`refno`,`moredetails`) VALUES ('inventory', @u, JSON_OBJECT('invId', CONCAT('P', @u), 'Variants', JSON_ARRAY(JSON_OBJECT('idx', 1, 'Code', 'S', 'Qty', 2), JSON_OBJECT('idx', 2, 'Code', 'L', 'Qty', 3)))); " +
            "INSERT INTO `goodsreceipt` (`uid`,`Itemname`,`Qty`,`Date`,`moredetails`) VALUES (@u, 'Shirt', 5, CURDATE(), '{\"GrnStockIn\":\"true\"}');", shirt);

        Assert.True(await new LargeQueryModel().ReloadStockAvailable(true), _screen.ToString());
        // Purchase of 5 flagged StockByGrn, variants of 2 + 3, and a receipt of 5: stock in must
        // total 5, not a sum of these.
        Assert.Equal("5", await VmDb.Str("SELECT SUM(`stock_in`) + 0 FROM `stock_available` WHERE `uid` = @u;", ("@u", shirt)));
    }

    [Fact]
    public async Task Sale_of_an_item_made_from_ingredients_keeps_the_items_stock_value()
    {
        string cake = "C" + Guid.NewGuid().ToString("N")[..6];
        // 10 cakes bought for 100, then 2 sold that are made at the counter from 1 egg each.
        await Sql("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`TotalPrice`,`Mode`,`Ref`,`moredetails`) VALUES (1, CONCAT('P', @u), DATE_SUB(CURDATE(), INTERVAL 2 DAY), @u, 'Cake', 10, 0, 100, 'Purchase', '', '{}'); " +
            "INSERT INTO `sales_items` (`InvoiceNo`,`invoicetype`,`Date`,`ItemID`,`Item`,`Qty`,`Bundle`,`GTotal`,`BillStatus`,`moredetails`) VALUES " +
            "(CONCAT('S', @u), 'Bill1', CURDATE(), @u, 'Cake', 2, 1, 60, '', '{\"InStock\":[{\"ingredient_id\":\"EGG\",\"ingredient_qty\":1,\"Cost\":3}]}');", cake);

        var books = new LargeQueryModel();
        Assert.True(await books.LoadTrialBalanceData(DateTime.Today.AddDays(-30), DateTime.Today, false), _screen.ToString());
        // Stock in and buying total come from the purchase alone, 10 and 100. The eggs used by the
        // sale change neither.
        Assert.Equal((10d, 100d), books.TrialBalStockClosing.Where(x => x.UID == cake).Select(x => (x.StockIn, Math.Round(x.BuyingTotal, 2))).Single());
    }

    [Fact]
    public async Task Outlet_trial_balance_counts_a_transfer_sent_from_main_to_its_location()
    {
        string box = "B" + Guid.NewGuid().ToString("N")[..6];
        // INSERT IGNORE leaves an existing outlet 2 row in place instead of failing on its id. The
        // new location's id is read back to tie the transfer to it.
        await Sql("INSERT IGNORE INTO `outlet` (`id`, `code`, `name`, `status`) VALUES (2, 'B2', 'Second', 'active'); " +
            "INSERT INTO `location` (`location`, `moredetails`, `outlet_id`) VALUES (CONCAT('Shop ', @u), '{}', 2);", box);
        string loc = await VmDb.Str("SELECT `id` FROM `location` WHERE `location` = @l;", ("@l", "Shop " + box));
        // Main sends 4 boxes at 5 each to the second outlet's shop.
        await Sql("INSERT INTO `stocktransfer` (`uid`,`itemname`,`quantity`,`loc_id`,`transferdate`,`inout`,`status`,`transferid`,`moredetails`) VALUES " +
            $"(@u, 'Box', 4, '{loc}', CURDATE(), 'Out', '', CONCAT('T', @u), '{{\"LocId\":\"\",\"bp\":5}}');", box);
        var locations = PelbevanPref._locationList.locations;
        // The new shop is made the only listed location, and the branch cache is rebuilt so outlet
        // 2 and its location are known.
        PelbevanPref._locationList.locations = new ObservableCollection<ItemsModel.LocationModel> { new() { Id = loc } };
        PelbeVanBranchScope.Invalidate();
        await PelbeVanBranchScope.EnsureWarmAsync();
        try
        {
            using var outlet2 = PelbeVanBranchScope.PushReport(2, null); // the report's outlet filter
            var books = new LargeQueryModel();
            Assert.True(await books.LoadTrialBalanceData(DateTime.Today.AddDays(-30), DateTime.Today, false), _screen.ToString());
            // 4 × 5 = 20, recorded as received at outlet 2.
            Assert.Equal((20d, true), books.InterOutletTransfers.Select(x => (x.Value, x.Received)).Single());
        }
        finally
        {
            PelbevanPref._locationList.locations = locations;
            await PelbeVanDb.MySQLWorkAsync("UPDATE `outlet` SET `status` = 'inactive' WHERE `id` = 2;");
            PelbeVanBranchScope.Invalidate();
        }
    }
}
