/*
 * Loads online orders from one of three stores into a list, where the user can narrow them and
 * open one for verification. The store combo picks the source: VALTERO rows come from the local
 * orders table joined to its moredetails JSON, ECWID orders come from its REST orders endpoint,
 * and WOO orders come through the WooCommerce client, using the query built by GetWooOdersAsync.
 * Each source fills the shared buffer oiitems and adds the result of its ShallowCopy to
 * mainorders.onlineorder, which is the control's DataContext. The id box and the status combo only
 * narrow the list already loaded. The search button reloads it from the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.Models;
using static ZendeRix.Models.UIModel;
using static ZendeRix.Models.telvara.orders;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using Newtonsoft.Json; // Import the Newtonsoft.Json namespace//
using System.Data;
using static ZendeRix.Models.ecwid.EcwidOrders;
using RestSharp;
using PelbeVan.Woo;
using PelbeVanDb = ZendeRix.cs.PelbeVanDb;

namespace PelbeVan.ViewModel.ECOMMERS
{
    /// <summary>
    /// Interaction logic for WooOrdersVM.xaml
    /// </summary>
    public partial class WooOrdersVM : UserControl
    {
        Rootxx rootxx = new Rootxx();
        DDset dDset1 = new DDset();
        /// <summary>
        /// One row buffer, refilled for every order in every branch; what goes into the list is the
        /// result of its ShallowCopy, not the buffer itself.
        /// </summary>
        dataorders oiitems = new dataorders();
        /// <summary>
        /// Holds the last deserialized ECWID response and is overwritten on each ECWID search.
        /// </summary>
        ecwidOrder ecwidOrder = new ecwidOrder();
        onlineorders mainorders = new onlineorders();
        /// <summary>The store the page opens on (WOO, VALTERO or ECWID, any case); "" keeps the settings' choice.</summary>
        private readonly string _store;
        /// <summary>
        /// A null store becomes "", which matches no combo item, so UserControl_Loaded falls back
        /// to the settings.
        /// </summary>
        public WooOrdersVM(string store)
        {
            _store = store ?? "";
            InitializeComponent();
            // DataContext is the collection itself, so the list binding follows
            // mainorders.onlineorder when it is replaced by a filtered list and the view is
            // refreshed.
            this.DataContext = mainorders;
            // The status combo is filled here, before any search, because searchfun and
            // GetWooOdersAsync read statuswooOrder.Text.
            LoadStatus();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A store named by the caller is opened and searched; otherwise VALTERO settings win
            // over ECWID when both are set; with neither set, index 0 (WOO) is selected and no
            // search runs on load.
            var named = onlineitem.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Content?.ToString(), _store, StringComparison.OrdinalIgnoreCase));
            if (named != null)
            {
                onlineitem.SelectedItem = named;
                searchfun(WooOrderidText.Text);
            }
            else if (SettingsModel._PelbevanSet.ecom.valtero.store == "VALTERO")
            {
                onlineitem.SelectedIndex = 1;
                searchfun(WooOrderidText.Text);
            }
            else if (SettingsModel._PelbevanSet.ecom.ecwid.store == "ECWID")
            {
                onlineitem.SelectedIndex = 2;
                searchfun(WooOrderidText.Text);
            }
            else
            { onlineitem.SelectedIndex = 0; }
        }
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// The handler awaits nothing; searchfun runs on its own and reports its own errors.
        /// </summary>
        private async void Button_Click_201(object sender, RoutedEventArgs e)
        {
            searchfun(WooOrderidText.Text);
        }

        /// <summary>
        /// Reloads orders from the store named by the selected combo item (WOO, VALTERO or ECWID),
        /// then narrows them by the id text and status filter. Any exception is shown in a message
        /// box.
        /// </summary>
        public async void searchfun(string item1)
        {
            try
            {
                if (onlineitem.SelectedItem != null)
                {
                    // The combo items are compared by their Content text, so a store is recognised
                    // only by its exact upper-case name here, unlike the case-insensitive match on
                    // load.
                    string selectedItemContent = ((onlineitem.SelectedItem as ComboBoxItem).Content).ToString();
                    if (selectedItemContent == "VALTERO")
                    {
                        // The key and secret are only checked for presence; the VALTERO orders
                        // are read from the local database, not through them.
                        if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.ecom.valtero.valteroKey) && !string.IsNullOrEmpty(SettingsModel._PelbevanSet.ecom.valtero.jheelsecret))
                        {


                            // Only rows with invoicetype ValteroOrder and BillStatus other than
                            // Disabled are read. The join adds the JSON column as "more", keyed by
                            // invoice number and table name.
                            var invItems = PelbeVanDb.MySQLSelectAda($"SELECT *, m.moredetails as 'more' FROM `orders` o left join `moredetails` m on o.InvoiceNo = m.RefNo and m.`Table` = 'orders' where o.invoicetype='ValteroOrder' and o.BillStatus !='Disabled';", "");
                            int i = 1;
                            mainorders.Dispose() ;
                            if (invItems != null)
                            {
                                foreach (DataRow itm in invItems.Rows)
                                {
                                    // Each VALTERO row needs a JSON moredetails record with
                                    // shipment details; a null result or missing Shipmentx throws
                                    // and lands in the catch.
                                    var moreDet = JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.InvMoreDetails>(itm["more"].ToString());
                                    // VALTERO rows get a running number from 1, not the invoice
                                    // number, so the id filter matches that number.
                                    oiitems.id = i.ToString();
                                    oiitems.date = itm["Date"].ToString();
                                    // The address is the four parts joined by commas, for example
                                    // street "1 Main", city "Town", state "ST", zip "100" gives "1
                                    // Main,Town,ST,100".
                                    oiitems.shipping_address = moreDet.Shipmentx.Addr.street + "," + moreDet.Shipmentx.Addr.city + "," + moreDet.Shipmentx.Addr.state + "," + moreDet.Shipmentx.Addr.zip;
                                    // VALTERO rows carry no payment type and no PelbeVan status;
                                    // both are left empty.
                                    oiitems.payment_type = "";
                                    oiitems.payment_status = itm["BillStatus"].ToString();
                                    oiitems.delivery_time = moreDet.Shipmentx.Time;
                                    oiitems.tax = itm["Vat"].ToString();
                                    oiitems.subtotal = itm["Total"].ToString();
                                    oiitems.shipping_cost = moreDet.Shipmentx.ShipmentCharge.ToString();
                                    oiitems.grand_total = itm["GTotal"].ToString();
                                    oiitems.pelbevan_status = "";
                                    mainorders.onlineorder.Add(oiitems.ShallowCopy());
                                    i++;
                                }
                                // A row stays if its id contains the search text and its status
                                // (payment_status holds the order's status) contains the status text ("All": any).
                                var ouoitems =(from x in mainorders.onlineorder where x.id.ToString().ToLower().Contains(WooOrderidText.Text.ToLower()) && (statuswooOrder.Text == "All" || x.payment_status.ToLower().Contains(statuswooOrder.Text.ToLower())) select x).ToList();
                                // The filtered list replaces the collection, and Items.Refresh
                                // redraws the grid with it.
                                mainorders.onlineorder = ouoitems;  
                                WooOdersList.Items.Refresh();
                            }
                          
                        }
                        else
                        {
                            cs.MessageBox1.ShowE("Please Set Store API on your Settings");
                        }

                    }
                    else if (selectedItemContent == "ECWID")
                    {
                        // Server, shop id and secret all come from the settings, and the secret is
                        // sent as a bearer token.
                        RestClient client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                        RestRequest request = new RestRequest($"api/v3/{SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid}/orders", Method.Get);
                        request.AddHeader("accept", "application/json");
                        request.AddHeader("Authorization", $"Bearer {SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret}");

                        RestResponse response = await client.ExecuteGetAsync(request);
                        // Only a status whose name is OK (HTTP 200) is processed; any other
                        // response leaves the list as it was, with no message.
                        if (response.StatusCode.ToString() == "OK")
                        {
                            string orderRresponse = response.Content.ToString();

                            if (orderRresponse != null)
                            { mainorders.Dispose();
                                ecwidOrder = JsonConvert.DeserializeObject<ecwidOrder>(orderRresponse);
                                foreach (var itm in ecwidOrder.items)
                                {
                                    oiitems.id = itm.id;
                                    oiitems.date = itm.createDate;
                                    // ECWID rows get only the shipping person's name and city,
                                    // joined by a comma.
                                    oiitems.shipping_address = itm.shippingPerson.name + "," + itm.shippingPerson.city;
                                    oiitems.payment_type = itm.paymentMethod;
                                    oiitems.payment_status = itm.paymentStatus;
                                    oiitems.tax = itm.tax.ToString();
                                    oiitems.subtotal = itm.subtotal.ToString();
                                    oiitems.shipping_cost = itm.shippingOption.shippingRate.ToString();
                                    oiitems.grand_total = itm.total.ToString();
                                    oiitems.pelbevan_status = "";
                                    mainorders.onlineorder.Add(oiitems.ShallowCopy());
                                }
                                // The ECWID list is narrowed by the same id and status rule as the
                                // VALTERO list.
                                var ouoitems = (from x in mainorders.onlineorder where x.id.ToString().ToLower().Contains(WooOrderidText.Text.ToLower()) && (statuswooOrder.Text == "All" || x.payment_status.ToLower().Contains(statuswooOrder.Text.ToLower())) select x).ToList();
                                mainorders.onlineorder = ouoitems;  
                                WooOdersList.Items.Refresh();

                            }
                        }

                    }

                    else if (selectedItemContent == "WOO")
                    {
                        // Built from the WooCommerce server, key and secret in the settings. The
                        // null check on the next line cannot fire right after a constructor call.
                        RestAPI? api = new RestAPI(SettingsModel._PelbevanSet.ecom.woocom.WooServer, SettingsModel._PelbevanSet.ecom.woocom.Wookey, SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
                        if (api == null) return;
                        WCObject wc = new WCObject(api);
                        mainorders.Dispose();
                        // Unlike the other stores, WOO orders are narrowed by the store itself
                        // through the status, search and per_page parameters, and no local filter
                        // runs afterwards.
                        var ordersAsync = await wc.Order.GetAll(GetWooOdersAsync());
                        foreach (var itm in ordersAsync)
                        {
                            // The subtotal is the order total less shipping, for example total 110
                            // and shipping_total 10 give 100. A null in either value makes it
                            // null, which prints as an empty string.
                            decimal? subTot = (itm.total - itm.shipping_total);
                            decimal? GTot = itm.total;
                            oiitems.id = itm.id.ToString();
                            oiitems.date = itm.date_created.ToString();
                            // The address parts are joined by line breaks: first name, street,
                            // city, state and country.
                            oiitems.shipping_address = itm.shipping.first_name.ToString() + "\n" + itm.shipping.address_1.ToString() + "\n" + itm.shipping.city.ToString() + "\n" + itm.shipping.state.ToString() + "\n" + itm.shipping.country.ToString();
                            oiitems.payment_type = itm.payment_method.ToString();
                            oiitems.payment_status = itm.status.ToString();
                            oiitems.tax = itm.total_tax.ToString();
                            oiitems.subtotal = subTot.ToString();
                            oiitems.shipping_cost = itm.shipping_total.ToString();
                            oiitems.grand_total = GTot.ToString();
                            oiitems.pelbevan_status = "";
                            mainorders.onlineorder.Add(oiitems.ShallowCopy());
                            // The grid is refreshed once per order, inside the loop.
                            WooOdersList.Items.Refresh();
                        }

                    }
                    else
                    {
                        mainorders.Dispose();
                    }

                }
                else
                {
                    cs.MessageBox1.ShowE("Please Select a Store");

                }
            }
            catch (System.Exception ex)
            {
                cs.MessageBox1.ShowE(ex.Message);
            }

        }

        private void searchitem(string item)
        {

        }

        public void ordermodel_switch()
        {
        }

        /// <summary>
        /// The WOO list's query: the chosen status (status when none is chosen), the id/search text
        /// and the page size.
        /// </summary>
        public Dictionary<string, string> GetWooOdersAsync(string status = "any")
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            try
            {
                // "All" sends no status at all, so the store applies its own default.
                if (statuswooOrder.Text != "All")
                {
                    // An empty status text falls back to the status argument, which is "any"
                    // unless the caller passes another.
                    parameters.Add("status", string.IsNullOrEmpty(statuswooOrder.Text) ? status : statuswooOrder.Text);
                }
                if (!string.IsNullOrEmpty(WooOrderidText.Text))
                {
                    parameters.Add("search", WooOrderidText.Text);
                }
                // per_page is always 30, so at most that many WOO orders are shown per search.
                parameters.Add("per_page", "30");
            }
            catch (System.Exception ex)
            {
                Console.WriteLine(ex);
            }
            return parameters;
        }

        /// <summary>
        /// Opens the verify window for the selected order; it needs both an order row and a store.
        /// </summary>
        private void Button_Click_204(object sender, RoutedEventArgs e)
        {
            try
            {
                if (WooOdersList.SelectedItem != null)
                {
                    if (onlineitem.SelectedItem != null)
                    {
                        string selectedItemContent = ((onlineitem.SelectedItem as ComboBoxItem).Content).ToString();

                        string id = ((dataorders)WooOdersList.SelectedItem).id;
                        string shippingCost = ((dataorders)WooOdersList.SelectedItem).shipping_cost;
                        // Opens verification by store name and id. For VALTERO the id is the
                        // running number, not the invoice number.
                        OrderVerify w = new OrderVerify(id.ToString(), selectedItemContent, shippingCost);
                        // The dialog is modal, and the list is not reloaded after it closes.
                        w.ShowDialog();
                    }
                    else
                    {
                        cs.MessageBox1.ShowMD("Please Select online Store");
                        return;
                    }
                }
                else
                {
                    cs.MessageBox1.ShowMD("Please Select id");
                }

            }
            catch (Exception ex)
            {
                cs.MessageBox1.ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Fills the status combo from the pelbevan_pref rows whose mode is 'woo orderStatus', each
        /// with its WooorderStatus JSON value as text and the row id as Tag.
        /// </summary>
        public void LoadStatus()
        {

            statuswooOrder.Items.Clear();
            var item = PelbeVanDb.MySQLSelectAda($"SELECT id , COALESCE(moredetails->>'$.WooorderStatus','') as 'woo_odr_Status' FROM pelbevan_pref where mode ='woo orderStatus';", "");
            // When the query returns null, the combo stays empty, without even the "All" entry.
            if (item == null)
            {
                return;
            }

            // "All" is added as a plain string, while the statuses are ComboBoxItems, which is why
            // the selection handler checks both kinds.
            statuswooOrder.Items.Add("All");
            foreach (DataRow w in item.Rows)
            {


                ComboBoxItem temp = new ComboBoxItem();
                // COALESCE turns a row with no WooorderStatus into an empty item.
                temp.Content = w["woo_odr_Status"].ToString();
                temp.Tag = w["id"].ToString();
                statuswooOrder.Items.Add(temp);

            }
        }

        /// <summary>
        /// Each keystroke narrows the list already on screen by id. Rows removed this way do not
        /// come back when text is deleted, and an empty box leaves the list unchanged; only
        /// searchfun restores the full list.
        /// </summary>
        private void WooOrderidText_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(WooOrderidText.Text))
                {
                    if (mainorders.onlineorder != null)
                    {
                        var ouoitems = (from x in mainorders.onlineorder where x.id.ToString().ToLower().Contains(WooOrderidText.Text.ToLower()) select x).ToList();
                        mainorders.onlineorder = ouoitems;  
                        WooOdersList.Items.Refresh();

                    }


                }
            }
            catch (Exception r)
            {
               cs.MessageBox1.ShowE(r.Message);
            }
        }

        private void statuswooOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Text still shows the previous choice during SelectionChanged, so the picked item
                // is read ("All" is a plain string, the statuses are ComboBoxItems). Like the id
                // box, this only narrows the current list.
                string picked = statuswooOrder.SelectedItem is ComboBoxItem c ? c.Content?.ToString() : statuswooOrder.SelectedItem?.ToString();
                if (!string.IsNullOrEmpty(picked))
                {
                    if (mainorders.onlineorder != null)
                    {
                        // "All" keeps every row; another status keeps the orders in that status.
                        var ouoitems = (from x in mainorders.onlineorder where picked == "All" || x.payment_status.ToLower().Contains(picked.ToLower()) select x).ToList();
                        mainorders.onlineorder = ouoitems;  
                        WooOdersList.Items.Refresh();

                    }


                    }
                }
                catch (Exception r)
                {
                    cs.MessageBox1.ShowE(r.Message);
                }
            }

        }
}
