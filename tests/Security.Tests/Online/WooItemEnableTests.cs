/*
 * Checks, for both EnableOnlineItem and PelbevanWooItemEnableDisable, that enabling a WOO item
 * publishes its draft product in the shop and clears the item's v column. Each run points the
 * shared Woo settings at a new shop address, adds a draft product there, inserts a matching items
 * row marked diswoo, calls the chosen method on a hand-built row, then restores the settings.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

[Collection("db")]
public class WooItemEnableTests
{
    public WooItemEnableTests(DbFixture db) { }

    /// <summary>
    /// Enable on a row, WOO store: the draft product is published and the local item loses its disabled mark,
    /// as enabling on the other stores clears it.
    /// </summary>
    [Theory]
    [InlineData(nameof(PelbeVanOnlineItemHelper.EnableOnlineItem))]
    [InlineData(nameof(PelbeVanOnlineItemHelper.PelbevanWooItemEnableDisable))]
    public async Task Enabling_an_item_in_the_woo_shop_clears_its_disabled_mark(string enable)
    {
        VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        var woo = SettingsModel._PelbevanSet.ecom.woocom;
        // The settings are shared by every test, so the old server, key and secret are kept here
        // and put back in finally.
        var was = (woo.WooServer, woo.Wookey, woo.Woosecret);
        try
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = ("http://127.0.0.1/shop-" + Guid.NewGuid().ToString("N")[..8], "ck", "cs");
            var shop = new WCObject(new RestAPI(woo.WooServer, woo.Wookey, woo.Woosecret));
            string uid = "N" + Guid.NewGuid().ToString("N")[..8];
            // The product starts as a draft so that publishing shows as a change of its status.
            var p = await shop.Product.Add(new Product { name = "Mint tea", sku = uid, regular_price = 80, status = "draft" });
            Assert.True(await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`,`v`) VALUES (@u,'Mint tea',80,0,'',NOW(),@m,'','diswoo');",
                new Dictionary<string, object?> { ["@u"] = uid, ["@m"] = "{\"ecom\":{\"Woo\":{\"id\":\"" + p.id + "\"}}}" }), PelbeVanDb.LastError);

            var model = new AllMainOnlineModel();
            model.searchdetails.onlinestore = "WOO";
            // The row carries only the UID and the Woo id, so the method has to work from these
            // two without a search loading the grid first.
            var row = new PelbevanItems { UID = uid, wooid = p.id.ToString() };
            await (enable == nameof(PelbeVanOnlineItemHelper.EnableOnlineItem)
                ? PelbeVanOnlineItemHelper.EnableOnlineItem(model, row)
                : PelbeVanOnlineItemHelper.PelbevanWooItemEnableDisable(model, row));

            Assert.Equal(("publish", ""), (Assert.Single(await shop.Product.GetAll()).status,
                                           await VmDb.Str("SELECT `v` FROM `items` WHERE `UID` = @u;", ("@u", uid))));
        }
        finally
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = was;
        }
    }
}
