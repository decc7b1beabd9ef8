using Security.Tests.Db;
using Security.Tests.VM;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>Online stores, messaging, transport and outlets: one test per mended fault.</summary>
[Collection("db")]
public class WooItemDeleteTests
{
    public WooItemDeleteTests(DbFixture db) { }

    /// <summary>
    /// The online items grid's "Delete online" on a found item's row (UCwooitemGrid -> Onlinedelete), WOO store:
    /// the product leaves the shop and the item loses only its Woo id; what else its details hold stays.
    /// </summary>
    [Fact]
    public async Task Deleting_an_item_from_the_woo_shop_keeps_its_other_details()
    {
        VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        var woo = SettingsModel._PelbevanSet.ecom.woocom;
        var was = (woo.WooServer, woo.Wookey, woo.Woosecret);
        try
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = ("http://127.0.0.1/shop-" + Guid.NewGuid().ToString("N")[..8], "ck", "cs");
            var shop = new WCObject(new RestAPI(woo.WooServer, woo.Wookey, woo.Woosecret));
            string uid = "D" + Guid.NewGuid().ToString("N")[..8];
            var p = await shop.Product.Add(new Product { name = "Oolong tea", sku = uid, regular_price = 150 });
            Assert.True(await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`) VALUES (@u,'Oolong tea',150,0,'',NOW(),@m,'Yes');",
                new Dictionary<string, object?> { ["@u"] = uid, ["@m"] = "{\"ecom\":{\"Woo\":{\"id\":\"" + p.id + "\"},\"Ecwid\":{\"id\":\"E77\"}}}" }), PelbeVanDb.LastError);

            var model = new AllMainOnlineModel();
            model.searchdetails.onlinestore = "WOO";
            model.searchdetails.itemsearch = "oolong";
            model.searchdetails.woouid = uid;
            await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);
            await PelbeVanOnlineItemHelper.Onlinedelete(model, model.ssitemlist.sincalist.Single()); // the row's Delete online

            Assert.Empty(await shop.Product.GetAll());
            Assert.Equal(("", "E77"), (await VmDb.Str("SELECT `moredetails`->>'$.ecom.Woo.id' FROM `items` WHERE `UID` = @u;", ("@u", uid)),
                                       await VmDb.Str("SELECT `moredetails`->>'$.ecom.Ecwid.id' FROM `items` WHERE `UID` = @u;", ("@u", uid))));
        }
        finally
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = was;
        }
    }
}
