using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using Security.Tests.Db;
using Security.Tests.VM;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Menu;
using static ZendeRix.Models.UIModel;

namespace Security.Tests.Online;

/// <summary>Online items (Woo re-push, Valtero delete) and the shell's Reports side menu.</summary>
[Collection("db")]
public class OnlineShellTests
{
    /// <summary>
    /// xUnit supplies the db collection's shared fixture here; the tests use none of its members.
    /// </summary>
    public OnlineShellTests(DbFixture db) { }

    /// <summary>The desktop's picture-file hand-offs; the item has no picture files and no Valtero id.</summary>
    private sealed class NoPictureFiles : IPelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Every member returns an empty value or does nothing, and any Valtero post gets -1, so a
        /// sync reads no picture data.
        /// </summary>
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

    /// <summary>
    /// Runs the items page search by store, name text and item UID, so that ssitemlist.sincalist
    /// holds the one row the row actions need.
    /// </summary>
    private static async Task<AllMainOnlineModel> Found(string store, string search, string uid)
    {
        var model = new AllMainOnlineModel();
        model.searchdetails.onlinestore = store;
        model.searchdetails.itemsearch = search;
        model.searchdetails.woouid = uid;
        await PelbeVanOnlineItemHelper.LoadWooItemSearch(model);
        return model;
    }

