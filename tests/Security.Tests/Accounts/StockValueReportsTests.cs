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

        await new LargeQueryModel().LoadDetailedStock(DateTime.Today.AddDays(-1), DateTime.Today, "", flour); // Item stock, from yesterday
        Assert.Equal(-6, ItemsModel._itemList.ItemList.Single(x => x.uidx == flour).TempStockView.history.Sum(x => x.StockOpening));
    }

    [Fact]
    public async Task Rental_return_listing_its_codes_brings_each_code_back_into_hold()
    {
        string tent = "T" + Guid.NewGuid().ToString("N")[..6];
        // A rental return of two tents picked by code (A1, A2).
        await Sql("INSERT INTO `sales_items` (`InvoiceNo`,`invoicetype`,`Date`,`ItemID`,`Item`,`Qty`,`Bundle`,`BillStatus`,`moredetails`) VALUES " +
            "(CONCAT('R', @u), 'Return', CURDATE(), @u, 'Tent', -2, 1, '', '{\"porc\":\"Rental\",\"MultiCode\":true,\"VCodeList\":[\"A1\",\"A2\"]}');", tent);

        Assert.True(await new LargeQueryModel().ReloadStockAvailable(true), _screen.ToString());
        Assert.Equal("2", await VmDb.Str("SELECT SUM(`stock_in_hold`) + 0 FROM `stock_available` WHERE `uid` = @u;", ("@u", tent)));
    }
}
