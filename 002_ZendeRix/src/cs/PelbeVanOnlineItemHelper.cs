/*
 * Runs the operator actions of the online-store screen on the selected PelbevanItems row, for the
 * store code in mainmodel.searchdetails.onlinestore (VALTERO, ECWID or WOO). The actions merge a
 * remote id, delete products or variants, sync, enable, disable, and push stock or images. Each
 * remote id lives in the local items row's moredetails JSON under ecom.Valtero, ecom.Ecwid or
 * ecom.Woo. Most actions therefore read that JSON, change one id, write it back and often clear
 * the verify column. After a success they usually call LoadWooItemSearch to rebuild the local
 * rows, then WooItemListCheck to reload one store's remote product list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using static ZendeRix.Models.ecwid.products;
using static ZendeRix.Models.ItemsModel;
using System.Net;
using ZendeRix.Models.telvara;
using static ZendeRix.Models.telvara.items;
using System.Net.NetworkInformation;
using System.Windows;
using static System.Net.WebRequestMethods;
using MySqlConnector;
using System.Data;
using System.Net.Http;
using PdfSharp;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.Messaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using ZendeRix.Models.ecwid;
using Telegram.Bot.Types;
using CommunityToolkit.Mvvm.Input;
using System.Data.Common;
using static ZendeRix.cs.ZendeRixHelper;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.UIModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Copies the remote id the operator picked (mainmodel.oitemsTemp.itemid) into the selected
        /// local item's moredetails, under the store that is currently selected. A Yes/No prompt
        /// comes first. An empty store code or a null row ends the method without a message. Any
        /// exception during the read, write or dialogs is caught and dropped, so a failed merge
        /// shows nothing at all.
        /// </summary>
        public static async Task onlineItemIdMerge(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // Only a Yes answer continues. No, or closing the dialog, returns silently, and
            // nothing is read or written.
            if (await MessageBox2.GetService().ShowMD("Are you sure want Merge?", "Confirm Merge") == Constants.MessageBoxResult.Yes)
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    // The store code is copied once so every branch below compares against the
                    // same value, even if the screen changes it while the awaits run.
                    string onlinestore = mainmodel.searchdetails.onlinestore;
                    // Starts as a default structure. If the stored moredetails is not valid JSON,
                    // the merge writes this fresh structure with only the one id set.
                    ItemsModel.more_details _Details = new ItemsModel.more_details();
                    try
                    {
                        if (sincaitems != null)
                        {
                            
                            // The local item is addressed by its UID. The same UID is escaped
                            // through SqlText in both the SELECT and the UPDATE.
                            string ID = sincaitems.UID;
                            // data load into _Details...
                            string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(ID) + "'", "");
                            // Invalid or empty JSON keeps the default _Details. A deserializer
                            // result of null also falls back to a new default instance through the
                            // ?? operator.
                            if (ZendeRixHelper.IsValidJson(datastring))
                            {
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
                            // The whole structure is serialized again and replaces the column. The
                            // write therefore contains whatever more_details models, with the new
                            // store id in place.
                            string datastringS = JsonConvert.SerializeObject(_Details);
                            // The same statement clears verify, so after a merge the item no
                            // longer matches the verify='Update' filters used by OnlineSync and
                            // PelbeVanOnlineItembtn. Both values go through SqlText before they
                            // are placed inside the quotes.
                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                            // The confirmation is awaited, so the picked id is only cleared after
                            // the operator closes the dialog.
                            await MessageBox2.GetService().ShowMD("Online Item Id Merged to Pelbevan", "");
                            // The picked remote id is blanked after a merge, so a second merge
                            // needs a fresh pick from the remote list.
                            mainmodel.oitemsTemp.itemid="";
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the selected row's remote product from the chosen store. On success it blanks
        /// that store's id in the local moredetails, clears verify and refreshes the lists. The
        /// remote id always comes from sincaitems.wooid, which LoadWooItemSearch fills with the id
        /// for the selected store. Exceptions are shown in a message box. A missing row or store
        /// gets its own message.
        /// </summary>
        public static async Task Onlinedelete(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // One _Details instance serves every branch. The Ecwid article loop resets it for each
            // row, and the other branches load it once from the selected item.
            ItemsModel.more_details _Details = new ItemsModel.more_details();
            if (await MessageBox2.GetService().ShowMD("Are you sure want Delete?", "Confirm Delete") == Constants.MessageBoxResult.Yes)
            {
                // Checked after the confirmation, so an empty store code still shows the prompt
                // before the 'Please SELECT a Store' message.
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    // Store codes are compared exactly and case-sensitively. Only VALTERO, ECWID
                    // and WOO have branches, and any other code shows 'Deletion Failed'.
                    string onlinestore = mainmodel.searchdetails.onlinestore;

                    try
                    {
                        // A null row is reported as 'Please SELECT a row' inside the try.
                        if (sincaitems != null)
                        {
                            // For ECWID this is the Ecwid product id, for VALTERO the Valtero id
                            // and for WOO the WooCommerce id, matching how LoadWooItemSearch
                            // filled the row.
                            string wooid = sincaitems.wooid;
                            string ID = sincaitems.UID;
                            // parentid holds the Ecwid article number only when the list was built
                            // for ECWID. For other stores it is empty.
                            string article = sincaitems.parentid;
                            // Valtero deletion goes through the pelbevan_products_delete endpoint.
                            // Its message is shown when it reports failure.
                            if (onlinestore == "VALTERO")
                            {
                                // The body carries the Valtero key and secret from the saved
                                // settings and the row's remote id as id.
                                var CredDirty = new { Key = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey, pass = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, id = wooid };
                                // RestPost sends the body to the pelbevan_products_delete endpoint
                                // on the configured Valtero server and returns a Responsex with
                                // success and message.
                                Responsex postsend = await ZendeRixHelper.RestPost("pelbevan_products_delete", CredDirty, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                // Local data changes only on success. A rejected delete leaves the
                                // stored Valtero id in place, so the item still counts as listed.
                                if (postsend.success)
                                {
                                    // This read binds @uid as a parameter instead of splicing
                                    // SqlText into the statement. Both forms select the same row.
                                    string moredetails = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `items` WHERE `UID` = @uid;", new Dictionary<string, object?> { ["@uid"] = ID });
                                    if (ZendeRixHelper.IsValidJson(moredetails))
                                    {
                                        _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(moredetails) ?? new ItemsModel.more_details();
                                    }
                                    // A blank Valtero id makes the item count as new.
                                    // PelbeVanOnlineItembtn's create query selects rows whose
                                    // webId expression is ''.
                                    _Details.ecom.Valtero.id = "";
                                    string datastring = JsonConvert.SerializeObject(_Details);
                                    // verify is cleared in the same statement that writes the
                                    // JSON, so the item also drops out of the update-mode
                                    // selection.
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `verify` = '' , moredetails = '" + SqlText(datastring) + "' WHERE (`UID` = '" + SqlText(ID) + "');", " Woo item Deleted ");
                                    // The local rows are rebuilt first. WooItemListCheck is then
                                    // called with all three flags false, and none of its store
                                    // branches runs for that call.
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    // The server's message is shown as it came, and nothing local
                                    // changes.
                                    MessageBox2.GetService().ShowE(postsend.message.ToString());
                                }
                            }
                            else if (onlinestore == "ECWID")
                            {
                                // Ecwid products are addressed as api/v3/<shop
                                // id>/products/<product id> on the configured server, with the
                                // Ecwid secret sent as a Bearer token.
                                var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // The DELETE request targets the product itself, using the row's
                                // Ecwid product id.
                                var request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Delete);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                // DeleteAsync runs the product deletion first. Its status alone
                                // decides success below.
                                RestResponse response = await client.DeleteAsync(request);

                                // A second DELETE targets the product's combinations path. It is
                                // sent whatever the first call returned, and its own response is
                                // not inspected.
                                var request2 = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations", Method.Delete);
                                request2.AddHeader("accept", "application/json");
                                request2.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request2.AddHeader("content-type", "application/json");
                                RestResponse response2 = await client.DeleteAsync(request2);
                                // The status is compared by its enum name. Only exactly OK (HTTP
                                // 200) counts as success, so any other code, 204 NoContent
                                // included, takes the 'Deletion Failed' branch.
                                string status = response.StatusCode.ToString();

                                // On success both Ecwid ids are cleared locally, for one item or
                                // for a whole article family depending on the Article setting.
                                if (status == "OK")
                                {
                                    // In Article mode one Ecwid product carries every local item
                                    // with the same article number, as PelbeVanOnlineItembtn
                                    // stores one product id on each of them. Every such item
                                    // therefore loses its Ecwid ids. Otherwise only the selected
                                    // item is cleared.
                                    if (ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                    {
                                        var datastringRows = new List<EcwidDeleteRow>();
                                        // Rows are matched on moredetails.StockDetails.ArticleNo
                                        // being exactly equal to the row's article, not by prefix.
                                        // The JSON_VALID guards give rows with broken JSON an
                                        // empty value instead of making the query fail.
                                        await foreach (var o in PelbeVanDb.MySQLStreamAsync("SELECT *,(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'variantid',(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'wooid' FROM items WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) = '" + SqlText(article) + "' ", reader => new EcwidDeleteRow
                                        {
                                            UID = PelbeVanDb.SafeStr(reader, "UID"),
                                            variantid = PelbeVanDb.SafeStr(reader, "variantid"),
                                            wooid = PelbeVanDb.SafeStr(reader, "wooid"),
                                        }))
                                        {
                                            // All matching rows are collected first, so the stream
                                            // is fully read before the per-row reads and updates
                                            // start.
                                            datastringRows.Add(o);
                                        }
                                        // No matching rows means nothing is cleared locally, but
                                        // the success message and the reloads still follow.
                                        if (datastringRows.Count != 0)
                                        {
                                            foreach (EcwidDeleteRow row in datastringRows)
                                            {
                                                // Each row's full JSON is read again by UID, because
                                                // the stream only projected UID and the two Ecwid
                                                // ids.
                                                string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(row.UID) + "'");
                                                if (ZendeRixHelper.IsValidJson(datastring))
                                                {
                                                    _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring) ?? new ItemsModel.more_details();
                                                }
                                                else
                                                {
                                                    // A row with invalid JSON gets a fresh default
                                                    // structure here, so the previous row's details are
                                                    // never written into it.
                                                    _Details = new ItemsModel.more_details();
                                                }
                                                // Both the product id and the combination id are
                                                // cleared, because the combinations were deleted
                                                // together with the product.
                                                _Details.ecom.Ecwid.id = "";
                                                _Details.ecom.Ecwid.variantId = "";

                                                string datastringS = JsonConvert.SerializeObject(_Details);
                                                // The write also clears verify for each family
                                                // member.
                                                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(row.UID) + "');");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Non-article mode clears only the selected item. With
                                        // invalid JSON the default _Details from the top of the
                                        // method is written with blank ids.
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

                                    // The success message is awaited before the lists are rebuilt.
                                    // With no flags, WooItemListCheck only returns.
                                    await MessageBox2.GetService().ShowMD("Item Deleted FROM online", "");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    // A non-200 product delete leaves every local id unchanged.
                                    MessageBox2.GetService().ShowE("Deletion Failed");
                                }
                            }
                            else if (onlinestore == "WOO")
                            {
                                // The WooCommerceNET RestAPI client is built from the saved
                                // WooCommerce URL, key and secret.
                                var wooRest = new RestAPI(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.WooServer, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.Wookey, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.Woosecret);

                                if (wooRest == null)
                                {
                                    return;
                                }
                                // WCObject exposes the v3 endpoints. Product.Delete sends the
                                // product delete.
                                var wcObject = new WCObject(wooRest);
                                // The stored id text goes through ConvertToInt and is cast to
                                // ulong. The second argument false asks WooCommerce to move the
                                // product to the trash rather than delete it permanently.
                                var products = await wcObject.Product.Delete((ulong)ZendeRixHelper.ConvertToInt(wooid), false);
                                // Success means the returned product carries the same id that was
                                // sent. Any other reply leaves the local data as it was and shows
                                // no message.
                                if (products.id == (ulong)ZendeRixHelper.ConvertToInt(wooid))
                                {
                                    // Like the Valtero branch, this read binds @uid as a
                                    // parameter.
                                    string moredetails = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `items` WHERE `UID` = @uid;", new Dictionary<string, object?> { ["@uid"] = ID });
                                    if (ZendeRixHelper.IsValidJson(moredetails))
                                    {
                                        _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(moredetails) ?? new ItemsModel.more_details();
                                    }
                                    // Only the Woo id is blanked. Any Woo variantId stored for the
                                    // item stays.
                                    _Details.ecom.Woo.id = "";
                                    string datastring = JsonConvert.SerializeObject(_Details);
                                    // The JSON write clears verify in the same statement.
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastring) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');", "Woo item Deleted ");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                            }
                            else
                            {
                                // Any store code other than VALTERO, ECWID or WOO reaches this
                                // branch.
                                MessageBox2.GetService().ShowE("Deletion Failed");
                            }
                        }
                        else
                        {
                            // Shown when no row is selected but a store is.
                            MessageBox2.GetService().ShowE("Please SELECT a row");
                        }
                    }
                    catch (Exception ex1)
                    {
                        // The exception message is shown without awaiting the dialog, and the
                        // method then ends.
                        MessageBox2.GetService().ShowMD(ex1.Message, "");
                    }
                }
                else
                {
                    // Reached when the store code is empty after the operator confirmed.
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }
            }
        }

        /// <summary>
        /// Decides between an update sync and a plain sync from the item's verify column. With no
        /// item, only the row message is shown.
        /// </summary>
        public static async Task OnlineSync(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore) && sincaitems != null)
            {
                
                // The row's UID is both the verify lookup key and the ID handed to
                // SyncOnlineItems.
                string ID = sincaitems.UID;
                // Only a verify value of exactly 'Update' chooses update mode. Any other value,
                // empty included, uses the default false. A NULL column gives whatever
                // MySQLStringAsync returns for it, which is not 'Update'.
                if (await PelbeVanDb.MySQLStringAsync("SELECT verify FROM items WHERE items.UID = '" + SqlText(ID) + "';") == "Update")
                {
                    // Update mode makes SyncOnlineItems load the full items row before it syncs.
                    await SyncOnlineItems(mainmodel, sincaitems, ID, true);
                }
                else
                {
                    // Plain mode passes the same ID but leaves the local Items model empty, apart
                    // from what its moredetails fills in.
                    await SyncOnlineItems(mainmodel, sincaitems, ID);
                }
            }
            else
            {
                // Shown when either the store or the row is missing. The same text covers both
                // cases.
                MessageBox2.GetService().ShowE("Please SELECT a row");
            }
        }

        /// <summary>
        /// Pushes one item, ID, to the selected store through the store helper singletons, on a
        /// worker task. Progress and outcome are reported through mainmodel.Comms. When update is
        /// true, ID is replaced by the row's UID and the full items row is loaded first. Otherwise
        /// item stays a new Items and only its moredetails is filled, so the caller must pass ID.
        /// The picture steps set the shared gcpath, path and gpath fields before the store call is
        /// made.
        /// </summary>
        public static async Task SyncOnlineItems(AllMainOnlineModel mainmodel, PelbevanItems sincaitems, string ID = "", bool update = false)
        {
            // okm becomes false only when a store call returns id -1. It picks the final success
            // or failure message.
            var okm = true;
            // Starts as a default Items, so every field is empty or zero unless update mode loads
            // the row.
            var item = new Items();

            // The whole sync runs on a thread-pool task and is awaited. Every change to
            // item.Picture and gcpath is posted through UITask.Run instead of being made on this
            // task.
            await Task.Run(async () =>
            {
                // Both values are captured by the catch below, which reports a failed sync with
                // whatever updatestatus was reached, possibly still ''.
                string onlinestore = "";
                string updatestatus = "";

                if (update)
                {
                    // In update mode the ID argument is overwritten with the row's own UID.
                    ID = sincaitems.UID;
                    // Reads the items row into the local Items model. The as-cast gives Picture
                    // null for a NULL column and keeps the byte array otherwise. The ecom ids here
                    // come from the columns jheelid, wooid and variantid.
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
                            Picture = reader["Picture"] as byte[],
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
                                ecom = new ItemsModel.EcomDetails
                                {
                                    Valtero = new ItemsModel.EcomItem
                                    {
                                        id = PelbeVanDb.SafeStr(reader, "jheelid"),
                                    },
                                    Ecwid = new ItemsModel.EcomItem
                                    {
                                        id = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantid"),
                                    },
                                    Woo = new ItemsModel.EcomItem
                                    {
                                        id = PelbeVanDb.SafeStr(reader, "wooid"),
                                        variantId = PelbeVanDb.SafeStr(reader, "variantid"),
                                    }
                                }
                            },
                        }
                        );
                    // Takes the first row. An unknown UID gives an empty list, and [0] then throws
                    // before the try below is entered, so the exception leaves this method through
                    // the awaited task.
                    item = itemm.ToList()[0];
                }

                // The store code is read inside the task, so it is the value at the time the
                // worker runs.
                onlinestore = mainmodel.searchdetails.onlinestore;

                try
                {                   
                    // row_index must parse as an integer above 0 for the sync to go on. A
                    // non-numeric result makes int.Parse throw, and the catch below reports it as
                    // a failed sync.
                    var Itemchek = await PelbeVanDb.MySQLStringAsync("SELECT row_index FROM items WHERE uid= '" + SqlText(ID) + "';");
                    // Zero or a negative row_index shows the session message instead.
                    if (int.Parse(Itemchek)>0 )
                    {
                        // Reads UID, row_index and moredetails as dynamic rows, so each property
                        // name must match the column name exactly.
                        IEnumerable<dynamic> itemlists = await PelbeVanDb.MySQLModelAsyncAs("SELECT UID,row_index,moredetails FROM items WHERE uid= '" + SqlText(ID) + "';");

                        // The UID filter normally gives one row. Each row found replaces
                        // item.more_details in turn.
                        foreach (var itemlists2 in itemlists)
                        {
                            // A null moredetails becomes '' before the JSON check.
                            string datastring =  itemlists2.moredetails ?? "";
                            if (ZendeRixHelper.IsValidJson(datastring))
                            {
                                // Valid JSON replaces the whole more_details, including the ids
                                // that update mode took from the jheelid, wooid and variantid
                                // columns.
                                item.more_details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                            }
                            // The UID is read through SafeStr so a missing value becomes a string
                            // and can be compared.
                            var uidD = PelbeVanDb.SafeStr(itemlists2, "UID");
                            // Only a row whose UID equals ID is synced. Anything else shows the
                            // session message.
                            if (uidD == ID)
                            {
                                // A nested worker task does the picture work and the store call.
                                // It is awaited, so rows are handled one after another.
                                await Task.Run(async () =>
                                {
                                    // tendimg is only passed to picturesounlinesave in the
                                    // stored-picture branch. The other branch calls the
                                    // one-argument form.
                                    bool tendimg = true;

                                    ObservableCollection<string> paths = new ObservableCollection<string>();
                                    // Two picture paths. An item whose Picture holds stored data
                                    // goes through picturesounlinesave and keeps the first
                                    // returned file as its main Bitmap. An item without stored
                                    // data can take a picture from its first attached file.
                                    // Outside update mode Picture is always null here, so the
                                    // second path runs.
                                    if (item.Picture != null)
                                    {
                                        try
                                        {
                                            // The returned list's first entry is the main picture
                                            // file. The rest become the extra pictures.
                                            paths = PelbeVanOnlineItemHelper2.GetService().picturesounlinesave(uidD, tendimg);
                                            // A first entry equal to 'nofilefound' means there is
                                            // no usable file, and Picture is cleared. An empty
                                            // list makes paths[0] throw, which the catch below
                                            // also turns into a null Picture.
                                            if (paths[0] != "nofilefound")
                                            {
                                                await UITask.Run(() =>
                                                {
                                                    // The Bitmap is created from the file on the UI
                                                    // thread. A System.Drawing.Bitmap built from a path
                                                    // keeps that file open while the Bitmap lives.
                                                    item.Picture = new System.Drawing.Bitmap(paths[0]);
                                                });
                                            }
                                            else
                                            {
                                                await UITask.Run(() =>
                                                {
                                                    item.Picture = null;
                                                });
                                            }
                                            // A null first entry skips the folder test.
                                            if (paths[0] != null)
                                            {
                                                // FileInfo resolves a bare name against the current
                                                // directory. For 'nofilefound' the folder is the
                                                // working directory, which exists, so Picture stays
                                                // as set above.
                                                isExist = System.IO.Directory.Exists(new FileInfo(paths[0]).DirectoryName);
                                                if (isExist == false)
                                                {
                                                    await UITask.Run(() =>
                                                    {
                                                        // A main picture whose folder is gone is dropped,
                                                        // and the sync then goes on without a picture.
                                                        item.Picture = null;
                                                    });
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            // Any failure while reading paths or building the
                                            // Bitmap leaves the item without a picture, and the
                                            // sync goes on.
                                            await UITask.Run(() =>
                                            {
                                                item.Picture = null;
                                            });
                                        }
                                        // PersistListTemplate is called with the UID and true
                                        // whether or not a picture was found.
                                        PelbeVanOnlineItemHelper2.GetService().PersistListTemplate(uidD, true);
                                        // The image details start from imgjson, or from the UID
                                        // when imgjson is empty. The UID is then always appended
                                        // after ';'. An item 42 with empty imgjson gives '42;42',
                                        // and imgjson 'a' gives 'a;42'.
                                        string imagedetails =item.imgjson;
                                        if (string.IsNullOrEmpty(item.imgjson))
                                        {
                                            imagedetails = uidD;
                                        }

                                        imagedetails += ";" + uidD;

                                        // The built text is stored through SaveImgDetails in this
                                        // branch. The other branch uses PersistListOnline instead.
                                        PelbeVanOnlineItemHelper2.GetService().SaveImgDetails(imagedetails, uidD);

                                        // The first path was the main picture, so it is removed
                                        // and only the extra pictures remain. The removal runs
                                        // through UITask.Run like the other shared changes.
                                        if (paths.Count > 0)
                                        {
                                            await UITask.Run(() => { paths.RemoveAt(0); });
                                        }
                                        // When extra pictures remain, gcpath takes them and path
                                        // and gpath point at the list file named after the UID in
                                        // the application folder. With none, all three keep the
                                        // values of the previous sync.
                                        if (paths.Count > 0)
                                        {
                                            await UITask.Run(() => { gcpath = paths; });
                                            // PersistList is called with the UID and false before
                                            // path is set to the list file's name.
                                            PelbeVanOnlineItemHelper2.GetService().PersistList(uidD, false);
                                            path = AppDomain.CurrentDomain.BaseDirectory + uidD + ".txt";
                                            gpath = path;
                                        }
                                    }
                                    else
                                    {
                                        // Without stored picture data, an attached file is tried
                                        // only when PackageSize is non-empty. Outside update mode
                                        // PackageSize is '', so Picture is simply set to null.
                                        if (item.PackageSize != "" && item.PackageSize != null)
                                        {
                                            // file comes from splitting the file column on commas.
                                            // An empty column gives one empty string, and img()
                                            // then only tries '<item name>.jpg'.
                                            if (item.file != null)
                                            {
                                                if (item.file.Length > 0)
                                                {
                                                    try
                                                    {
                                                        if (item.Picture == null)
                                                        {
                                                            // img() tries the stored path, then the same file
                                                            // name in the pictures folder, then '<item
                                                            // name>.jpg' there, and returns '' when none exists.
                                                            clrimg = img(item.file[0], item.ItemName);
                                                            if (clrimg != "" && clrimg != null)
                                                            {
                                                                // Only a found file under 1,000,000 bytes becomes
                                                                // the Bitmap. A larger file leaves Picture as it
                                                                // was, which is null here.
                                                                string image = System.Convert.ToString(clrimg);
                                                                FileInfo fInfo = new FileInfo(image);
                                                                long numBytes = fInfo.Length;
                                                                // For example, a 950,000-byte file is loaded and a
                                                                // 1,200,000-byte file is skipped.
                                                                if (numBytes < 1000000)
                                                                    await UITask.Run(() => { item.Picture = new System.Drawing.Bitmap(image); });
                                                            }
                                                            else
                                                                await UITask.Run(() => { item.Picture = null; });
                                                        }
                                                        else
                                                            await UITask.Run(() => { item.Picture = null; });
                                                    }
                                                    catch
                                                    {
                                                        // Errors from FileInfo or the Bitmap constructor
                                                        // leave Picture null, and the sync goes on.
                                                        await UITask.Run(() => { item.Picture = null; });
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no PackageSize there is no file lookup, and the
                                            // item syncs without a picture.
                                            await UITask.Run(() => { item.Picture = null; });
                                        }
                                        // The one-argument call is used here. The returned count
                                        // goes to the debug log.
                                        paths = PelbeVanOnlineItemHelper2.GetService().picturesounlinesave(uidD);
                                        MessageBox2.GetService().Debug(paths.Count.ToString());
                                        // Extra paths set gcpath, path and gpath the same way as
                                        // in the stored-picture branch. This list is not stripped
                                        // of its first entry first.
                                        if (paths.Count > 0)
                                        {
                                            await UITask.Run(() => { gcpath = paths; });
                                            PelbeVanOnlineItemHelper2.GetService().PersistList(uidD, false);
                                            path = AppDomain.CurrentDomain.BaseDirectory + uidD + ".txt";
                                            gpath = path;
                                            // Unlike the stored-picture branch, the UID is
                                            // appended only when the text does not already contain
                                            // it. An empty imgjson with UID 42 gives '42', not
                                            // '42;42'.
                                            string imagedetails = item.imgjson;
                                            if (string.IsNullOrEmpty(item.imgjson))
                                            {
                                                imagedetails = uidD;
                                            }
                                                
                                            // Contains is a substring test, so imgjson 'x142' with
                                            // UID 42 is left unchanged.
                                            if(!imagedetails.Contains(uidD))
                                                imagedetails += ";" + uidD;
                                            // The image details go to PersistListOnline here,
                                            // whereas the stored-picture branch uses
                                            // SaveImgDetails.
                                            PelbeVanOnlineItemHelper2.GetService().PersistListOnline(imagedetails, uidD);
                                        }
                                    }

                                    // The sync mode comes from the item's stored id (the Woo id for
                                    // WOO, the Ecwid id for ECWID, ArticleUpdateCheck otherwise), not from the update
                                    // parameter. An empty result means "New" and anything else
                                    // means "Update". The update flag only decides whether item is
                                    // first loaded from the items row.
                                    string articlecheck = onlinestore == "WOO" ? item.more_details?.ecom?.Woo?.id : onlinestore == "ECWID" ? item.more_details?.ecom?.Ecwid?.id : PelbeVanOnlineItemHelper2.GetService().ArticleUpdateCheck(uidD);
                                    // updatestatus keeps the raw id only until the check below
                                    // turns it into New or Update.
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

                                    // The start message carries level 0. The failure message at
                                    // the end uses 4.
                                    await mainmodel.Comms("Updating Online Item" + articlecheck, 0);


                                    // Only VALTERO, ECWID and WOO call a store. Any other code
                                    // skips straight to the list update and reports success, since
                                    // okm stays true.
                                    if (onlinestore == "VALTERO")
                                    {
                                        // PostValtero signals failure with -1. The returned id is
                                        // recorded only when it is not -1.
                                        int id = await PelbeVanOnlineItemHelper2.GetService().PostValtero(uidD, updatestatus);
                                        if (id == -1)
                                        {
                                            // A Valtero failure stores nothing and makes the final
                                            // message a failure.
                                            okm = false;
                                        }
                                        else
                                        {
                                            OnlineItemHelper Item = Singleton<OnlineItemHelper>.Instance;
                                            // jheelreturnid receives the new id and the UID. The
                                            // local model is updated as well, so later steps in
                                            // this method see the id.
                                            Item.jheelreturnid(id, uidD);
                                            item.more_details.ecom.Valtero.id = Convert.ToString(id);
                                        }
                                    }
                                    else if (onlinestore == "ECWID")
                                    {
                                        EcwidMethods Item = Singleton<EcwidMethods>.Instance;
                                        // EcwidSync is called synchronously with the UID, the mode
                                        // and the current Picture. Its tuple's Item1 becomes the
                                        // Ecwid id and Item3 the variantId.
                                        var data = Item.EcwidSync(uidD, updatestatus,item.Picture);
                                        int id = data.Item1;
                                        string vid = data.Item3;
                                        string respo = data.Item4;
                                        // Unlike Valtero, the Ecwid ids are still passed to
                                        // ecwidreturnid and copied into more_details when id is
                                        // -1. The only effect of -1 is that okm becomes false.
                                        if (id == -1)
                                        {
                                            // -1 only marks the sync as failed. The ids are still
                                            // passed on, as the comment above says.
                                            okm = false;
                                        }
                                        OnlineItemHelper onlineItemHelper = Singleton<OnlineItemHelper>.Instance;
                                        onlineItemHelper.ecwidreturnid(id, vid, uidD);
                                        // Convert.ToString turns the numeric id into text for the
                                        // JSON model, so -1 becomes '-1'.
                                        item.more_details.ecom.Ecwid.id = Convert.ToString(id);
                                        item.more_details.ecom.Ecwid.variantId = Convert.ToString(vid);
                                    }
                                    else if (onlinestore == "WOO")
                                    {
                                        WooMethods Item = Singleton<WooMethods>.Instance;
                                        // wooSync gets the same arguments as EcwidSync. Its tuple
                                        // also carries a parent id in Item5.
                                        var data = Item.wooSync(uidD, updatestatus, item.Picture);
                                        int id = data.Item1;
                                        string vid = data.Item3;
                                        string respo = data.Item4;
                                        string _parentid= data.Item5;
                                        // -1 marks failure, but the ids are still passed to
                                        // Wooreturnid and copied into more_details, as in the
                                        // Ecwid branch.
                                        if (id == -1)
                                        {
                                            okm = false;
                                        }
                                        OnlineItemHelper onlineItemHelper = Singleton<OnlineItemHelper>.Instance;
                                        // Wooreturnid also receives the parent id from Item5,
                                        // unlike ecwidreturnid.
                                        onlineItemHelper.Wooreturnid(id, vid, uidD, _parentid);
                                        item.more_details.ecom.Woo.id = Convert.ToString(id);
                                        item.more_details.ecom.Woo.variantId = Convert.ToString(vid);
                                    }

                                    // OnlineItemUpdate runs on the UI thread. Any exception from
                                    // it is dropped so the result message still follows.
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
                                    // The result message names the mode and the item name. Outside
                                    // update mode ItemName is '' because the Items model was never
                                    // filled.
                                    if (okm)
                                        await mainmodel.Comms("Online Item Synced - " + updatestatus + " : " + item.ItemName, 0);
                                    else
                                        await mainmodel.Comms("Online Sync Failed" + " - " + updatestatus + " : " + item.ItemName, 4);

                                    // oNlinepictures receives the picture and the file name and
                                    // path after the result message, whatever the outcome.
                                    PelbeVanOnlineItemHelper2.GetService().oNlinepictures(item.Picture, item.file_name, item.file_path);
                                });
                            }
                            else
                            {
                                // Reached when the row read back carries a UID other than ID.
                                MessageBox2.GetService().ShowE("listbox not session start from pelbevan");
                            }
                        }

                    }
                    else
                    {
                        // Reached when row_index is 0 or less.
                        MessageBox2.GetService().ShowE("listbox not session start from pelbevan");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the sync, including from int.Parse or a store helper, is
                    // logged in full and reported as a failed sync. Exceptions while reporting are
                    // ignored.
                    MessageBox2.GetService().Debug(ex.ToString());
                    
                    try
                    {
                        OnlineItemHelper Item = Singleton<OnlineItemHelper>.Instance;
                        // This refresh runs on the worker task without UITask.Run, unlike the one
                        // in the normal path.
                        Item.OnlineItemUpdate();
                            
                        await mainmodel.Comms("Online Sync Failed" + " - " + updatestatus + " : " + item.ItemName, 4);
                    }
                    catch
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Deletes one Ecwid combination, sincaitems.variant, of the product sincaitems.wooid. On
        /// HTTP 200 it blanks the item's Ecwid variantId and verify and rebuilds the local rows.
        /// Only ECWID has a branch, and other stores show 'Deletion Failed'. Exceptions are shown
        /// in a message box.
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
                            // The row's wooid is the Ecwid product id because LoadWooItemSearch
                            // filled it for the selected store.
                            string wooid = sincaitems.wooid;
                            string ID = sincaitems.UID;
                            // variant is filled from Ecwid.variantId only for ECWID lists. For
                            // other stores it is ''.
                            string variant = sincaitems.variant;
                            string article = sincaitems.parentid;
                            if (onlinestore == "ECWID")
                            {
                                var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // The path is
                                // api/v3/<shop>/products/<product>/combinations/<combination>,
                                // with the same Bearer header as the other Ecwid calls.
                                var request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations/" + variant, Method.Delete);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                RestResponse response = await client.DeleteAsync(request);
                                // Only the enum name OK counts as success, as in Onlinedelete.
                                string status = response.StatusCode.ToString();

                                if (status == "OK")
                                {

                                    // The selected item's JSON is reread so that only the variant
                                    // id changes.
                                    string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(ID) + "'");
                                    if (ZendeRixHelper.IsValidJson(datastring))
                                    {
                                        // With invalid JSON the default _Details stays, so the
                                        // write stores a default structure with a blank variantId.
                                        _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                                    }
                                    // Ecwid.id is kept because the product itself still exists on
                                    // Ecwid.
                                    _Details.ecom.Ecwid.variantId = "";
                                    string datastringS = JsonConvert.SerializeObject(_Details);
                                    // verify is cleared together with the JSON write.
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                                    
                                    // ShowMD is not awaited here, so the reloads below start while
                                    // the message is still open.
                                    MessageBox2.GetService().ShowMD("#" + variant + "variant Deleted","");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    // A non-200 response changes nothing locally.
                                    MessageBox2.GetService().ShowE("Deletion Failed");

                                }
                            }

                            else
                            {
                                // Any store other than ECWID lands here.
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
            // product_id is the row's remote id. inventory and active are sent exactly as the row
            // holds them.
            var CredDirty = new { Key = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey, pass = ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, product_id = sincaitems.wooid, inventory = sincaitems.inventory, active = sincaitems.active };
            Responsex postsend = await ZendeRixHelper.RestPost("pelbevan_inv_act", CredDirty, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
            // Success shows a success note and failure shows the server's message. No local data
            // changes and no list is reloaded either way.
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
        /// Deletes every combination of the Ecwid product sincaitems.wooid. It then blanks
        /// Ecwid.variantId and verify on every local item whose article number is the row's article
        /// base or starts with '&lt;base&gt;-'. Only ECWID has a branch. Exceptions are shown in a
        /// message box.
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
                                // The DELETE on the combinations path removes all combinations of
                                // the product at once. The product remains.
                                var request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations", Method.Delete);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                RestResponse response = await client.DeleteAsync(request);

                                string status = response.StatusCode.ToString();

                                // Only an OK status continues to the local updates.
                                if (status == "OK")
                                {
                                    // The regex \b-\b finds a hyphen between two word characters,
                                    // and the article is then cut at its first hyphen.
                                    // 'AB12-RED-M' becomes 'AB12-' after the first Substring and
                                    // 'AB12' after the second.
                                    if (System.Text.RegularExpressions.Regex.IsMatch(article, @"\b-\b"))
                                    {
                                        article = article.Substring(0, article.IndexOf("-") + 1);
                                        article = article.Substring(0, article.IndexOf("-"));
                                    }
                                    var datastringRows = new List<EcwidDeleteRow>();
                                    // LIKE '<base>-%' catches every variant article of the base,
                                    // and the second test catches the bare base. The JSON_VALID
                                    // guards keep rows with broken JSON from failing the query.
                                    await foreach (var o in PelbeVanDb.MySQLStreamAsync($"SELECT *,(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'varntid' FROM items WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlText(article)}-%' or (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlText(article)}'", reader => new EcwidDeleteRow
                                    {
                                        UID = PelbeVanDb.SafeStr(reader, "UID"),
                                        varntid = PelbeVanDb.SafeStr(reader, "varntid")
                                    }))
                                    {
                                        // Rows are collected before any update, so the stream is
                                        // finished before the per-row writes.
                                        datastringRows.Add(o);
                                    }
                                    if (datastringRows.Count != 0)
                                    {
                                        foreach (EcwidDeleteRow rw in datastringRows)
                                        {
                                            // Only rows that still carry a variantId are
                                            // rewritten. Rows without one keep their JSON and
                                            // verify untouched.
                                            if (!string.IsNullOrEmpty(rw.varntid))
                                            {
                                                string datastring = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlText(rw.UID) + "'");
                                                if(ZendeRixHelper.IsValidJson(datastring))
                                                {
                                                    _Details = JsonConvert.DeserializeObject<ItemsModel.more_details>(datastring);
                                                }
                                                // Ecwid.id stays, since only the combinations were
                                                // deleted.
                                                _Details.ecom.Ecwid.variantId = "";                                               
                                                string datastringS = JsonConvert.SerializeObject(_Details);
                                                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET  moredetails = '" + SqlText(datastringS) + "',`verify` = '' WHERE (`UID` = '" + SqlText(rw.UID) + "');");
                                            }
                                        }
                                        // The message appears only when at least one local row
                                        // matched, but the lists are refreshed either way.
                                        MessageBox2.GetService().ShowMD("All variant Deleted", "");
                                    }                                
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel);
                                }
                                else
                                {
                                    // A non-200 delete leaves every local row unchanged.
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
        /// Uploads the item's picture as the image of one Ecwid combination. Only ECWID does
        /// anything. An empty base64 string from GetBase64ForUID, a non-200 response, or any store
        /// other than ECWID ends without a message.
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
                        // GetBase64ForUID returns the item's picture as base64 text. An empty
                        // result skips the request.
                        string base64String = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(ID);

                        if (!string.IsNullOrEmpty(base64String))
                        {                            
                            var client = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            RestRequest request = new RestRequest();

                            // The path names the row's Ecwid product, wooid, and its combination
                            // id, variant, ending in /image.
                            request = new RestRequest("api/v3/" + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations/" + variantid + "/image", Method.Post);
                            
                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            request.AddHeader("content-type", "application/json");
                            
                            // The base64 text itself is the raw request body, sent with content
                            // type application/json.
                            request.AddParameter("application/json", base64String, ParameterType.RequestBody);
                            RestResponse response = await client.ExecutePostAsync(request);
                            status = response.StatusCode.ToString();
                            string content = response.Content.ToString();
                            
                            // Only a 200 OK shows the upload message. Nothing is written locally.
                            if (status == "OK")
                            {
                                MessageBox2.GetService().ShowMD("Upload Variant image #" + variantid, "");  
                            }
                        }                     
                    }
                }
                else
                {
                    // Reached when a store is chosen but no row is selected.
                    MessageBox2.GetService().ShowE("Please SELECT a row");
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("SELECT a Online Store");
            }
        }

        /// <summary>
        /// Clears the verify column of the selected item after a confirmation. OnlineSync then
        /// treats the item as a plain sync, and the verify='Update' queries of
        /// PelbeVanOnlineItembtn no longer pick it. Nothing is sent to any store.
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
                        // Only verify changes. The remote ids in moredetails stay as they are.
                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET verify = '' WHERE (`UID` = '" + SqlText(ID) + "');");
                        MessageBox2.GetService().ShowS("Removed Update FROM Verify column");
                        // Only the local rows are rebuilt, and the remote list is not reloaded
                        // here.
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
        /// Escapes a value for a single-quoted MySQL string literal through
        /// MySqlHelper.EscapeString, treating null as empty. Every caller in this class places the
        /// result between single quotes.
        /// </summary>
        private static string SqlText(string value)
        {
            return MySqlConnector.MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>Whether the folder of the item's main picture still exists (SyncOnlineItems).</summary>
        private static bool isExist;

        /// <summary>The item's further picture paths handed to the store sync (the main picture left out).</summary>
        private static ObservableCollection<string> gcpath = new ObservableCollection<string>();

        /// <summary>The list file ("&lt;BaseDirectory&gt;&lt;UID&gt;.txt") of the pictures being synced.</summary>
        private static string path = "";

        /// <summary>The list file the last sync wrote.</summary>
        private static string gpath = "";

        /// <summary>The picture file taken from the item's attached files when it has no picture.</summary>
        private static string clrimg = "";

        /// <summary>
        /// The local path of an item's attached picture file: the path itself when it exists, else
        /// the file of that name in the item pictures folder, else "&lt;item name&gt;.jpg" there; ""
        /// when none is found.
        /// </summary>
        private static string img(string file, string itemName)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(file))
            {
                candidates.Add(file);
                // The second candidate keeps only the file name. 'C:\old\a.jpg' is also looked for
                // as 'a.jpg' in the pictures folder.
                candidates.Add(System.IO.Path.Combine(ItemImageSync.PicsFolder, System.IO.Path.GetFileName(file)));
            }
            if (!string.IsNullOrWhiteSpace(itemName))
                candidates.Add(System.IO.Path.Combine(ItemImageSync.PicsFolder, itemName + ".jpg"));
            // Candidates are tried in the order added, and the first existing file wins. With both
            // arguments blank the list is empty and '' is returned.
            return candidates.FirstOrDefault(System.IO.File.Exists) ?? "";
        }

        /// <summary>
        /// A row of `items` as the Ecwid delete reads it: the uid with the item's Ecwid product and
        /// combination ids, and the listing columns of the deleted-items tab.
        /// </summary>
        private sealed class EcwidDeleteRow
        {
            public string UID { get; set; } = "";
            public string wooid { get; set; } = "";
            public string variantid { get; set; } = "";
            public string varntid { get; set; } = "";
            public string variantId { get; set; } = "";
            public string Name { get; set; } = "";
            public string code { get; set; } = "";
            public string v { get; set; } = "";
            public string category_id { get; set; } = "";
            public string SubCat { get; set; } = "";
            public string Subsubcat { get; set; } = "";
            public string Colour { get; set; } = "";
            public string size { get; set; } = "";
            public string Stock { get; set; } = "";
        }

        /// <summary>
        /// The item as the online store sync reads it from `items` (SyncOnlineItems): the
        /// store-facing columns, its picture (the stored bytes, or the Bitmap loaded from its
        /// picture file) and its moredetails with the store ids.
        /// </summary>
        private sealed class Items
        {
            public string UID { get; set; } = "";
            public string ItemName { get; set; } = "";
            public string Weight1 { get; set; } = "";
            public string Weight { get; set; } = "";
            public string Grade { get; set; } = "";
            public string Tags { get; set; } = "";
            public string shippingclass { get; set; } = "";
            public string shippingweight { get; set; } = "";
            public string Colors { get; set; } = "";
            public string Values { get; set; } = "";
            public string Range { get; set; } = "";
            public string explanation { get; set; } = "";
            public string UnitForArticle { get; set; } = "";
            public string StockBottomLimit { get; set; } = "";
            public string PackageSize { get; set; } = "";
            public object? Picture { get; set; }
            public string imgjson { get; set; } = "";
            public string Description { get; set; } = "";
            public string JadeID { get; set; } = "";
            public string SingleSize { get; set; } = "";
            public string file_name { get; set; } = "";
            public string file_path { get; set; } = "";
            /// <summary>
            /// Defaults to an empty array. The row loader replaces it with the file column split on
            /// commas, so an empty column gives one empty string.
            /// </summary>
            public string[] file { get; set; } = Array.Empty<string>();
            public int active { get; set; }
            public int Published { get; set; }
            public int inventory { get; set; }
            public string PriceA { get; set; } = "";
            public string PriceB { get; set; } = "";
            public string PriceC { get; set; } = "";
            public string PriceD { get; set; } = "";
            public string Online_PA { get; set; } = "";
            public string Online_PB { get; set; } = "";
            public string Online_PC { get; set; } = "";
            public int Taxid { get; set; }
            public string TaxType { get; set; } = "";
            public string Category { get; set; } = "";
            public string ShowCase { get; set; } = "";
            public int ByName { get; set; }
            public int noofitems { get; set; }
            public string Unit { get; set; } = "";
            public string length { get; set; } = "";
            public string height { get; set; } = "";
            public string width { get; set; } = "";
            public string approx_cup { get; set; } = "";
            /// <summary>
            /// With no row loaded, SyncOnlineItems still has this default instance, and the store
            /// branches write their ids into it.
            /// </summary>
            public ItemsModel.more_details more_details { get; set; } = new ItemsModel.more_details();
        }
    
        /// <summary>
        /// Uploads the selected item's image to its remote product. VALTERO posts the base64
        /// picture in a one-item list to pelbevan_image_upload. ECWID fetches the remote product
        /// into mainmodel.singleitemdd, then sends the last URL from moredetails.img.url to Ecwid's
        /// async image endpoint. Any other store code returns silently.
        /// </summary>
        public static async Task  OnlineimageUpload(AllMainOnlineModel mainmodel, PelbevanItems? sincaitems)
        {
            more_details _Details = new more_details();
            // Only null is rejected here. An empty store code reaches the final else of the chain
            // below and returns without a message.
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
                        // The picture is read as base64 for the row's UID. An empty result sends
                        // nothing and shows no message.
                        string base64Data = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(uuid);
                        if (!string.IsNullOrEmpty(base64Data))
                        {
                            // Singleitem.add receives the remote id and the UID as integers, the
                            // name and the picture. Every other field is passed as empty or zero.
                            items.add("","",ZendeRixHelper.ConvertToInt(wwid),ZendeRixHelper.ConvertToInt(uuid),name.ToString(),0,base64Data, "", "", "", 0, 0, "", 0, 0, "", 0);
                            
                            // The single entry is wrapped in an itemlist, which is serialized into
                            // the data part of the tuple.
                            itemlist.Data.Add(items);
                            (string? key, string? secret, string? data) jeelitems = (SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, JsonConvert.SerializeObject(itemlist));
                            // The tuple carries the Valtero key, the secret and the serialized
                            // list to the upload endpoint.
                            var response = await ZendeRixHelper.RestPost("pelbevan_image_upload", jeelitems, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                            // A null response shows 'Failed'. success false shows 'Not Success'.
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
                        // The Ecwid product id is read from the stored JSON rather than from the
                        // row's wooid.
                        string moredetails = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + MySqlConnector.MySqlHelper.EscapeString(uuid ?? "") + "')","",false);
                        string? onlineproductid = "";

                        if (ZendeRixHelper.IsValidJson(moredetails))
                        {
                            // Valid JSON replaces the default _Details, whose image URLs are then
                            // used below.
                            _Details = JsonConvert.DeserializeObject<more_details>(moredetails);
                            onlineproductid = _Details.ecom.Ecwid.id;
                        }

                        var http1client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        // This GET uses the stored Ecwid id and fills mainmodel.singleitemdd. The
                        // image request below uses the row's wwid instead.
                        var request1 = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + onlineproductid);
                        request1.AddHeader("accept", "application/json");
                        request1.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        var stockResult = (await http1client.ExecuteGetAsync(request1)).Content.ToString();
                        // The fetched product is kept on the model. Its content does not change
                        // the upload below.
                        mainmodel.singleitemdd = JsonConvert.DeserializeObject<Item>(stockResult);

                        var httpclient = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        var request = new RestRequest();
                        imageUploadPara imageparas = new imageUploadPara();
                        // The image source is the last entry of moredetails.img.url. When that
                        // list has no entries, url is null, no request is sent, resultStatus stays
                        // '' and no message appears.
                        imageparas.url = _Details.img.url.LastOrDefault();
                        // Width 631 and height 789 are sent as fixed values, together with an
                        // empty main alt text.
                        imageparas.width = 631;
                        imageparas.height = 789;
                        imageparas.alt.main = "";
                        if (!string.IsNullOrEmpty(imageparas.url))
                        {
                            // JsonSettings from ZendeRixHelper controls how imageparas is
                            // serialized.
                            var jsonItem = JsonConvert.SerializeObject(imageparas, ZendeRixHelper.JsonSettings);
                            // The async image endpoint receives the picture's URL in the body
                            // rather than the image bytes.
                            request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wwid + "/image/async");
                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            request.AddHeader("content-type", "application/json");
                            request.AddParameter("application/json", jsonItem, ParameterType.RequestBody, true);
                            var response = await httpclient.ExecutePostAsync(request);
                            resultStatus = response.StatusCode.ToString();
                            string price = response.Content.ToString();
                        }


                        // Only a 200 OK shows a message. Any other status ends silently.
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
        /// Rebuilds mainmodel.ssitemlist, the local-item rows shown for the store, from the freshly
        /// loaded item list. The rows are the item whose uidx equals searchdetails.woouid, or in
        /// ECWID Article mode every item of its article family. Each row carries the picked item's
        /// remote id for the selected store as wooid. In ECWID Article mode each row's Stock is
        /// then replaced by a total from the central stock service.
        /// </summary>
        public static async Task LoadWooItemSearch(AllMainOnlineModel mainmodel)
        {
            // Items are reloaded before filtering, so the rows reflect any moredetails written
            // just before this call.
            await PelbeVanItemHelper.LoadItems();

            // Dispose runs before the store and search checks, whatever they decide.
            mainmodel.ssitemlist.Dispose();
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                // itemsearch must be non-empty, but the match itself uses woouid.
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.itemsearch))
                {
                    string onlineid = mainmodel.searchdetails.onlinestore;
                    
                    // This full list is replaced in every branch below. No branch keeps it.
                    var searchvalue = Models.ItemsModel._itemList.ItemList.ToList();
                    string wwid = mainmodel.searchdetails.woouid;
                    string? onlineidone = "";
                    if (onlineid == "ECWID")
                    {
                        // Only the item with uidx equal to woouid is kept.
                        searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == wwid).ToList();
                        // isMatching is true when that item already has an Ecwid product id.
                        bool isMatching = searchvalue.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Ecwid.id));

                        if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                        {
                            // The article number comes from the first item with uidx equal to
                            // woouid, or is '' when there is none.
                            var firstSingleItems = Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == wwid) ? Models.ItemsModel._itemList.ItemList.Where(x => x.uidx == wwid).First() : null;
                            string? ArticleNumber = firstSingleItems!=null? firstSingleItems.moredetails.StockDetails.ArticleNo:"";
                            if (isMatching)
                            {
                                // Only an item already listed on Ecwid expands to its article
                                // family. The base is cut at the first hyphen, so 'AB12-RED' gives
                                // 'AB12'.
                                if (!string.IsNullOrEmpty(ArticleNumber) && Regex.IsMatch(ArticleNumber, @"\b-\b"))
                                {
                                    ArticleNumber = ArticleNumber.Substring(0, ArticleNumber.IndexOf("-") + 1);
                                    ArticleNumber = ArticleNumber.Substring(0, ArticleNumber.IndexOf("-"));
                                }
                                // Matching is a case-insensitive Contains, so base 'AB12' picks
                                // 'AB12-RED', 'ab12' and also 'AB123' or 'XAB12'.
                                searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.moredetails.StockDetails.ArticleNo.ToLower().Contains(ArticleNumber.ToLower() + "-") || item.moredetails.StockDetails.ArticleNo.ToLower().Contains(ArticleNumber.ToLower())).ToList();
                            }
                        }
                        else if (isMatching)
                        {
                            // In non-article ECWID mode the item's Ecwid id becomes the wooid of
                            // the row.
                            onlineidone = searchvalue.First().moredetails.ecom.Ecwid.id;
                        }
                    }
                    else if (onlineid == "VALTERO")
                    {
                        searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == wwid).ToList();
                        // isMatching is true when the picked item already has a Valtero id.
                        bool isMatching = searchvalue.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Valtero.id));
                        if (isMatching)
                        {
                            onlineidone = searchvalue.First().moredetails.ecom.Valtero.id;
                        }
                    }
                    else
                    {
                        // Any store code other than ECWID and VALTERO uses the Woo id.
                        searchvalue = Models.ItemsModel._itemList.ItemList.Where(item => item.uidx == wwid).ToList();
                        bool isMatching = searchvalue.Any(item => !string.IsNullOrEmpty(item.moredetails.ecom.Woo.id));
                        if (isMatching)
                        {
                            onlineidone = searchvalue.First().moredetails.ecom.Woo.id;
                        }
                    }
                    if (searchvalue != null)
                    {
                        // Old rows are cleared before the new ones are added.
                        mainmodel.ssitemlist.sincalist.Clear();
                        // One buffer object is filled for each item, and a ShallowCopy of it is
                        // added, so the buffer can be reused on the next pass.
                        PelbevanItems ssitems = new PelbevanItems();

                        foreach (var s in searchvalue)
                        {
                            ssitems.UID = s.uidx;
                            ssitems.Name = s.Name;
                            // SellingPrice is TaxCalc's result for the stored price and VAT,
                            // rounded by Math.Round's default to-even rule, so 12.5 gives 12 and
                            // 13.5 gives 14.
                            ssitems.SellingPrice = Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(s.SellingPrice.ToString()), ZendeRixHelper.ToDouble(s.VAT.ToString()), true));
                            ssitems.MRP = ZendeRixHelper.ToDouble(s.MRP.ToString());
                            ssitems.size = s.size.ToString();
                            ssitems.SellingPrice1 = ZendeRixHelper.ToDouble(s.SellingPrice1.ToString());
                            ssitems.v = s.Brand.ToString();
                            ssitems.verify = s.verify.ToString();
                            // Every row gets the same wooid, the remote id found for the picked
                            // item.
                            ssitems.wooid = onlineidone;
                            // The Ecwid combination id and article number that Delete variant /
                            // Delete all variants send.
                            ssitems.variant = onlineid == "ECWID" ? s.moredetails.ecom.Ecwid.variantId : "";
                            ssitems.parentid = onlineid == "ECWID" ? s.moredetails.StockDetails.ArticleNo : "";
                            ssitems.Color = s.moredetails.StockDetails.Colour;
                            // GetCurrentStock is awaited per row, so rows are added one after
                            // another.
                            ssitems.Stock = await PelbeVanItemHelper.GetCurrentStock(s.uidx);
                            mainmodel.ssitemlist.AddPelbeVanList(ssitems.ShallowCopy());
                        }

                        // In Article mode each row's Stock is then replaced by the totalStock the
                        // central service returns for that row's UID.
                        if (onlineid == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                        {
                            foreach (var row in mainmodel.ssitemlist.sincalist)
                            {
                                var clt = new RestClient("http://central-stock.example:8080/");
                                var req = new RestRequest("getstockfromcentral", Method.Post);

                                // The body names the row's UID and a fixed database name.
                                var body = new centralstock()
                                {
                                    uid = row.UID,
                                    db = "centralsync_galvetec"
                                };
                                req.AddJsonBody(body);
                                req.AddHeader("Content-Type", "application/json");
                                var resp = await clt.ExecutePostAsync(req);
                                // A null body leaves that row's Stock as GetCurrentStock gave it.
                                if (resp.Content != null)
                                {
                                    string responseContent = resp.Content.ToString();
                                    if (ZendeRixHelper.IsValidJson(responseContent))
                                    {
                                        // Only valid JSON replaces mainmodel.list, which is then
                                        // read for totalStock.
                                        mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(responseContent);
                                    }
                                    double totalstock = 0;
                                    totalstock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                    // All() visits every row. The lambda always returns true, so
                                    // the scan never stops early, and each row with the matching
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
                // A first GET reads total and count, the items per page, to work out how many
                // pages to fetch.
                var http1client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                var request1 = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products");
                request1.AddHeader("accept", "application/json");
                request1.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                var stockResult = await http1client.ExecuteGetAsync(request1);
                // A non-200 first response shows 'No items Found' and leaves mainitem as it was.
                if (stockResult.StatusCode == HttpStatusCode.OK)
                {
                    var details = stockResult.Content.ToString();
                    if (details != null)
                    {
                        // mainitem is disposed only after the first page succeeds, so a failed
                        // call keeps the previous list.
                        mainmodel.mainitem.Dispose();
                        mainmodel.ecwiditems = JsonConvert.DeserializeObject<EcwidRoot>(details);
                        int totalitem = mainmodel.ecwiditems.total;
                        int perpage = mainmodel.ecwiditems.count;
                        // Ceiling division gives the page count. Total 250 with count 100 gives
                        // (250+99)/100 = 3 pages, and count 0 gives no pages.
                        int numberOfIteration = perpage > 0 ? (totalitem + perpage - 1) / perpage : 0;
                        int pages = 0;

                        for (int i = 0; i < numberOfIteration; i++)
                        {
                            // Offsets come out as 0, 100, 200 and so on. On pass 0 pages is 0*0,
                            // then it is set to 100, so pass i computes 100*i. The step of 100 is
                            // fixed here, whatever count was.
                            pages = pages * i;
                            var httpclient = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products?offset=" + pages.ToString());
                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            var response = await httpclient.ExecuteGetAsync(request);
                            var details1 = response.Content.ToString();
                            // Each page replaces mainmodel.ecwiditems, so it only holds the last
                            // page after the loop.
                            mainmodel.ecwiditems = JsonConvert.DeserializeObject<EcwidRoot>(details1);
                            pages = 100;

                            // Items whose id is already in onlineitem are skipped, so a repeated
                            // id from overlapping pages is not added twice.
                            foreach (var item in mainmodel.ecwiditems.items)
                            {
                                // Check if the item already exists in the collection
                                bool itemExists = mainmodel.mainitem.onlineitem.Any(existingItem => existingItem.itemid == item.id.ToString());

                                if (!itemExists)
                                {
                                    // Add the item if it doesn't exist
                                    mainmodel.oitems.itemid = item.id.ToString();
                                    // mainmodel.oitems is a reused buffer. ShallowCopy puts a
                                    // separate row into the list each time.
                                    mainmodel.oitems.sku = item.sku.ToString();
                                    mainmodel.oitems.itemname = item.name;
                                    // Ecwid rows get unit 'No' and no discount, so disc_price
                                    // equals price.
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
                        
                        // Exact name matches come first, then names that contain the text. No
                        // item is removed from the list.
                        mainmodel.mainitem.FilterOnlineItem = String.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch)?mainmodel.mainitem.onlineitem.ToList():mainmodel.mainitem.onlineitem.OrderByDescending(item => item.itemname.Equals(mainmodel.searchdetails.onlineitemsearch, StringComparison.OrdinalIgnoreCase)).ThenByDescending(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())).Distinct().ToList();
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("No items Found", "", 2);
                }
            }
            else if (woo) //Woo
            {
                // Woo fetches pages of 100 with page=1, 2, and so on, until a page comes back
                // empty.
                var woocommerce = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                // The current list is disposed before the fetch, so an early return below leaves
                // it empty.
                mainmodel.mainitem.Dispose();
                if (woocommerce == null) return;

                WCObject wc = new WCObject(woocommerce);
                dataItem oitems = new dataItem();

                var dic = new Dictionary<string, string>();
                dic.Add("per_page", "100");
                int page = 1;
                // dic carries per_page and page. The loop bumps page in place.
                dic.Add("page", page.ToString());

                var products = new List<Product>();

                bool endWhile = false;
                while (!endWhile)
                {
                    var result = await wc.Product.GetAll(dic);
                    // A null result returns at once, leaving mainitem disposed and
                    // FilterOnlineItem unchanged.
                    if (result == null) return;

                    if (result.Count > 0)
                    {
                        products.AddRange(result);
                        page = page + 1;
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
                    // Only status publish counts as enabled, so draft, pending or private products
                    // show as disabled.
                    if(item.status== "publish") { oitems.enable = true; } else { oitems.enable = false; }
                    mainmodel.mainitem.Addonlineitem(oitems.ShallowCopy());
                }
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlineitemsearch))
                {
                    // Woo and Valtero keep only names that contain the search text, ignoring case,
                    // where the Ecwid branch keeps all items and reorders them.
                    mainmodel.mainitem.FilterOnlineItem = mainmodel.mainitem.onlineitem.Where(item => item.itemname.ToLower().Contains(mainmodel.searchdetails.onlineitemsearch.ToLower())); ;
                }
                else
                {
                    mainmodel.mainitem.FilterOnlineItem = mainmodel.mainitem.onlineitem.ToList(); ;
                }
            }
            else if (valtero)
            {
                // Valtero filters on its server by searchdetails.itemsearch, which is sent with
                // the key and secret to pelbevan_products_list.
                string? search = mainmodel.searchdetails.itemsearch;
                (string? key, string secret, string pass) jeelitems = (SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, search);
                var response = await ZendeRixHelper.RestGet("pelbevan_products_list", jeelitems, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                if (response != null)
                {
                    if (response.success)
                    {
                        mainmodel.mainitem.Dispose();
                        // response.data is parsed as an ItemRoot whose data array lists the
                        // products.
                        mainmodel.itemsdd = JsonConvert.DeserializeObject<ItemRoot?>(response.data);

                        // One buffer object is filled per product and added through ShallowCopy.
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
                            // Every Valtero row is marked enabled.
                            oitems.enable = true;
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
                        // An unsuccessful response keeps the current list and only shows a
                        // message.
                        MessageBox2.GetService().ShowS("Check api key AND Secret in Settings", "", 2);
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowI("Check api key AND Secret in Settings", "", 2);
                    // A null response clears mainitem after the message.
                    mainmodel.mainitem.Dispose();
                    return;
                }                
            }

        }

        
        /// <summary>
        /// Publishes the row's Ecwid product by sending a PUT that carries only enabled=true.
        /// VALTERO shows a message instead, and other stores return silently. No local data changes
        /// and no list is reloaded.
        /// </summary>
        public static async Task OnlineEnable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // Only null is rejected, so an empty store code reaches the final return.
            if (mainmodel.searchdetails.onlinestore != null)
            {
                var onlinestore = mainmodel.searchdetails.onlinestore;
                if (sincaitems != null)
                {
                    var itemUID = sincaitems.UID;
                    var wooid = sincaitems.wooid;
                    if (onlinestore == "VALTERO")
                    {
                        MessageBox2.GetService().ShowE("Please Unpublish an Product", "", 5);
                    }
                    else if (onlinestore == "ECWID")
                    {
                        var ecwidclient = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        // The path names the row's remote id, which for ECWID lists is the Ecwid
                        // product id.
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
                        // Unlike button_disable and the other Ecwid enable paths, which fetch and
                        // resend the whole product, this body carries only the enabled field.
                        ecwirequest.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);

                        // Execute the request and get the response
                        var response = await ecwidclient.ExecutePutAsync(ecwirequest);

                        // Success and failure only show a message naming the remote id.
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
                    MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("SELECT a Online Store", "", 2);
            }
        }


        /// <summary>
        /// Mirrors OnlineEnable with enabled=false: a PUT of only that field to the Ecwid product,
        /// a message for VALTERO and a silent return for other stores.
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
                        MessageBox2.GetService().ShowE("Please Publish an Product", "", 5);
                    }
                    else if (onlinestore == "ECWID")
                    {
                        var ecwidclient = new RestClient(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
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
                        // Only the enabled field is serialized into the body.
                        ecwirequest.AddParameter("application/json", jsonPayload, ParameterType.RequestBody);

                        // Execute the request and get the response
                        var response = await ecwidclient.ExecutePutAsync(ecwirequest);

                        // No confirmation and no local write take place, so v and verify stay as
                        // they are.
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
        /// One client for the file-upload service, created once for the class. The Woo branch of
        /// PelbeVanOnlineItembtn uses it to get an image URL for each item.
        /// </summary>
        private static readonly RestClient _filesClient = new RestClient("https://files.wa-api.com:11000");


        /// <summary>
        /// Asks for confirmation, then acts only when the store name is exactly "VALTERO", "ECWID"
        /// or "WOO". Any other name does nothing after the user says Yes. Exceptions from any store
        /// call end up in a message box.
        /// </summary>
        public static async Task button_disable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                var openstore = mainmodel.searchdetails.onlinestore;
                // The prompt names the store code. Only a Yes answer continues.
                var response = await MessageBox2.GetService().ShowMD("Are you sure want Disable " + openstore + "?", "Confirm Disable", MessageBoxButton.YesNo, MessageBoxImage.None, false, "", "", "");
                if (response == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (sincaitems != null)
                        {
                            // The row's remote id and local UID are read once for the branch used.
                            var wooid = sincaitems.wooid; var uid = sincaitems.UID;
                            if (openstore == "VALTERO")
                            {
                                var sender = new { key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey, secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, idd = wooid };
                                var result = await ZendeRixHelper. RestPost("pelbevan_products_disable", sender, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                // Valtero success marks the local row with v='diswoo' and clears
                                // verify. The reload then asks only for the Valtero list.
                                if (result.success == true)
                                {
                                    // This UID is escaped by doubling quotes and backslashes
                                    // instead of through SqlText. O'1 becomes O''1.
                                    var query = "UPDATE `items` SET `v`= 'diswoo', `verify`='' WHERE(`UID` = '" + uid?.Replace("\\", "\\\\").Replace("'", "''") + "')";
                                    await PelbeVanDb.MySQLWorkAsync(query, "", "");
                                    await MessageBox2.GetService().ShowMD("Successfully Disabled #" + wooid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                    await LoadWooItemSearch(mainmodel);
                                    await  WooItemListCheck(mainmodel, false, false, true);
                                }
                                else
                                { MessageBox2.GetService().ShowE(result.message.ToString(), "", 2); }
                            }
                            else if (openstore == "ECWID")
                            {
                                // Ecwid reads the full product, sets enabled to false on that copy
                                // and sends the whole object back with PUT.
                                var invalue = new ecwiditems();
                                var client = new RestSharp.RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestSharp.RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{wooid}");
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                RestSharp.RestResponse response2 = await client.ExecuteGetAsync(request);
                                // A non-200 GET shows 'Failed' and returns before any PUT is sent.
                                if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                                { var content = response2.Content.ToString(); if (content != null) { invalue.Dispose(); invalue = JsonConvert.DeserializeObject<ecwiditems>(content); invalue.enabled = false; } }
                                else { MessageBox2.GetService().ShowE("Failed"); return; }
                                var da = JsonConvert.SerializeObject(invalue);
                                request = new RestSharp.RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{wooid}", RestSharp.Method.Put);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                request.AddParameter("application/json", da, RestSharp.ParameterType.RequestBody);
                                response2 = await client.ExecutePutAsync(request);
                                // Only an OK status is read further. Anything else shows 'Failed'.
                                var sa = response2.StatusCode; if (sa.ToString() == "OK")
                                {
                                    // The reply's updateCount decides. A null or missing body is
                                    // parsed as '{}', and a null result is replaced by a new
                                    // ecwid_insert_id.
                                    ecwid_insert_id? sa1 = JsonConvert.DeserializeObject<ecwid_insert_id>(response2?.Content?.ToString() ?? "{}");
                                    if (sa1 == null) { sa1 = new ecwid_insert_id(); }
                                    // Only updateCount 1 counts as success. Unlike the Valtero
                                    // branch, nothing is written locally, and only the lists are
                                    // reloaded.
                                    if (sa1?.updateCount == 1)
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + wooid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                        await LoadWooItemSearch(mainmodel);
                                        await WooItemListCheck(mainmodel, true, false, false);                                           
                                    }
                                    else { MessageBox2.GetService().ShowE("Failed", "", 2); }
                                }
                                else { MessageBox2.GetService().ShowE("Failed", "", 2); }
                                invalue = null; client = null;
                            }
                            else if (openstore == "WOO")
                            {
                                // Woo disables by setting the product status to draft.
                                WooCommerceNET.RestAPI rest1 = new WooCommerceNET.RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);

                                if (rest1 != null)
                                {
                                    var wcObject = new WooCommerceNET.WooCommerce.v3.WCObject(rest1);
                                    var wooitem = wcObject.Product;
                                    // Update existing product
                                    ulong id = (ulong)ZendeRixHelper.ConvertToInt(wooid);
                                    var updatedProduct = new WooCommerceNET.WooCommerce.v3.Product
                                    {
                                        status = "draft"
                                    };
                                    var updatedProductResult = await wooitem.Update(id, updatedProduct);
                                    // Success means the returned product reports status draft.
                                    if (updatedProductResult.status == "draft")
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + wooid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                        await LoadWooItemSearch(mainmodel);
                                        await WooItemListCheck(mainmodel,false,true,false);
                                    }
                                    else { MessageBox2.GetService().ShowE("Failed", "", 2); }                                     
                                }
                            }
                            uid = null; wooid = null;
                        }
                        else
                        { MessageBox2.GetService().ShowE("Please SELECT a row", "", 2); }
                    }
                    catch (Exception ex) { MessageBox2.GetService().ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", ""); }
                }
                // An answer other than Yes still reaches this line, which only clears the local
                // variable.
                openstore = null;
            }
            else { MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2); }
        }

        /// <summary>
        /// Disables the selected item on the store named in searchdetails.onlinestore after the
        /// user confirms. Only the codes VALTERO, ECWID and WOO have a branch, so any other code
        /// does nothing once confirmed.
        /// </summary>
        public static async Task SetAsOnlineStore( AllMainOnlineModel mainmodel, PelbevanItems? sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                string onlinemodel = mainmodel.searchdetails.onlinestore;

                // The prompt names the store code. Only a Yes answer continues.
                if (await MessageBox2.GetService().ShowMD("Are you sure want Disable "+ onlinemodel + "?", "Confirm Disable", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (sincaitems != null)
                        {
                            string itemid = sincaitems.wooid;
                            string itemuid = sincaitems.UID;

                            if (onlinemodel == "VALTERO")
                            {
                                ce<string,string,string> cd=new ce<string, string, string>(SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, itemid);
                                Responsex responsex = await ZendeRixHelper.RestPost("pelbevan_products_disable", cd, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                // On success the row gets v='diswoo' and an empty verify, the same
                                // marking as button_disable.
                                if (responsex.success)
                                {
                                    // The UID is escaped through MySqlHelper.EscapeString here,
                                    // with null treated as empty.
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= 'diswoo', `verify`='' WHERE(`UID` = '"+ MySqlConnector.MySqlHelper.EscapeString(itemuid ?? "") + "')");

                                    // The success message is awaited before both reloads.
                                    await MessageBox2.GetService().ShowMD("Successfully Disabled #" + itemid);

                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck( mainmodel, false, false, true);
                                }
                                else { MessageBox2.GetService().ShowE(responsex.message.ToString()); }
                            }
                            else if (onlinemodel == "ECWID")
                            {
                                // Ecwid reads the product, sets enabled to false and sends the
                                // whole object back with PUT. A 200 with updateCount 1 is success.
                                ecwiditems ecwiditems1 = new ecwiditems();
                                RestClient ecwidclient = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{itemid}", Method.Get);
                                request2.AddHeader("accept", "application/json");
                                request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                                var response2 = await ecwidclient.ExecuteGetAsync(request2);
                                if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    var responseContent2 = response2.Content.ToString();
                                    if (responseContent2 != null)
                                    {
                                        ecwiditems1.Dispose();
                                        ecwiditems1 = JsonConvert.DeserializeObject<ecwiditems>(responseContent2);
                                        ecwiditems1.enabled = false;
                                    }
                                }
                                else { MessageBox2.GetService().ShowE("Failed"); return; }

                                string jsonData = JsonConvert.SerializeObject(ecwiditems1);

                                var request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{itemid}", Method.Put);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                request.AddParameter("application/json", jsonData, ParameterType.RequestBody);

                                var response = await ecwidclient.ExecutePutAsync(request);
                                if (response.StatusCode.ToString() == "OK")
                                {
                                    // An empty body is parsed as '{}' and a null result is
                                    // replaced, so a missing reply does not throw here.
                                    ecwid_insert_id fromJson = JsonConvert.DeserializeObject<ecwid_insert_id>(response?.Content?.ToString() ?? "{}") ?? new ecwid_insert_id();
                                    if (fromJson?.updateCount == 1)
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + itemid);

                                        await LoadWooItemSearch(mainmodel);
                                        // Only the Ecwid remote list is reloaded after the local
                                        // rows.
                                        await WooItemListCheck(mainmodel, true, false, false);
                                    }
                                    else
                                    {
                                        MessageBox2.GetService().ShowE("Failed");
                                    }
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Failed");
                                }

                                ecwiditems1 = null;
                                ecwidclient = null;

                            }
                            else if (onlinemodel == "WOO")
                            {
                                WooCommerceNET.RestAPI restAPI4 = new WooCommerceNET.RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret, true);

                                if (restAPI4 != null)
                                {
                                    var wc_prod = new WooCommerceNET.WooCommerce.v3.WCObject(restAPI4).Product;

                                    var updatedProduct = await wc_prod.Update((ulong)ZendeRixHelper.ConvertToInt(itemid), new WooCommerceNET.WooCommerce.v3.Product { status = "draft" });
                                    // Success means the returned product reports status draft.
                                    if(updatedProduct.status == "draft")
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + itemid);

                                        await LoadWooItemSearch(mainmodel);
                                        await WooItemListCheck(mainmodel, false, true, false);
                                    }
                                    else
                                    {
                                        MessageBox2.GetService().ShowE("Failed");
                                    }
                                }
                            }
                        }
                        else { MessageBox2.GetService().ShowE("Please SELECT a row"); }
                    }
                    catch (Exception ex) { MessageBox2.GetService().ShowMD(ex.Message); }
                }
            }
            else { MessageBox2.GetService().ShowE("Please SELECT a Store"); }
        }

        /// <summary>
        /// Asks for confirmation, enables the item on the store named in searchdetails.onlinestore,
        /// then clears local flags and reloads the online list. Only "VALTERO", "ECWID" and "WOO" are
        /// handled; any other store value does nothing after confirmation.
        /// </summary>
        public static async Task EnableOnlineItem(AllMainOnlineModel? mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                var storetype = mainmodel.searchdetails.onlinestore;
                // The prompt names the store code. Only a Yes answer continues.
                var answer = await MessageBox2.GetService().ShowMD("Are you sure want Enable " + storetype + "?", "Confirm Enable", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                if (answer == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    try
                    {
                        if (sincaitems is not null)
                        {
                            var itemId = sincaitems.wooid;
                            var uid = sincaitems.UID;
                            // The UID is escaped once here and reused by the Valtero and Ecwid
                            // queries. The Woo branch binds @uid instead.
                            var uidSql = MySqlConnector.MySqlHelper.EscapeString(uid ?? "");
                            if (storetype == "VALTERO")
                            {
                                var values = new
                                {
                                    key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                                    secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                                    ProductID = itemId,
                                };
                                // The body names the remote id ProductID, while
                                // PelbevanWooItemEnableDisable sends the same endpoint its values
                                // through ce.
                                var valtero = await ZendeRixHelper.RestPost("pelbevan_products_enable", values, SettingsModel._PelbevanSet.ecom.valtero.valteroServer, 0);
                                if (valtero.success == true)
                                {
                                    string qr = "SELECT verify FROM items WHERE UID='" + uidSql + "';";
                                    // An item still flagged Update keeps the flag, so a later
                                    // update-mode sync still selects it. In every case v is
                                    // cleared, which undoes the 'diswoo' mark set when the item
                                    // was disabled.
                                    if (await PelbeVanDb.MySQLStringAsync(qr) != "Update")
                                    {
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = '" + uidSql + "')");
                                    }
                                    else
                                    {
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = '" + uidSql + "')");
                                    }

                                    // The message is not awaited, so the reloads run while it is
                                    // shown.
                                    MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemId, "",
                                    ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                                    await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                    await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, false, false, true);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowMD(valtero.message.ToString(), "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                                }
                            }
                            else if (storetype == "ECWID")
                            {
                                // Ecwid reads the product, sets enabled to true and sends the
                                // whole object back with PUT. A 200 with updateCount 1 is success.
                                var ecwiddata = new ecwiditems();
                                var client = new RestSharp.RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestSharp.RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + itemId);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                var response = await client.ExecuteGetAsync(request);
                                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    var res = response.Content.ToString();
                                    if (res != null)
                                    {
                                        ecwiddata.Dispose();
                                        ecwiddata = Newtonsoft.Json.JsonConvert.DeserializeObject<ecwiditems>(res);
                                        ecwiddata.enabled = true;

                                    }
                                }
                                else { MessageBox2.GetService().ShowE("Failed"); return; }
                                var options = Newtonsoft.Json.JsonConvert.SerializeObject(ecwiddata);
                                var request1 = new RestSharp.RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + itemId, RestSharp.Method.Put);
                                request1.AddHeader("accept", "application/json");

                                request1.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request1.AddHeader("content-type", "application/json");
                                request1.AddParameter("application/json", options, RestSharp.ParameterType.RequestBody);
                                var response1 = await client.ExecutePutAsync(request1);
                                if (response1.StatusCode.ToString() == "OK")
                                {
                                    var res1 = Newtonsoft.Json.JsonConvert.DeserializeObject<ecwid_insert_id>(response1.Content.ToString());
                                    if (res1.updateCount == 1)
                                    {
                                        string qr = "SELECT verify FROM items WHERE UID='" + uidSql + "';";
                                        // The same verify rule as the Valtero branch: 'Update' is
                                        // kept, and anything else is cleared.
                                        if (await PelbeVanDb.MySQLStringAsync(qr) != "Update")
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = '" + uidSql + "')");
                                        }
                                        else
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = '" + uidSql + "')");
                                        }
                                        await MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemId, "",
                                        ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                                        await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                        await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, true, false, false);

                                    }
                                    else
                                    {
                                        MessageBox2.GetService().ShowE("Failed");
                                    }
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Failed");
                                }

                                ecwiddata = null;
                                client = null;
                            }
                            else if (storetype == "WOO")
                            {
                                var restAPI = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret, true);
                                if (restAPI != null)
                                {
                                    var wc = new WCObject(restAPI);
                                    // The update carries only status publish, and a returned
                                    // publish counts as success.
                                    var wooresp = await wc.Product.Update((ulong)ZendeRixHelper.ConvertToInt(itemId), new WooCommerceNET.WooCommerce.v3.Product { status = "publish", });
                                    if (wooresp.status == "publish") 
                                    {
                                        var uidParam = new Dictionary<string, object?> { ["@uid"] = uid ?? "" };
                                        // The verify check and writes bind @uid, with a null UID
                                        // passed as ''.
                                        if (await PelbeVanDb.MySQLStringAsync("SELECT verify FROM items WHERE UID = @uid;", uidParam) != "Update")
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = @uid)", uidParam);
                                        }
                                        else
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = @uid)", uidParam);
                                        }
                                        MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemId, "",
                                        ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                                        await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                        await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, false, true, false);
                                    }
                                    else
                                    {
                                        MessageBox2.GetService().ShowE("Failed");
                                    }
                                }
                            }
                            itemId = null;
                            uid = null;
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row");
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox2.GetService().ShowMD(e.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                    }
                }
                storetype = null;
            }
            else
            {
                MessageBox2.GetService().ShowE("Please SELECT a Store");
            }
        }


        /// <summary>
        /// Enables the selected product in the chosen online store after the operator confirms. All
        /// three branches also clear the local item's flags and refresh the product lists.
        /// </summary>
        public static async Task PelbevanWooItemEnableDisable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // An empty store code shows a message without the confirmation prompt.
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                var onlinestore = mainmodel.searchdetails.onlinestore;
                if (await MessageBox2.GetService().ShowMD("Are you sure want Enable " + onlinestore + "?", "Confirm Enable", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (sincaitems != null)
                        {
                            var itemid = sincaitems.wooid;
                            // The UID is escaped once for the Valtero and Ecwid queries. The Woo
                            // branch binds the raw UID as @uid.
                            var UID = MySqlHelper.EscapeString(sincaitems.UID ?? "");
                            if (onlinestore == "VALTERO")
                            {
                                ce<string, string, string> c = new ce<string, string, string>(SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, itemid);
                                // The Valtero body is built as a ce of key, secret and the row's
                                // remote id.
                                Responsex response = await ZendeRixHelper.RestPost("pelbevan_products_enable", c, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);

                                if (response.success == true)
                                {
                                    // The same verify rule as EnableOnlineItem: 'Update' is kept,
                                    // anything else is cleared, and v is always emptied.
                                    if (await PelbeVanDb.MySQLStringAsync("SELECT verify FROM items WHERE UID='" + UID + "';", "") != "Update")
                                    {
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = '" + UID + "')", "");
                                    }
                                    else
                                    {
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = '" + UID + "')", "");
                                    }

                                    MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemid, "");
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel, false, false, true);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowMD(response.message.ToString(), "");
                                }
                            }
                            else if (onlinestore == "ECWID")
                            {
                                // Ecwid reads the product, sets enabled to true and sends the
                                // whole object back with PUT. A 200 with updateCount 1 is success.
                                ecwiditems see = new ecwiditems();

                                var client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + itemid);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                var response11 = await client.ExecuteGetAsync(request);

                                if (response11.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    // The pattern binds the content text to str. It only fails for
                                    // null, which ToString does not return.
                                    if (response11.Content.ToString() is string str)
                                    {
                                        see.Dispose();
                                        see = JsonConvert.DeserializeObject<ecwiditems>(str); // data will be class
                                        see.enabled = true;
                                    }

                                }
                                else { MessageBox2.GetService().ShowE("Failed"); return; }

                                var json = JsonConvert.SerializeObject(see);

                                var request1 = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + itemid, Method.Put);
                                request1.AddHeader("accept", "application/json");
                                request1.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request1.AddHeader("content-type", "application/json");
                                request1.AddParameter("application/json", json, ParameterType.RequestBody);
                                var response1 = await client.ExecutePutAsync(request1);

                                if (response1.StatusCode.ToString() == "OK")
                                {
                                    ecwid_insert_id ecwid = new ecwid_insert_id();
                                    ecwid = JsonConvert.DeserializeObject<ecwid_insert_id>(response1.Content.ToString());
                                    // Only updateCount 1 leads to the local write and the reloads.
                                    if (ecwid.updateCount == 1)
                                    {
                                        if (await PelbeVanDb.MySQLStringAsync("SELECT verify FROM items WHERE UID='" + UID + "';", "") != "Update")
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = '" + UID + "')", "");
                                        }
                                        else
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = '" + UID + "')", "");
                                        }

                                        await MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemid, "");
                                        await LoadWooItemSearch(mainmodel);
                                        await WooItemListCheck(mainmodel, true, false, false);

                                    }
                                    else
                                    {
                                        MessageBox2.GetService().ShowE("Failed");
                                    }

                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Failed");
                                }
                            }
                            else if (onlinestore == "WOO")
                            {
                                var wooshop = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer,
                                        SettingsModel._PelbevanSet.ecom.woocom.Wookey,
                                        SettingsModel._PelbevanSet.ecom.woocom.Woosecret);

                                if (wooshop != null)
                                {
                                    var wcURL = new WCObject(wooshop).Product;
                                    // The stored id text goes through ConvertToInt and is cast to
                                    // ulong for the update.
                                    long productid = ZendeRixHelper.ConvertToInt(itemid);
                                    // A product counts as enabled in WooCommerce once its status
                                    // is publish.
                                    var sincaproduct = new Product { status = "publish" };
                                    var updatedProduct = await wcURL.Update((ulong)productid, sincaproduct);
                                    if (updatedProduct.status == "publish")
                                    {
                                        // The Woo branch binds the raw UID as @uid, with null
                                        // passed as ''.
                                        var uidParam = new Dictionary<string, object?> { ["@uid"] = sincaitems.UID ?? "" };
                                        if (await PelbeVanDb.MySQLStringAsync("SELECT verify FROM items WHERE UID = @uid;", uidParam) != "Update")
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = @uid)", uidParam);
                                        }
                                        else
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = @uid)", uidParam);
                                        }

                                        MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemid, "");
                                        await LoadWooItemSearch(mainmodel);
                                        await WooItemListCheck(mainmodel, false, true, false);

                                    }
                                    else
                                    {
                                        MessageBox2.GetService().ShowE("Failed");
                                    }

                                }
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row");
                        }
                    }
                    catch (Exception ex) { MessageBox2.GetService().ShowMD(ex.Message, ""); }
                }
            }
            else
            {
                MessageBox2.GetService().ShowE("Please SELECT a Store");
            }

        }

        /// <summary>
        /// Sends the updateinventory figure for the selected item to its remote product and reloads
        /// the lists on success. VALTERO posts it to pelbevan_stock_update. ECWID reads the
        /// product, sets quantity and PUTs the whole object back. WOO updates stock_quantity.
        /// Unlike most actions here there is no confirmation prompt.
        /// </summary>
        public static async Task UpdateItemStock(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (sincaitems != null)
            {

                if (string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore) == false)
                {
                    string store = mainmodel.searchdetails.onlinestore;
                    string id = sincaitems.UID;
                    string wooid = sincaitems.wooid;
                    string updateinventory = PelbeVanItemHelper.GetCurrentStock(id).ToString();
                    if (store == "VALTERO")
                    {
                        // The body carries the Valtero key, secret, the remote product id and the
                        // stock text.
                        var toJson = new { Api_key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey, Api_Secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, pro_Id = wooid, Stock = updateinventory };
                        var result = await ZendeRixHelper.RestPost("pelbevan_stock_update", toJson, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                        if (result.success == true)
                        {
                            // The server's message is shown on both outcomes. Only success reloads
                            // the local rows and the Valtero list.
                            MessageBox2.GetService().ShowI(result.message, "", 2);
                            await LoadWooItemSearch(mainmodel);
                            await WooItemListCheck(mainmodel, false, false, true);
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE(result.message, "", 2);
                        }
                    }
                    else if (store == "ECWID")
                    {
                        ecwiditems ecwid = new ecwiditems();
                        var clientx = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        var requestx = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Get);
                        requestx.AddHeader("accept", "application/json");
                        requestx.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        RestResponse cresponse = await clientx.ExecuteGetAsync(requestx);
                        // A non-200 read shows 'Failed' and returns before anything is sent.
                        if (cresponse.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            string productJson = cresponse.Content.ToString();
                            if (productJson != null)
                            {
                                ecwid.Dispose();
                                Double sstock = 0;
                                ecwid = JsonConvert.DeserializeObject<ecwiditems>(productJson);
                                if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                {
                                    var clientdb = new RestClient("http://stock-central.example:8080/");
                                    var requestdb = new RestRequest("getstockfromcentral", Method.Post);
                                    centralstock toJson = new();
                                    toJson.uid = id;
                                    toJson.db = "centralsync_galvetec";
                                    requestdb.AddJsonBody(toJson);
                                    requestdb.AddHeader("Content-Type", "application/json");
                                    RestResponse dbresponse = await clientdb.ExecutePostAsync(requestdb);

                                    if (dbresponse.Content != null)
                                    {
                                        string stockJson = dbresponse.Content.ToString();
                                        if (ZendeRixHelper.IsValidJson(stockJson))
                                        {
                                            mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(stockJson);
                                        }
                                        sstock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                    }
                                }
                                sstock = ZendeRixHelper.ToDouble(updateinventory);
                                // Convert.ToInt32 rounds the double to the nearest integer, with
                                // halves going to the even value, so 2.5 gives 2 and 3.5 gives 4.
                                ecwid.quantity = Convert.ToInt32(sstock);

                            }
                        }
                        else { MessageBox2.GetService().ShowE("Failed", "", 2); return; }

                        // The whole product object is sent back, so every field read in the GET is
                        // written again with quantity changed.
                        string ss_ = JsonConvert.SerializeObject(ecwid);
                        var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Put);
                        request.AddHeader("accept", "application/json");
                        request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        request.AddHeader("content-type", "application/json");
                        request.AddParameter("application/json", ss_, ParameterType.RequestBody);
                        RestResponse response = await clientx.ExecutePutAsync(request);
                        var statuscode = response.StatusCode;
                        if (statuscode.ToString() == "OK")
                        {
                            var jss = JsonConvert.DeserializeObject<ecwid_insert_id>(response.Content.ToString());
                            // updateCount must be exactly 1 for success.
                            if (jss.updateCount == 1)
                            {
                                MessageBox2.GetService().ShowMD("Stock Updated Successfully", "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                await LoadWooItemSearch(mainmodel);
                                await WooItemListCheck(mainmodel, true, false, false);
                            }
                            else
                            {
                                MessageBox2.GetService().ShowMD("Failed", "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Failed", "", 2);
                        }
                        ecwid = null;
                        clientx = null;

                    }

                    else if (store == "WOO")
                    {
                        var client = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                        if (client != null)
                        {
                            var iwoo = new WooCommerceNET.WooCommerce.v3.WCObject(client);
                            var categories1 = await iwoo.Category.GetAll();
                            foreach (var category in categories1)
                            {
                            }
                            // The update carries only stock_quantity, converted from the stock
                            // text by ConvertToInt.
                            var up = await iwoo.Product.Update((ulong)ZendeRixHelper.ConvertToInt(wooid), new WooCommerceNET.WooCommerce.v3.Product { stock_quantity = ZendeRixHelper.ConvertToInt(updateinventory.ToString()) });
                            // A null reply shows its own message and returns without reloading.
                            if (up == null)
                            {
                                MessageBox2.GetService().ShowMD("Failed to update stock. The 'up' object is null.", "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                return;
                            }
                            // Success requires the returned quantity to equal the number sent.
                            if (up.stock_quantity == ZendeRixHelper.ConvertToInt(updateinventory))
                            {
                                MessageBox2.GetService().ShowMD("Stock Updated Successfully", "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                await LoadWooItemSearch(mainmodel);
                                await WooItemListCheck(mainmodel, false, true, false);
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Failed", "", 2);
                            }
                            iwoo = null;
                        }

                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2);
                }
            }
            else
            {
                MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
            }
        }

        /// <summary>
        /// Pushes local items to the store named in searchdetails.onlinestore, which is VALTERO,
        /// ECWID or WOO. It then writes the returned remote ids back into each item's moredetails
        /// JSON. When update is false it picks items with no stored id for that store. When update
        /// is true it picks items flagged verify='Update' that already have an id. A non-empty ID
        /// narrows the work to that item, or in ECWID Article mode to every item sharing its
        /// article prefix. sincaitems.UID is used only for the Article-mode total stock lookup.
        /// </summary>
        public async Task PelbeVanOnlineItembtn(AllMainOnlineModel mainmodel, OnlineItemRow sincaitems, bool update, string ID)
        {
            try
            {
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {
                    // This one instance is reused for every item below. When an item's moredetails
                    // is not valid JSON, a new empty object is modified and saved in its place.
                    var more_det = new ItemsModel.more_details();
                    var storename = mainmodel.searchdetails.onlinestore;
                    List<OnlineItemRow> Onlineitems = null;
                    // Filled only when a single ID is given outside ECWID Article mode. It holds
                    // the Type, Name, Price and Qty rows from the item's itemvariant JSON.
                    List<ZendeRix.Models.Sealed.VariantTypeRow> Onlineitems_varaint = null;
                    Models.telvara.items.itemlist jhelItems = new Models.telvara.items.itemlist();

                    // A fallback projection. Each store branch below replaces it with one that
                    // exposes its remote id as wooid.
                    string baseQuery = "SELECT items.UID,items.Name,Description,items.SellingPrice,items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,\r\nitems.code,items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',\r\nCOALESCE(moredetails->> '$.moreDetials.SubCat', '') as 'SubCat',COALESCE(moredetails->> '$.moreDetials.Subsubcat', '') as 'Subsubcat',\r\n'' as 'wooid',stock.Stock FROM items left join stock on items.UID = stock.uid";

                    // Prepare the appropriate SQL query based on the online store
                    string webId = "";
                    if (storename == "VALTERO")
                    {
                        webId = "COALESCE(moredetails->> '$.ecom.Valtero.id', '')";
                        // The projection is swapped whenever this probe returns non-null.
                        if (await PelbeVanDb.MySQLStringAsync($"SELECT {webId} FROM items") != null)
                        {
                            // Valtero's SellingPrice is computed in SQL as price plus VAT percent,
                            // so 100 with VAT 18 gives 118.
                            baseQuery = "SELECT items.UID,items.Name,items.Description,\r\n(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,items.code,\r\nitems.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',COALESCE(moredetails->> '$.ecom.Valtero.id', '') as 'wooid',\r\nstock.Stock FROM items left join stock on items.UID = stock.uid";
                        }
                    }
                    else if (storename == "ECWID")
                    {
                        string holed = "";
                        string varaint = "";
                        // For Ecwid the id is wrapped in JSON_VALID and COALESCE, so rows with
                        // broken JSON count as having no Ecwid id and are treated as new.
                        webId = "(coalesce((CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END), ''))";
                        holed = "(CASE WHEN JSON_VALID(items.moredetails)\r\nTHEN items.moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'variantId'";
                        // The itemvariant join is aliased v, which is why this query selects the
                        // row's own column as items.v.
                        varaint = "left outer join itemvariant v on v.refno=items.UID";
                        if (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') FROM items") != null)
                        {
                            // The Ecwid projection adds size, the image location as Eimg, Colour,
                            // Brand and variantId, and rounds BuyingPrice. SellingPrice stays
                            // without VAT here, and TaxCalc applies it later.
                            baseQuery = $"SELECT items.UID,items.size,items.Name,(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.img.loc' ELSE '' END)  as 'Eimg',(CASE WHEN JSON_VALID(items.moredetails)\r\nTHEN items.moredetails->> '$.StockDetails.Colour' ELSE '' END) as 'Colour',Description,items.Brand,items.SellingPrice,\r\nround(items.BuyingPrice) as 'BuyingPrice',items.Quantityin,items.Disc,items.VAT,items.code,items.verify,items.v,(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.moreDetials.categoryid' ELSE '' END) as 'category_id',(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.moreDetials.SubCat' ELSE '' END)  as 'SubCat',(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.moreDetials.Subsubcat' ELSE '' END)  as 'Subsubcat',(CASE WHEN JSON_VALID(items.moredetails) \r\nTHEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'wooid',{holed},stock.Stock FROM items left join stock on items.UID = stock.uid {varaint}";
                        }
                    }
                    else if (storename == "WOO")
                    {
                        webId = "COALESCE(moredetails->> '$.ecom.Woo.id', '')";
                        if (await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Woo.id', '') FROM items") != null)
                        {
                            // Woo adds MRP and rounds both the VAT-inclusive SellingPrice and
                            // Stock. Price 99 with VAT 5 gives round(103.95) = 104.
                            baseQuery = "SELECT items.UID,items.Name,items.MRP,items.Description,\r\nround(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,\r\nitems.code,items.verify,v,COALESCE(moredetails->> '$.moreDetials.categoryid', '') as 'category_id',\r\nCOALESCE(moredetails->> '$.moreDetials.SubCat', '') as 'SubCat',COALESCE(moredetails->> '$.moreDetials.Subsubcat', '') as 'Subsubcat',\r\nCOALESCE(moredetails->> '$.ecom.Woo.id', '') as 'wooid',round(stock.Stock) as 'Stock' FROM items left join stock on items.UID = stock.uid";
                        }
                    }

                    var mmd = sincaitems.Stock;

                    #region Fetching Items

                    // Update Existing Products Items

                    if (update)
                    {
                        if (!string.IsNullOrEmpty(ID))
                        {
                            // In update mode with an ID and ECWID Article mode, the whole article
                            // family is synced, not only the item.
                            if (storename == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                // The article number of ID is read under the alias Description and
                                // cut at its first hyphen, so 'AB12-RED-M' selects 'AB12-%' and
                                // 'AB12'.
                                var article = await PelbeVanDb.MySQLStringAsync($"SELECT (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) as 'Description' FROM items WHERE UID = '{SqlEscape(ID)}' ORDER BY size ASC");
                                if (Regex.IsMatch(article, @"\b-\b"))
                                {
                                    article = article.Substring(0, article.IndexOf("-") + 1);
                                    article = article.Substring(0, article.IndexOf("-"));
                                }
                                Onlineitems = [];
                                // AND binds tighter than OR, so the verify/webId filter applies
                                // only to the '<base>-%' test. Items whose article is exactly the
                                // base are taken whatever their verify.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE (verify='Update' or verify='' or ({webId}='')) AND\r\n(CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}-%' or (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}' ORDER BY size ASC",
                                r => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    Colour = PelbeVanDb.SafeStr(r, "Colour"),
                                    size = PelbeVanDb.SafeStr(r, "size"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                            else
                            {
                                Onlineitems_varaint = [];
                                // JSON_TABLE expands the itemvariant row's moredetails.Variants
                                // array into one row per entry with Type, Name, Qty and Price. Qty
                                // is rounded.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"SELECT  t.Type  ,t.Name,t.Price,round(t.Qty) as 'Qty' FROM itemvariant,JSON_TABLE(moredetails->'$.Variants', '$[*]' COLUMNS ( Type VARCHAR(100) PATH '$.Type', Name VARCHAR(100) PATH '$.Name',Qty VARCHAR(100) PATH '$.Qty',Price VARCHAR(100) PATH '$.Price')) AS t WHERE (`refno` = '{SqlEscape(ID)}')",
                                r => new ZendeRix.Models.Sealed.VariantTypeRow
                                {
                                    Type = PelbeVanDb.SafeStr(r, "Type"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Price = PelbeVanDb.SafeStr(r, "Price"),
                                    Qty = PelbeVanDb.SafeStr(r, "Qty"),
                                }))
                                {
                                    Onlineitems_varaint.Add(complaint);
                                }

                                Onlineitems = [];
                                // A single item is updated only when it is flagged Update and
                                // already has a remote id.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE verify='Update' AND items.UID = '{SqlEscape(ID)}' AND {webId}!='' ORDER BY size ASC",
                                r => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                        }
                        else
                        {
                            Onlineitems = [];
                            // Without ID, every flagged item that already has a remote id for the
                            // store is updated.
                            await foreach (var complaint in PelbeVanDb.MySQLStreamAsync(baseQuery + $" WHERE verify='Update' AND {webId}!='' ORDER BY size ASC",
                                r => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                            {
                                Onlineitems.Add(complaint);
                            }
                        }

                    }
                    else // Create new
                    {
                        if (!string.IsNullOrEmpty(ID))
                        {
                            // In create mode with an ID and ECWID Article mode, the whole article
                            // family is taken, with no id or verify filter.
                            if (storename == "ECWID" && SettingsModel._PelbevanSet.ecom.ecwid.Article)
                            {
                                // The same cut at the first hyphen as in update mode.
                                var article = await PelbeVanDb.MySQLStringAsync($"SELECT (CASE WHEN JSON_VALID(moredetails) THEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) as 'Description' FROM items WHERE UID = '{SqlEscape(ID)}'");
                                if (Regex.IsMatch(article, @"\b-\b"))
                                {
                                    article = article.Substring(0, article.IndexOf("-") + 1);
                                    article = article.Substring(0, article.IndexOf("-"));
                                }
                                Onlineitems = [];
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}-%' or (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}' ORDER BY size ASC",
                                r => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                            else
                            {
                                Onlineitems_varaint = [];
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"SELECT  t.Type  ,t.Name,t.Price,round(t.Qty) as 'Qty' FROM itemvariant,JSON_TABLE(moredetails->'$.Variants', '$[*]' COLUMNS ( Type VARCHAR(100) PATH '$.Type', Name VARCHAR(100) PATH '$.Name',Qty VARCHAR(100) PATH '$.Qty',Price VARCHAR(100) PATH '$.Price')) AS t WHERE (`refno` = '{SqlEscape(ID)}')",
                                r => new ZendeRix.Models.Sealed.VariantTypeRow
                                {
                                    Type = PelbeVanDb.SafeStr(r, "Type"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Price = PelbeVanDb.SafeStr(r, "Price"),
                                    Qty = PelbeVanDb.SafeStr(r, "Qty"),
                                }))
                                {
                                    Onlineitems_varaint.Add(complaint);
                                }
                                Onlineitems = [];
                                // A single item is created only while it has no remote id, so a
                                // second run finds nothing and reports 'Already Updated'.
                                await foreach (var complaint in PelbeVanDb.MySQLStreamAsync($"{baseQuery} WHERE ({webId}='') AND items.UID = '{SqlEscape(ID)}' ORDER BY size ASC ",
                                r => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                                {
                                    Onlineitems.Add(complaint);
                                }
                            }
                        }
                        else
                        {
                            Onlineitems = [];
                            // Without ID, every item with no remote id for the store is taken. MRP
                            // is read only when the projection has that column, which only the Woo
                            // query selects.
                            await foreach (var complaint in PelbeVanDb.MySQLStreamAsync(baseQuery + $" WHERE {webId}='' ORDER BY size ASC;",
                                r => new OnlineItemRow
                                {
                                    UID = PelbeVanDb.SafeStr(r, "UID"),
                                    Name = PelbeVanDb.SafeStr(r, "Name"),
                                    Description = PelbeVanDb.SafeStr(r, "Description"),
                                    SellingPrice = PelbeVanDb.SafeStr(r, "SellingPrice"),
                                    BuyingPrice = PelbeVanDb.SafeStr(r, "BuyingPrice"),
                                    MRP = Enumerable.Range(0, r.FieldCount).Any(i => r.GetName(i) == "MRP") ? PelbeVanDb.SafeStr(r, "MRP") : "",
                                    Quantityin = PelbeVanDb.SafeStr(r, "Quantityin"),
                                    Disc = PelbeVanDb.SafeStr(r, "Disc"),
                                    VAT = PelbeVanDb.SafeStr(r, "VAT"),
                                    code = PelbeVanDb.SafeStr(r, "code"),
                                    verify = PelbeVanDb.SafeStr(r, "verify"),
                                    v = PelbeVanDb.SafeStr(r, "v"),
                                    category_id = PelbeVanDb.SafeStr(r, "category_id"),
                                    SubCat = PelbeVanDb.SafeStr(r, "SubCat"),
                                    Subsubcat = PelbeVanDb.SafeStr(r, "Subsubcat"),
                                    wooid = PelbeVanDb.SafeStr(r, "wooid"),
                                    variantId = PelbeVanDb.SafeStr(r, "variantId"),
                                    Stock = PelbeVanDb.SafeStr(r, "Stock"),
                                }))
                            {
                                Onlineitems.Add(complaint);
                            }
                        }
                    }


                    #endregion

                    //Result...

                    // Check if Products are to add
                    if (Onlineitems != null)
                    {
                        // An empty result means nothing is pending and is shown as 'Already
                        // Updated'.
                        if (Onlineitems.Count > 0)
                        {
                            // One confirmation covers the whole batch for the store.
                            if ((await MessageBox2.GetService().ShowMD("Are you sure want Add Pelbevan Products to " + storename + "?", "Confirm", MessageBoxButton.YesNo)) == MessageBoxResult.Yes)
                            {

                                if (storename == "VALTERO")
                                {
                                    foreach (OnlineItemRow item in Onlineitems)
                                    {
                                        ZendeRix.Models.telvara.items.Singleitem SingleItems = new ZendeRix.Models.telvara.items.Singleitem();

                                        string base64 = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(ID);
                                        SingleItems.add(item.v, item.verify, ZendeRixHelper.ConvertToInt(item.wooid), ZendeRixHelper.ConvertToInt(item.UID), item.Name, ZendeRixHelper.ConvertToInt(item.category_id), base64, "", "", item.Description, ZendeRixHelper.ToDouble(item.SellingPrice), ZendeRixHelper.ToDouble(item.BuyingPrice), item.Quantityin, ZendeRixHelper.ToDouble(item.Disc), ZendeRixHelper.ToDouble(item.VAT), item.code, ZendeRixHelper.ToDouble(item.Stock));
                                        jhelItems.Data.Add(SingleItems);
                                    }
                                    // The key and secret go with the serialized batch in one body.
                                    var cs = new
                                    {
                                        key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                                        secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                                        data = JsonConvert.SerializeObject(jhelItems)
                                    };
                                    // The whole batch goes out in one request, and the reply is
                                    // expected to pair each pelbevan_uid with its last_id.
                                    var xbody = await ZendeRixHelper.RestPost("pelbevan_products_add", cs, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                    var responsex = JsonConvert.DeserializeObject<List<ZendeRix.Models.telvara.items.uiditem>>(xbody.data.ToString());
                                    if (xbody != null)
                                    {
                                        if (xbody.success)
                                        {
                                            // Each returned pair is mapped back to its local item
                                            // through pelbevan_uid. Storing last_id as Valtero.id makes
                                            // webId non-empty, so that item drops out of the
                                            // create queries.
                                            foreach (var item in responsex)
                                            {
                                                var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(Convert.ToString(item.pelbevan_uid)) + "') ");
                                                if (ZendeRixHelper.IsValidJson(more))
                                                {
                                                    more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                                }
                                                else
                                                {
                                                    more_det = new ItemsModel.more_details();
                                                }
                                                more_det.ecom.Valtero.id = item.last_id;
                                                string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                // In create mode verify is left untouched. In update
                                                // mode it is cleared together with the id write.
                                                if (!update)
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                        SqlEscape(item.pelbevan_uid.ToString()),
                                        "');"
                                                        }), "", "");
                                                }
                                                else
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                        "UPDATE `items` SET `verify` = '',moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                        SqlEscape(item.pelbevan_uid.ToString()),
                                        "');"
                                                        }), "", "");
                                                }
                                            }
                                            // The local rows are rebuilt, then only the Valtero
                                            // list is reloaded.
                                            await LoadWooItemSearch(mainmodel); //Load Existing UID List
                                            await WooItemListCheck(mainmodel, false, false, true);

                                            MessageBox2.GetService().ShowI(xbody.message);
                                        }
                                        else
                                        { // the requeteFailed
                                            MessageBox2.GetService().ShowE(xbody.message);

                                        }
                                    }
                                    // Note: this line takes no comment.
                                    xbody = null;
                                }
                                else if (storename == "ECWID")
                                {
                                    string ecwid_result = "";

                                    // TotalStock starts at 1 and changes only in Article mode. A
                                    // negative total selects the 'Stock less than 0' message if
                                    // the sync then fails.
                                    double TotalStock = 1;
                                    int centralStock = 0;
                                    if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                    {
                                        // Article mode first asks the stockbyArticleNo service for
                                        // the total of sincaitems.UID, the only use of that row
                                        // here.
                                        var xclient = new RestClient("http://stock-api.example:8080/");
                                        var xrequest = new RestRequest("stockbyArticleNo", Method.Post);
                                        ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                        centralapi.uid = sincaitems.UID;
                                        centralapi.db = "centralsync_galvetec";

                                        xrequest.AddJsonBody(centralapi);
                                        xrequest.AddHeader("Content-Type", "application/json");
                                        var xreponse = await xclient.ExecutePostAsync(xrequest);
                                        if (xreponse.Content != null)
                                        {
                                            var xresponse = xreponse.Content.ToString();
                                            if (ZendeRixHelper.IsValidJson(xresponse))
                                            {
                                                mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                            }
                                            TotalStock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                        }
                                    }
                                    string ecwid_body = "";
                                    // ecwid_list collects one product body per distinct UID. Its
                                    // first entry is what gets sent below.
                                    List<ecwiditems> ecwid_list = new List<ecwiditems>();
                                    foreach (OnlineItemRow item in Onlineitems)
                                    {
                                        ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                        if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                        {
                                            var stockclient = new RestClient("http://stock-api.example:8080/");
                                            var stockrequest = new RestRequest("getstockfromcentral", Method.Post);
                                            centralapi.uid = item.UID;
                                            centralapi.db = "centralsync_galvetec";

                                            stockrequest.AddJsonBody(centralapi);
                                            stockrequest.AddHeader("Content-Type", "application/json");
                                            var stockresponse = await stockclient.ExecutePostAsync(stockrequest);
                                            if (stockresponse.Content != null)
                                            {
                                                var xresponse = stockresponse.Content.ToString();
                                                if (ZendeRixHelper.IsValidJson(xresponse))
                                                {
                                                    mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                                }
                                                centralStock = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                            }
                                        }

                                        // Products are keyed by sku equal to the item UID. A UID
                                        // repeats when the left joins return several rows for one
                                        // item, and only then does the else branch run.
                                        if (ecwid_list.Where(x => x.sku == item.UID).Count() == 0)
                                        {
                                            ecwiditems ecwiditem = new ecwiditems();
                                            ecwiditem.sku = item.UID;
                                            // The quantity comes from the row's Stock column. The
                                            // price is TaxCalc of SellingPrice with VAT, rounded
                                            // half to even and cast to int.
                                            ecwiditem.quantity = ZendeRixHelper.ConvertToInt(item.Stock);
                                            ecwiditem.name = item.Name;
                                            ecwiditem.price = (int)Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(item.SellingPrice), ZendeRixHelper.ToDouble(item.VAT)));

                                            ecwiditem.description = item.Description;

                                            // category_id becomes both a category and the default
                                            // category. SubCat and Subsubcat are only added to the
                                            // list.
                                            if (!string.IsNullOrEmpty(item.category_id))
                                            {
                                                ecwiditem.categoryIds.Add(ZendeRixHelper.ConvertToInt(item.category_id));
                                                ecwiditem.defaultCategoryId = ZendeRixHelper.ConvertToInt(item.category_id);
                                            }
                                            if (!string.IsNullOrEmpty(item.SubCat))
                                            {
                                                ecwiditem.categoryIds.Add(ZendeRixHelper.ConvertToInt(item.SubCat));
                                            }
                                            if (!string.IsNullOrEmpty(item.Subsubcat))
                                            {
                                                ecwiditem.categoryIds.Add(ZendeRixHelper.ConvertToInt(item.Subsubcat));
                                            }
                                            if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                            {
                                                // Article mode gives each product a required Color
                                                // option and a required Size option, each with the
                                                // row's one trimmed value and an ABSOLUTE price
                                                // modifier of 1e-18.
                                                Choice _choiceColor = new Choice { text = item.Colour.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };
                                                List<Choice> _selectionColorChoices = new List<Choice>();
                                                _selectionColorChoices.Add(_choiceColor);

                                                Choice _choiceSize = new Choice { text = item.size.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };
                                                List<Choice> _selectionSizeChoices = new List<Choice>();
                                                _selectionSizeChoices.Add(_choiceSize);

                                                Option optionColor = new Option()
                                                {
                                                    name = "Color",
                                                    type = "SELECT",
                                                    choices = _selectionColorChoices,
                                                    defaultChoice = 0,
                                                    required = true
                                                };
                                                ecwiditem.options.Add(optionColor);

                                                Option optionSize = new Option()
                                                {
                                                    name = "Size",
                                                    type = "SELECT",
                                                    choices = _selectionSizeChoices,
                                                    defaultChoice = 0,
                                                    required = true
                                                };
                                                ecwiditem.options.Add(optionSize);

                                                ecwiditem.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                            }
                                            else
                                            {
                                                // Outside Article mode the options come from the
                                                // itemvariant rows grouped by Type. Type 'Size' with
                                                // names S and M gives one option 'Size' with choices
                                                // S and M. Every group's option is sent with type
                                                // SIZE.
                                                var AddTypeModel = new EcwidVariantTypeList();
                                                if (Onlineitems_varaint != null && Onlineitems_varaint.Count > 0)
                                                {
                                                    foreach (var variant in Onlineitems_varaint)
                                                    {
                                                        string type = variant.Type ?? string.Empty;
                                                        string name = variant.Name ?? string.Empty;

                                                        // Create an EcwidVariantType for each combination of Type and Name
                                                        var ecwidVariantType = new EcwidVariantType
                                                        {
                                                            Type = type,
                                                            Name = name
                                                        };

                                                        // Add the created EcwidVariantType to the AddTypeModel ecwidVariantType list
                                                        AddTypeModel.ecwidVariantType.Add(ecwidVariantType);
                                                    }
                                                }

                                                // GroupBy keeps groups in the order in which each
                                                // Type first appears.
                                                var grouped = AddTypeModel.ecwidVariantType.GroupBy(x => x.Type).ToList(); ;

                                                // Loop through each group
                                                foreach (var group in grouped)
                                                {
                                                    // Create a new Option object for the group
                                                    var option = new Option();

                                                    // Create a new list of Choice objects for the group
                                                    var choiceList = new List<Choice>();

                                                    // Loop through each variant in the group
                                                    foreach (var variant in group)
                                                    {
                                                        // Create a new Choice object for the variant
                                                        var choice = new Choice
                                                        {
                                                            text = variant.Name,
                                                            priceModifier = 0.000000000000000001D,
                                                            priceModifierType = "ABSOLUTE",

                                                        };

                                                        // Add the Choice object to the Choice list
                                                        choiceList.Add(choice);
                                                    }

                                                    // Set the name of the option to the variant type
                                                    var firstVariant = group.FirstOrDefault();
                                                    if (firstVariant != null)
                                                    {
                                                        option.name = firstVariant.Type;
                                                    }

                                                    // Update the values of the Options object
                                                    option.type = "SIZE";
                                                    option.choices = choiceList;
                                                    option.defaultChoice = 0;
                                                    option.required = true;

                                                    // Add the Options object to the Options list
                                                    ecwiditem.options.Add(option);

                                                    ecwiditem.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                                }

                                            }
                                            ecwid_list.Add(ecwiditem);


                                        }
                                        else
                                        {
                                            // A repeated UID adds its colour and size to the
                                            // existing Color and Size options when that text is
                                            // not there yet. Both options must exist, as Article
                                            // mode creates them, or FirstOrDefault returns null.
                                            var existingJson = ecwid_list.FirstOrDefault(x => x.sku == item.UID);
                                            Choice _choiceColor = new Choice { text = item.Colour.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };
                                            Choice _choiceSize = new Choice { text = item.size.Trim(), priceModifier = 0.000000000000000001D, priceModifierType = "ABSOLUTE" };

                                            if (existingJson.options.Where(x => x.name == "Color").FirstOrDefault().choices.Where(y => y.text == _choiceColor.text).Count() == 0)
                                            {
                                                existingJson.options.Where(x => x.name == "Color").FirstOrDefault().choices.Add(_choiceColor);
                                            }

                                            if (existingJson.options.Where(x => x.name == "Size").FirstOrDefault().choices.Where(y => y.text == _choiceSize.text).Count() == 0)
                                            {
                                                existingJson.options.Where(x => x.name == "Size").FirstOrDefault().choices.Add(_choiceSize);
                                            }

                                            existingJson.options.OrderBy(x => x.choices.OrderBy(y => y.text));
                                        }




                                    }
                                    // Only ecwid_list[0] is serialized. It has at least one entry
                                    // because Onlineitems was non-empty, and after a create its
                                    // product id is stored on every fetched item.
                                    ecwid_body = JsonConvert.SerializeObject(ecwid_list[0], ZendeRixHelper.JsonSettings);

                                    //SINGLE ADD UPDATE
                                    var client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                    var request = new RestRequest();
                                    string code = "";
                                    // Create sends one POST to products. The reply body holds the
                                    // new product id, which is parsed later.
                                    if (!update)
                                    {
                                        request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products", Method.Post);
                                        request.AddHeader("accept", "application/json");
                                        request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                        request.AddHeader("content-type", "application/json");
                                        request.AddParameter("application/json", ecwid_body, ParameterType.RequestBody);
                                        var response = await client.ExecutePostAsync(request);
                                        var status = response.StatusCode;
                                        code = status.ToString();
                                        ecwid_result = response.Content.ToString();
                                    }
                                    else
                                    {
                                        // Update sends combinations first, created or updated per
                                        // item, then PUTs the product itself with ecwid_body.
                                        string ecwidproduct_id = "";
                                        string variant_body = "";
                                        // The product id is taken from ID's stored Ecwid id, so
                                        // all combinations go under that product.
                                        var items_ecwids = await PelbeVanDb.MySQLStringAsync($"SELECT (CASE WHEN JSON_VALID(items.moredetails) THEN items.moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'ecwidid' FROM items WHERE (`UID` = '{SqlEscape(ID)}')");
                                        ecwidproduct_id = items_ecwids;
                                        if (Onlineitems.Count > 0)
                                        {
                                            foreach (OnlineItemRow item in Onlineitems)
                                            {
                                                ZendeRix.Models.ecwid.variant.Variant ecommerceBody = new ZendeRix.Models.ecwid.variant.Variant();
                                                // Each item builds a new Random. Next(10000, 99999)
                                                // gives a five-digit sku from 10000 to 99998, since
                                                // the upper bound is exclusive.
                                                Random random = new Random();
                                                int randomNumber = random.Next(10000, 99999);
                                                centralStock = 0;
                                                if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                                {
                                                    var stockclient = new RestClient("http://stock-api.example:8080/");
                                                    var stockrequest = new RestRequest("getstockfromcentral", Method.Post);
                                                    ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                                    centralapi.uid = item.UID;
                                                    centralapi.db = "centralsync_galvetec";

                                                    stockrequest.AddJsonBody(centralapi);
                                                    stockrequest.AddHeader("Content-Type", "application/json");
                                                    var reponse2 = await stockclient.ExecutePostAsync(stockrequest);
                                                    if (reponse2.Content != null)
                                                    {
                                                        var xresponse = reponse2.Content.ToString();
                                                        if (ZendeRixHelper.IsValidJson(xresponse))
                                                        {
                                                            mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                                        }
                                                        centralStock = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                                    }
                                                    // A central total of 0 becomes -1 before it is used
                                                    // as the combination quantity.
                                                    if (centralStock == 0)
                                                    {
                                                        centralStock = -1;
                                                    }
                                                }
                                                if (!SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                                {
                                                    // Non-article mode sends one combination request per
                                                    // itemvariant row. Each is priced from that row's
                                                    // Price with the item's VAT, stocked from its Qty,
                                                    // and given a fresh five-digit sku.
                                                    foreach (var sub_item in Onlineitems_varaint)
                                                    {
                                                        int variantNumber = random.Next(10000, 99999);
                                                        ecommerceBody.sku = variantNumber.ToString();
                                                        ecommerceBody.price = (int)Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(sub_item.Price), ZendeRixHelper.ToDouble(item.VAT)), 0);
                                                        ecommerceBody.weight = 1;
                                                        ecommerceBody.unlimited = false;
                                                        ecommerceBody.isShippingRequired = true;
                                                        ecommerceBody.costPrice = ZendeRixHelper.ConvertToInt(item.BuyingPrice);
                                                        ecommerceBody.inStock = false;
                                                        ecommerceBody.quantity = ZendeRixHelper.ConvertToInt(sub_item.Qty);
                                                        ZendeRix.Models.ecwid.variant.Option _variant = new ZendeRix.Models.ecwid.variant.Option { name = sub_item.Type, value = sub_item.Name.Trim() };

                                                        ecommerceBody.options.Add(_variant.ShallowCopy());

                                                        variant_body = JsonConvert.SerializeObject(ecommerceBody, ZendeRixHelper.JsonSettings);
                                                        // An item with no stored variantId gets a new
                                                        // combination by POST, and the returned id is saved
                                                        // as its Ecwid.variantId. Otherwise the existing
                                                        // combination is updated by PUT.
                                                        if (item.variantId == "")
                                                        {
                                                            var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations", Method.Post);
                                                            request2.AddHeader("accept", "application/json");
                                                            request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                            request2.AddHeader("content-type", "application/json");
                                                            request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                            var response = await client.ExecutePostAsync(request2);
                                                            var status = response.StatusCode;
                                                            var code2 = status.ToString();
                                                            var ecwid_variant = response.Content.ToString();
                                                            ZendeRix.Models.ecwid.productadd.ecwid_variantid items = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.productadd.ecwid_variantid>(ecwid_variant);

                                                            var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(item.UID) + "')");
                                                            if (ZendeRixHelper.IsValidJson(more))
                                                            {
                                                                more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                                            }
                                                            else
                                                            {
                                                                more_det = new ItemsModel.more_details();
                                                            }
                                                            // Only variantId changes here. verify and the
                                                            // product id are left for the step after the product
                                                            // PUT.
                                                            more_det.ecom.Ecwid.variantId = items.id.ToString();
                                                            string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                            await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                                        {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                         SqlEscape(item.UID),
                                        "');"
                                                                        }), "", "");
                                                        }
                                                        else
                                                        {
                                                            var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations/" + item.variantId, Method.Put);
                                                            request2.AddHeader("accept", "application/json");
                                                            request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                            request2.AddHeader("content-type", "application/json");
                                                            request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                            var response = await client.ExecutePutAsync(request2);
                                                            var status = response.StatusCode;
                                                            var code2 = status.ToString();
                                                            var ecwid_variant = response.Content.ToString();
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Article mode sends one combination per item with
                                                    // its Color and Size values, the tax-inclusive
                                                    // price, the cost price and the central stock as
                                                    // quantity.
                                                    ecommerceBody.sku = randomNumber.ToString();
                                                    ecommerceBody.price = (int)Math.Round(ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(item.SellingPrice), ZendeRixHelper.ToDouble(item.VAT)), 0);
                                                    ecommerceBody.weight = 1;
                                                    ecommerceBody.unlimited = false;
                                                    ecommerceBody.isShippingRequired = true;
                                                    ecommerceBody.costPrice = ZendeRixHelper.ConvertToInt(item.BuyingPrice);

                                                    ZendeRix.Models.ecwid.variant.Option colorOption = new ZendeRix.Models.ecwid.variant.Option { name = "Color", value = item.Colour.Trim() };
                                                    ZendeRix.Models.ecwid.variant.Option sizeOption = new ZendeRix.Models.ecwid.variant.Option { name = "Size", value = item.size.Trim() };

                                                    ecommerceBody.options.Add(colorOption.ShallowCopy());
                                                    ecommerceBody.options.Add(sizeOption.ShallowCopy());

                                                    ecommerceBody.inStock = false;
                                                    ecommerceBody.quantity = centralStock;

                                                    variant_body = JsonConvert.SerializeObject(ecommerceBody, ZendeRixHelper.JsonSettings);
                                                    // The same create-or-update rule as above: an empty
                                                    // variantId means POST and store the new id,
                                                    // otherwise PUT to the stored combination.
                                                    if (item.variantId == "")
                                                    {
                                                        var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations", Method.Post);
                                                        request2.AddHeader("accept", "application/json");
                                                        request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                        request2.AddHeader("content-type", "application/json");
                                                        request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                        var response = await client.ExecutePostAsync(request2);
                                                        var status = response.StatusCode;
                                                        var code2 = status.ToString();
                                                        var ecwid_variant = response.Content.ToString();
                                                        ZendeRix.Models.ecwid.productadd.ecwid_variantid items = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.productadd.ecwid_variantid>(ecwid_variant);

                                                        var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(item.UID) + "')");
                                                        if (ZendeRixHelper.IsValidJson(more))
                                                        {
                                                            more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                                        }
                                                        else
                                                        {
                                                            more_det = new ItemsModel.more_details();
                                                        }
                                                        more_det.ecom.Ecwid.variantId = items.id.ToString();
                                                        string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                        await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                                    {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                         SqlEscape(item.UID),
                                        "');"
                                                                    }), "", "");
                                                    }
                                                    else
                                                    {
                                                        var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id + "/combinations/" + item.variantId, Method.Put);
                                                        request2.AddHeader("accept", "application/json");
                                                        request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                                        request2.AddHeader("content-type", "application/json");
                                                        request2.AddParameter("application/json", variant_body, ParameterType.RequestBody);
                                                        var response = await client.ExecutePutAsync(request2);
                                                        var status = response.StatusCode;
                                                        var code2 = status.ToString();
                                                        var ecwid_variant = response.Content.ToString();
                                                    }
                                                }
                                            }
                                        }
                                        //UPDATE
                                        request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/" + ecwidproduct_id, Method.Put);
                                        request.AddHeader("accept", "application/json");
                                        request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                        request.AddHeader("content-type", "application/json");
                                        request.AddParameter("application/json", ecwid_body, ParameterType.RequestBody);
                                        // The product PUT alone sets code. The combination
                                        // responses above do not affect the result.
                                        var response_add = await client.ExecutePutAsync(request);
                                        code = response_add.StatusCode.ToString();
                                        ecwid_result = response_add.Content.ToString();
                                    }

                                    // Only a 200 from the product call writes ids back. Otherwise
                                    // ecwid_result is cleared and the failure message is chosen
                                    // from TotalStock and code.
                                    if (code == "OK")
                                    {
                                        foreach (OnlineItemRow item in Onlineitems)
                                        {
                                            centralStock = 0;
                                            if (SettingsModel._PelbevanSet.ecom.ecwid.Article)
                                            {
                                                var stockclient = new RestClient("http://stock-api.example:8080/");
                                                var stockrequest = new RestRequest("getstockfromcentral", Method.Post);
                                                ZendeRix.Models.ItemsModel.centralstock centralapi = new ZendeRix.Models.ItemsModel.centralstock();
                                                centralapi.uid = item.UID;
                                                centralapi.db = "centralsync_galvetec";

                                                stockrequest.AddJsonBody(centralapi);
                                                stockrequest.AddHeader("Content-Type", "application/json");
                                                var reponse2 = await stockclient.ExecutePostAsync(stockrequest);
                                                if (reponse2.Content != null)
                                                {
                                                    var xresponse = reponse2.Content.ToString();
                                                    if (ZendeRixHelper.IsValidJson(xresponse))
                                                    {
                                                        mainmodel.list = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.centralstock_Result>(xresponse);
                                                    }
                                                    centralStock = ZendeRixHelper.ConvertToInt(mainmodel.list.totalStock);
                                                }
                                            }
                                            // The reply of the product call is parsed for each
                                            // item, so every item of the family gets the same
                                            // product id.
                                            ZendeRix.Models.ecwid.productadd.ecwid_insert_id productid = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.productadd.ecwid_insert_id>(ecwid_result);
                                            var more = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(item.UID) + "')");
                                            if (ZendeRixHelper.IsValidJson(more))
                                            {
                                                more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(more);
                                            }
                                            else
                                            {
                                                more_det = new ItemsModel.more_details();
                                            }
                                            // Create stores the new product id. Update rereads
                                            // ID's stored Ecwid id, sets it on each item and
                                            // clears verify.
                                            if (!update)
                                            {
                                                more_det.ecom.Ecwid.id = productid.id.ToString();
                                                string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                                await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                    {
                                        "UPDATE `items` SET moredetails = '",
                                        SqlEscape(output),
                                        "' WHERE (`UID` = '",
                                        SqlEscape(item.UID),
                                        "');"
                                                    }), "", "");
                                            }
                                            else
                                            {
                                                string ecwidproduct_id = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') as 'ecwid_id' FROM items WHERE `UID` = '" + SqlEscape(ID) + "'");
                                                more_det.ecom.Ecwid.id = ecwidproduct_id;

                                                string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);

                                                await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                        "UPDATE `items` SET `verify` = '',moredetails = '",
                                         SqlEscape(output),
                                         "' WHERE (`UID` = '",
                                         SqlEscape(item.UID),
                                         "');"
                                                        }), "", "");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        ecwid_result = "";
                                    }
                                    // Success is judged by a non-empty reply body after the OK
                                    // check.
                                    if (!string.IsNullOrEmpty(ecwid_result))
                                    {
                                        MessageBox2.GetService().ShowMD("Sync Completed to ECWID");
                                        await LoadWooItemSearch(mainmodel); //Load Existing UID List
                                        await WooItemListCheck(mainmodel, true, false, false);
                                    }
                                    else
                                    {
                                        // Failure messages are checked in order: a negative
                                        // TotalStock, then Conflict (HTTP 409, shown as already
                                        // existing), then the general failure.
                                        if (TotalStock < 0)
                                        {
                                            MessageBox2.GetService().ShowE("Stock less than 0! Sync Failed");
                                        }
                                        else if (code == "Conflict")
                                        {
                                            MessageBox2.GetService().ShowE("Product Already Exist!");

                                        }
                                        else
                                        {
                                            MessageBox2.GetService().ShowE("Sync Failed!");
                                        }

                                    }
                                    code = null;
                                    ecwid_list = null;
                                    ecwid_body = null;
                                    client = null;
                                }
                                else if (storename == "WOO")
                                {
                                    // Woo handles items one by one, each with its own image
                                    // upload, product call, id write, message and list reload.
                                    RestAPI rest = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                                    if (rest != null)
                                    {
                                        WCObject wc = new WCObject(rest);
                                        foreach (OnlineItemRow item in Onlineitems)
                                        {
                                            string cateid = "";
                                            string subcatid = "";
                                            if (!String.IsNullOrEmpty(item.category_id))
                                            {
                                                cateid = item.category_id;
                                            }
                                            if (!String.IsNullOrEmpty(item.SubCat))
                                            {
                                                subcatid = item.SubCat;
                                            }
                                            // category_id and SubCat go in as two category lines,
                                            // converted through ConvertToInt.
                                            List<ProductCategoryLine> pd = new List<ProductCategoryLine>
                                            {
                                                new ProductCategoryLine {id = (ulong)ZendeRixHelper.ConvertToInt(cateid)},
                                                new ProductCategoryLine {id = (ulong)ZendeRixHelper.ConvertToInt(subcatid)}
                                            };
                                            List<ProductImage> images = new List<ProductImage>();
                                            string itemUid = PelbeVanDb.MEs(item.UID ?? "");
                                            // The picture is read as base64 and posted to
                                            // save_single_file. The response body is then used as
                                            // the image URL.
                                            string base64 = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(itemUid);
                                            var filerequest = new RestRequest("save_single_file", Method.Post);
                                            // SystemIDv2 is sent as both api_key and api_secret.
                                            var fileuploadAPI = new ZendeRix.Models.ItemsModel.fileUploadApi()
                                            {
                                                api_key = SettingsModel._PelbevanSet.SystemIDv2,
                                                api_secret = SettingsModel._PelbevanSet.SystemIDv2,
                                                item_id = item.UID,
                                                image = PelbeVanDb.MEs("data:image/jpeg;base64," + base64),
                                                type = "image"
                                            };
                                            filerequest.AddJsonBody(fileuploadAPI);
                                            filerequest.AddHeader("Content-Type", "application/json");
                                            var response = await _filesClient.ExecutePostAsync(filerequest);
                                            var loop = response.Content;
                                            // A null body falls back to a fixed image URL.
                                            if (loop == null)
                                            {
                                                loop = "https://files.images.example/files/FILE_TOKEN/image/2522/1.jpeg";
                                            }
                                            images.Add(new ProductImage { src = loop });
                                            string type = "simple";

                                            // sale_price comes from SellingPrice and regular_price
                                            // from MRP. MRP is read only by the create query
                                            // without ID.
                                            Product tagData = new Product
                                            {
                                                name = item.Name,
                                                type = type,
                                                description = item.Description,
                                                short_description = "",
                                                sale_price = ZendeRixHelper.ConvertToInt(item.SellingPrice),
                                                regular_price = ZendeRixHelper.ConvertToInt(item.MRP),
                                                status = "publish",
                                                manage_stock = true,
                                                stock_status = "instock",
                                                stock_quantity = ZendeRixHelper.ConvertToInt(item.Stock),
                                                categories = pd,
                                                images = images
                                            };
                                            Product tag = new Product();

                                            // Create adds a new product. Update rewrites the
                                            // product at the row's stored Woo id.
                                            if (!update)
                                            {
                                                tag = await wc.Product.Add(tagData);
                                            }
                                            else
                                            {
                                                var product_variation = new Variation();
                                                List<ProductAttributeLine> productAttributeLines = new List<ProductAttributeLine>();
                                                List<string> variants = new List<string>();
                                                List<CodeadvRow> sal_list = new List<CodeadvRow>();
                                                // codeadv rows whose maincode is the item's UID
                                                // become the product's variations.
                                                await foreach (var codeRow in PelbeVanDb.MySQLStreamAsync($"SELECT * FROM `codeadv` WHERE maincode='{SqlEscape(item.UID)}'",
                                                        r => new CodeadvRow
                                                        {
                                                            Name = r["Name"] is DBNull ? "" : r["Name"].ToString(),
                                                            Price = r["price"] is DBNull ? "" : r["price"].ToString(),
                                                            Qty = r["Qty"] is DBNull ? "" : r["Qty"].ToString(),
                                                        }))
                                                {
                                                    sal_list.Add(codeRow);
                                                }

                                                // Without codeadv rows the product keeps type simple
                                                // and has no attribute line.
                                                if (sal_list.Count > 0)
                                                {

                                                    // The product's existing variations are removed before the codeadv rows are added
                                                    // again; each is deleted by its own id under the product.
                                                    foreach (var oldVariation in await wc.Product.Variations.GetAll((ulong)ZendeRixHelper.ConvertToInt(item.wooid)))
                                                        if (oldVariation.id.HasValue)
                                                            await wc.Product.Variations.Delete(oldVariation.id.Value, (ulong)ZendeRixHelper.ConvertToInt(item.wooid));
                                                    // With codeadv rows the product becomes a variable
                                                    // product with one visible Variant attribute listing
                                                    // each row's name.
                                                    type = "variable";

                                                    foreach (var sub_item in sal_list)
                                                    {
                                                        // variants collects 'Name|' for each row, so names A
                                                        // and B give options 'A|' and 'B|'.
                                                        variants.Add(sub_item.Name + "|");
                                                        product_variation = new Variation
                                                        {
                                                            regular_price = ZendeRixHelper.ConvertToInt(sub_item.Price),
                                                            manage_stock = true,
                                                            stock_status = "instock",
                                                            stock_quantity = ZendeRixHelper.ConvertToInt(sub_item.Qty),
                                                            attributes = new List<VariationAttribute>
                                                    {
                                                        new VariationAttribute
                                                        {
                                                            name = sub_item.Name,
                                                            option = sub_item.Name
                                                        }
                                                    },
                                                            meta_data = new List<WooCommerceNET.WooCommerce.v2.VariationMeta>
                                                    {
                                                        new WooCommerceNET.WooCommerce.v2.VariationMeta
                                                        {
                                                            key = "attribute_variant",
                                                            value = sub_item.Name
                                                        }
                                                    }

                                                        };
                                                        // The task from Add is discarded rather than
                                                        // awaited, so the product update below does not wait
                                                        // for the variations.
                                                        _ = wc.Product.Variations.Add(product_variation, (ulong)ZendeRixHelper.ConvertToInt(item.wooid));

                                                    }
                                                    ProductAttributeLine productAttributePL = new ProductAttributeLine
                                                    {
                                                        name = "Variant",
                                                        visible = true,
                                                        variation = true,
                                                        options = variants
                                                    };
                                                    productAttributeLines.Add(productAttributePL);
                                                    tagData.attributes = productAttributeLines;
                                                    tagData.type = type;
                                                }
                                                // The update sends tagData, which includes the
                                                // attribute line and type when codeadv rows exist.
                                                tag = await wc.Product.Update((ulong)ZendeRixHelper.ConvertToInt(item.wooid), tagData);
                                            }
                                            string moreDetailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE (`UID` = '" + SqlEscape(ID) + "')");
                                            if (ZendeRixHelper.IsValidJson(moreDetailsJson))
                                            {
                                                more_det = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.more_details>(moreDetailsJson);
                                            }
                                            else
                                            {
                                                more_det = new ItemsModel.more_details();
                                            }
                                            more_det.ecom.Woo.id = tag.id.ToString();
                                            string output = Newtonsoft.Json.JsonConvert.SerializeObject(more_det);
                                            // tag.id is nullable. Only a returned id leads to the
                                            // write, the message and the reloads.
                                            if (tag.id != null)
                                            {
                                                if (!update)
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                    "UPDATE `items` SET moredetails = '",
                                    SqlEscape(output),
                                    "' WHERE (`UID` = '",
                                    SqlEscape(item.UID),
                                    "');"
                                                        }), "", "");
                                                }
                                                else
                                                {
                                                    await PelbeVanDb.MySQLWorkAsync(string.Concat(new string[]
                                                        {
                                    "UPDATE `items` SET `verify` = '',moredetails = '",
                                    SqlEscape(output),
                                    "' WHERE (`UID` = '",
                                    SqlEscape(item.UID),
                                    "');"
                                                        }), "", "");
                                                }
                                                // The message and both reloads run once for each
                                                // item in the batch.
                                                MessageBox2.GetService().Show("Sync Completed to Woo");
                                                await LoadWooItemSearch(mainmodel); //Load Existing UID List
                                                await WooItemListCheck(mainmodel, false, true, false);
                                            }
                                            else
                                            {
                                                MessageBox2.GetService().Show("Sync Failed");
                                            }

                                            cateid = null;
                                            subcatid = null;
                                            pd = null;
                                            base64 = null;
                                            response = null;
                                            loop = null;
                                            type = null;
                                            tagData = null;
                                            tag = null;
                                        }
                                        rest = null;
                                        wc = null;
                                    }
                                }
                            }
                            else
                            {
                                // Answering No to the batch prompt lands here.
                                MessageBox2.GetService().ShowE("Sync Failed");
                            }
                        }
                        else
                        {
                            MessageBox2.GetService().ShowI("Already Updated");
                        }
                    }
                    else
                    {
                        MessageBox2.GetService().ShowE("Parent Query Issue");
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store");
                }
            }
            catch (Exception ex)
            {
                // Any exception in the whole sync only goes to the debug log, and the operator
                // sees no message.
                MessageBox2.GetService().Debug(ex.Message);
            }

            // This local function is the SqlEscape that this method's calls bind to, ahead of the
            // class-level one. null becomes ''.
            static string SqlEscape(string value) => MySqlConnector.MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// The same escaping as SqlText, through MySqlHelper.EscapeString, with null treated as
        /// empty.
        /// </summary>
        private static string SqlValue(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }


        /// <summary>
        /// Scans the reader's columns and returns true on the first name equal to name, ignoring
        /// case. A reader with no columns gives false.
        /// </summary>
        private static bool HasColumn(DbDataReader reader, string name)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (string.Equals(reader.GetName(i), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Class-level escape: null gives '' without calling EscapeString. PelbeVanOnlineItembtn
        /// uses its own local version.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : MySqlConnector.MySqlHelper.EscapeString(value);
        }
}
}
