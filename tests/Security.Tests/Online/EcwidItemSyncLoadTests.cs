using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>The online stores, transport, outlets and shell: one test per mended fault.</summary>
[Collection("db")]
public class EcwidItemSyncLoadTests
{
    public EcwidItemSyncLoadTests(DbFixture db) { }

    /// <summary>The desktop's picture-file hand-offs; the item has no picture files and no Valtero id.</summary>
    private sealed class NoPictureFiles : IPelbeVanOnlineItemHelper
    {
        public string GetBase64ForUID(string uid) => "";
        public ObservableCollection<string> picturesounlinesave(string uid, bool tendimg = false) => new();
        public void PersistListTemplate(string uid, bool isTemplate) { }
        public void PersistList(string uid, bool online) { }
        public void SaveImgDetails(string imagedetails, string uid) { }
        public void PersistListOnline(string imagedetails, string uid) { }
        public string ArticleUpdateCheck(string uid) => "";
        public Task<int> PostValtero(string uid, string updatestatus) => Task.FromResult(-1);
        public void oNlinepictures(object picture, string fileName, string filePath) { }
    }

    /// <summary>An Ecwid store on 127.0.0.1: a POST of a product gives it id 501, 502 ..., a GET gets <paramref name="products"/>; every request is logged as "METHOD path".</summary>
    private static HttpListener EcwidShop(ConcurrentQueue<string> log, out string url, string products = "")
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        int next = 500;
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                log.Enqueue(c.Request.HttpMethod + " " + c.Request.Url!.AbsolutePath);
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(c.Request.HttpMethod == "POST" ? "{\"id\":" + Interlocked.Increment(ref next) + "}" : c.Request.HttpMethod == "GET" ? products : "{\"updateCount\":1}"));
                c.Response.Close();
            }
        });
        return http;
    }

    /// <summary>
    /// The online items grid's Sync (OnlineSync -> SyncOnlineItems), ECWID store: after the first push a price change
    /// and Sync again update the product the item got, not a second one; the -1 an earlier failed push left is no product.
    /// </summary>
    [Fact]
    public async Task A_price_change_after_a_push_updates_the_same_ecwid_product()
    {
        VmDb.Screen();
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        PelbeVanOnlineItemHelper2.SetService(new NoPictureFiles());
        var log = new ConcurrentQueue<string>();
        using var http = EcwidShop(log, out string url);
        var ecwid = SettingsModel._PelbevanSet.ecom.ecwid;
        var was = (ecwid.EcwidServer, ecwid.EcwidShopid, ecwid.Article);
        try
        {
            (ecwid.EcwidServer, ecwid.EcwidShopid, ecwid.Article) = (url, "77", false);
            string uid = "E" + Guid.NewGuid().ToString("N")[..8];
            Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`) VALUES (@u,'Jasmine tea',100,0,'',NOW(),'{\"ecom\":{\"Ecwid\":{\"id\":\"-1\"}}}','');",
                new Dictionary<string, object?> { ["@u"] = uid }), PelbeVanDb.LastError);
            for (int price = 100; price <= 120; price += 20)
            {
                Assert.True(await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `SellingPrice` = @p WHERE `UID` = @u;", new Dictionary<string, object?> { ["@u"] = uid, ["@p"] = price }));
                var model = new AllMainOnlineModel();
                (model.searchdetails.onlinestore, model.searchdetails.itemsearch, model.searchdetails.woouid) = ("ECWID", "jasmine", uid);
                await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);
                await PelbeVanOnlineItemHelper.OnlineSync(model, model.ssitemlist.sincalist.Single()); // the row's Sync
            }

            Assert.Equal(new[] { "POST /api/v3/77/products", "PUT /api/v3/77/products/501" }, log.ToArray());
            Assert.Equal("501", await VmDb.Str("SELECT `moredetails`->>'$.ecom.Ecwid.id' FROM `items` WHERE `UID` = @u;", ("@u", uid)));
        }
        finally
        {
            (ecwid.EcwidServer, ecwid.EcwidShopid, ecwid.Article) = was;
        }
    }

    /// <summary>The online items page's Load (loadallonline -> WooItemListCheck), ECWID store, with a search text: the names holding it come first.</summary>
    [Fact]
    public async Task Loading_ecwid_items_with_a_search_lists_the_matching_names_first()
    {
        VmDb.Screen();
        using var http = EcwidShop(new(), out string url, "{\"total\":3,\"count\":3,\"items\":[{\"id\":1,\"sku\":\"a\",\"name\":\"Apple\"},{\"id\":2,\"sku\":\"b\",\"name\":\"Green tea\"},{\"id\":3,\"sku\":\"c\",\"name\":\"Tea\"}]}");
        var ecwid = SettingsModel._PelbevanSet.ecom.ecwid;
        var was = (ecwid.EcwidServer, ecwid.EcwidShopid);
        try
        {
            (ecwid.EcwidServer, ecwid.EcwidShopid) = (url, "77");
            var model = new AllMainOnlineModel();
            model.searchdetails.onlineitemsearch = "tea";
            await PelbeVanOnlineItemHelper.WooItemListCheck(model, true, false, false);

            Assert.Equal(new[] { "Tea", "Green tea", "Apple" }, model.mainitem.FilterOnlineItem.Select(i => i.itemname));
        }
        finally
        {
            (ecwid.EcwidServer, ecwid.EcwidShopid) = was;
        }
    }
}
