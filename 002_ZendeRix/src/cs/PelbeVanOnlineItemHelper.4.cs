using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RestSharp;
using ZendeRix.ApiResponse;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.UIModel;
using ZendeRix.PaytmPayment;
using SkiaSharp;


namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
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

                // Nothing is sent or changed unless the user answers Yes.
                if (await MessageBox2.GetService().ShowMD("Are you sure want Disable "+ onlinemodel + "?", "Confirm Disable", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (sincaitems != null)
                        {
                            // wooid is used as the remote product id on all three stores, while
                            // UID keys the local items row.
                            string itemid = sincaitems.wooid;
                            string itemuid = sincaitems.UID;

                            if (onlinemodel == "VALTERO")
                            {
                                ce<string,string,string> cd=new ce<string, string, string>(SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, itemid);
                                Responsex responsex = await ZendeRixHelper.RestPost("pelbevan_products_disable", cd, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                                if (responsex.success)
                                {
                                    // Only this store's branch writes to the local table. The row
                                    // is updated only after the remote disable reports success,
                                    // and a null UID matches against an empty string.
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= 'diswoo', `verify`='' WHERE(`UID` = '"+ MySqlConnector.MySqlHelper.EscapeString(itemuid ?? "") + "')");

                                    await MessageBox2.GetService().ShowMD("Successfully Disabled #" + itemid);

                                    // Each store branch reloads the search and then runs the list
                                    // check with its own flag combination.
                                    await LoadWooItemSearch(mainmodel);
                                    await WooItemListCheck( mainmodel, false, false, true);
                                }
                                else { MessageBox2.GetService().ShowE(responsex.message.ToString()); }
                            }
                            else if (onlinemodel == "ECWID")
                            {
                                ecwiditems ecwiditems1 = new ecwiditems();
                                RestClient ecwidclient = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                // The product is read first so that the PUT body carries its
                                // current fields with only enabled changed.
                                var request2 = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{itemid}", Method.Get);
                                request2.AddHeader("accept", "application/json");
                                request2.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                                var response2 = await ecwidclient.ExecuteGetAsync(request2);
                                if (response2.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    var responseContent2 = response2.Content.ToString();
                                    if (responseContent2 != null)
                                    {
                                        // The empty placeholder is disposed before the
                                        // deserialized product replaces it.
                                        ecwiditems1.Dispose();
                                        ecwiditems1 = JsonConvert.DeserializeObject<ecwiditems>(responseContent2);
                                        ecwiditems1.enabled = false;
                                    }
                                }

                                string jsonData = JsonConvert.SerializeObject(ecwiditems1);

                                var request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/products/{itemid}", Method.Put);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                request.AddHeader("content-type", "application/json");
                                request.AddParameter("application/json", jsonData, ParameterType.RequestBody);

                                var response = await ecwidclient.ExecutePutAsync(request);
                                // The status enum is compared by its name, so only a 200 response
                                // passes.
                                if (response.StatusCode.ToString() == "OK")
                                {
                                    ecwid_insert_id fromJson = JsonConvert.DeserializeObject<ecwid_insert_id>(response?.Content?.ToString() ?? "{}") ?? new ecwid_insert_id();
                                    // Success needs Ecwid to report exactly one updated product.
                                    // An empty or unreadable body falls back to a default object
                                    // and is shown as Failed.
                                    if (fromJson?.updateCount == 1)
                                    {
                                        await MessageBox2.GetService().ShowMD("Successfully Disabled #" + itemid);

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

                                ecwiditems1 = null;
                                ecwidclient = null;

                            }
                            else if (onlinemodel == "WOO")
                            {
                                WooCommerceNET.RestAPI restAPI4 = new WooCommerceNET.RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret, true);

                                if (restAPI4 != null)
                                {
                                    var wc_prod = new WooCommerceNET.WooCommerce.v3.WCObject(restAPI4).Product;

                                    // WooCommerce products are disabled by moving them to draft
                                    // rather than deleting them, and only the status field is
                                    // sent.
                                    var updatedProduct = await wc_prod.Update((ulong)ZendeRixHelper.ConvertToInt(itemid), new WooCommerceNET.WooCommerce.v3.Product { status = "draft" });
                                    // Success is judged by the status the store returns, not by
                                    // the request completing.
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
    }
}
