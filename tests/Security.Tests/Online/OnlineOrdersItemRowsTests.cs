using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>The online stores' orders and item rows: one test per mended fault.</summary>
[Collection("db")]
public class OnlineOrdersItemRowsTests
{
    public OnlineOrdersItemRowsTests(DbFixture db) { }

    /// <summary>A shop on 127.0.0.1 that answers every request with <paramref name="reply"/> and logs it as "METHOD path".</summary>
    private static HttpListener Shop(ConcurrentQueue<string> log, out string url, string reply)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var c = await http.GetContextAsync();
                log.Enqueue(c.Request.HttpMethod + " " + c.Request.Url!.AbsolutePath);
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(reply));
                c.Response.Close();
            }
        });
        return http;
    }

    /// <summary>
    /// PelneNex orders' Search (SearchClick): an order billed as invoice INV7 shows INV7, not the number of an
    /// estimate that carries the same order origin and stands before the invoice's row.
    /// </summary>
    [Fact]
    public async Task A_billed_pelnenex_order_shows_its_invoice_not_an_estimate()
    {
        VmDb.Screen();
        await VmDb.Tables("moredetails");
        string id = "J" + Guid.NewGuid().ToString("N")[..8], origin = "{\"Orderx\":{\"Via\":\"PelneNex\",\"ViaRef\":\"" + id + "\"}}";
        Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `moredetails` (`MoreDetails`,`Table`,`mode`,`RefNo`) VALUES (@m,'estimate','Estimate','E9'),(@m,'sales_items','PosBill','INV7');",
            new Dictionary<string, object?> { ["@m"] = origin }), PelbeVanDb.LastError);
        using var http = Shop(new(), out string url, "{\"data\":[{\"orderId\":\"" + id + "\"}]}");
        var pn = SettingsModel._PelbevanSet.ecom.pelneNex;
        var was = (pn.Enable, pn.BaseUrl, pn.KeyId, pn.Secret);
        try
        {
            (pn.Enable, pn.BaseUrl, pn.KeyId, pn.Secret) = (true, url, "k", "s");
            var vm = new PelneNexOrdersVM();
            await VmDb.Run(vm, "OnSearchClicked");

            Assert.Equal("INV7", vm.SearchResults.Single().PelbevanInvoice);
        }
        finally
        {
            (pn.Enable, pn.BaseUrl, pn.KeyId, pn.Secret) = was;
        }
    }

    /// <summary>
    /// The online items grid, ECWID store: a found row's "Delete variant" deletes its own combination (9), and
    /// "Delete all variants" clears the combination ids of the other items of its article.
    /// </summary>
    [Fact]
    public async Task Deleting_an_ecwid_items_variants_uses_its_combination_and_article()
    {
        VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        var log = new ConcurrentQueue<string>();
        using var http = Shop(log, out string url, "{}");
        var ecwid = SettingsModel._PelbevanSet.ecom.ecwid;
        var was = (ecwid.EcwidServer, ecwid.EcwidShopid, ecwid.Article);
        try
        {
            (ecwid.EcwidServer, ecwid.EcwidShopid, ecwid.Article) = (url, "77", false);
            string uid = "V" + Guid.NewGuid().ToString("N")[..8], art = "A" + uid;
            Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`) VALUES " +
                "(@u,'Shirt red',100,0,'',NOW(),@m1,''),(CONCAT(@u,'b'),'Shirt blue',100,0,'',NOW(),@m2,'');",
                new Dictionary<string, object?> { ["@u"] = uid,
                    ["@m1"] = "{\"StockDetails\":{\"ArticleNo\":\"" + art + "-RED\"},\"ecom\":{\"Ecwid\":{\"id\":\"501\",\"variantId\":\"9\"}}}",
                    ["@m2"] = "{\"StockDetails\":{\"ArticleNo\":\"" + art + "-BLUE\"},\"ecom\":{\"Ecwid\":{\"id\":\"501\",\"variantId\":\"10\"}}}" }), PelbeVanDb.LastError);
            var model = new AllMainOnlineModel();
            (model.searchdetails.onlinestore, model.searchdetails.itemsearch, model.searchdetails.woouid) = ("ECWID", "shirt", uid);
            await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);
            var row = model.ssitemlist.sincalist.Single();
            await PelbeVanOnlineItemHelper.DeleteSingleVariant(model, row); // the row's Delete variant
            await PelbeVanOnlineItemHelper.DeleteAllVariant(model, row);    // the row's Delete all variants

            Assert.Contains("DELETE /api/v3/77/products/501/combinations/9", log);
            Assert.Equal("", await VmDb.Str("SELECT `moredetails`->>'$.ecom.Ecwid.variantId' FROM `items` WHERE `UID` = @u;", ("@u", uid + "b")));
        }
        finally
        {
            (ecwid.EcwidServer, ecwid.EcwidShopid, ecwid.Article) = was;
        }
    }

    /// <summary>The online items page's Load (loadallonline -> WooItemListCheck), VALTERO store, pressed twice: each product is listed once.</summary>
    [Fact]
    public async Task Loading_the_valtero_items_again_lists_each_product_once()
    {
        VmDb.Screen();
        using var http = Shop(new(), out string url, "{\"success\":true,\"message\":\"\",\"data\":\"{\\\"data\\\":[{\\\"id\\\":1,\\\"name\\\":\\\"Tea\\\"},{\\\"id\\\":2,\\\"name\\\":\\\"Coffee\\\"}]}\"}");
        var valtero = SettingsModel._PelbevanSet.ecom.valtero;
        string was = valtero.valteroServer;
        try
        {
            valtero.valteroServer = url;
            var model = new AllMainOnlineModel();
            await PelbeVanOnlineItemHelper.WooItemListCheck(model, false, false, true);
            await PelbeVanOnlineItemHelper.WooItemListCheck(model, false, false, true);

            Assert.Equal(new[] { "Tea", "Coffee" }, model.mainitem.FilterOnlineItem.Select(i => i.itemname));
        }
        finally
        {
            valtero.valteroServer = was;
        }
    }
}
