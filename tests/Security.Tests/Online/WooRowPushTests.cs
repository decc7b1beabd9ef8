/*
 * Pushes two local items to a WooCommerce shop through the online items grid and checks the
 * result. For each item the test searches by UID and then calls OnlineSync on the single listed
 * row. It then reads the shop's products back with a WooCommerceNET client and checks them by SKU
 * and name, along with the product id stored in each item's moredetails JSON. The shared
 * WooCommerce settings are pointed at a fresh shop address for the run and put back afterwards.
 * Picture-file calls go to a no-op service.
 */
using System.Collections.ObjectModel;
using Security.Tests.VM;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>
/// The online items grid's Sync on a found item's row (UCwooitemGrid -> OnlineSync) pushes the
/// item to the WooCommerce shop (the in-process stand-in) and writes the shop's product id back on the
/// item; an item whose price changed since (verify "Update") goes through the update path.
/// </summary>
[Collection("db")]
public class WooRowPushTests
{
    /// <summary>The desktop's picture-file hand-offs; these items have no picture files.</summary>
    private sealed class NoPictureFiles : IPelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Returns an empty string for every UID, matching items that have no picture file.
        /// </summary>
        public string GetBase64ForUID(string uid) => "";
        public ObservableCollection<string> picturesounlinesave(string uid, bool tendimg = false) => new();
        public void PersistListTemplate(string uid, bool isTemplate) { }
        public void PersistList(string uid, bool online) { }
        public void SaveImgDetails(string imagedetails, string uid) { }
        public void PersistListOnline(string imagedetails, string uid) { }
        public string ArticleUpdateCheck(string uid) => "";
        /// <summary>
        /// Returns -1 for every call; nothing in this test reads the value.
        /// </summary>
        public Task<int> PostValtero(string uid, string updatestatus) => Task.FromResult(-1);
        public void oNlinepictures(object picture, string fileName, string filePath) { }
    }

    [Fact]
    public async Task Two_found_items_pushed_from_their_rows_are_in_the_shop_with_their_ids_written_back()
    {
        VmDb.Screen();
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        // Registered before any push, so the helper's picture hand-offs resolve to NoPictureFiles.
        PelbeVanOnlineItemHelper2.SetService(new NoPictureFiles());
        var woo = SettingsModel._PelbevanSet.ecom.woocom;
        // SettingsModel._PelbevanSet is process-wide, so the three values are snapshotted here and
        // restored in finally even when an assertion fails.
        var was = (woo.WooServer, woo.Wookey, woo.Woosecret);
        try
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = ("http://127.0.0.1/shop-" + Guid.NewGuid().ToString("N")[..8], "ck", "cs");
            // b is a with "u" appended, so both UIDs are unique per run and a sorts before b.
            string a = "P" + Guid.NewGuid().ToString("N")[..8], b = a + "u";
            // b's verify column is "Update" and a's is empty, so only b takes the update path.
            Assert.True(await PelbeVanDb.MySQLWorkAsync(
                "INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`) VALUES " +
                "(@a,'Jasmine tea',200,5,'',NOW(),'{}',''), (@b,'Mint tea',100,5,'',NOW(),'{}','Update');",
                new Dictionary<string, object?> { ["@a"] = a, ["@b"] = b }), PelbeVanDb.LastError);

            var model = new AllMainOnlineModel();
            model.searchdetails.onlinestore = "WOO";
            // "tea" matches both names; setting woouid to one UID per pass narrows the list to
            // that item.
            model.searchdetails.itemsearch = "tea";
            foreach (var uid in new[] { a, b })
            {
                model.searchdetails.woouid = uid;
                await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);
                // Single throws if the search listed no rows or more than one.
                await PelbeVanOnlineItemHelper.OnlineSync(model, model.ssitemlist.sincalist.Single()); // the row's Sync
            }

            // A separate client with the same server, key and secret reads what the two pushes
            // stored.
            var shop = await new WCObject(new RestAPI(woo.WooServer, woo.Wookey, woo.Woosecret)).Product.GetAll();
            // The SKU carries the item UID, so ordering by SKU gives a then b.
            Assert.Equal(new[] { (a, "Jasmine tea"), (b, "Mint tea") }, shop.Select(p => (p.sku, p.name)).OrderBy(p => p.sku).ToArray());
            // Each product id must equal the item's moredetails ecom.Woo.id, the value the search
            // lists as wooid.
            foreach (var p in shop)
                Assert.Equal(p.id.ToString(), await VmDb.Str("SELECT `moredetails`->>'$.ecom.Woo.id' FROM `items` WHERE `UID` = @u;", ("@u", p.sku)));
        }
        finally
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = was;
        }
    }
}
