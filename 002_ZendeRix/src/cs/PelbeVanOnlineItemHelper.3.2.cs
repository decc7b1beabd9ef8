/*
 * Disables the selected item in one of three online stores once the user confirms, then refreshes
 * the item views. The store comes from mainmodel.searchdetails.onlinestore, and the item's
 * store-side id and local UID come from the selected PelbevanItems row. VALTERO posts to a REST
 * endpoint and then marks the local items row. ECWID reads the product, clears its enabled flag
 * and puts the whole object back. WOO updates the product's status to draft. Each success path
 * shows a message, reloads the search with LoadWooItemSearch, then calls WooItemListCheck with a
 * flag set specific to that store.
 */
using PdfSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.ecwid.productview;
using ZendeRix.Models.woocomm;
using ZendeRix.Models.UIModel;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.Models.Amazon.JsonReturn;
using Newtonsoft.Json.Linq;
using ZendeRix.Models.ecwid.productupdate;
using System.Net.Http;
using ZendeRix.Models.null_common;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {

        /// <summary>
        /// Asks for confirmation, then acts only when the store name is exactly "VALTERO", "ECWID"
        /// or "WOO". Any other name does nothing after the user says Yes. Exceptions from any store
        /// call end up in a message box.
        /// </summary>
        public static async Task button_disable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            #region CommandKey
            // A null or empty store name skips the confirmation entirely and shows the "select a
            // Store" error instead.
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                var openstore = mainmodel.searchdetails.onlinestore;
                // Nothing is sent to any store until this dialog returns, and any answer other
                // than Yes ends the method without a call.
                var response = await MessageBox2.GetService().ShowMD("Are you sure want Disable " + openstore + "?", "Confirm Disable", MessageBoxButton.YesNo, MessageBoxImage.None, false, "", "", "");
                if (response == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The row check sits after the confirmation, so the "select a row" error
                        // appears only after the user has already said Yes.
                        if (sincaitems != null)
                        {
                            // wooid is the store-side product id that all three branches send; uid
                            // keys the local items table and is read only in the VALTERO branch.
                            var wooid = sincaitems.wooid; var uid = sincaitems.UID;
                            if (openstore == "VALTERO")
                            {
                                // The credentials come from the shared settings, and idd carries
                                // the store-side product id that the endpoint disables.
                                var sender = new { key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey, secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, idd = wooid };
                                var result = await ZendeRixHelper. RestPost("pelbevan_products_disable", sender, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                if (result.success == true)
                                {
                                    // Backslashes and single quotes are doubled before the UID is
                                    // concatenated into the SQL, so O'Neil becomes O''Neil. The
                                    // row's v column is set to 'diswoo' and verify is cleared, and
                                    // this runs only after the remote call reports success.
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
                                var invalue = new ecwiditems();
                                var client = new RestSharp.RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // The product is read first so that the PUT below can send back
                                // the full current object with only enabled changed.
                                var request = new RestSharp.RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{wooid}");
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                RestSharp.RestResponse response2 = await client.ExecuteGetAsync(request);
                                // Any status other than OK returns before the PUT is attempted. A
                                // successful read replaces the placeholder ecwiditems, disposing
                                // the placeholder first.
                                if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                                { var content = response2.Content.ToString(); if (content != null) { invalue.Dispose(); invalue = JsonConvert.DeserializeObject<ecwiditems>(content); invalue.enabled = false; } }
                                else { MessageBox2.GetService().ShowE("Failed", "", 2); return; }
                                // The modified product becomes the PUT body below, with every
                                // field as it was read except enabled.
                                var da = JsonConvert.SerializeObject(invalue);
                                #region save to ecwid
                                request = new RestSharp.RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{wooid}", RestSharp.Method.Put);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                request.AddParameter("application/json", da, RestSharp.ParameterType.RequestBody);
                                response2 = await client.ExecutePutAsync(request);
                                // The status is compared by its enum name, so only 200 OK counts
                                // as success; other 2xx codes fall through to "Failed".
                                var sa = response2.StatusCode; if (sa.ToString() == "OK")
                                {
                                    // A missing body deserializes from "{}", and a null result is
                                    // replaced by a new instance, so the check below never
                                    // dereferences null. Success requires exactly one updated
                                    // product.
                                    ecwid_insert_id? sa1 = JsonConvert.DeserializeObject<ecwid_insert_id>(response2?.Content?.ToString() ?? "{}");
                                    if (sa1 == null) { sa1 = new ecwid_insert_id(); }
                                    if (sa1?.updateCount == 1)
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + wooid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                        await LoadWooItemSearch(mainmodel);
                                        // The refresh flags differ from the VALTERO and WOO paths,
                                        // and this branch leaves the local items table untouched.
                                        await WooItemListCheck(mainmodel, true, false, false);                                           
                                    }
                                    else { MessageBox2.GetService().ShowE("Failed", "", 2); }
                                }
                                else { MessageBox2.GetService().ShowE("Failed", "", 2); }
                                invalue = null; client = null;
                                #endregion
                            }
                            else if (openstore == "WOO")
                            {
                                #region woocomm
                                // The client is built on each call from the server, key and secret
                                // held in settings.
                                WooCommerceNET.RestAPI rest1 = new WooCommerceNET.RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);

                                if (rest1 != null)
                                {
                                    var wcObject = new WooCommerceNET.WooCommerce.v3.WCObject(rest1);
                                    var wooitem = wcObject.Product;
                                    // Update existing product
                                    ulong id = (ulong)ZendeRixHelper.ConvertToInt(wooid);
                                    // In WooCommerce, disabling means moving the product to draft
                                    // status; the update object sets no other property.
                                    var updatedProduct = new WooCommerceNET.WooCommerce.v3.Product
                                    {
                                        status = "draft"
                                    };
                                    var updatedProductResult = await wooitem.Update(id, updatedProduct);
                                    // Success is judged by the status on the returned product
                                    // rather than by the HTTP response.
                                    if (updatedProductResult.status == "draft")
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + wooid, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                        await LoadWooItemSearch(mainmodel);
                                        await WooItemListCheck(mainmodel,false,true,false);
                                    }
                                    else { MessageBox2.GetService().ShowE("Failed", "", 2); }                                     
                                }
                                #endregion
                            }
                            uid = null; wooid = null;
                        }
                        else
                        { MessageBox2.GetService().ShowE("Please SELECT a row", "", 2); }
                    }
                    catch (Exception ee) { MessageBox2.GetService().ShowMD(ee.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", ""); }
                }
                // This line is also reached when the store name matched none of the three
                // branches, in which case no message follows the user's Yes.
                openstore = null;
            }
            else { MessageBox2.GetService().ShowE("Please SELECT a Store", "", 2); }
        }
        #endregion

    }
}
