using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.products;
using ZendeRix.Models.ecwid.product_update;
using ZendeRix.Models.UIModel;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.Models.ItemsModel;
using System.Net;
using System.Text.RegularExpressions;
using System;
using ZendeRix.Models.telvara;
using ZendeRix.Models.telvara.items;
namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Uploads the selected item's picture to the chosen online store. The store name is
        /// matched exactly, and an unknown name returns without a message.
        /// </summary>
        public static async Task  OnlineimageUpload(AllMainOnlineModel mainmodel, PelbevanItems? sincaitems)
        {
            more_details _Details = new more_details();
            // Only null is rejected here. An empty store name falls through to the silent return
            // below.
            if (mainmodel.searchdetails.onlinestore != null)
            {
                string onlineid = mainmodel.searchdetails.onlinestore;
                
                if (sincaitems != null)
                {
                    string uuid = sincaitems.UID;
                    string wwid = sincaitems.wooid;
                    string name = sincaitems.Name;
                    if (onlineid == "VALTERO")
                    {
                        Models.telvara.items.itemlist itemlist = new Models.telvara.items.itemlist();
                        Models.telvara.items.Singleitem items = new Models.telvara.items.Singleitem();
                        // With no stored image for this UID, nothing is sent and no message is
                        // shown.
                        string base64Data = Images.GetService().GetBase64ForUID(uuid);
                        if (!string.IsNullOrEmpty(base64Data))
                        {
                            items.add("","",ZendeRixHelper.ConvertToInt(wwid),ZendeRixHelper.ConvertToInt(uuid),name.ToString(),0,base64Data);
                            
                            itemlist.Data.Add(items);
                            (string? key, string? secret, string? data) jeelitems = (SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, JsonConvert.SerializeObject(itemlist));
                            var response = await ZendeRixHelper.RestPost("pelbevan_image_upload", jeelitems, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                            if (response != null)
                            {
                                if (response.success)
                                {
                                    MessageBox2.GetService().ShowMD("Image uploaded successfully #" + wwid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Not Success", "", 2);
                                }
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Failed", "", 2);
                            }
                        }
                    }
                    else if (onlineid == "ECWID")
                    {
                        string resultStatus = string.Empty;
                        // The UID is escaped before it goes into the SQL text.
                        string moredetails = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + MySqlConnector.MySqlHelper.EscapeString(uuid ?? "") + "')","",false);
                        string? onlineproductid = "";

                        // If moredetails is not valid JSON, _Details stays the fresh default and
                        // the product id stays empty. The GET below then targets the products path
                        // with no id.
                        if (ZendeRixHelper.IsValidJson(moredetails))
                        {
                            _Details = JsonConvert.DeserializeObject<more_details>(moredetails);
                            onlineproductid = _Details.ecom.Ecwid.id;
                        }

                        var http1client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        var request1 = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + onlineproductid);
                        request1.AddHeader("accept", "application/json");
                        request1.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        var stockResult = (await http1client.ExecuteGetAsync(request1)).Content.ToString();
                        // The fetched product is stored on the model for display; it is not used
                        // for the upload.
                        mainmodel.singleitemdd = JsonConvert.DeserializeObject<Item>(stockResult);

                        var httpclient = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        var request = new RestRequest();
                        imageUploadPara imageparas = new imageUploadPara();
                        // Takes the last stored image URL. With no URL, nothing is posted,
                        // resultStatus stays empty and no message is shown.
                        imageparas.url = _Details.img.url.LastOrDefault();
                        // Every upload is sent with a fixed 631 x 789 size and an empty alt text.
                        imageparas.width = 631;
                        imageparas.height = 789;
                        imageparas.alt.main = "";
                        if (!string.IsNullOrEmpty(imageparas.url))
                        {
                            var jsonItem = JsonConvert.SerializeObject(imageparas, ZendeRixHelper.JsonSettings);
                            // The upload goes to the product named by wwid, while the lookup above
                            // used the id from moredetails.
                            request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wwid + "/image/async");
                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            request.AddHeader("content-type", "application/json");
                            request.AddParameter("application/json", jsonItem, ParameterType.RequestBody, true);
                            var response = await httpclient.ExecutePostAsync(request);
                            // StatusCode.ToString() gives the enum name, so a 200 reply reads
                            // "OK", which the check below relies on.
                            resultStatus = response.StatusCode.ToString();
                            string price = response.Content.ToString();
                        }


                        // Only success is reported; any other status ends silently.
                        if (resultStatus == "OK")
                        {
                            MessageBox2.GetService().ShowMD("Image uploaded successfully #" + wwid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("SELECT a Online Store", "", 2);
            }
        }
        /// <summary>
        /// Searches local items for the entered UID and attaches the online id for the selected
        /// store plus current stock. In article mode it also overwrites the stock with central
        /// stock.
        /// </summary>
        public static async Task LoadWooItemSearch(AllMainOnlineModel mainmodel)
        {
            // Reloads local items first so the search sees current records.
            await PelbeVanItemHelper.LoadItems();

            // Runs before the store and search checks, so earlier results are cleared even when a
            // check fails.
            mainmodel.ssitemlist.Dispose();
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.itemsearch))
                {
                    string onlineid = mainmodel.searchdetails.onlinestore;
                    
                    var searchvalue = Models.ItemsModel._itemList.ItemList.ToList();
                    string wwid = mainmodel.searchdetails.woouid;
                    string? onlineidone = "";
                    if (onlineid == "ECWID")
                    {
                        searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == wwid).ToList();
                        // True when any matched item already has an Ecwid id.
                        bool isMatching = searchvalue.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Ecwid.id));

                        if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                        {
                            // First local item with this UID, or null when none exists.
                            var firstSingleItems = Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == wwid) ? Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == wwid).First() : null;
                            string? ArticleNumber = firstSingleItems!=null? firstSingleItems.moredetails.StockDetails.ArticleNo:"";
                            if (isMatching)
                            {
                                if (!string.IsNullOrEmpty(ArticleNumber) && Regex.IsMatch(ArticleNumber, @"\b-\b"))
                                {
                                    // Keeps only the text before the first hyphen. The regex needs
                                    // word characters on both sides of it, so "AB12-RED" becomes
                                    // "AB12-" and then "AB12".
                                    ArticleNumber = ArticleNumber.Substring(0, ArticleNumber.IndexOf("-") + 1);
                                    ArticleNumber = ArticleNumber.Substring(0, ArticleNumber.IndexOf("-"));
                                }
                                // This is a case-insensitive containment on the base article
                                // number, so every variant that shares the base is listed, not
                                // just the searched UID.
                                searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.moredetails.StockDetails.ArticleNo.ToLower().Contains(ArticleNumber.ToLower() + "-") || item.moredetails.StockDetails.ArticleNo.ToLower().Contains(ArticleNumber.ToLower())).ToList();
                            }
                        }
                        else if (isMatching)
                        {
                            // The online id is only set when article mode is off. In article mode
                            // every listed row gets an empty wooid.
                            onlineidone = searchvalue.First().moredetails.ecom.Ecwid.id;
                        }
                    }
                    else if (onlineid == "VALTERO")
                    {
                        searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == wwid).ToList();
                        bool isMatching = searchvalue.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Valtero.id));
                        if (isMatching)
                        {
                            onlineidone = searchvalue.First().moredetails.ecom.Valtero.id;
                        }
                    }
                    else
                    {
                        searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == wwid).ToList();
                        bool isMatching = searchvalue.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Woo.id));
                        if (isMatching)
                        {
                            onlineidone = searchvalue.First().moredetails.ecom.Woo.id;
                        }
                    }
                    if (searchvalue != null)
                    {
                        mainmodel.ssitemlist.sincalist.Clear();
                        // One instance is refilled on every pass. ShallowCopy keeps the list
                        // entries from all pointing at the same object.
                        PelbevanItems ssitems = new PelbevanItems();

                        foreach (var s in searchvalue)
                        {
                            ssitems.UID = s.uidx;
                            ssitems.Name = s.Name;
                            // Selling price goes through TaxCalc with the VAT rate, then is
                            // rounded to a whole number.
                            ssitems.SellingPrice = Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(s.SellingPrice.ToString()), ZendeRixHelper.ToDouble(s.VAT.ToString()), true));
                            ssitems.MRP = ZendeRixHelper.ToDouble(s.MRP.ToString());
                            ssitems.size = s.size.ToString();
                            ssitems.SellingPrice1 = ZendeRixHelper.ToDouble(s.SellingPrice1.ToString());
                            ssitems.v = s.Brand.ToString();
                            ssitems.verify = s.verify.ToString();
                            ssitems.wooid = onlineidone;
                            ssitems.variant = "";
                            ssitems.parentid = "";
                            ssitems.Color = s.moredetails.StockDetails.Colour;
                            // Local stock is fetched per item, one awaited call at a time.
                            ssitems.Stock = await PelbeVanItemHelper.GetCurrentStock(s.uidx);
                            mainmodel.ssitemlist.AddPelbeVanList(ssitems.ShallowCopy());
                        }

                        if (onlineid == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                        {
                            foreach (var row in mainmodel.ssitemlist.sincalist)
                            {
                                // One POST per listed row, awaited in turn. Each reply replaces
                                // the local stock set above with the central total across
                                // branches.
                                var clt = new RestClient("http://central-stock.example:8080/");
                                var req = new RestRequest("getstockfromcentral", Method.Post);

                                var body = new centralstock()
                                {
                                    uid = row.UID,
                                    db = "centralsync_galvetec"
                                };
                                req.AddJsonBody(body);
                                req.AddHeader("Content-Type", "application/json");
                                var resp = await clt.ExecutePostAsync(req);
                                if (resp.Content != null)
                                {
                                    string responseContent = resp.Content.ToString();
                                    if (ZendeRixHelper.IsValidJson(responseContent))
                                    {
                                        // On a response that is not valid JSON, mainmodel.list
                                        // keeps whatever it held before, and that earlier
                                        // totalStock is applied.
                                        mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(responseContent);
                                    }
                                    double totalstock = 0;
                                    totalstock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                    // All is used only to visit every row. The lambda always
                                    // returns true, so the walk never stops early, and every row
                                    // with this UID gets the central total.
                                    mainmodel.ssitemlist.sincalist.All(x =>
                                    {
                                        if (x.UID == row.UID)
                                        {
                                            x.Stock = totalstock;
                                        }
                                        return true;
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please Search an Item", "", 2);
                    return;
                }
            }
            else
            {
                MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2);
            }
        }
        /// <summary>
        /// Loads the product list of one store. The flags are checked in order ecwid, woo, valtero,
        /// and only the first true one runs.
        /// </summary>
        public static async Task WooItemListCheck(AllMainOnlineModel mainmodel, bool ecwid = false,bool woo= false,bool valtero=false)
        {
            if (ecwid) //Ecwid
            {
                var http1client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                var request1 = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products");
                request1.AddHeader("accept", "application/json");
                request1.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                // The first request is only read for total and count, which size the paging loop;
                // its items are loaded again on the first page pass.
                var stockResult = await http1client.ExecuteGetAsync(request1);
                if (stockResult.StatusCode == HttpStatusCode.OK)
                {
                    var details = stockResult.Content.ToString();
                    if (details != null)
                    {
                        // Clears the earlier list before the pages are read again.
                        mainmodel.mainitem.Dispose();
                        mainmodel.ecwiditems = JsonConvert.DeserializeObject<EcwidRoot>(details);
                        int totalitem = mainmodel.ecwiditems.total;
                        int perpage = mainmodel.ecwiditems.count;
                        // Ceiling division gives the page count, and a count of zero yields zero
                        // pages instead of dividing by zero. For example, total 250 and count 100
                        // give (250 + 99) / 100 = 3 pages.
                        int numberOfIteration = perpage > 0 ? (totalitem + perpage - 1) / perpage : 0;
                        int pages = 0;

                        for (int i = 0; i < numberOfIteration; i++)
                        {
                            // With pages set to 100 after each request, the offsets come out as 0,
                            // 100, 200, ... (100 * i). They step by 100 whatever count the first
                            // response reported.
                            pages = pages * i;
                            var httpclient = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products?offset=" + pages.ToString());
                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            var response = await httpclient.ExecuteGetAsync(request);
                            var details1 = response.Content.ToString();
                            mainmodel.ecwiditems = JsonConvert.DeserializeObject<EcwidRoot>(details1);
                            pages = 100;

                            foreach (var item in mainmodel.ecwiditems.items)
                            {
                                // Check if the item already exists in the collection
                                bool itemExists = mainmodel.mainitem.onlineitem.Any(existingItem => existingItem.itemid == item.id.ToString());

                                if (!itemExists)
                                {
                                    // Add the item if it doesn't exist
                                    mainmodel.oitems.itemid = item.id.ToString();
                                    mainmodel.oitems.sku = item.sku.ToString();
                                    mainmodel.oitems.itemname = item.name;
                                    mainmodel.oitems.unit = "No";
                                    mainmodel.oitems.price = item.price;
                                    mainmodel.oitems.discount = 0;
                                    mainmodel.oitems.disc_price = item.price;
                                    mainmodel.oitems.Stock = item.quantity;
                                    mainmodel.oitems.enable = item.enabled;
                                    mainmodel.mainitem.Addonlineitem(mainmodel.oitems.ShallowCopy());
                                }
                            }
                        }
                        
                        // Exact name matches come first. ThenBy on a bool sorts false before true,
                        // so inside each group, names that do not contain the text come before
                        // ones that do. No item is removed from the list.
                        mainmodel.mainitem.FilterOnlineItem = String.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch)?mainmodel.mainitem.onlineitem.ToList():mainmodel.mainitem.onlineitem.OrderByDescending(item => item.itemname.Equals(mainmodel.searchdetails.onlineitemsearch, StringComparison.OrdinalIgnoreCase)).ThenBy(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())).Distinct().ToList();
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("No items Found", "", 2);
                }
            }
            else if (woo) //Woo
            {
                var woocommerce = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                mainmodel.mainitem.Dispose();
                if (woocommerce == null) return;

                WCObject wc = new WCObject(woocommerce);
                // Reused for every product and copied on add, as in the search list.
                dataItem oitems = new dataItem();

                var dic = new Dictionary<string, string>();
                dic.Add("per_page", "100");
                int page = 1;
                dic.Add("page", page.ToString());

                var products = new List<Product>();

                bool endWhile = false;
                // Requests 100 per page until a page comes back empty. A null result returns with
                // the list already cleared.
                while (!endWhile)
                {
                    var result = await wc.Product.GetAll(dic);
                    if (result == null) return;

                    if (result.Count > 0)
                    {
                        products.AddRange(result);
                        page = page + 1;
                        // Moves to the next page number for the following request.
                        dic["page"] = page.ToString();  // go to next page and add them
                    }
                    else
                    {
                        endWhile = true;    // no more products (pages)
                    }
                }

                foreach (var item in products)
                {
                    oitems.itemid = item.id.ToString();
                    oitems.sku = "";
                    oitems.itemname = item.name;
                    oitems.unit = "NOS";
                    oitems.price = ZendeRixHelper.ToDouble(item.price.ToString());
                    oitems.discount = 0;
                    oitems.disc_price = ZendeRixHelper.ToDouble(item.price.ToString());
                    oitems.Stock = ZendeRixHelper.ToDouble(item.stock_quantity.ToString());
                    // Only products with status "publish" count as enabled.
                    if(item.status== "publish") { oitems.enable = true; } else { oitems.enable = false; }
                    mainmodel.mainitem.Addonlineitem(oitems.ShallowCopy());
                }
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch))
                {
                    // The name filter is case-insensitive containment.
                    mainmodel.mainitem.FilterOnlineItem = mainmodel.mainitem.onlineitem.Where(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())); ;
                }
                else
                {
                    mainmodel.mainitem.FilterOnlineItem = mainmodel.mainitem.onlineitem.ToList(); ;
                }
            }
            else if (valtero)
            {
                // The server query uses itemsearch, while the local filter below uses
                // onlineitemsearch.
                string? search = mainmodel.searchdetails.itemsearch;
                (string? key, string secret, string pass) jeelitems = (SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, search);
                var response = await ZendeRixHelper.RestGet("pelbevan_products_list", jeelitems, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                if (response != null)
                {
                    if (response.success)
                    {
                        mainmodel.itemsdd = JsonConvert.DeserializeObject<ItemRoot?>(response.data);

                        var oitems = new dataItem();
                        foreach (var item in mainmodel.itemsdd.data)
                        {
                            oitems.itemid = item.id.ToString();
                            oitems.itemname = item.name;
                            oitems.unit = item.unit;
                            oitems.price = item.base_price;
                            oitems.sku = item.sku;
                            oitems.discount = item.discount;
                            oitems.disc_price = item.base_discounted_price;
                            oitems.Stock = item.current_stock;
                            oitems.enable = true;
                            // Copied on add so the reused instance does not alias the list
                            // entries.
                            mainmodel.mainitem.Addonlineitem(oitems.ShallowCopy());
                        }
                        if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch))
                        {
                            mainmodel.mainitem.FilterOnlineItem = mainmodel.mainitem.onlineitem.Where(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())); ;
                        }
                        else
                        {
                            mainmodel.mainitem.FilterOnlineItem = mainmodel.mainitem.onlineitem.ToList(); ;
                        }
                    }
                    else
                    {
                        MessageBox2.GetService().ShowS("Check api key AND Secret in Settings", "", 2);
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowI("Check api key AND Secret in Settings", "", 2);
                    mainmodel.mainitem.Dispose();
                    return;
                }                
            }

        }
    }
}
