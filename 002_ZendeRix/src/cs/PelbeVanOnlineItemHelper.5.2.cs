using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.productadd;
using ZendeRix.Models.ecwid.variant;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.telvara.items;
using ZendeRix.Models.telvara.varient;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.UIModel;
using System;
using System.Net;
using System.Threading.Tasks;
using WooCommerceNET;

namespace ZendeRix.cs
{
    public partial class PelbeVanOnlineItemHelper
    {
        /// <summary>
        /// Pushes the current local stock of the selected row to the chosen online store. A null
        /// row or an empty store name only shows an error message. A store code other than the
        /// three handled here does nothing and shows no message.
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
                    // The stock is read once, before the store branch, so every store receives the
                    // same value for this call.
                    string updateinventory = PelbeVanItemHelper.GetCurrentStock(id).ToString();
                    // Store codes are compared exactly and are case-sensitive.
                    if (store == "VALTERO")
                    {
                        var toJson = new { Api_key = SettingsModel._PelbevanSet.ecom.valtero.valteroKey, Api_Secret = SettingsModel._PelbevanSet.ecom.valtero.jheelsecret, pro_Id = wooid, Stock = updateinventory };
                        // Success and the text shown to the user both come from the server's
                        // reply.
                        var result = await ZendeRixHelper.RestPost("pelbevan_stock_update", toJson, SettingsModel._PelbevanSet.ecom.valtero.valteroServer);
                        if (result.success == true)
                        {
                            MessageBox2.GetService().ShowI(result.message, "", 2);
                            // The item list is refreshed only after a confirmed update. On failure
                            // it is left as it was.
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
                        if (cresponse.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            string pp = cresponse.Content.ToString();
                            if (pp != null)
                            {
                                ecwid.Dispose();
                                Double sstock = 0;
                                // The fetched product is kept so that the PUT below sends it back
                                // with only the quantity changed.
                                ecwid = JsonConvert.DeserializeObject<ecwiditems>(pp);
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

                                    if (dbresponse.Content.ToString() != null)
                                    {
                                        string ss = dbresponse.Content.ToString();
                                        if (ZendeRixHelper.IsValidJson(ss))
                                        {
                                            // If the reply is not valid JSON, mainmodel.list keeps
                                            // whatever it held before, and the total is read from
                                            // that.
                                            mainmodel.list = JsonConvert.DeserializeObject<centralstock_Result>(ss);
                                        }
                                        sstock = ZendeRixHelper.ToDouble(mainmodel.list.totalStock);
                                    }
                                }
                                // The quantity sent is taken from the local stock value read at
                                // the start.
                                sstock = ZendeRixHelper.ToDouble(updateinventory);
                                // Convert.ToInt32 on a double rounds to the nearest even number,
                                // so 2.5 becomes 2 and 3.5 becomes 4. A value outside the Int32
                                // range throws OverflowException.
                                ecwid.quantity = Convert.ToInt32(sstock);

                            }
                        }

                        // The product is serialised as a whole, and the PUT uses the same product
                        // path as the GET above.
                        string ss_ = JsonConvert.SerializeObject(ecwid);
                        var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/products/" + wooid, Method.Put);
                        request.AddHeader("accept", "application/json");
                        request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                        request.AddHeader("content-type", "application/json");
                        request.AddParameter("application/json", ss_, ParameterType.RequestBody);
                        RestResponse response = await clientx.ExecutePutAsync(request);
                        var statuscode = response.StatusCode;
                        // This compares the enum name, so only HTTP 200 counts. Other 2xx codes go
                        // to the failure branch.
                        if (statuscode.ToString() == "OK")
                        {
                            var jss = JsonConvert.DeserializeObject<ecwid_insert_id>(response.Content.ToString());
                            // The update counts as done only when the reply reports exactly one
                            // updated product.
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
                            // Only stock_quantity is set on the product sent, and both the product
                            // id and the stock are converted to integers first.
                            var up = await iwoo.Product.Update((ulong)ZendeRixHelper.ConvertToInt(wooid), new WooCommerceNET.WooCommerce.v3.Product { stock_quantity = ZendeRixHelper.ConvertToInt(updateinventory.ToString()) });
                            if (up == null)
                            {
                                MessageBox2.GetService().ShowMD("Failed to update stock. The 'up' object is null.", "", MessageBoxButton.OK, MessageBoxImage.None, false, "", "", "");
                                // Returns without refreshing the item list.
                                return;
                            }
                            // Success is judged by the stock value the store echoes back, not only
                            // by a non-null reply.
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
    }
}
