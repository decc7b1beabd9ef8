/*
 * Provides the online-store actions behind the online item screen: uploading an item image,
 * enabling or disabling a product, building the local item search grid for the chosen store, and
 * pulling the store's full product list. Every method works on the shared AllMainOnlineModel. They
 * read searchdetails for the chosen store and search text, and write their results into its lists
 * (ssitemlist, mainitem, singleitemdd, list, ecwiditems, itemsdd). Store addresses, keys and
 * secrets come from the static SettingsModel._PelbevanSet.ecom. Outcomes are reported through
 * MessageBox2 instead of return values, so callers only await the Task.
 */
using ZendeRix.Constants;
using ZendeRix.Database;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.UIModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using MySqlBackup;
using WooCommerceNET.WooCommerce.v3;
using System.Text.RegularExpressions;
using static System.Net.WebRequestMethods;
using RestSharp;
using static PdfSharp.Capabilities.Feature;
using ZendeRix.Models.group;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
	public partial class PelbeVanOnlineItemHelper
	{
        /// <summary>
        /// Checks first for a selected store, then for a selected row. VALTERO posts the item's
        /// base64 image to the pelbevan_image_upload endpoint. ECWID reads the item's stored
        /// moredetails JSON and fetches the product, then asks Ecwid to load the last stored image
        /// URL asynchronously. Any other store returns without a message.
        /// </summary>
        public static async Task OnlineimageUpload(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // Starts as a fresh instance. Only the ECWID branch replaces it, and only when the
            // stored moredetails column holds valid JSON.
            more_details _Details = new more_details();
            if(mainmodel.searchdetails.onlinestore != null)
            {
                var onlinestore = mainmodel.searchdetails.onlinestore;
                if (sincaitems != null)
                {
                    var itemUID = sincaitems.UID;
                    var wooid = sincaitems.wooid;
                    var itemname = sincaitems.Name;
                    if (onlinestore == "VALTERO")
                    {

                        Models.telvara.items.itemlist _jeelitemlist = new Models.telvara.items.itemlist();
                        Models.telvara.items.Singleitem itempara = new Models.telvara.items.Singleitem();
                        // When no base64 comes back for the UID, the VALTERO branch ends here with
                        // no message at all.
                        string base64 = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(itemUID);
                        if (!string.IsNullOrEmpty(base64))
                        {
                            // Only the online id, the UID (both through ConvertToInt), the name
                            // and the base64 image are filled. The remaining positional arguments
                            // are empty strings and zeros.
                            itempara.add("", "", ZendeRixHelper.ConvertToInt(wooid),ZendeRixHelper.ConvertToInt(itemUID), itemname.ToString(), 0, base64, "", "", "", 0, 0, "", 0, 0, "", 0);
                            _jeelitemlist.Data.Add(itempara);
                            // The item list travels as a JSON string inside the json field, next
                            // to the key and secret from settings.
                            var _data = new
                            {
                                key = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                                secret = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                                json = JsonConvert.SerializeObject(_jeelitemlist)
                            };

                            var rem = await ZendeRixHelper.RestPost("pelbevan_image_upload", _data, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);

                            // A null reply shows "Failed", and a reply with success false shows
                            // "Not Success", so the user can tell the two cases apart.
                            if (rem != null)
                            {
                                if (rem.success)
                                {
                                    MessageBox2.GetService().ShowMD("Image uploaded successfully #" + wooid, "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None, false, "", "", "");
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
                    else if (onlinestore == "ECWID")
                    {
                        string responsestatus = "";
                        // A null UID becomes an empty string, and the value is passed through
                        // MySqlHelper.EscapeString before it is placed between the quotes. The
                        // query returns the moredetails column as text.
                        string itemresult = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(itemUID ?? "") + "')");
                        string ecwidid = "";
                        // When the text is not valid JSON, ecwidid stays empty and the product GET
                        // below goes to a path ending in "/products/".
                        if (ZendeRixHelper.IsValidJson(itemresult))
                        {
                            _Details = Newtonsoft.Json.JsonConvert.DeserializeObject<more_details>(itemresult);
                            ecwidid = _Details.ecom.Ecwid.id;
                        }

                        // The product read here uses the Ecwid id from moredetails. Its parsed
                        // result is stored in mainmodel.singleitemdd.
                        var ecwidclient = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        var ecwirequest = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + ecwidid, Method.Get);
                        ecwirequest.AddHeader("accept", "application/json");
                        ecwirequest.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                        var ecwiresponse = await ecwidclient.ExecuteGetAsync(ecwirequest);
                        string dtc = ecwiresponse.Content.ToString();
                        mainmodel.singleitemdd = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.ecwid.products.Item>(dtc);

                        var ecwidclient2 = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        RestRequest ecwirequest2 = new RestRequest();
                        imageUploadPara imagepara = new imageUploadPara();
                        // Takes the last entry of the stored image URL list, with a fixed 631 by
                        // 789 size and an empty alt text.
                        imagepara.url = _Details.img.url.LastOrDefault();
                        imagepara.width = 631;
                        imagepara.height = 789;
                        imagepara.alt.main = "";
                        // With no URL, no POST is sent and responsestatus stays empty, so neither
                        // a success nor an error message appears.
                        if (!string.IsNullOrEmpty(imagepara.url))
                        {
                            var myContent = JsonConvert.SerializeObject(imagepara, ZendeRixHelper.JsonSettings);

                            // The image endpoint is addressed with the row's wooid, not with the
                            // ecwidid read from moredetails.
                            ecwirequest2 = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/image/async", Method.Post);
                            ecwirequest2.AddHeader("accept", "application/json");
                            ecwirequest2.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            ecwirequest2.AddHeader("content-type", "application/json");
                            ecwirequest2.AddParameter("application/json", myContent, ParameterType.RequestBody);

                            // Execute the request and get the response
                            var ecwiresponse2 = await ecwidclient2.ExecutePostAsync(ecwirequest2);
                            // ToString on HttpStatusCode gives the enum name. A 200 reply becomes
                            // "OK", while a 202 reply becomes "Accepted" and does not pass the
                            // check below.
                            responsestatus = ecwiresponse2.StatusCode.ToString();
                            string dt1c = ecwiresponse2.Content.ToString();
                        }
                        if (responsestatus== "OK")
                        {
                            MessageBox2.GetService().ShowMD("Image uploaded successfully #" + wooid, "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None, false, "", "", "");
                        }
                    }
                    else
                    {
                        // Stores other than VALTERO and ECWID return without a message.
                        return;
                    }
                }
                else
                {
                    // A store is selected but no grid row is selected.
                    MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("SELECT a Online Store", "", 2);
            }
        }
        
        /// <summary>
        /// Publishes the selected row's product. For ECWID it sends a PUT with enabled=true to
        /// products/{wooid}. For VALTERO it only shows a message, and other stores return silently.
        /// </summary>
        public static async Task OnlineEnable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (mainmodel.searchdetails.onlinestore != null)
            {
                var onlinestore = mainmodel.searchdetails.onlinestore;
                if (sincaitems != null)
                {
                    var itemUID = sincaitems.UID;
                    var wooid = sincaitems.wooid;
                    if (onlinestore == "VALTERO")
                    {
                        // No request is made for VALTERO; the user only sees this message.
                        MessageBox2.GetService().ShowE("Please Unpublish an Product", "", 5);
                    }
                    else if (onlinestore == "ECWID")
                    {
                        var ecwidclient = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        // The product is addressed by the row's wooid, which LoadWooItemSearch
                        // fills with the store id it found.
                        var ecwirequest = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/"+wooid, Method.Put);
                        ecwirequest.AddHeader("accept", "application/json");
                        ecwirequest.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        ecwirequest.AddHeader("Content-Type", "application/json");

                        // Construct the JSON payload programmatically
                        var variantRequest = new
                        {
                            enabled=true
                        };

                        // Serialize the payload and add it to the request
                        var jsonPayload = JsonConvert.SerializeObject(variantRequest, ZendeRixHelper.JsonSettings);
                        // The body is just {"enabled":true}, serialized with the shared
                        // JsonSettings, so no other product field is sent.
                        ecwirequest.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);

                        // Execute the request and get the response
                        var response = await ecwidclient.ExecutePutAsync(ecwirequest);

                        // Success means the status enum name is exactly "OK", that is a 200 reply.
                        // Any other status, including other 2xx codes, shows "Failed" with the id.
                        if(response.StatusCode.ToString() == "OK")
                        {
                            MessageBox2.GetService().ShowMD("Pulished Successfully #" + wooid, "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None, false, "", "", "");
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Failed #" + wooid, "", 3);
                        }
                    }
                    else
                    {
                        // Stores other than VALTERO and ECWID return without a message.
                        return;
                    }
                }
                else
                {
                    // A store is selected but no grid row is selected.
                    MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                }
            }
            else
            {
                // Nothing happens until a store is chosen.
                MessageBox2.GetService().ShowI("SELECT a Online Store", "", 2);
            }
        }

        /// <summary>
        /// Mirrors OnlineEnable but sends enabled=false, hiding the ECWID product. The same store,
        /// row and status rules apply.
        /// </summary>
        public static async Task OnlineDisable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (mainmodel.searchdetails.onlinestore != null)
            {
                var onlinestore = mainmodel.searchdetails.onlinestore;
                if (sincaitems != null)
                {
                    var itemUID = sincaitems.UID;
                    var wooid = sincaitems.wooid;
                    if (onlinestore == "VALTERO")
                    {
                        // No request is made for VALTERO; the user only sees this message.
                        MessageBox2.GetService().ShowE("Please Publish an Product", "", 5);
                    }
                    else if (onlinestore == "ECWID")
                    {
                        var ecwidclient = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        // The product is addressed by the row's wooid, as in OnlineEnable.
                        var ecwirequest = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Put);
                        ecwirequest.AddHeader("accept", "application/json");
                        ecwirequest.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        ecwirequest.AddHeader("Content-Type", "application/json");

                        // Construct the JSON payload programmatically
                        var variantRequest = new
                        {
                            enabled = false
                        };

                        // Serialize the payload and add it to the request
                        var jsonPayload = JsonConvert.SerializeObject(variantRequest, ZendeRixHelper.JsonSettings);
                        // The body is just {"enabled":false}.
                        ecwirequest.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);

                        // Execute the request and get the response
                        var response = await ecwidclient.ExecutePutAsync(ecwirequest);

                        // Only a 200 status, whose enum name is "OK", counts as success.
                        if (response.StatusCode.ToString() == "OK")
                        {
                            MessageBox2.GetService().ShowMD("Unpulished Successfully #" + wooid, "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None, false, "", "", "");
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Failed #" + wooid, "", 3);
                        }
                    }
                    else
                    {
                        // Stores other than VALTERO and ECWID return without a message.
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
        /// Fills mainmodel.ssitemlist with the local items whose uidx equals searchdetails.woouid.
        /// Each row carries a tax-adjusted price, current stock and the online id stored for the
        /// chosen store. In ECWID article mode, the match widens to every item sharing the base
        /// article number, and stock comes from the central stock service.
        /// </summary>
        public static async Task LoadWooItemSearch(AllMainOnlineModel mainmodel)
        {
           
            // Awaited before the static _itemList.ItemList is read below.
            await PelbeVanItemHelper.LoadItems();

            // Runs before the store and search checks, so it happens even when those checks stop
            // the method.
            mainmodel.ssitemlist.Dispose();

            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                    // The search text only has to be non-empty. Matching itself uses
                    // searchdetails.woouid.
                    if (!string.IsNullOrEmpty(mainmodel.searchdetails.itemsearch))
                    {


                        var selectedonline = mainmodel.searchdetails.onlinestore;
                        // Each store branch below reassigns this list to its own filtered result.
                        var searchItems = Models.ItemsModel._itemList.ItemList.ToList();
                        var uuid = mainmodel.searchdetails.woouid;
                        var onlineid = "";

                        if (selectedonline == "ECWID")
                        {

                            searchItems = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == uuid).ToList();
                            // True when any item with this uidx has a non-empty Ecwid id in its
                            // moredetails.
                            bool found = searchItems.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Ecwid.id));

                            // With the Ecwid Article setting on, the match widens by article
                            // number. In that case onlineid stays empty, so the rows get an empty
                            // wooid.
                            if (ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                // Check if there is any item in _itemList.ItemList with uidx equal to uuid
                                var itemWithUuid = Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == uuid)
                                    ? Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == uuid).First()
                                    : null;

                                // Assign the ArticleNo if item found, else empty
                                var ArticleNumber = itemWithUuid != null ? itemWithUuid.moredetails.StockDetails.ArticleNo : "";

                                if (found)
                                {
                                    // The regex needs a hyphen between two word characters. For
                                    // "AB12-RED", the first Substring keeps "AB12-" and the second
                                    // keeps "AB12".
                                    if (!string.IsNullOrEmpty(ArticleNumber) && Regex.IsMatch(ArticleNumber, @"\b-\b"))
                                    {
                                        ArticleNumber = ArticleNumber.Substring(0, ArticleNumber.IndexOf("-") + 1);
                                        ArticleNumber = ArticleNumber.Substring(0, ArticleNumber.IndexOf("-"));

                                    }
                                    // Selects every item whose ArticleNo contains the base number,
                                    // ignoring case, so "AB12-BLUE" and "AB12" both match "AB12".
                                    // With an empty base number, Contains("") is true for every
                                    // item.
                                    searchItems = Models.ItemsModel._itemList.ItemList
                                  .Where(item => item.moredetails.StockDetails.ArticleNo.ToLower().Contains(ArticleNumber.ToLower() + "-")
                                   || item.moredetails.StockDetails.ArticleNo.ToLower().Contains(ArticleNumber.ToLower())).ToList();
                                }

                            }
                            else
                            {
                                if (found)
                                {
                                    // Taken from the first matched item.
                                    onlineid = searchItems.First().moredetails.ecom.Ecwid.id;
                                }
                            }

                        }
                        else if (selectedonline == "VALTERO")
                        {
                            // Same as the ECWID path without article mode, but the online id is
                            // the stored Valtero id.
                            searchItems = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == uuid).ToList();
                            bool found = searchItems.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Valtero.id));
                            if (found)
                            {
                                onlineid = searchItems.First().moredetails.ecom.Valtero.id;
                            }
                        }
                        else
                        {
                            // Any other store uses the stored Woo id.
                            searchItems = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == uuid).ToList();
                            bool found = searchItems.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Woo.id));
                            if (found)
                            {
                                onlineid = searchItems.First().moredetails.ecom.Woo.id;
                        }
                        }

                        if (searchItems != null)
                        {
                            // The grid list is emptied before the matched items are added.
                            mainmodel.ssitemlist.sincalist.Clear();

                            PelbevanItems ssitems = new PelbevanItems();

                            foreach (var item in searchItems)
                            {
                                ssitems.UID = item.uidx;
                                ssitems.Name = item.Name;
                                // The TaxCalc result with the flag set to true is rounded by
                                // Math.Round's default to-even rule, so 104.5 becomes 104 and
                                // 105.5 becomes 106.
                                ssitems.SellingPrice = Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(item.SellingPrice.ToString()), ZendeRixHelper.ToDouble(item.VAT.ToString()), true));
                                ssitems.MRP = ZendeRixHelper.ToDouble(item.MRP.ToString());
                                ssitems.size = item.size.ToString();
                                ssitems.SellingPrice1 = ZendeRixHelper.ToDouble(item.SellingPrice1.ToString());
                                ssitems.v = item.Brand.ToString();
                                ssitems.verify = item.verify.ToString();
                                // Every row gets the same onlineid, found once before the loop.
                                ssitems.wooid = onlineid;
                                ssitems.variant = "";
                                ssitems.parentid = "";
                                ssitems.Color = item.moredetails.StockDetails.Colour;
                                // Stock is awaited one item at a time, so the loop takes as long
                                // as all the lookups together.
                                ssitems.Stock = await PelbeVanItemHelper.GetCurrentStock(item.uidx);
                                mainmodel.ssitemlist.AddPelbeVanList(ssitems.ShallowCopy());
                            }

                            // Only in ECWID article mode is the stock just computed overwritten
                            // with the central total for each row.
                            if(selectedonline == "ECWID" && ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                foreach (var row in mainmodel.ssitemlist.sincalist)
                                {
                                    var ecwidclient = new RestClient("http://stock-api.example:8080/");
                                    var ecwirequest = new RestRequest("getstockfromcentral", Method.Post);
                                    centralstock _center = new centralstock();
                                    // The request body carries the row UID and a fixed database
                                    // name.
                                    _center.uid = row.UID;
                                    _center.db= "centralsync_demo";
                                    // Build the request
                                    ecwirequest.AddJsonBody(_center);
                                    ecwirequest.AddHeader("Content-Type", "application/json");

                                    // Execute the request
                                    var ecwiresponse = await ecwidclient.ExecutePostAsync(ecwirequest);

                                    if(ecwiresponse.Content != null)
                                    {
                                        string dtb = ecwiresponse.Content.ToString();
                                        // When the reply is not valid JSON, mainmodel.list keeps
                                        // its previous value, so the total below comes from
                                        // whatever result it already held.
                                        if (ZendeRixHelper.IsValidJson(dtb))
                                        {
                                            mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<centralstock_Result>(dtb);
                                        }
                                        double totalstock = 0;
                                        totalstock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                        // All is used only as a loop: the lambda always returns
                                        // true, so every row is visited, and each row with this
                                        // UID gets the total.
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
                        // A store is chosen but the search text is empty.
                        MessageBox2.GetService().ShowE("Please Search an Item", "", 2);
                        return;
                    }
            }
            else
            {
                // No store is chosen; this is checked before the search text.
                MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2);
            }
        }

        /// <summary>
        /// Downloads the whole product list of one store into mainmodel.mainitem.onlineitem. It
        /// then sets FilterOnlineItem from searchdetails.onlineitemsearch, which the screen
        /// presumably binds to.
        /// </summary>
        public static async Task WooItemListCheck(AllMainOnlineModel mainmodel, bool ecwid = false, bool woo = false, bool valtero = false)
        {
            // Holds the page count in the Ecwid branch and the current page number in the
            // WooCommerce branch.
            int count = 0;
            // Only the first flag that is true is handled, checked in the order ecwid, woo, valtero.
            // With none set nothing happens.
            if (ecwid == true)
            {
                // This first request only reads total and count, which size the paging loop below.
                var ecwidclient = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                var ecwirequest = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products", Method.Get);
                ecwirequest.AddHeader("accept", "application/json");
                ecwirequest.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                var ecwiresponse = await ecwidclient.ExecuteGetAsync(ecwirequest);

                if (ecwiresponse.StatusCode == HttpStatusCode.OK)
                {
                    string dt = ecwiresponse.Content.ToString();
                    if (dt != null)
                    {
                        // mainitem is cleared only after a 200 status and non-null content, so a
                        // failed call leaves the old list in place.
                        mainmodel.mainitem.Dispose();
                        mainmodel.ecwiditems = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.ecwid.products.EcwidRoot>(dt);
                        int totalItems = mainmodel.ecwiditems.total;
                        int itemsPerRequest = mainmodel.ecwiditems.count;
                        // Ceiling division: a total of 250 with 100 per page gives (250 + 99) /
                        // 100 = 3 pages. A count of 0 gives 0 pages, so the loop is skipped.
                        count = itemsPerRequest > 0 ? (totalItems + itemsPerRequest - 1) / itemsPerRequest : 0;
                        int offset = 0;
                        for (int i = 0; i < count; i++)
                        {
                            // The offset starts at 0 and is set to 100 after each page. With the
                            // multiplication by i, the offsets run 0, 100, 200, 300, which lines
                            // up with the pages when Ecwid returns 100 items per page.
                            offset *= i;
                            var ecwidclient2 = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            var ecwirequest2 = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products?offset="+offset, Method.Get);
                            ecwirequest2.AddHeader("accept", "application/json");
                            ecwirequest2.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                            // Execute the request and get the response
                            var ecwiresponse2 = await ecwidclient2.ExecuteGetAsync(ecwirequest2);
                            string dt1 = ecwiresponse2.Content.ToString();

                            // ecwiditems is replaced by each page in turn, so after the loop it
                            // holds only the last page.
                            mainmodel.ecwiditems = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.ecwid.products.EcwidRoot>(dt1);
                            offset = 100;

                            foreach (var item in mainmodel.ecwiditems.items)
                            {
                                // Items whose id is already in onlineitem are skipped, so
                                // overlapping pages do not add duplicates.
                                if (!mainmodel.mainitem.onlineitem.Any(existingItem => existingItem.itemid == item.id.ToString()))
                                {
                                    // The single mainmodel.oitems is refilled for each product and
                                    // added through ShallowCopy.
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
                        // With search text, every item is kept but sorted: exact name matches
                        // (ignoring case) first, then names containing the text. For "shirt",
                        // "Shirt" comes before "Blue Shirt", and "Cap" comes last.
                        mainmodel.mainitem.FilterOnlineItem = string.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch)
                        ? mainmodel.mainitem.onlineitem.ToList()
                        : mainmodel.mainitem.onlineitem
                            .OrderByDescending(item => item.itemname.Equals(mainmodel.searchdetails.onlineitemsearch, StringComparison.OrdinalIgnoreCase))
                            .ThenByDescending(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())).Distinct().ToList();


                    }
                }
                else
                {
                    // Only a non-200 reply to the first request shows this message.
                    MessageBox2.GetService().ShowE("No items Found", "", 2);
                }
            }
            else if (woo == true)
            {
                var client = new WooCommerceNET.RestAPI(Models.SettingsModel._PelbevanSet.ecom.woocom.WooServer, Models.SettingsModel._PelbevanSet.ecom.woocom.Wookey, Models.SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                // Unlike the Ecwid branch, the list is cleared before any request is made.
                mainmodel.mainitem.Dispose();
                if (client != null)
                {
                        WooCommerceNET.WooCommerce.v3.WCObject wc = new WooCommerceNET.WooCommerce.v3.WCObject(client);
                        ZendeRix.Models.UIModel.dataItem oitems = new ZendeRix.Models.UIModel.dataItem();

                        var dic = new Dictionary<string, string>();
                        // Pages of 100 products are requested, starting from page 1.
                        dic.Add("per_page", "100");
                        count = 1;
                        dic.Add("page", count.ToString());

                        List<WooCommerceNET.WooCommerce.v3.Product> products = new List<WooCommerceNET.WooCommerce.v3.Product>();
                        bool endWhile = false;
                        // The loop asks for the next page until a page comes back empty. With 230
                        // products, pages 1 to 3 return 100, 100 and 30, page 4 returns none, and
                        // count ends at 4.
                        while (endWhile == false)
                        {
                            var wooitems = await wc.Product.GetAll(dic);
                            // A null page ends the method with mainitem already cleared and
                            // nothing added, even if earlier pages were fetched.
                            if (wooitems == null)
                            {
                                return;
                            }
                            else
                            {
                                if (wooitems.Count > 0)
                                {
                                    products.AddRange(wooitems);

                                    dic["page"] = (++count).ToString();
                                }
                                else
                                {
                                    endWhile = true;
                                }
                            }
                        }

                        foreach (var item in products)
                        {
                            // The SKU is blank, the unit is "NOS", the discount is 0, and the
                            // product price fills both price and disc_price.
                            oitems.itemid = item.id.ToString();
                            oitems.sku = "";
                            oitems.itemname = item.name;
                            oitems.unit = "NOS";
                            oitems.price = ZendeRixHelper.ToDouble(item.price.ToString());
                            oitems.discount = 0;
                            oitems.disc_price = ZendeRixHelper.ToDouble(item.price.ToString());
                            oitems.Stock = ZendeRixHelper.ToDouble(item.stock_quantity.ToString());
                            // Only the status "publish" counts as enabled; drafts and every other
                            // status show as disabled.
                            if (item.status == "publish")
                            {
                                oitems.enable = true;
                            }
                            else
                            {
                                oitems.enable = false;
                            }

                            mainmodel.mainitem.Addonlineitem(oitems.ShallowCopy());
                        }
                        // Unlike the Ecwid branch, search text filters the list by a
                        // case-insensitive substring match, without sorting or Distinct.
                        mainmodel.mainitem.FilterOnlineItem = (!string.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch)) ? mainmodel.mainitem.onlineitem.Where(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())) : mainmodel.mainitem.onlineitem.ToList();

                }
            }
            else if (valtero == true)
            {
                // The raw item search text is sent as the json field of the request.
                string itemsearchdata = mainmodel.searchdetails.itemsearch;
                var _data = new
                {
                    key = Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                    secret = Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                    json = itemsearchdata
                };

                var rem = await ZendeRixHelper.RestGet("pelbevan_products_list", _data, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);

                if(rem != null)
                {
                    if (rem.success)
                    {
                        // mainitem is cleared only when the call succeeds, so the earlier list
                        // stays when success is false.
                        mainmodel.mainitem.Dispose();
                        // rem.data is parsed as an ItemRoot, and its data entries become the
                        // online rows.
                        mainmodel.itemsdd = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.telvara.items.ItemRoot>(rem.data);
                        ZendeRix.Models.UIModel.dataItem oitems = new ZendeRix.Models.UIModel.dataItem();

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
                            // Every product from this store is marked enabled.
                            oitems.enable = true;
                            mainmodel.mainitem.Addonlineitem(oitems.ShallowCopy());
                        }
                        mainmodel.mainitem.FilterOnlineItem = (!string.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch)) ? mainmodel.mainitem.onlineitem.Where(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())) : mainmodel.mainitem.onlineitem.ToList();
                    }
                    else
                    {
                        // A reply with success false is shown as a settings problem, and the
                        // current list is kept.
                        MessageBox2.GetService().ShowS("Check api key AND Secret in Settings", "", 2);
                    }
                }
                else
                {
                    // A null reply also points to the settings, but it clears the list as well.
                    MessageBox2.GetService().ShowI("Check api key AND Secret in Settings", "", 2);
                    mainmodel.mainitem.Dispose();
                }
            }
        }

    }
}
