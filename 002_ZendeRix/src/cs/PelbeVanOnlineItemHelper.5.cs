using Jitbit.Utils;
using MySqlConnector;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.ProductsiteClass;
using ZendeRix.Models.UIModel;
using System;
using System.Threading.Tasks;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;


namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {

        /// <summary>
        /// Enables the selected product in the chosen online store after the operator confirms. The
        /// in-house store and Ecwid branches also clear the local item's flags, and all three
        /// refresh the product lists.
        /// </summary>
        public static async Task PelbevanWooItemEnableDisable(AllMainOnlineModel mainmodel, PelbevanItems sincaitems)
        {
            if (!string.IsNullOrEmpty(mainmodel.searchdetails.onlinestore))
            {
                var onlinestore = mainmodel.searchdetails.onlinestore;
                // Answering anything but Yes leaves the store and the database unchanged.
                if (await MessageBox2.GetService().ShowMD("Are you sure want Enable " + onlinestore + "?", "Confirm Enable", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The row check comes after confirmation, so the operator confirms before
                        // learning that no row is selected.
                        if (sincaitems != null)
                        {
                            var itemid = sincaitems.wooid;
                            // UID is put straight into the SQL text below, so it is escaped first.
                            // A null UID becomes an empty string.
                            var UID = MySqlHelper.EscapeString(sincaitems.UID ?? "");
                            // Store codes are compared exactly. Any value other than these three
                            // does nothing after confirmation.
                            if (onlinestore == "VALTERO")
                            {
                                ce<string, string, string> c = new ce<string, string, string>(SettingsModel._PelbevanSet.ecom.valtero.valteroKey, SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, itemid);
                                // Only success == true counts. Otherwise the server's message is
                                // shown and local flags stay as they are.
                                Responsex response = await ZendeRixHelper.RestPost("pelbevan_products_enable", c, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);

                                if (response.success == true)
                                {
                                    // The verify column is cleared only when it does not read
                                    // "Update"; v is cleared in both branches.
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
                                    // Each store branch sets a different one of the three flags.
                                    await WooItemListCheck(mainmodel, false, false, true);
                                }
                                else
                                {
                                    MessageBox2.GetService().ShowMD(response.message.ToString(), "");
                                }
                            }
                            else if (onlinestore == "ECWID")
                            {
                                ecwiditems see = new ecwiditems();

                                var client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                                var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + itemid);
                                request.AddHeader("accept", "application/json");
                                request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                                var response11 = await client.ExecuteGetAsync(request);

                                // The fetched product replaces the empty one only on HTTP 200.
                                if (response11.StatusCode == System.Net.HttpStatusCode.OK)
                                {
                                    if (response11.Content.ToString() is string str)
                                    {
                                        see.Dispose();
                                        see = JsonConvert.DeserializeObject<ecwiditems>(str); // data will be class
                                        // Enabling is done by sending back the whole fetched
                                        // product with enabled set to true.
                                        see.enabled = true;
                                    }

                                }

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
                                    // Success means Ecwid reports exactly one updated product. Any
                                    // other count is shown as a failure and the database is left
                                    // unchanged.
                                    if (ecwid.updateCount == 1)
                                    {
                                        // Same rule as the in-house store: keep verify when it
                                        // reads "Update", otherwise clear it along with v.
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
                                    long productid = ZendeRixHelper.ConvertToInt(itemid);
                                    // A product counts as enabled in WooCommerce once its status
                                    // is publish. Unlike the other stores, this branch writes
                                    // nothing to the local database.
                                    var sincaproduct = new Product { status = "publish" };
                                    var fbbb = await wcURL.Update((ulong)productid, sincaproduct);
                                    // Success is judged from the product returned by the update,
                                    // not from the request alone.
                                    if (fbbb.status == "publish")
                                    {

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
    }
}
