/*
 * Loads one online store order by id from Valtero, Ecwid or WooCommerce, chosen by the storeid
 * text, and turns each order line into an ItemsMain row. Each row is shown in the grid bound to
 * mainItems and is also fed into invoiceMainDatas, along with a shipping charge and the source
 * name. One scratch item, single_odr_item, is refilled for every line: the grid gets a ShallowCopy
 * of it and the invoice helper gets the instance itself. The status combo is filled from
 * pelbevan_pref rows, and the status button sends the chosen text back to the store named in
 * storename. NewinvoiceM passes the collected invoice data to a sales window and closes this one.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using PelbeVan.cs;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using RestSharp;
using Newtonsoft.Json;
using static ZendeRix.Models.ecwid.Singleorder;
using static ZendeRix.Models.telvara.orders;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.cs;
using ZendeRix.Constants;

namespace PelbeVan.Woo
{
    using Models = ZendeRix.Models;

    /// <summary>
    /// Interaction logic for OrderVerify.xaml
    /// </summary>
    public partial class OrderVerify : Wpf.Ui.Controls.FluentWindow
    {
        orderitems items = new orderitems();
        /// <summary>
        /// Holder whose orderitems collection receives the Valtero lines deserialized from the
        /// response.
        /// </summary>
        OrderItems orderitemss = new OrderItems();
        /// <summary>
        /// Ecwid order last fetched; the status button overwrites it with a fresh fetch before
        /// changing paymentStatus and sending it back.
        /// </summary>
        SingleOrder orderdata = new SingleOrder();

        /// <summary>
        /// Grid DataContext; rows are added through AddItemList as each order line is read.
        /// </summary>
        ItemsMainList mainItems = new ItemsMainList();
        /// <summary>
        /// Scratch item reused for every order line of every store: each pass resets UID to "" and
        /// overwrites the fields it sets.
        /// </summary>
        ItemsMain single_odr_item = new ItemsMain();
        /// <summary>
        /// Collects the lines through ItemsMainToInvoiceData; NewinvoiceM later hands on its Data,
        /// Shipmentx and Orderx.
        /// </summary>
        InvoiceMainDatas invoiceMainDatas = new InvoiceMainDatas();

        /// <summary>
        /// id is the store's order id, Storeid selects the source, and ship is a Valtero charge
        /// string whose first character is dropped.
        /// </summary>
        public OrderVerify(string id, string Storeid = "", string ship = "")
        {
            InitializeComponent();
            // DataContext is set before loading starts, so bindings see rows as they are added.
            DataContext = mainItems;
            // orderitemview and LoadStatus are started without awaiting, so the constructor
            // returns while the order and status list are still being fetched.
            orderitemview(id,Storeid,ship);
            LoadStatus();            


        }
        /// <summary>
        /// storeid must be exactly "VALTERO", "ECWID" or "WOO", and any other value loads nothing.
        /// ship is read only for Valtero.
        /// </summary>
        public async Task orderitemview(string id, string storeid = "", string ship = "")
        {
            if(storeid == "VALTERO")
            {
                // Valtero request parameters: key and secret from settings, plus the order id as
                // odrid.
                var paramSet = new
                {
                    key = Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                    secret = Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                    odrid = id
                };

                // res.data holds either the text "0" or a JSON array of order lines.
                var res = await ZendeRixHelper.RestGet("pelbevan_ordereditems", paramSet, Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);

                // A data value of "0" counts as a failed fetch: an error is shown and the grid
                // stays empty.
                if (res.data.ToString() == "0")
                {
                    MessageBox1.ShowE("Error on Data Fetch");
                    return;
                }
                else
                {
                    this.orderitemss.orderitems = JsonConvert.DeserializeObject<ObservableCollection<orderitems>>(res.data);
                    this.mainItems.Dispose();

                    foreach (var item in this.orderitemss.orderitems)
                    {
                        single_odr_item.UID = "";
                        // NumericId gives plain integer text or null; null skips the UID lookup,
                        // so the row keeps an empty UID.
                        var valteroId = NumericId(item.product_id);
                        // The item UID is matched on the JSON path $.ecom.Valtero.id inside
                        // items.moredetails, compared against the numeric id.
                        if (valteroId != null && await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->> '$.ecom.Valtero.id', '') FROM items") != null)
                        {
                            // valteroId comes from NumericId, so only plain integer text such as 42
                            // is joined into this query.
                            var uid = await PelbeVanDb.MySQLStringAsync($"SELECT UID FROM items where COALESCE(moredetails->> '$.ecom.Valtero.id', '')=" + valteroId + ";");
                            // An empty or null result leaves UID as "", so the row is not tied to
                            // a local item.
                            if (!string.IsNullOrEmpty(uid))
                            {
                                single_odr_item.UID = uid;
                            }
                        }

                        // Adds 100 ms per line, so a 10-line order waits at least one second in
                        // this loop.
                        await Task.Delay(100);

                        single_odr_item.Name = item.name;
                        single_odr_item.code = item.product_id.ToString();
                        single_odr_item.SellingPrice = item.unit_price;
                        single_odr_item.Qty = item.quantity.ToString();
                        single_odr_item.Quantityin = item.unit_type;
                        // Discount as a percent of unit price: discount 5 on unit price 50 gives 5
                        // / 50 * 100 = 10. A unit price of 0 gives an infinite or NaN percentage.
                        single_odr_item.Disc = (double)item.discount.ToString().ToDouble() / item.unit_price.ToString().ToDouble() * 100;
                        single_odr_item.DiscAmnt = (double)item.discount;
                        // For gram lines the whole subtotal, discount included, is divided by
                        // 1000. With price 400, quantity 250 g and discount 0: 100000 / 1000 =
                        // 100, and Qty shows 0.25.
                        if (item.unit_type == "gram")
                        {
                            single_odr_item.moredetails.SubTotal = (item.unit_price * item.quantity - item.discount) / 1000;
                            var quantityKg = (Double)item.quantity / 1000;

                            single_odr_item.Qty = quantityKg.ToString();
                        }
                        else
                        {
                            // Other units: price 50, quantity 3 and discount 5 give 150 - 5 = 145.
                            single_odr_item.moredetails.SubTotal = (item.unit_price * item.quantity) - item.discount;
                        }

                        // The grid receives the ShallowCopy result with lockItem set, while the
                        // invoice helper below is passed the reused instance itself.
                        mainItems.AddItemList(single_odr_item.ShallowCopy(lockItem: true));
                        await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoiceMainDatas, false, single_odr_item);

                        // The list is rebuilt after every line, so it reflects the lines added so
                        // far.
                        await ZendeRix.cs.PelbeVanInvoiceHelper.InvoiceDataToList(invoiceMainDatas);
                        // Substring(1) drops the first character, so "x25" gives 25. ship needs at
                        // least one character, because "".Substring(1) throws. The same value is
                        // assigned on every pass.
                        invoiceMainDatas.Shipmentx.ShipmentCharge = ship.Substring(1).ToDouble();
                        invoiceMainDatas.Orderx.Via = "Valtero";
                    }

                    string shipaddress = "";
                    // The address is rebuilt for each line and overwritten, so the last line's
                    // shipping_address is shown. With no lines it stays "".
                    foreach (var itemx in orderitemss.orderitems)
                    {
                        ShippingAddress shippings = JsonConvert.DeserializeObject<ShippingAddress>(itemx.shipping_address.ToString());
                        shipaddress = shippings.address + "\n" + shippings.city + "\n" + shippings.country + "\n" + shippings.postal_code + "\n" + shippings.phone;

                    }

                    oderidtxt.Text = id;
                    DeatilsTxt.Text = shipaddress;
                    storename.Text = storeid;
                }
            }

            if(storeid == "ECWID")
            {
                var  client = new RestClient(Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
            // GET api/v3/{shop id}/orders/{id}, authorised with the Ecwid secret as a bearer
            // token.
            var request = new RestRequest("api/v3/" + Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/orders/" + id, Method.Get);
            request.AddHeader("accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

            var response = await client.ExecuteGetAsync(request);
                string shipaddress = "";

                // Success means the status code's name is "OK"; any other status leaves the grid
                // empty and shows no message.
                if (response.StatusCode.ToString() == "OK")
            {
                var productResponse = response.Content;

                if (productResponse != null)
                {
                    // The deserialized SingleOrder's items drive the line loop.
                    orderdata = JsonConvert.DeserializeObject<SingleOrder>(productResponse.ToString());

                    foreach (var itemss in orderdata.items)
                    {
                        single_odr_item.UID = "";
                        var ecwidId = NumericId(itemss.productId);
                        // Same UID lookup as Valtero, keyed on $.ecom.Ecwid.id.
                        if (ecwidId != null && !string.IsNullOrEmpty(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->> '$.ecom.Ecwid.id', '') FROM items")))
                        {
                            var uid = await PelbeVanDb.MySQLStringAsync($"SELECT UID FROM items where COALESCE(moredetails->> '$.ecom.Ecwid.id', '')=" + ecwidId + ";");
                            if (!string.IsNullOrEmpty(uid))
                            {
                                single_odr_item.UID = uid;
                            }
                        }

                        single_odr_item.Name = itemss.name;
                        // Ecwid subtotal is price times quantity with no discount: 12.5 × 4 = 50.
                        // Disc is set to 0 below.
                        single_odr_item.moredetails.SubTotal = (itemss.price * itemss.quantity.ToString().ToDouble());
                        // The Ecwid productId is stored in both wooid and code.
                        single_odr_item.wooid = itemss.productId.ToString();
                        single_odr_item.code = itemss.productId.ToString();
                        single_odr_item.SellingPrice = itemss.price;
                        single_odr_item.Qty = itemss.quantity.ToString();
                        single_odr_item.Disc = 0;

                        mainItems.AddItemList(single_odr_item.ShallowCopy(lockItem: true));
                        await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoiceMainDatas, false, single_odr_item);

                        await ZendeRix.cs.PelbeVanInvoiceHelper.InvoiceDataToList(invoiceMainDatas);
                        // Ecwid shipping is summed over the lines, so lines with 10 and 5 give 15.
                        // The Valtero and Woo branches instead assign one order-level figure on each
                        // pass.
                        invoiceMainDatas.Shipmentx.ShipmentCharge += itemss.shipping;

                        invoiceMainDatas.Orderx.Via = "Ecwid";
                    }

                    shipaddress = "";
                        // Address lines come from shippingPerson: name, street, city, country name
                        // and phone.
                        shipaddress = orderdata.shippingPerson.name + "\n" + orderdata.shippingPerson.street + "\n" + orderdata.shippingPerson.city + "\n" + orderdata.shippingPerson.countryName + "\n" + orderdata.shippingPerson.phone;

                        oderidtxt.Text = id;
                    DeatilsTxt.Text = shipaddress;
                    storename.Text = storeid;
                }
            }

            }

            if(storeid == "WOO")
            {


                // Woo REST client built from the server, key and secret in settings, then wrapped
                // in a WCObject.
                var wooService = new RestAPI(Models.SettingsModel._PelbevanSet.ecom.woocom.WooServer, Models.SettingsModel._PelbevanSet.ecom.woocom.Wookey, Models.SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
            if (wooService == null) { return; }
            var wc = new WCObject(wooService);

            // The id text goes through ConvertToInt and is cast to ulong for the order fetch.
            Order order = await wc.Order.Get((ulong)id.ConvertToInt());
            foreach (var itemss in order.line_items)
            {
                single_odr_item.UID = "";
                // Woo lookups are keyed on the line item's own id, not a product id.
                var wooId = NumericId(itemss.id);
                // The UID lookup uses the JSON path $.ecom.Woo.id.
                if (wooId != null && !string.IsNullOrEmpty(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->> '$.ecom.Woo.id', '') FROM items")))
                {
                    var uid = await PelbeVanDb.MySQLStringAsync($"SELECT UID FROM items where COALESCE(moredetails->> '$.ecom.Woo.id', '')=" + wooId + ";");
                    if (!string.IsNullOrEmpty(uid))
                    {
                        single_odr_item.UID = uid;
                    }
                }

                single_odr_item.Name = itemss.name;
                    // SubTotal is Woo's line total parsed to double; SellingPrice is the unit
                    // price.
                    single_odr_item.moredetails.SubTotal = itemss.total.ToString().ToDouble();
                single_odr_item.wooid = itemss.id.ToString();
                single_odr_item.code = itemss.id.ToString();
                single_odr_item.SellingPrice = itemss.price.ToString().ToDouble();
                single_odr_item.Qty = itemss.quantity.ToString();
                single_odr_item.Disc = items.discount.ToString().ToDouble();

                mainItems.AddItemList(single_odr_item.ShallowCopy(lockItem: true));
                await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoiceMainDatas, false, single_odr_item);

                await ZendeRix.cs.PelbeVanInvoiceHelper.InvoiceDataToList(invoiceMainDatas);
                // The order-level shipping_total is assigned on every pass, so the same value
                // remains.
                invoiceMainDatas.Shipmentx.ShipmentCharge = order.shipping_total.ToString().ToDouble();

                invoiceMainDatas.Orderx.Via = "Woo";
            }
                string shipaddress = "";
                // Address is built from shipping first name, address_1, city, state, country and
                // postcode, followed by the billing phone.
                shipaddress = order.shipping.first_name + "\n" + order.shipping.address_1 + "\n" + order.shipping.city +"\n"+ order.shipping.state +"\n" + order.shipping.country +"\n"+ order.shipping.postcode +"\n" + order.billing.phone;

                oderidtxt.Text = id;
            DeatilsTxt.Text = shipaddress;
            storename.Text = storeid;
        }
        }

        /// <summary>
        /// Branches on the storename text that orderitemview set. With no status selected, each
        /// branch returns and does nothing.
        /// </summary>
        private async void Button_Click_status(object sender, RoutedEventArgs e)
        {

            if (storename.Text == "VALTERO")
            {
                if (this.statuswooOrder.SelectedItem != null)
                {
                    var id = this.oderidtxt.Text;
                    // Text is the combo's displayed status text, not the Tag id.
                    var _status = this.statuswooOrder.Text;

                    var paramSet = new
                    {
                        key = Models.SettingsModel._PelbevanSet.ecom.valtero.valteroKey,
                        secret = Models.SettingsModel._PelbevanSet.ecom.valtero.jheelsecret,
                        odrid = id,
                        status = _status
                    };

                    // Posts pelbevan_odr_pymnt_status; res.success only picks the message, and the
                    // window closes either way.
                    var res = await ZendeRixHelper.RestPost("pelbevan_odr_pymnt_status", paramSet, Models.SettingsModel._PelbevanSet.ecom.valtero.valteroServer);

                    if (res.success)
                    {
                        MessageBox1.ShowS("Order Status updated");
                    }
                    else
                    {
                        MessageBox1.ShowS("Order Status Not updated");
                    }
                    this.Close();
                }
                else
                {
                    return;
                }
            }
            else if (storename.Text == "WOO")
            {
                if (this.statuswooOrder.SelectedItem != null)
                {
                    var _Id = this.oderidtxt.Text.ConvertToInt();
                    var _status = this.statuswooOrder.Text;

                    var wooService = new RestAPI(Models.SettingsModel._PelbevanSet.ecom.woocom.WooServer, Models.SettingsModel._PelbevanSet.ecom.woocom.Wookey, Models.SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                    if (wooService == null) { return; }
                    var wc = new WCObject(wooService);

                    this.Close();

                }

                else
                {
                    return;
                }
            }

            else if (storename.Text == "ECWID")
            {
                if (this.statuswooOrder.SelectedItem != null)
                {
                    // Ecwid: re-fetches the full order, sets paymentStatus to the chosen text, and
                    // PUTs the whole serialized order back to the same URL.
                    var id = this.oderidtxt.Text;
                    var odstatus = this.statuswooOrder.Text;

                    var client = new RestClient(Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                    var requestx = new RestRequest("api/v3/" + Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/orders/" + id, Method.Get);
                    requestx.AddHeader("accept", "application/json");
                    requestx.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                    var responsex = await client.ExecuteGetAsync(requestx);


                    if (responsex.StatusCode.ToString() == "OK")
                    {
                        var productResponsex = responsex.Content;

                        if (productResponsex != null)
                        {
                            orderdata = JsonConvert.DeserializeObject<SingleOrder>(productResponsex.ToString());
                            orderdata.paymentStatus = odstatus;
                            var odrdet = JsonConvert.SerializeObject(orderdata);

                            var clientw = new RestClient(Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                            var requestw = new RestRequest("api/v3/" + Models.SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/orders/" + id, Method.Put);
                            requestw.AddHeader("accept", "application/json");
                            requestw.AddHeader("Authorization", "Bearer " + Models.SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
                            // The request body is the JSON of the complete order, not only the
                            // changed field.
                            requestw.AddParameter("application/json", odrdet, ParameterType.RequestBody);

                            var responsew = await clientw.ExecutePutAsync(requestw);
                            var resstatus = responsew.StatusCode.ToString();
                            // The PUT response is read as ecwid_insert_id; success also needs
                            // updateCount to equal 1.
                            var ecomvariant = JsonConvert.DeserializeObject<ZendeRix.Models.ecwid.ecwid_insert_id>(responsew.Content.ToString());

                            if (resstatus == "OK")
                            {
                                // The window closes only on an OK status with updateCount 1;
                                // otherwise it stays open with an error.
                                if (ecomvariant.updateCount == 1)
                                {
                                    MessageBox1.ShowI("Payment Status Updated Successfully");
                                    this.Close();
                                }
                                else
                                { MessageBox1.ShowE("Failed1"); }
                            }
                            else
                            {
                                 MessageBox1.ShowE("Failed");
                            }
                        }
                    }

                }
                else
                {
                    return;
                }

            }
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // This button always bills as the GST sale bill (Bill1), not the Cash default.
            NewinvoiceM(BillMode.Bill1);
        }

        /// <summary>
        /// The new model's window type is derived from the bill mode. Data is assigned as is, while
        /// Shipmentx and Orderx go through ShallowCopy.
        /// </summary>
        public void NewinvoiceM(BillMode billlmode = BillMode.Cash)
        {
            var invmodel = new InvoiceMainDatas(ZendeRix.cs.PelbeVanInvoiceHelper.FindWindowTypeFromBillMode(billlmode))
            { Data = this.invoiceMainDatas.Data, Shipmentx = this.invoiceMainDatas.Shipmentx.ShallowCopy(), Orderx = this.invoiceMainDatas.Orderx.ShallowCopy(), BillMode = billlmode };
            // inputchenge runs before the sales window is shown.
            invmodel.inputchenge();
             ZendeRix.cs.PelbeVanInvoiceHelper.ShowSalesWindow(invmodel);

            // This window closes once the sales window has been shown.
            this.Close();
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// NumberStyles.Integer accepts surrounding whitespace and a leading sign. "42" gives "42",
        /// " 007 " gives "7" and "-3" gives "-3", while "4.5", "" or null give null. Parsing as
        /// decimal allows values beyond the long range.
        /// </summary>
        private static string? NumericId(object? value)
        {
            return decimal.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n.ToString(CultureInfo.InvariantCulture)
                : null;
        }
        /// <summary>
        /// Clears the combo, adds a blank string entry first, then one ComboBoxItem per
        /// pelbevan_pref row with mode 'woo orderStatus'.
        /// </summary>
        private async Task LoadStatus()
        {
            statuswooOrder.Items.Clear();
            statuswooOrder.Items.Add("");
            var count = false;
           

            // A missing WooorderStatus value is coalesced to an empty string.
            var cmdText = "SELECT id , COALESCE(moredetails->>'$.WooorderStatus','') as 'woo_odr_Status' FROM pelbevan_pref where mode ='woo orderStatus';";
            await foreach (var prefItem in PelbeVanDb.MySQLStreamAsync<Models.Sealed.PelbevanPref>(cmdText, r => new Models.Sealed.PelbevanPref { Moredetails = r.GetString("woo_odr_Status"), Id = r.GetInt32("id") }))
            {
                count = true;
                var item = new ComboBoxItem();
                // The displayed Content is the status text and the Tag is the row id as a string.
                item.Content = prefItem.Moredetails.ToString();
                item.Tag = prefItem.Id.ToString();
                statuswooOrder.Items.Add(item);
                            }

        }

        /// <summary>
        /// Opens the OrderStatus dialog modally, then reloads the combo so any edits appear. The
        /// reload is not awaited.
        /// </summary>
        private void button1_Copy1_Click(object sender, RoutedEventArgs e)
        {
            OrderStatus order = new OrderStatus();
            order.ShowDialog();

            LoadStatus();
        }
    }
}
