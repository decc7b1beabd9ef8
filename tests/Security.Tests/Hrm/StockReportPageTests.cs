/*
 * Checks that a newly constructed StockReportVM loads its list by itself. An item is inserted and
 * 4 units are received through SaveGoodsReceipt. After the item list is reloaded, the view-model's
 * _result must hold that item with a stock of 4 once IsInitailized turns true.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.InvetoryModel;

namespace Security.Tests.Hrm;

/// <summary>Reports: the stock report page loads its list the first time it is opened.</summary>
[Collection("db")]
public class StockReportPageTests
{
    public StockReportPageTests(DbFixture db) { }

    [Fact]
    public async Task Stock_report_opened_the_first_time_lists_an_item_with_its_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "goodsreceipt", "moredetails", "stock_available", "userlog", "lpo",
            "inventory", "itemvariant", "orders", "preproduction", "sales_items", "stocktransfer");
        // A random UID keeps the item apart from other rows in the shared items table and is the
        // key looked up in _result.
        string uid = "S" + Guid.NewGuid().ToString("N")[..8];
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`moredetails`) VALUES (@u, CONCAT('Tea ', @u), 'NOS', 20, 30, 30, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid });
        var grn = new InvetoryList { Date = DateTime.Today };
        grn.Data.Add(new InvetoryItem { uid = uid, NewItemname = "Tea " + uid, UpdatedQty = 4 });
        Assert.True(await PelbeVanInventoryHelper.SaveGoodsReceipt(grn), screen.ToString());
        await PelbeVanItemHelper.LoadItems();

        // The page's view-model as the shell's map builds it when the page is opened.
        var vm = new StockReportVM();
        // A constructor cannot await, so the loading it starts is polled through IsInitailized.
        await VmDb.Until(() => Task.FromResult(vm.IsInitailized));

        var row = vm._result.FirstOrDefault(x => x.UID == uid);
        Assert.True(row != null, screen.ToString());
        // TempStockAvailableStock must equal the 4 units received.
        Assert.Equal(4, row.TempStockAvailableStock);
    }
}
