using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>
/// The online items grid (UCwooitemGrid / ordereditem) searches a local item for a store through
/// PelbeVanOnlineItemHelper.LoadWooItemSearch, which lists it in the store's form: the store's product id,
/// the price with tax, and the local stock. No store is called for WooCommerce.
/// </summary>
[Collection("db")]
public class WooItemSearchTests
{
    [Fact]
    public async Task Searched_item_is_listed_with_its_woo_id_taxed_price_and_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        string uid = "W" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`MRP`,`Description`,`dated`,`moredetails`) VALUES " +
            "(@u,'Green tea',100,5,120,'',NOW(),'{\"ecom\":{\"Woo\":{\"id\":\"321\"}}}'), (@o,'Black tea',50,5,60,'',NOW(),'{}');" +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`,`stock_out`) VALUES (@u,'','','',12,2);",
            new Dictionary<string, object?> { ["@u"] = uid, ["@o"] = uid + "x" }), PelbeVanDb.LastError);

        var model = new AllMainOnlineModel();
        model.searchdetails.onlinestore = "WOO";
        model.searchdetails.itemsearch = "Green tea";
        model.searchdetails.woouid = uid;
        await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);

        var row = Assert.Single(model.ssitemlist.sincalist);
        Assert.Equal((uid, "Green tea", "321", 105.0, 120.0, 10.0), (row.UID, row.Name, row.wooid, row.SellingPrice, row.MRP, row.Stock));

        // No store chosen: nothing is listed and the screen asks for one.
        model.searchdetails.onlinestore = "";
        await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);
        Assert.Empty(model.ssitemlist.sincalist);
        Assert.Contains("Please SELECT a Store", screen.Said);
    }
}
