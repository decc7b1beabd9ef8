using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.ecwid.settings;
using ZendeRix.Models.valtero;
using ZendeRix.Models.valtero.attributes;
using ZendeRix.Models.valtero.extrafield;
using ZendeRix.Models.UIModel;
using ZendeRix.Models.WooComm.Products;
using Telegram.Bot.Types;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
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
                var abc = await MessageBox2.GetService().ShowMD("Are you sure want Enable " + storetype + "?", "Confirm Enable", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                // Any answer other than Yes ends the method silently.
                if (abc == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    try
                    {
                        if (sincaitems is not null)
                        {
                            // wooid is the remote product id for all three stores. UID is the key
                            // of the local items row.
                            var itemId = sincaitems.wooid;
                            var uid = sincaitems.UID;
                            // The UID is concatenated into the SQL text below, so it is escaped
                            // once here. A null UID becomes an empty string and matches rows with
                            // UID=''.
                            var uidSql = MySqlConnector.MySqlHelper.EscapeString(uid ?? "");
                            if (storetype == "VALTERO")
                            {
                                var values = new
                                {
                                    key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                                    secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                                    ProductID = itemId,
                                };
                                // Key, secret and product id travel in the POST body. The reply's
                                // success field alone decides the outcome.
                                var valtero = await ZendeRixHelper.RestPost("pelbevan_products_enable", values, SettingsModel._PelbevanSet.ecom.valtero.valteroServer, 0);
                                if (valtero.success == true)
                                {
                                    string qr = "SELECT verify FROM items WHERE UID='" + uidSql + "';";
                                    // A verify value of "Update" is kept so that the pending
                                    // update mark survives. Any other value is cleared together
                                    // with v.
                                    if (await PelbeVanDb.MySQLStringAsync(qr) != "Update")
                                    {
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = '" + uidSql + "')");
                                    }
                                    else
                                    {
                                        await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = '" + uidSql + "')");
                                    }

                                    MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemId, "",
                                    ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                                    // The list is reloaded only after the store has confirmed the
                                    // change, so it shows the new state.
                                    await PelbeVanOnlineItemHelper.LoadWooItemSearch(mainmodel);
                                    // Each store passes a different one of the three flags as
                                    // true. Keep each flag paired with its own store type.
                                    await PelbeVanOnlineItemHelper.WooItemListCheck(mainmodel, false, false, true);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowMD(valtero.message.ToString(), "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                                }
                            }
                            else if (storetype == "ECWID")
                            {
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
                                        // The empty placeholder is disposed before it is replaced
                                        // by the deserialized product.
                                        ecwiddata.Dispose();
                                        ecwiddata = Newtonsoft.Json.JsonConvert.DeserializeObject<ecwiditems>(res);
                                        // Ecwid's PUT sends back the whole product read by the GET
                                        // with only enabled switched on, so every other field is
                                        // written back as it was read.
                                        ecwiddata.enabled = true;

                                    }
                                }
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
                                    // The update counts as a success only when Ecwid reports
                                    // exactly one updated product.
                                    if (res1.updateCount == 1)
                                    {
                                        string qr = "SELECT verify FROM items WHERE UID='" + uidSql + "';";
                                        if (await PelbeVanDb.MySQLStringAsync(qr) != "Update")
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '', `verify`='' WHERE(`UID` = '" + uidSql + "')");
                                        }
                                        else
                                        {
                                            await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v`= '' WHERE(`UID` = '" + uidSql + "')");
                                        }
                                        var abcd = await MessageBox2.GetService().ShowMD("Successfully Enabled #" + itemId, "",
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
                                    // Only the status field is sent, so other product fields are
                                    // left as the store holds them. The id goes through
                                    // ConvertToInt before the ulong cast.
                                    var wooresp = await wc.Product.Update((ulong)ZendeRixHelper.ConvertToInt(itemId), new WooCommerceNET.WooCommerce.v3.Product { status = "publish", });
                                    // Success is judged by the status the store returns, not by
                                    // the absence of an exception.
                                    if (wooresp.status == "publish") 
                                    {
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
                        // Exceptions from the store calls and database work are shown to the user
                        // instead of propagating. The store check above sits outside this handler.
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
    }
}
