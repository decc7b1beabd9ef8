/*
 * Runs the per-row actions of the online store screen: linking a local item to an online id,
 * deleting a product or its variants from the chosen store, uploading a variant image, starting a
 * sync and clearing the verify flag. Each action reads the store name from
 * mainmodel.searchdetails.onlinestore and the selected row from sincaitems. The deletes first ask
 * the user, then call the store's API, and change the database only after a success response.
 * Store ids live inside the moredetails JSON of the items table under ecom.Valtero, ecom.Ecwid and
 * ecom.Woo. Each JSON update reads the current document, changes one slot, writes the whole
 * document back and empties verify, and after a delete the list is refreshed through
 * LoadWooItemSearch and WooItemListCheck.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.UIModel;
using ZendeRix.Constants;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using System.Text.RegularExpressions;
using ZendeRix.Models.Sealed;
using Newtonsoft.Json.Linq;
using WooCommerceNET.WooCommerce.v3;
using WooCommerceNET;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Null becomes an empty string, and other values go through MySqlHelper.EscapeString so
        /// they can be placed inside the single-quoted literals of the hand-built SQL in this
        /// class.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : MySqlConnector.MySqlHelper.EscapeString(value);
        }

        /// <summary>
        /// Writes the online id held in mainmodel.oitemsTemp.itemid into the store slot of the
        /// selected item's moredetails, with no call to any store API. The user confirms first; an
        /// empty store name or a null row then ends the method without a message.
        /// </summary>
        public static async Task onlineItemIdMerge(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // Show confirmation dialog
            var confirmation = await MessageBox2.GetService().ShowMD(
                "Are you sure want Merge?",
                "Confirm Merge",
                MessageBoxButton.YesNo
            );

            if (confirmation != MessageBoxResult.Yes)
                return;


            // Validate if onlinestore is selected
            if (string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                return;
            // The store name picks the JSON slot below and is compared by exact, case-sensitive
            // string equality.
            var chk = mainmodel.searchdetails.onlinestore;

            // A fresh object is the fallback when the stored moredetails is not valid JSON, so the
            // update still writes a whole document back.
            more_details _Details = new();

            // Any exception inside this block is swallowed, so a failed read or write ends the
            // merge with no message and leaves the held id in place.
            try
            {
                if (sincaitems != null)
                {
                    // UID is the key used for both the read and the write of moredetails.
                    string ID = sincaitems.UID;
                    // Fetch current details ONCE for this ID

                    string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(ID) + "'", "", false);

                    // Only text that passes IsValidJson is deserialized; anything else keeps the
                    // fresh default from above.
                    if (ZendeRixHelper.IsValidJson(detailsJson))
                    {
                        // The null-coalesce covers a stored JSON literal null, which deserializes
                        // to null instead of an object.
                        _Details = JsonConvert.DeserializeObject<more_details>(detailsJson) ?? new more_details();
                    }

                    // Update the specific field
                    if (chk == "VALTERO")
                    {
                        // For example, with store "VALTERO" and itemid "123", only ecom.Valtero.id
                        // becomes "123", and the Ecwid and Woo slots keep their stored values.
                        _Details.ecom.Valtero.id = mainmodel.oitemsTemp.itemid;
                    }
                    else if (chk == "ECWID")
                    {
                        _Details.ecom.Ecwid.id = mainmodel.oitemsTemp.itemid;
                    }
                    else
                    {
                        // Any store value other than VALTERO or ECWID, including WOO, writes to
                        // the Woo slot.
                        _Details.ecom.Woo.id = mainmodel.oitemsTemp.itemid;
                    }

                    // Serialize and update database
                    string newMoreDetails = JsonConvert.SerializeObject(_Details);
                    // Rewrites the whole moredetails document and empties verify, so OnlineSync no
                    // longer finds "Update" on this row.
                    await PelbeVanDb.MySQLWorkAsync(
                        "UPDATE `items` SET  moredetails = '" + SqlEscape(newMoreDetails) + "',`verify` = '' WHERE (`UID` = '" + SqlEscape(ID) + "');", "", ""
                    );
                    // The success message is awaited before the held id is cleared.
                    await MessageBox2.GetService().ShowMD("Online Item Id Merged to Pelbevan", "", MessageBoxButton.OK);
                    // This line is reached only after the write succeeds, so an exception above
                    // keeps the id for another attempt.
                    mainmodel.oitemsTemp.itemid = "";

                }
            }
            catch
            {
            }


        }

        /// <summary>
        /// Removes the selected product from the chosen store and clears the matching id in
        /// moredetails, but only after the store's response counts as a success. Exceptions inside
        /// the main block are shown to the user in a message box.
        /// </summary>
        public static async Task Onlinedelete(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // Shared by every branch below; the Ecwid article loop resets it for each row, so one
            // row's details never leak into the next.
            more_details _Details = new();
            // Show confirmation dialog
            var confirmation = await MessageBox2.GetService().ShowMD(
                "Are you sure want Delete?",
                "Confirm Delete",
                MessageBoxButton.YesNo
            );

            // Answering No ends the method with no message and no change.
            if (confirmation == MessageBoxResult.Yes)
            {
                // Validate if onlinestore is selected
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {

                    var chk = mainmodel.searchdetails.onlinestore;



                    try
                    {



                        if (sincaitems != null)
                        {
                            // The row's wooid is used as the remote product id for all three
                            // stores, not only for Woo.
                            string wooid = sincaitems.wooid;

                            string ID = sincaitems.UID;
                            // The row's parentid serves as the article number when Ecwid clears a
                            // whole article group below.
                            string article = sincaitems.parentid;
                            if (chk == "VALTERO")
                            {
                                // Credentials come from the global settings, so every Valtero
                                // call uses the same store account.
                                var (valteroKey, jheelsecret, valteroServer) = (SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                // The Valtero endpoint takes the credentials and the product id
                                // together in the posted body.
                                var parameters = new
                                {
                                    jheelkey = valteroKey,
                                    jheelsecret = jheelsecret,
                                    woo_id = wooid
                                };
                                // Only the response's success flag decides whether the local id is
                                // cleared; on failure the server message is shown and the database
                                // is left unchanged.
                                var response = await ZendeRixHelper.RestPost("pelbevan_products_delete", parameters, valteroServer);
                                if (response.success)
                                {
                                    string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(ID) + "'", "", false);
                                    if (ZendeRixHelper.IsValidJson(detailsJson))
                                    {
                                        _Details = JsonConvert.DeserializeObject<more_details>(detailsJson) ?? new more_details();
                                    }
                                    // Only the Valtero slot is emptied; ids for Ecwid and Woo stay
                                    // as stored.
                                    _Details.ecom.Valtero.id = "";
                                    string JsonDetails2 = JsonConvert.SerializeObject(_Details);
                                    await PelbeVanDb.MySQLWorkAsync(
                                       "UPDATE `items` SET `verify` = '' , moredetails = '" + SqlEscape(JsonDetails2) + "' WHERE (`UID` = '" + SqlEscape(ID) + "');", " Woo item Deleted ", "");
                                    // The search is reloaded first and the list check runs
                                    // afterwards, both after the database write, so they read the
                                    // cleared id.
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel, true, false, false);

                                }
                                else
                                {
                                    // Not awaited, so the method finishes without waiting for the
                                    // dialog.
                                    MessageBox2.GetService().ShowE(response.message.ToString(), "", 2);
                                }
                            }
                            else if (chk == "ECWID")
                            {

                                // A new client is built from the current settings on every call.
                                var clientE = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // For a shop id of 100 and a wooid of 55 the path is
                                // api/v3/100/products/55.
                                var requestE = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Delete);
                                requestE.AddHeader("accept", "application/json");
                                requestE.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                requestE.AddHeader("content-type", "application/json");



                                var responsex = await clientE.DeleteAsync(requestE);






                                // The second request targets the product's combinations endpoint;
                                // its response is never inspected.
                                var requestEx = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations", Method.Delete);
                                requestEx.AddHeader("accept", "application/json");
                                requestEx.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                requestEx.AddHeader("content-type", "application/json");



                                await clientE.DeleteAsync(requestEx);





                                // HttpStatusCode.OK turns into the text "OK", so only a 200 status
                                // counts; any other status, including other 2xx codes, takes the
                                // failure branch.
                                if (responsex.StatusCode.ToString() == "OK")
                                {
                                    // With the Article setting on, the Ecwid ids are cleared on
                                    // every local item that shares the selected row's article
                                    // number; with it off, only the selected item is changed.
                                    if (ZendeRix.Models.SettingsModel._PelbevanSet.ecom.ecwid.Article == true)
                                    {

                                        List<EcwidDeleteRow> datastringRows = new List<EcwidDeleteRow>();
                                        // Rows whose moredetails is not valid JSON yield '' for
                                        // ArticleNo, so they match only when the selected row's
                                        // parentid is empty.
                                        await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                                      "SELECT *,(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'variantid',(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.id' ELSE '' END) as 'wooid' FROM items WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) = '" + SqlEscape(article) + "' ",
                                       reader => new EcwidDeleteRow
                                       {
                                           UID = reader.SafeStr("UID"),
                                           variantid = reader.SafeStr("variantid"),
                                           wooid = reader.SafeStr("wooid"),

                                       })
                                      )
                                        {
                                            // All rows are gathered before any update runs, so the
                                            // writes below never overlap the open stream.
                                            datastringRows.Add(row);
                                        }
                                        if (datastringRows.Count > 0)
                                        {
                                            // Each matched row gets its own read, change and write
                                            // of moredetails.
                                            foreach (EcwidDeleteRow rw in datastringRows.ToList())
                                            {

                                                string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(rw.UID) + "'", "", false);

                                                if (ZendeRixHelper.IsValidJson(detailsJson))
                                                {
                                                    _Details = JsonConvert.DeserializeObject<more_details>(detailsJson) ?? new more_details();
                                                }
                                                else
                                                {
                                                    // The reset keeps an invalid row from inheriting the
                                                    // previous row's details.
                                                    _Details = new more_details();
                                                }
                                                // Both the product id and the variant id are
                                                // emptied, because the whole product was removed
                                                // from Ecwid.
                                                _Details.ecom.Ecwid.id = "";
                                                _Details.ecom.Ecwid.variantId = "";
                                                string JsonDetails2 = JsonConvert.SerializeObject(_Details);
                                                await PelbeVanDb.MySQLWorkAsync(
                                                   "UPDATE `items` SET  moredetails = '" + SqlEscape(JsonDetails2) + "',`verify` = '' WHERE (`UID` = '" + SqlEscape(rw.UID) + "');", "", "");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Same clearing as the loop above, applied only to the
                                        // selected UID.
                                        string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(ID) + "'", "", false);
                                        if (ZendeRixHelper.IsValidJson(detailsJson))
                                        {
                                            _Details = JsonConvert.DeserializeObject<more_details>(detailsJson) ?? new more_details();
                                        }
                                        _Details.ecom.Ecwid.id = "";
                                        _Details.ecom.Ecwid.variantId = "";
                                        string JsonDetails2 = JsonConvert.SerializeObject(_Details);
                                        await PelbeVanDb.MySQLWorkAsync(
                                         "UPDATE `items` SET  moredetails = '" + SqlEscape(JsonDetails2) + "',`verify` = '' WHERE (`UID` = '" + SqlEscape(ID) + "');", "", "");
                                    }


                                    // This message and the refresh run in both the article-wide
                                    // path and the single-item path.
                                    await MessageBox2.GetService().ShowMD("Item Deleted FROM online", "", MessageBoxButton.OK);
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel, true, false, false);

                                }
                                else
                                {
                                    // A non-200 status on the product delete leaves every local
                                    // row unchanged.
                                    MessageBox2.GetService().ShowE("Deletion Failed", "", 2);
                                }
                            }
                            else if (chk == "WOO")
                            {
                                // The client is built from the Woo settings on each call.
                                var restAPI = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);

                                if (restAPI == null)
                                    return;
                                // The WooCommerce v3 product endpoint performs the delete.
                                var restProduct = new WooCommerceNET.WooCommerce.v3.WCObject(restAPI).Product;
                                // The wooid text is converted to an integer and cast to ulong for
                                // the call, and the id of the returned product is kept for the
                                // check below.
                                ulong? id1 = (await restProduct.Delete((ulong)ZendeRixHelper.ConvertToInt(wooid), false)).id;


                                // Success means the returned product id equals the requested one;
                                // on a mismatch nothing is written and no message is shown.
                                if (id1 == (ulong)ZendeRixHelper.ConvertToInt(wooid))
                                {
                                    string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(ID) + "'", "", false);
                                    if (ZendeRixHelper.IsValidJson(detailsJson))
                                    {
                                        _Details = JsonConvert.DeserializeObject<more_details>(detailsJson) ?? new more_details();
                                    }
                                    // Only the Woo slot is emptied, and verify is reset together
                                    // with it.
                                    _Details.ecom.Woo.id = "";
                                    string JsonDetails2 = JsonConvert.SerializeObject(_Details);
                                    await PelbeVanDb.MySQLWorkAsync(
                                       "UPDATE `items` SET  moredetails = '" + SqlEscape(JsonDetails2) + "',`verify` = '' WHERE (`UID` = '" + SqlEscape(ID) + "');", "Woo item Deleted ", "");

                                    // The same refresh sequence runs as in the other stores'
                                    // success paths.
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel, true, false, false);
                                }

                            }
                            else
                            {
                                // Reached for any store name other than VALTERO, ECWID or WOO.
                                MessageBox2.GetService().ShowE("Deletion Failed", "", 2);
                            }
                        }
                        else
                        {
                            // The row check comes after the confirmation and store checks, so a
                            // user can confirm before learning no row is selected.
                            MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                        }
                    }
                    catch (Exception ex)
                    {

                        // The exception text is shown, and any database writes that already
                        // finished stay in place.
                        MessageBox2.GetService().ShowMD(ex.Message,
                            "", MessageBoxButton.OK
                        );
                    }

                }
                else
                {
                    // Reached when the user confirmed but no store is selected.
                    MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2);
                }

            }

        }
        /// <summary>
        /// Starts a sync of the selected row, passing true as the last argument to SyncOnlineItems
        /// when the row's verify column holds "Update".
        /// </summary>
        public static async Task OnlineSync(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {

            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore) && sincaitems != null)
            {


                string ID = sincaitems.UID;

                // Reads the verify flag fresh from the database, not from the row object.
                string vrec = await PelbeVanDb.MySQLStringAsync(
                          "SELECT verify FROM items WHERE items.UID = '" + SqlEscape(ID) + "';", "", false);

                // Exact, case-sensitive match, so a value such as "update" takes the other call.
                if (vrec == "Update")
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
                MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
            }

        }

        /// <summary>
        /// Deletes one Ecwid combination of the selected product and empties the item's Ecwid
        /// variantId; any store other than ECWID only shows a failure message.
        /// </summary>
        public static async Task DeleteSingleVariant(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            more_details _Details = new();
            // Show confirmation dialog
            var confirmation = await MessageBox2.GetService().ShowMD(
                "Are you sure want Delete Variant?",
                "Confirm Delete",
                MessageBoxButton.YesNo
            );

            if (confirmation == MessageBoxResult.Yes)
            {
                // Validate if onlinestore is selected
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {

                    var chk = mainmodel.searchdetails.onlinestore;



                    try
                    {



                        if (sincaitems != null)
                        {
                            string wooid = sincaitems.wooid;

                            string ID = sincaitems.UID;
                            // The row's variant value is used as the combination id in the delete
                            // path.
                            string variant = sincaitems.variant;
                            string article = sincaitems.parentid;
                            if (chk == "ECWID")
                            {
                                var clientE = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // For a shop id of 100, a wooid of 55 and a variant of 7 the path
                                // is api/v3/100/products/55/combinations/7.
                                var requestE = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations/" + variant, Method.Delete);
                                requestE.AddHeader("accept", "application/json");
                                requestE.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                requestE.AddHeader("content-type", "application/json");



                                var responsex = await clientE.DeleteAsync(requestE);






                                // Only a 200 response triggers the local update and the refresh.
                                if (responsex.StatusCode.ToString() == "OK")
                                {
                                    string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(ID) + "'", "", false);

                                    if (ZendeRixHelper.IsValidJson(detailsJson))
                                    {
                                        _Details = JsonConvert.DeserializeObject<more_details>(detailsJson);
                                    }
                                    // Only variantId is emptied; ecom.Ecwid.id stays, since the
                                    // product itself is not deleted here.
                                    _Details.ecom.Ecwid.variantId = "";
                                    string JsonDetails2 = JsonConvert.SerializeObject(_Details);
                                    await PelbeVanDb.MySQLWorkAsync(
                                        "UPDATE `items` SET  moredetails = '" + SqlEscape(JsonDetails2) + "',`verify` = '' WHERE (`UID` = '" + SqlEscape(ID) + "');", "", "");

                                    // Not awaited, so the reload below starts without waiting for
                                    // the dialog's result.
                                    MessageBox2.GetService().ShowMD("#" + variant + "variant Deleted", "", MessageBoxButton.OK);
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel, true, false, false);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Deletion Failed", "", 2);
                                }
                            }
                            else
                            {
                                // Reached for any store name other than ECWID.
                                MessageBox2.GetService().ShowE("Deletion Failed", "", 2);
                            }

                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                        }
                    }
                    catch (Exception ex)
                    {

                        MessageBox2.GetService().ShowMD(ex.Message,
                            "", MessageBoxButton.OK
                        );
                    }

                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2);
                }

            }

        }
        /// <summary>
        /// Deletes all Ecwid combinations of the selected product, then empties variantId on every
        /// local item in the same article family. The family is found from the row's parentid.
        /// </summary>
        public static async Task DeleteAllVariant(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            more_details _Details = new();
            // Show confirmation dialog
            var confirmation = await MessageBox2.GetService().ShowMD(
                "Are you sure want  Delete All Variant ?",
                "Confirm Delete",
                MessageBoxButton.YesNo
            );

            if (confirmation == MessageBoxResult.Yes)
            {
                // Validate if onlinestore is selected
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {

                    var chk = mainmodel.searchdetails.onlinestore;



                    try
                    {



                        if (sincaitems != null)
                        {
                            string wooid = sincaitems.wooid;

                            // parentid is the article number used to find the family of variant
                            // rows below.
                            string article = sincaitems.parentid;

                            if (chk == "ECWID")
                            {
                                var clientE = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // One request to the combinations collection removes every variant
                                // of the product at once.
                                var requestE = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations", Method.Delete);
                                requestE.AddHeader("accept", "application/json");
                                requestE.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                requestE.AddHeader("content-type", "application/json");



                                var responsex = await clientE.DeleteAsync(requestE);






                                if (responsex.StatusCode.ToString() == "OK")
                                {
                                    // The pattern matches a hyphen with a word character on both
                                    // sides, so a leading or trailing hyphen does not trigger the
                                    // trim.
                                    if (System.Text.RegularExpressions.Regex.IsMatch(article, @"\b-\b"))
                                    {




                                        // Trace for "ABC-12-3": the first hyphen is at index 3, so
                                        // this keeps "ABC-".
                                        article = article.Substring(0, article.IndexOf("-") + 1);
                                        // The second cut drops that hyphen, leaving "ABC", the
                                        // text before the first hyphen.
                                        article = article.Substring(0, article.IndexOf("-"));


                                    }
                                    List<EcwidDeleteRow> datastringRows = new List<EcwidDeleteRow>();
                                    // Matches items whose ArticleNo starts with the trimmed
                                    // article plus a hyphen, or equals it; with "ABC" both
                                    // "ABC-12" and "ABC" match.
                                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                                      $"SELECT *,(CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.ecom.Ecwid.variantId' ELSE '' END) as 'varntid' FROM items WHERE (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}-%' or (CASE WHEN JSON_VALID(moredetails)\r\nTHEN moredetails->> '$.StockDetails.ArticleNo' ELSE '' END) LIKE '{SqlEscape(article)}'",
                                       reader => new EcwidDeleteRow
                                       {
                                           UID = reader.SafeStr("UID"),
                                           varntid = reader.SafeStr("varntid"),

                                       })
                                      )
                                    {
                                        // Rows are buffered first, so the updates below do not run
                                        // while the stream is being read.
                                        datastringRows.Add(row);
                                    }
                                    if (datastringRows.Count > 0)
                                    {
                                        foreach (EcwidDeleteRow rw in datastringRows.ToList())
                                        {
                                            // Rows without a stored Ecwid variant id are skipped
                                            // and keep their verify value.
                                            if (!string.IsNullOrEmpty(rw.varntid))
                                            {
                                                string detailsJson = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM items WHERE `UID` = '" + SqlEscape(rw.UID) + "'", "", false);

                                                if (ZendeRixHelper.IsValidJson(detailsJson))
                                                {
                                                    _Details = JsonConvert.DeserializeObject<more_details>(detailsJson);
                                                }


                                                // Only variantId is emptied; the product id stays,
                                                // since the product is not deleted.
                                                _Details.ecom.Ecwid.variantId = "";

                                                string JsonDetails2 = JsonConvert.SerializeObject(_Details);

                                                await PelbeVanDb.MySQLWorkAsync(
                          "UPDATE `items` SET  moredetails = '" + SqlEscape(JsonDetails2) + "',`verify` = '' WHERE (`UID` = '" + SqlEscape(rw.UID) + "');", "", "");
                                            }

                                        }


                                        // Shown only when at least one family row matched; the
                                        // refresh below runs either way.
                                        MessageBox2.GetService().ShowMD("All variant Deleted", "", MessageBoxButton.OK);
                                    }

                                    // The refresh runs after every successful remote delete, even
                                    // when no local row matched.
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck(mainmodel, true, false, false);

                                }
                                else
                                {
                                    MessageBox2.GetService().ShowE("Deletion Failed", "", 2);
                                }
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Deletion Failed", "", 2);
                            }

                        }
                        else
                        {
                            MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                        }
                    }
                    catch (Exception ex)
                    {

                        MessageBox2.GetService().ShowMD(ex.Message,
                            "", MessageBoxButton.OK
                        );
                    }

                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2);
                }

            }

        }




        /// <summary>
        /// Uploads the selected item's image as the image of one Ecwid combination; other stores do
        /// nothing and show no message.
        /// </summary>
        public static async Task VariantImage(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {


                string chk = mainmodel.searchdetails.onlinestore;




                if (sincaitems != null)

                {
                    string ID = sincaitems.UID;
                    string wooid = sincaitems.wooid;
                    // The row's variant value is the combination id in the upload path.
                    string variantid = sincaitems.variant;
                    string wooname = sincaitems.Name;








                    if (chk == "ECWID")
                    {
                        var statusms = "";

                        // An empty result skips the upload without telling the user.
                        string base64Image = PelbeVanOnlineItemHelper2.GetService().GetBase64ForUID(ID);
                        if (!string.IsNullOrEmpty(base64Image))
                        {

                            var clientE = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            var request = new RestRequest();

                            // For a shop id of 100, a wooid of 55 and a variant of 7 the path is
                            // api/v3/100/products/55/combinations/7/image.
                            request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid + "/combinations/" + variantid + "/image", Method.Post);

                            request.AddHeader("accept", "application/json");
                            request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            request.AddHeader("content-type", "application/json");



                            // The base64 text is sent unchanged as the request body, under the
                            // application/json content type.
                            request.AddParameter("application/json", base64Image, ParameterType.RequestBody);

                            var responsex = await clientE.ExecutePostAsync(request);

                            // The status name is compared as text, so only a 200 status counts as
                            // success.
                            statusms = responsex.StatusCode.ToString();

                            // The response body is read but never used.
                            var jsonString = responsex.Content.ToString();



                            // Nothing is shown when the status is anything other than 200.
                            if (statusms == "OK")
                            {
                                MessageBox2.GetService().ShowMD("Upload Variant image #" + variantid, "", MessageBoxButton.OK);
                            }
                        }


                    }

                }
                else
                {
                    MessageBox2.GetService().ShowE("Please SELECT a row", "", 2);
                }


            }
            else
            {
                // Reached when no store is selected; this branch asks for no confirmation.
                MessageBox2.GetService().ShowI("SELECT a Online Store", "", 2);
            }



        }

        /// <summary>
        /// After confirmation, empties the verify column of the selected item so OnlineSync no
        /// longer treats it as "Update"; moredetails and the store itself are left untouched.
        /// </summary>
        public static async Task RemoveUpdate(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            // Show confirmation dialog
            var confirmation = await MessageBox2.GetService().ShowMD(
                "Are you sure want Remove Update FROM Verify Column?",
                "Confirm",
                MessageBoxButton.YesNo
            );

            if (confirmation == MessageBoxResult.Yes)
            {
                // Validate if onlinestore is selected
                if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
                {

                    if (sincaitems != null)
                    {

                        string ID = sincaitems.UID;


                        // Only the verify column changes.
                        await PelbeVanDb.MySQLWorkAsync(
                           "UPDATE `items` SET verify = '' WHERE (`UID` = '" + SqlEscape(ID.ToString()) + "');", "", "");


                        MessageBox2.GetService().ShowS("Removed Update FROM Verify column", "", 2);

                        // Only the search is reloaded; the list check used after deletes is not
                        // run here.
                        await LoadWooItemSearch(mainmodel);
                    }
                    else
                    {
                        MessageBox2.GetService().ShowI("Please SELECT a row", "", 2);
                    }


                }
                else
                {
                    // An empty store name ends the method silently, even after the user confirmed.
                    return;

                }
            }
            else
            {
                // Reached when the user answers No to the confirmation.
                MessageBox2.GetService().ShowI("SELECT a Online Store", "", 2);
            }



        }

    }
}
