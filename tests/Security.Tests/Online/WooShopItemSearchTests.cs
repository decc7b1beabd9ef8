using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>
/// The online items screen (vmWooItems) with the WOO store and a name typed in its
/// search box loads the shop's products through PelbeVanOnlineItemHelper.WooItemListCheck and
/// lists those whose name holds the typed text (the shop is the in-process WooCommerce stand-in).
/// </summary>
public class WooShopItemSearchTests
{
    [Fact]
    public async Task A_typed_name_lists_the_matching_shop_item()
    {
        var woo = SettingsModel._PelbevanSet.ecom.woocom;
        var was = (woo.WooServer, woo.Wookey, woo.Woosecret);
        try
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = ("http://127.0.0.1/shop-" + Guid.NewGuid().ToString("N")[..8], "ck", "cs");
            var shop = new WCObject(new RestAPI(woo.WooServer, woo.Wookey, woo.Woosecret));
            await shop.Product.Add(new Product { name = "Green Tea 250g", regular_price = 105, stock_quantity = 9 });
            await shop.Product.Add(new Product { name = "Black coffee", regular_price = 80 });

            var model = new AllMainOnlineModel();
            model.searchdetails.onlinestore = "WOO";
            model.searchdetails.onlineitemsearch = "green tea";
            await PelbeVanOnlineItemHelper.WooItemListCheck(model, false, true, false);

            var row = Assert.Single(model.mainitem.FilterOnlineItem);
            Assert.Equal(("Green Tea 250g", 105.0, 9.0), (row.itemname, row.price, row.Stock));
        }
        finally
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = was;
        }
    }
}
