using Newtonsoft.Json;
using RestSharp;
using ZendeRix.CoreModels;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.UIModel;
using ZendeRix.Sealed;
using ZendeRix.Service;
using ZendeRix.uc;
using ZendeRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using static ZendeRix.Models.Osale;
namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Links the pending online product id to the local item under the selected store and
        /// clears the verify flag. Nothing happens if the user declines, no store is selected, or
        /// no item is given.
        /// </summary>
        public static async Task onlineItemIdMerge(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (await MessageBox2.GetService().ShowMD("Are you sure want Merge?", "Confirm Merge") == Constants.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    string onlinestore = mainmodel.searchdetails.onlinestore;
                    ItemsModel.more_details _Details = new ItemsModel.more_details();
                    try
                    {
                        if (sincaitems != null)
                        {
                            
                            string ID = sincaitems.UID;
                            // data load into _Details...
                            string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(ID) + "'", "");
                            if (ZendeRixHelper.IsValidJson(datastring))
                            {
                                // The ?? keeps _Details non-null when the stored JSON is the
                                // literal null. Invalid JSON leaves the fresh default object in
                                // place.
                                _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring) ?? new ItemsModel.more_details();
                            }
                            // Store names are compared exactly and case-sensitively. Any value
                            // other than VALTERO or ECWID is written as a Woo id.
                            if (onlinestore == "VALTERO")
                            {                               
                                _Details.ecom.Valtero.id = mainmodel.oitemsTemp.itemid;
                            }
                            else if (onlinestore == "ECWID")
                            {                               
                                _Details.ecom.Ecwid.id = mainmodel.oitemsTemp.itemid;
                                
                            }
                            else
                            {
                              
                                _Details.ecom.Woo.id = mainmodel.oitemsTemp.itemid;                                            
                            }
                            string datastringS = JsonConvert.SerializeObject(_Details);
                            // Clearing verify removes the pending "Update" flag that OnlineSync
                            // checks, at the same time the id is written.
                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                            await MessageBox2.GetService().ShowMD("Online Item Id Merged to Pelbevan", "");
                            // This is reached only after the write and the message. If anything
                            // throws, the pending online id stays in place.
                            mainmodel.oitemsTemp.itemid="";
                        }
                    }
                    catch (Exception yy)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the selected item's product from the chosen online store and clears the matching
        /// ids locally. The local rows are changed only after the store reports success.
        /// </summary>
        public static async Task Onlinedelete(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            ItemsModel.more_details _Details = new ItemsModel.more_details();
            if (await MessageBox2.GetService().ShowMD("Are you sure want Delete?", "Confirm Delete") == Constants.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    string onlinestore = mainmodel.searchdetails.onlinestore;

                    try
                    {
                        if (sincaitems != null)
                        {
                            string wooid = sincaitems.wooid;
                            string ID = sincaitems.UID;
                            string article = sincaitems.parentid;
                            // Valtero deletion goes through the pelbevan_products_delete endpoint.
                            // Its message is shown when it reports failure.
                            if (onlinestore == "VALTERO")
                            {
                                var CredDirty = new { Key = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey, pass = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, id = wooid };
                                Responsex postsend = await ZendeRixHelper.RestPost("pelbevan_products_delete", CredDirty, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                if (postsend.success)
                                {
                                    _Details.ecom.Valtero.id = "";                                   
                                    string datastring = JsonConvert.SerializeObject(_Details);
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `verify` = '' , moredetails = '" + SqlText(datastring) + "' WHERE (`UID` = '" + SqlText(ID) + "');", " Woo item Deleted ");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE(postsend.message.ToString());
                                }
                            }
                            else if (onlinestore == "ECWID")
                            {
                                var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Delete);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                RestResponse response = await client.DeleteAsync(request);

                                // This second request removes the product's combinations after the
                                // product itself. It reuses the same client and headers.
                                var request2 = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations", Method.Delete);
                                request2.AddHeader("accept", "application/json");
                                request2.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request2.AddHeader("content-type", "application/json");
                                RestResponse response2 = await client.DeleteAsync(request2);
                                string status = response.StatusCode.ToString();

                                // Success depends only on the product delete returning HTTP 200 by
                                // its enum name. Any other code, 204 included, is reported as a
                                // failure. The combinations delete result is never checked.
                                if (status == "OK")
                                {
                                    // With the Ecwid Article setting on, the Ecwid id and
                                    // variantId are cleared on every local row of the same
                                    // article, not just the selected one.
                                    if (ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                    {
                                        // All rows are read into this list before any UPDATE runs,
                                        // so no UPDATE executes while the stream is still being
                                        // enumerated.
                                        var datastringRows = new List<EcwidDeleteRow>();
                                        // This matches every row whose ArticleNo equals the
                                        // selected item's parentid. When moredetails is not valid
                                        // JSON the CASE yields '', so with an empty parentid those
                                        // rows match too. A missing ArticleNo path yields NULL,
                                        // which never matches.
                                        await foreach (var o in PelbeVanDb.MySQLStreamAsync("SELECT *,(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'variantid',(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'wooid' FROM items WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) = '" + SqlText(article) + "' ", reader => new EcwidDeleteRow
                                        {
                                            UID = PelbeVanDb.SafeStr(reader, "UID"),
                                            variantid = PelbeVanDb.SafeStr(reader, "variantid"),
                                            wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                        }))
                                        {
                                            datastringRows.Add(o);
                                        }
                                        if (datastringRows.Count != 0)
                                        {
                                            foreach (EcwidDeleteRow row in datastringRows)
                                            {
                                                string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(row.UID) + "'");
                                                if (ZendeRixHelper.IsValidJson(datastring))
                                                {
                                                    _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                                                }
                                                _Details.ecom.Ecwid.id = "";
                                                _Details.ecom.Ecwid.variantId = "";

                                                string datastringS = JsonConvert.SerializeObject(_Details);
                                                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(row.UID) + "');");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(ID) + "'");
                                        if (ZendeRixHelper.IsValidJson(datastring))
                                        {
                                            _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring) ?? new ItemsModel.more_details();
                                        }
                                        _Details.ecom.Ecwid.id = "";
                                        _Details.ecom.Ecwid.variantId = "";
                                        string datastringS = JsonConvert.SerializeObject(_Details);
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                                    }

                                    await MessageBox2.GetService().ShowMD("Item Deleted FROM online", "");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Deletion Failed");
                                }
                            }
                            else if (onlinestore == "WOO")
                            {
                                var wooRest = new RestAPI(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.WooServer, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.Wookey, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.Woosecret);

                                if (wooRest == null)
                                {
                                    return;
                                }
                                var wcObject = new WCObject(wooRest);
                                // With force false, WooCommerce moves the product to the trash
                                // instead of removing it permanently. Success is judged only by
                                // the returned id matching the requested one.
                                var products = await wcObject.Product.Delete((ulong)ZendeRixHelper.ConvertToInt(wooid), false);
                                if (products.id == (ulong)ZendeRixHelper.ConvertToInt(wooid))
                                {
                                    _Details.ecom.Woo.id = "";
                                    string datastring = JsonConvert.SerializeObject(_Details);
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastring) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');", "Woo item Deleted ");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Deletion Failed");
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row");
                        }
                    }
                    catch (Exception ex1)
                    {
                        MessageBox2.GetService().ShowMD(ex1.Message, "");
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }
            }
        }

        /// <summary>
        /// Decides between an update sync and a plain sync from the item's verify column. The item
        /// must be non-null, because UID is read without a check.
        /// </summary>
        public static async Task OnlineSync(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                
                string ID = sincaitems.UID;
                // Update mode is used only when verify reads exactly "Update". Any other value, an
                // empty one included, runs a normal sync.
                if (await PelbeVanDb.MySQLStringAsync("SELECT verify FROM items WHERE items.UID = '" + SqlText(ID) + "';") == "Update")
                {
                    await SyncOnlineItems(mainmodel, sincaitems, ID, true);
                }
                else
                {
                    await SyncOnlineItems(mainmodel, sincaitems, ID);
                }
            }
            else
            {
                MessageBox2.GetService().ShowE("Please SELECT a row");
            }
        }

        /// <summary>
        /// Pushes one local item to the selected online store and records the returned online ids.
        /// Outcomes are reported through Comms instead of exceptions, except when the update-mode
        /// row lookup finds nothing.
        /// </summary>
        public static async Task SyncOnlineItems(AllMainOnlineModel mainmodel, PelbevanItems sincaitems, string ID = "", bool update = false)
        {
            var okm = true;
            var item = new Items();

            // All of the sync work runs on a thread-pool thread. Picture and gcpath assignments go
            // through UITask.Run, and the Bitmaps are created inside those calls too.
            await Task.Run(async () =>
            {
                string onlinestore = "";
                string updatestatus = "";

                if (update)
                {
                    ID = sincaitems.UID;
                    var itemm = await PelbeVanDb.MySQLModelAsync(@"SELECT * FROM items WHERE items.uid= '" + SqlText(ID) + "';",
                        reader => new Items
                        {
                            UID = PelbeVanDb.SafeStr(reader, "UID"),
                            ItemName = PelbeVanDb.SafeStr(reader, "ItemName"),
                            Weight1 = PelbeVanDb.SafeStr(reader, "weight1"),
                            Weight = PelbeVanDb.SafeStr(reader, "weight"),
                            Grade = PelbeVanDb.SafeStr(reader, "grade"),
                            Tags = PelbeVanDb.SafeStr(reader, "tags"),
                            shippingclass = PelbeVanDb.SafeStr(reader, "shippingclass"),
                            shippingweight = PelbeVanDb.SafeStr(reader, "shippingweight"),
                            Colors = PelbeVanDb.SafeStr(reader, "colors"),
                            Values = PelbeVanDb.SafeStr(reader, "values"),
                            Range = PelbeVanDb.SafeStr(reader, "range"),
                            explanation = PelbeVanDb.SafeStr(reader, "explanation"),
                            UnitForArticle = PelbeVanDb.SafeStr(reader, "UnitForArticle"),
                            StockBottomLimit = PelbeVanDb.SafeStr(reader, "StockBottomLimit"),
                            PackageSize = PelbeVanDb.SafeStr(reader, "PackageSize"),
                            Picture = (byte[])reader["Picture"],
                            imgjson = PelbeVanDb.SafeStr(reader, "imgjson"),
                            Description = PelbeVanDb.SafeStr(reader, "Description"),
                            JadeID = PelbeVanDb.SafeStr(reader, "JadeID"),
                            SingleSize = PelbeVanDb.SafeStr(reader, "SingleSize"),
                            file_name = PelbeVanDb.SafeStr(reader, "file_name"),
                            file_path = PelbeVanDb.SafeStr(reader, "file_path"),
                            file = PelbeVanDb.SafeStr(reader, "file").Split(','),
                            active = PelbeVanDb.SafeInt(reader, "active"),
                            Published = PelbeVanDb.SafeInt(reader, "Published"),
                            inventory = PelbeVanDb.SafeInt(reader, "inventory"),
                            PriceA = PelbeVanDb.SafeStr(reader, "PriceA"),
                            PriceB = PelbeVanDb.SafeStr(reader, "PriceB"),
                            PriceC = PelbeVanDb.SafeStr(reader, "PriceC"),
                            PriceD = PelbeVanDb.SafeStr(reader, "PriceD"),
                            Online_PA = PelbeVanDb.SafeStr(reader, "Online_PA"),
                            Online_PB = PelbeVanDb.SafeStr(reader, "Online_PB"),
                            Online_PC = PelbeVanDb.SafeStr(reader, "Online_PC"),
                            Taxid = PelbeVanDb.SafeInt(reader, "Taxid"),
                            TaxType = PelbeVanDb.SafeStr(reader, "TaxType"),
                            Category = PelbeVanDb.SafeStr(reader, "Category"),
                            ShowCase = PelbeVanDb.SafeStr(reader, "ShowCase"),
                            ByName = PelbeVanDb.SafeInt(reader, "ByName"),
                            noofitems = PelbeVanDb.SafeInt(reader, "noofitems"),
                            Unit = PelbeVanDb.SafeStr(reader, "unit"),
                            length = PelbeVanDb.SafeStr(reader, "length"),
                            height = PelbeVanDb.SafeStr(reader, "height"),
                            width = PelbeVanDb.SafeStr(reader, "width"),
                            approx_cup = PelbeVanDb.SafeStr(reader, "approx_cup"),
                            more_details = new ItemsModel.more_details
                            {
                                ecom = new ItemsModel.Ecom
                                {
                                    Valtero = new ItemsModel.Valtero
                                    {
                                        id = PelbeVanDb.SafeStr(reader, "jheelid"),
                                    },
                                    Ecwid = new ItemsModel.Ecwid
                                    {
                                        id = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantid"),
                                    },
                                    Woo = new ItemsModel.Woo
                                    {
                                        id = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantid"),
                                    }
                                }
                            },
                        }
                        );
                    // If no row matches, [0] throws. This happens outside the try below, so the
                    // exception propagates to the awaiting caller instead of being reported
                    // through Comms.
                    item = itemm.ToList()[0];
                }

                onlinestore = mainmodel.searchdetails.onlinestore;

                try
                {                   
                    var Itemchek = await PelbeVanDb.MySQLStringAsync("SELECT row_index FROM items WHERE uid= '" + SqlText(ID) + "';");
                    // int.Parse throws on any non-numeric result. The catch below then refreshes
                    // the list and reports a failed sync. A row_index of 0 or less shows the
                    // session message instead.
                    if (int.Parse(Itemchek)>0 )
                    {
                        IEnumerable<dynamic> itemlists = await PelbeVanDb.MySQLModelAsyncAs("SELECT UID,row_index,moredetails FROM items WHERE uid= '" + SqlText(ID) + "';");

                        foreach (var itemlists2 in itemlists)
                        {
                            string datastring =  itemlists2.moredetails ?? "";
                            if (ZendeRixHelper.IsValidJson(datastring))
                            {
                                item.more_details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                            }
                            var uidD = PelbeVanDb.SafeStr(itemlists2, "UID");
                            // UID equality here is an exact ordinal comparison.
                            if (uidD == ID)
                            {
                                await Task.Run(async () =>
                                {
                                    bool tendimg = true;

                                    ObservableCollection<string> paths = new ObservableCollection<string>();
                                    if (item.Picture != null)
                                    {
                                        try
                                        {
                                            paths = PelbeVanOnlineItemHelper2.GetService().picturesounlinesave(uidD, tendimg);
                                            // If paths is empty, paths[0] throws. The catch then
                                            // sets Picture to null, and the later Count checks
                                            // skip the list handling.
                                            if (paths[0] != "nofilefound")
                                            {
                                                await UITask.Run(() =>
                                                {
                                                    item.Picture = new Bitmap(paths[0]);
                                                });
                                            }
                                            else
                                            {
                                                await UITask.Run(() =>
                                                {
                                                    item.Picture = null;
                                                });
                                            }
                                            // For a real file path whose directory no longer
                                            // exists, Picture is cleared even if the Bitmap above
                                            // was built.
                                            if (paths[0] != null)
                                            {
                                                isExist = System.IO.Directory.Exists(new FileInfo(paths[0]).DirectoryName);
                                                if (isExist == false)
                                                {
                                                    await UITask.Run(() =>
                                                    {
                                                        item.Picture = null;
                                                    });
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            await UITask.Run(() =>
                                            {
                                                item.Picture = null;
                                            });
                                        }
                                        PelbeVanOnlineItemHelper2.GetService().PersistListTemplate(uidD, true);
                                        string imagedetails =item.imgjson;
                                        // In this branch the UID is appended unconditionally. For
                                        // example, an empty imgjson with UID "A1" gives "A1;A1",
                                        // and "x" gives "x;A1".
                                        if (string.IsNullOrEmpty(item.imgjson))
                                        {
                                            imagedetails = uidD;
                                        }

                                        imagedetails += ";" + uidD;

                                        PelbeVanOnlineItemHelper2.GetService().SaveImgDetails(imagedetails, uidD);

                                        // The first path is the main picture, already handled
                                        // above. Only the remaining paths go to gcpath and the
                                        // "<BaseDirectory><UID>.txt" list.
                                        if (paths.Count > 0)
                                        {
                                            // paths is the same collection later assigned to
                                            // gcpath, so it is changed through UITask.Run like
                                            // that assignment.
                                            await UITask.Run(() => { paths.RemoveAt(0); });
                                        }
                                        if (paths.Count > 0)
                                        {
                                            await UITask.Run(() => { gcpath = paths; });
                                            PelbeVanOnlineItemHelper2.GetService().PersistList(uidD, false);
                                            path = AppDomain.CurrentDomain.BaseDirectory + uidD + ".txt";
                                            gpath = path;
                                        }
                                    }
                                    else
                                    {
                                        // This branch is reached only when Picture is null. The
                                        // first attached file becomes the picture only if
                                        // PackageSize is set.
                                        if (item.PackageSize != "" && item.PackageSize != null)
                                        {
                                            if (item.file != null)
                                            {
                                                if (item.file.Length > 0)
                                                {
                                                    try
                                                    {
                                                        if (item.Picture == null)
                                                        {
                                                            clrimg = img(item.file[0], item.ItemName);
                                                            if (clrimg != "" && clrimg != null)
                                                            {
                                                                string image = System.Convert.ToString(clrimg);
                                                                FileInfo fInfo = new FileInfo(image);
                                                                long numBytes = fInfo.Length;
                                                                // Only files under 1,000,000 bytes, not 1,048,576,
                                                                // are loaded. Larger files leave Picture as it is.
                                                                if (numBytes < 1000000)
                                                                    await UITask.Run(() => { item.Picture = new Bitmap(image); });
                                                            }
                                                            else
                                                                await UITask.Run(() => { item.Picture = null; });
                                                        }
                                                        else
                                                            await UITask.Run(() => { item.Picture = null; });
                                                    }
                                                    catch
                                                    {
                                                        await UITask.Run(() => { item.Picture = null; });
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            await UITask.Run(() => { item.Picture = null; });
                                        }
                                        paths = PelbeVanOnlineItemHelper2.GetService().picturesounlinesave(uidD);
                                        Debugconsole.Write(paths.Count.ToString());
                                        // In this branch nothing is removed first, so every
                                        // returned path, including the first, goes to gcpath and
                                        // the list file.
                                        if (paths.Count > 0)
                                        {
                                            await UITask.Run(() => { gcpath = paths; });
                                            PelbeVanOnlineItemHelper2.GetService().PersistList(uidD, false);
                                            path = AppDomain.CurrentDomain.BaseDirectory + uidD + ".txt";
                                            gpath = path;
                                            string imagedetails = item.imgjson;
                                            if (string.IsNullOrEmpty(item.imgjson))
                                            {
                                                imagedetails = uidD;
                                            }
                                                
                                            // Here the UID is added only if it is not already a
                                            // substring. For example, imgjson "" gives "A1", "x"
                                            // gives "x;A1", and "A12" stays "A12" because it
                                            // already contains "A1".
                                            if(!imagedetails.Contains(uidD))
                                                imagedetails += ";" + uidD;
                                            PelbeVanOnlineItemHelper2.GetService().PersistListOnline(imagedetails, uidD);
                                        }
                                    }

                                    // The sync mode comes from ArticleUpdateCheck, not from the
                                    // update parameter. An empty result means "New" and anything
                                    // else means "Update". The update flag only decides whether
                                    // item is first loaded from the items row.
                                    string articlecheck = PelbeVanOnlineItemHelper2.GetService().ArticleUpdateCheck(uidD);
                                    updatestatus = articlecheck;
                                    if (string.IsNullOrEmpty(updatestatus))
                                    {
                                        articlecheck = " - New";
                                        updatestatus = "New";
                                    }
                                    else
                                    {
                                        articlecheck = " - Update";
                                        updatestatus = "Update";
                                    }

                                    await mainmodel.Comms("Updating Online Item" + articlecheck, 0);


                                    if (onlinestore == "VALTERO")
                                    {
                                        // PostValtero signals failure with -1. The returned id is
                                        // recorded only when it is not -1.
                                        int id = await PelbeVanOnlineItemHelper2.GetService().PostValtero(uidD, updatestatus);
                                        if (id == -1)
                                        {
                                            okm = false;
                                        }
                                        else
                                        {
                                            OnlineItemHelper Item = Singleton<OnlineItemHelper>.Instance;
                                            Item.jheelreturnid(id, uidD);
                                            item.more_details.ecom.Valtero.id = Convert.ToString(id);
                                        }
                                    }
                                    else if (onlinestore == "ECWID")
                                    {
                                        EcwidMethods Item = Singleton<EcwidMethods>.Instance;
                                        var data = Item.EcwidSync(uidD, updatestatus,item.Picture);
                                        int id = data.Item1;
                                        string vid = data.Item3;
                                        string respo = data.Item4;
                                        // Unlike Valtero, the Ecwid ids are still passed to
                                        // ecwidreturnid and copied into more_details when id is
                                        // -1. The only effect of -1 is that okm becomes false.
                                        if ((int)id == -1)
                                        {
                                            okm = false;
                                        }
                                        OnlineItemHelper Item2 = Singleton<OnlineItemHelper>.Instance;
                                        Item2.ecwidreturnid(id, vid, uidD);
                                        item.more_details.ecom.Ecwid.id = Convert.ToString(id);
                                        item.more_details.ecom.Ecwid.variantId = Convert.ToString(vid);
                                    }
                                    else if (onlinestore == "WOO")
                                    {
                                        WooMethods Item = Singleton<WooMethods>.Instance;
                                        var data = Item.wooSync(uidD, updatestatus, item.Picture);
                                        int id = data.Item1;
                                        string vid = data.Item3;
                                        string respo = data.Item4;
                                        string _parentid= data.Item5;
                                        // As with Ecwid, Wooreturnid and the more_details copy run
                                        // even when id is -1. The parent id from the sync is
                                        // passed on only for Woo.
                                        if ((int)id == -1)
                                        {
                                            okm = false;
                                        }
                                        OnlineItemHelper Item2 = Singleton<OnlineItemHelper>.Instance;
                                        Item2.Wooreturnid(id, vid, uidD, _parentid);
                                        item.more_details.ecom.Woo.id = Convert.ToString(id);
                                        item.more_details.ecom.Woo.variantId = Convert.ToString(vid);
                                    }

                                    // Refresh errors are swallowed here, so they change neither
                                    // okm nor the reported status.
                                    await UITask.Run(() =>
                                    {
                                        try
                                        {
                                            OnlineItemHelper Item = Singleton<OnlineItemHelper>.Instance;
                                            Item.OnlineItemUpdate();
                                        }
                                        catch
                                        {
                                        }
                                    });
                                    // okm is false only when a store call returned -1. Exceptions
                                    // take the catch path below instead.
                                    if (okm)
                                        await mainmodel.Comms("Online Item Synced - " + updatestatus + " : " + item.ItemName, 0);
                                    else
                                        await mainmodel.Comms("Online Sync Failed" + " - " + updatestatus + " : " + item.ItemName, 4);

                                    // Online pictures are handled after the status message,
                                    // whether the sync succeeded or not.
                                    PelbeVanOnlineItemHelper2.GetService().oNlinepictures(item.Picture, item.file_name, item.file_path);
                                });
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("listbox not session start from pelbevan");
                            }
                        }

                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("listbox not session start from pelbevan");
                    }
                }
                catch (Exception ex)
                {
                    Debugconsole.Write(ex.ToString());
                    
                    try
                    {
                        OnlineItemHelper Item = Singleton<OnlineItemHelper>.Instance;
                        Item.OnlineItemUpdate();
                            
                        // updatestatus is still "" if the failure came before the article check.
                        // The message then reads "Online Sync Failed -  : name".
                        await mainmodel.Comms("Online Sync Failed" + " - " + updatestatus + " : " + item.ItemName, 4);
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Removes one Ecwid combination of the product. Only variantId is cleared locally, and the
        /// product id is kept. Any store other than ECWID reports "Deletion Failed" without a
        /// request.
        /// </summary>
        public static async Task DeleteSingleVariant(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            ItemsModel.more_details _Details = new ItemsModel.more_details();
            if (await MessageBox2.GetService().ShowMD("Are you sure want Delete Variant?", "Confirm Delete") == Constants.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    string onlinestore = mainmodel.searchdetails.onlinestore;

                    try
                    {
                        if (sincaitems != null)
                        {                         
                            string wooid = sincaitems.wooid;
                            string ID = sincaitems.UID;
                            string variant = sincaitems.variant;
                            string article = sincaitems.parentid;
                            if (onlinestore == "ECWID")
                            {
                                var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations/" + variant, Method.Delete);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                RestResponse response = await client.DeleteAsync(request);
                                string status = response.StatusCode.ToString();

                                if (status == "OK")
                                {

                                    string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(ID) + "'");
                                    if (ZendeRixHelper.IsValidJson(datastring))
                                    {
                                        _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                                    }
                                    _Details.ecom.Ecwid.variantId = "";
                                    string datastringS = JsonConvert.SerializeObject(_Details);
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                                    
                                    MessageBox2.GetService().ShowMD("#" + variant + "variant Deleted","");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Deletion Failed");

                                }
                            }

                            else
                            {
                                MessageBox2.GetService().ShowE("Deletion Failed");
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row");
                        }
                    }
                    catch (Exception ex1)
                    {
                        MessageBox2.GetService().ShowMD(ex1.Message,"");
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }
            }
        }

        /// <summary>
        /// Sends the item's inventory and active values to the Valtero server whatever store is
        /// selected. There is no confirmation, and sincaitems must be non-null.
        /// </summary>
        public static async Task StockUpdate(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            var CredDirty = new { Key = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey, pass = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, product_id = sincaitems.wooid, inventory = sincaitems.inventory, active = sincaitems.active };
            Responsex postsend = await ZendeRixHelper.RestPost("pelbevan_inv_act", CredDirty, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
            if (postsend.success == true)
            {
                MessageBox2.GetService().ShowS("Online Inventory Updated", "", 2);
            }
            else
            {
                MessageBox2.GetService().ShowE(postsend.message, "", 2);
            }
        }

        /// <summary>
        /// Removes every Ecwid combination of the product. It then clears variantId on all local
        /// rows of the same base article that have one.
        /// </summary>
        public static async Task DeleteAllVariant(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            ItemsModel.more_details _Details = new ItemsModel.more_details();
            if (await MessageBox2.GetService().ShowMD("Are you sure want  Delete All Variant ?", "Confirm Delete") == Constants.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    string onlinestore = mainmodel.searchdetails.onlinestore;

                    try
                    {
                        if (sincaitems != null)
                        {
                            string wooid = sincaitems.wooid;
                            string ID = sincaitems.UID;
                            string variant = sincaitems.variant;
                            string article = sincaitems.parentid;
                            if (onlinestore == "ECWID")
                            {
                                var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations", Method.Delete);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                RestResponse response = await client.DeleteAsync(request);

                                string status = response.StatusCode.ToString();

                                if (status == "OK")
                                {
                                    // The pattern needs a hyphen with word characters on both
                                    // sides. The two Substring calls cut the article at its first
                                    // hyphen. For example, "AB12-RED-L" becomes "AB12-" and then
                                    // "AB12". An article without such a hyphen is used as is.
                                    if (System.Text.RegularExpressions.Regex.IsMatch(article, @"\b-\b"))
                                    {
                                        article = article.Substring(0, article.IndexOf("-") + 1);
                                        article = article.Substring(0, article.IndexOf("-"));
                                    }
                                    var datastringRows = new List<EcwidDeleteRow>();
                                    // This matches rows whose ArticleNo equals the base article or
                                    // starts with "base-". EscapeString leaves % and _ alone, so
                                    // those characters in the article act as LIKE wildcards. Rows
                                    // with invalid moredetails compare as '', so they match only
                                    // an empty article.
                                    await foreach (var o in PelbeVanDb.MySQLStreamAsync($"SELECT *,(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'varntid' FROM items WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlText(article)}-%' or (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlText(article)}'", reader => new EcwidDeleteRow
                                    {
                                        UID = PelbeVanDb.SafeStr(reader, "UID"),
                                        varntid = PelbeVanDb.SafeStr(reader, "varntid")
                                    }))
                                    {
                                        datastringRows.Add(o);
                                    }
                                    // The success message appears only when matching rows exist.
                                    // The list reloads either way.
                                    if (datastringRows.Count != 0)
                                    {
                                        foreach (EcwidDeleteRow rw in datastringRows)
                                        {
                                            // Rows without a variantId are left unchanged.
                                            if (!string.IsNullOrEmpty(rw.varntid))
                                            {
                                                string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(rw.UID) + "'");
                                                if(ZendeRixHelper.IsValidJson(datastring))
                                                {
                                                    _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                                                }
                                                _Details.ecom.Ecwid.variantId = "";                                               
                                                string datastringS = JsonConvert.SerializeObject(_Details);
                                                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(rw.UID) + "');");
                                            }
                                        }
                                        MessageBox2.GetService().ShowMD("All variant Deleted", "");
                                    }                                
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Deletion Failed");
                                }
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Deletion Failed");
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row");
                        }
                    }
                    catch (Exception ex1)
                    {
                        MessageBox2.GetService().ShowMD(ex1.Message,"");
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }
            }
        }

        /// <summary>
        /// Uploads the item's picture as the image of one Ecwid combination. Nothing is sent for
        /// other stores or when no base64 image is found. Only HTTP 200 produces a message.
        /// </summary>
        public static async Task VariantImage(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                string onlinestore = mainmodel.searchdetails.onlinestore;

                if (sincaitems != null)
                {                  
                    string ID = sincaitems.UID;
                    string wooid = sincaitems.wooid;
                    string variantid = sincaitems.variant;
                    string Itemname = sincaitems.Name;

                    if (onlinestore == "ECWID")
                    {
                        string status = "";
                        string base64String = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(ID);

                        if (!string.IsNullOrEmpty(base64String))
                        {                            
                            var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            RestRequest request = new RestRequest();

                            request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations/" + variantid + "/image", Method.Post);
                            
                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            request.AddHeader("content-type", "application/json");
                            
                            // The base64 string itself is the request body.
                            request.AddParameter("application/json", base64String, ParameterType.RequestBody);
                            RestResponse response = await client.ExecutePostAsync(request);
                            status = response.StatusCode.ToString();
                            string content = response.Content.ToString();
                            
                            if (status == "OK")
                            {
                                MessageBox2.GetService().ShowMD("Upload Variant image #" + variantid, "");  
                            }
                        }                     
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a row");
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("SELECT a Online Store");
            }
        }

        /// <summary>
        /// Clears the verify flag after confirmation, so the next OnlineSync runs without update
        /// mode. The online store is not contacted.
        /// </summary>
        public static async Task RemoveUpdate(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (await MessageBox2.GetService().ShowMD("Are you sure want Remove Update FROM Verify Column?", "Confirm") == Constants.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    if (sincaitems != null)
                    {                       
                        string ID = sincaitems.UID;
                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET verify = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                        MessageBox2.GetService().ShowS("Removed Update FROM Verify column");
                        await LoadWooItemSearch(mainmodel);
                    }
                    else
                    {
                        MessageBox2.GetService().ShowI("Please SELECT a row");
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowI("SELECT a Online Store");
                }
            }
        }

        /// <summary>
        /// Callers put the result inside single-quoted SQL literals. A null value is sent as an
        /// empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return MySqlConnector.MySqlHelper.EscapeString(value ?? "");
        }
    }
}