    /// <summary>After the first push a price change and the row's Sync update the same shop product.</summary>
    [Fact]
    public async Task A_price_change_after_a_push_updates_the_same_woo_product()
    {
        VmDb.Screen();
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        // Installs the do-nothing picture service before any sync runs.
        PelbeVanOnlineItemHelper2.SetService(new NoPictureFiles());
        var woo = SettingsModel._PelbevanSet.ecom.woocom;
        // The Woo settings are global. They are saved as a tuple and written back in finally, so a
        // failing assert still leaves later tests the old values.
        var was = (woo.WooServer, woo.Wookey, woo.Woosecret);
        try
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = ("http://127.0.0.1/shop-" + Guid.NewGuid().ToString("N")[..8], "ck", "cs");
            string uid = "R" + Guid.NewGuid().ToString("N")[..8];
            // Empty moredetails means the item holds no store ids yet, so the first Sync has to
            // add the product.
            Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`) VALUES (@u,'Earl grey',100,0,'',NOW(),'{}','');",
                new Dictionary<string, object?> { ["@u"] = uid }), PelbeVanDb.LastError);
            var model = await Found("WOO", "earl", uid);
            await PelbeVanOnlineItemHelper.OnlineSync(model, model.ssitemlist.sincalist.Single()); // the row's Sync
            // The price goes from 100 to 120 between the two syncs. The row is found again so the
            // second Sync works from a newly loaded model.
            Assert.True(await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `SellingPrice` = 120 WHERE `UID` = @u;", new Dictionary<string, object?> { ["@u"] = uid }));
            model = await Found("WOO", "earl", uid);
            await PelbeVanOnlineItemHelper.OnlineSync(model, model.ssitemlist.sincalist.Single());

            // One product in the shop shows that the second Sync updated the product rather than
            // adding another. The tuple checks both the new price of 120 and that the item's
            // stored Woo id is that product's id.
            var p = Assert.Single(await new WCObject(new RestAPI(woo.WooServer, woo.Wookey, woo.Woosecret)).Product.GetAll());
            Assert.Equal((120m, p.id.ToString()), (p.regular_price, await VmDb.Str("SELECT `moredetails`->>'$.ecom.Woo.id' FROM `items` WHERE `UID` = @u;", ("@u", uid))));
        }
        finally
        {
            (woo.WooServer, woo.Wookey, woo.Woosecret) = was;
        }
    }

    /// <summary>The row's Delete online, VALTERO store (a stand-in on 127.0.0.1), clears only the Valtero id.</summary>
    [Fact]
    public async Task Deleting_an_item_from_valtero_keeps_its_woo_id()
    {
        VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("items", "stock_available", "category", "maincat", "subcat");
        // Binding port 0 makes the system choose a free loopback port. It is released at once so
        // the HttpListener prefix can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // The task serves only the first request and answers it with success true.
        _ = Task.Run(async () =>
        {
            var c = await http.GetContextAsync();
            c.Response.ContentType = "application/json";
            await c.Response.OutputStream.WriteAsync("{\"success\":true}"u8.ToArray());
            c.Response.Close();
        });
        var valtero = SettingsModel._PelbevanSet.ecom.valtero;
        string was = valtero.valteroServer;
        try
        {
            valtero.valteroServer = url;
            string uid = "V" + Guid.NewGuid().ToString("N")[..8];
            // The item holds both a Valtero id of 41 and a Woo id of 31, so the check can tell
            // which one the delete removed.
            Assert.True(await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`SellingPrice`,`VAT`,`Description`,`dated`,`moredetails`,`verify`) VALUES (@u,'Green tea',90,0,'',NOW(),@m,'');",
                new Dictionary<string, object?> { ["@u"] = uid, ["@m"] = "{\"ecom\":{\"Valtero\":{\"id\":\"41\"},\"Woo\":{\"id\":\"31\"}}}" }), PelbeVanDb.LastError);
            var model = await Found("VALTERO", "green", uid);
            await PelbeVanOnlineItemHelper.Onlinedelete(model, model.ssitemlist.sincalist.Single()); // the row's Delete online

            // COALESCE turns a missing path into "", so the first value passes whether the Valtero
            // id was removed or emptied. The Woo read has no COALESCE, so it must still return 31.
            Assert.Equal(("", "31"), (await VmDb.Str("SELECT COALESCE(`moredetails`->>'$.ecom.Valtero.id', '') FROM `items` WHERE `UID` = @u;", ("@u", uid)),
                                      await VmDb.Str("SELECT `moredetails`->>'$.ecom.Woo.id' FROM `items` WHERE `UID` = @u;", ("@u", uid))));
        }
        finally
        {
            valtero.valteroServer = was;
        }
    }

    /// <summary>After the menu load the Reports side menu holds the report entries, which the Reports page groups by their main menu.</summary>
    [Fact]
    public void The_reports_page_groups_the_report_entries_of_every_main_menu()
    {
        // Both menu lists are static, so they are saved here and restored in finally.
        var was = (MenuList.AllMenuCards, MenuList.MainMenus);
        try
        {
            // Only two of the three cards are flagged IsReport. Invoice must not reach the Reports
            // page.
            MenuList.AllMenuCards = new()
            {
                new MenuDatas { id = 1001, odr = 1001, Submenu = "Sales Report", MainMenu = "Sales", IsReport = true },
                new MenuDatas { id = 1002, odr = 1002, Submenu = "Invoice", MainMenu = "Sales" },
                new MenuDatas { id = 2001, odr = 2001, Submenu = "Trial Balance", MainMenu = "Finance", IsReport = true },
            };
            // The main menus take odr 0, 1 and 2 from their index. Reports is also a main menu but
            // has no cards of its own.
            MenuList.MainMenus = new[] { "Sales", "Finance", "Reports" }.Select((g, i) => new SideMenuData { Title = g, GoTo = g, odr = i }).ToList();
            // The menu is reloaded from the replaced lists before the page is built from it.
            PelbevanPref._runtime.Menu.ReloadData();

            var groups = new ReportPageViewModel().MenuDatas.ToList();
            // The expected order puts Sales before Finance, which matches both the cards' odr and
            // the main menus' odr.
            Assert.Equal(new[] { "Sales: Sales Report", "Finance: Trial Balance" },
                groups.SelectMany(g => g.Select(m => g.Key + ": " + m.Submenu)).ToArray());
        }
        finally
        {
            (MenuList.AllMenuCards, MenuList.MainMenus) = was;
            // The menu is reloaded again after the restore, so later tests see the original
            // entries.
            PelbevanPref._runtime.Menu.ReloadData();
        }
    }
}
