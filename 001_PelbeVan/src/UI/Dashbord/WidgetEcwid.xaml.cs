/*
 * Ecwid dashboard tile. A button opens the orders tab with Ecwid set as the shown store. The
 * static ecwidCheckOrders fetches the shop's orders over REST, counts those awaiting payment,
 * stores the count in the shared settings and shows an alert when it is above zero. The check does
 * nothing unless Ecwid is enabled and a server address is set, and a non-OK response leaves the
 * stored count as it was.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ecwid.EcwidOrders;
using ZendeRix.Models.ecwid;
using System;
using System.CodeDom;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Constants;
using RestSharp;
using System.Net;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;


namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for WidgetEcwid.xaml
    /// </summary>
    public partial class WidgetEcwid : UserControl
    {
        public WidgetEcwid()
        {
            InitializeComponent();
        }

        private void moveorderpage(object sender, RoutedEventArgs e)
        {
            // The orders tab is opened before the store markers below are changed.
            PelbeVanMainHelper.OpenWooOrdersTab();
            PelbeVan.ViewModel.ECOMMERS.WooOrdersVM wooOrdersVM = new PelbeVan.ViewModel.ECOMMERS.WooOrdersVM("");
            wooOrdersVM.LoadStatus();
            // Clearing the Valtero store marker and setting the Ecwid one selects Ecwid as the store
            // shown.
            SettingsModel._PelbevanSet.ecom.valtero.store = "";
            SettingsModel._PelbevanSet.ecom.ecwid.store = "ECWID";
        }

        /// <summary>
        /// Declared async void, so callers cannot await it or catch its errors; the request goes to
        /// api/v3/{shop id}/orders on the configured server with a bearer header.
        /// </summary>
        public static async void ecwidCheckOrders()
        {
            if (SettingsModel._PelbevanSet.ecom.ecwid.Ecwid == true)
            {
                if(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer=="")
                   return ;

                 RestClient client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
                RestRequest request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid+"/orders", Method.Get);
                request.AddHeader("accept", "application/json");
                request.AddHeader("Authorization", "Bearer "+ SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);

                RestResponse response =  await client.ExecuteGetAsync(request);

                // Only HTTP 200 passes, since the status enum's name must equal "OK".
                if (response.StatusCode.ToString() == "OK")
                {
                    string _closgrns = response.Content.ToString();
                    if (_closgrns != null)
                    {
                        int awaitingpaycount = 0;
                        ecwidOrder _res = new ecwidOrder(); 

                        // Content that is not valid JSON yields a default ecwidOrder instead of a
                        // parse exception.
                        _res = ZendeRixHelper.IsValidJson(_closgrns) == true ? JsonConvert.DeserializeObject<ecwidOrder>(_closgrns) : new ecwidOrder();

                        foreach (Item _item in _res.items)
                        {
                            if (_item.paymentStatus == "AWAITING_PAYMENT")
                            {
                                awaitingpaycount += 1;
                            }
                        }
                        // The count covers every returned order in AWAITING_PAYMENT, not just new
                        // ones, so the alert repeats on each check while any such order remains.
                        SettingsModel._PelbevanSet.ecom.ecwid.Counts = awaitingpaycount;
                        if (awaitingpaycount > 0)
                        {
                            PelbeVan.cs.MessageBox1.Alert("New Order Arrived From Ecwid Online Store", "", MessageType.Success);
                        }
                    }
                }
            }
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

    }
}
