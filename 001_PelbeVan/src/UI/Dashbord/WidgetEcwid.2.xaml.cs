/*
 * Dashboard widget for an Ecwid store. Its button opens the orders tab and marks Ecwid as the
 * active store in the shared settings. A static async method reads the Ecwid orders endpoint using
 * the server, shop id and bearer secret from settings. It counts orders whose payment status is
 * AWAITING_PAYMENT, stores that count in the settings, and shows an alert when the count is above
 * zero.
 */
namespace PelbeVan.UI.Dashbord;

using Newtonsoft.Json;
using RestSharp;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ecwid.EcwidOrders;
using System.Windows;
using System.Windows.Controls;

public partial class WidgetEcwid : UserControl
{
    public WidgetEcwid()
    {
        InitializeComponent();
    }

    private void moveorderpage(object sender, RoutedEventArgs e)
    {
        PelbeVanMainHelper.OpenWooOrdersTab(null);
        PelbeVan.Pages.Ecommerce.WooOrdersVM _WooOrdersVM = new PelbeVan.Pages.Ecommerce.WooOrdersVM();
        _WooOrdersVM.LoadStatus();
        // Only one store marker is set at a time: the Valtero one is cleared and the Ecwid one is
        // set.
        SettingsModel._PelbevanSet.ecom.valtero.store = "";
        SettingsModel._PelbevanSet.ecom.ecwid.store = "ECWID";
    }

    /// <summary>
    /// Declared async void, so callers cannot await it or catch exceptions raised after its first
    /// await.
    /// </summary>
    public static async void ecwidCheckOrders()
    {
        if (SettingsModel._PelbevanSet.ecom.ecwid.Ecwid)
        {
            // An empty server address ends the check before any request, leaving Counts at its
            // previous value.
            if (SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer == "") return;
            var client = new RestClient(SettingsModel._PelbevanSet.ecom.ecwid.EcwidServer);
            var request = new RestRequest("api/v3/" + SettingsModel._PelbevanSet.ecom.ecwid.EcwidShopid + "/orders");
            request.AddHeader("accept", "application/json");
            request.AddHeader("Authorization", "Bearer " + SettingsModel._PelbevanSet.ecom.ecwid.Ecwidsecret);
            var response = await client.ExecuteGetAsync(request);

            // Any status other than OK also leaves Counts unchanged.
            if (response.StatusCode.ToString() == "OK")
            {
                string json = response.Content.ToString();
                if (json != null)
                {
                    int waiting = 0;

                    ecwidOrder _orderJson = new ecwidOrder();
                    // Content that fails the JSON check becomes a new ecwidOrder instead of
                    // throwing during deserialization.
                    _orderJson = (ZendeRixHelper.IsValidJson(json)) ? JsonConvert.DeserializeObject<ecwidOrder>(json) : new ecwidOrder();

                    foreach (Item item in _orderJson.items)
                    {
                        // For example, three items with statuses AWAITING_PAYMENT, PAID and
                        // AWAITING_PAYMENT give waiting = 2.
                        if (item.paymentStatus == "AWAITING_PAYMENT") waiting++;
                    }

                    SettingsModel._PelbevanSet.ecom.ecwid.Counts = waiting;

                    // The alert repeats on every check while any unpaid order remains, not only
                    // when a new one arrives.
                    if (waiting > 0)
                    {
                        MessageBox1.Alert("New Order Arrived From Ecwid Online Store", "", ZendeRix.Constants.MessageType.Success);
                    }
                }
            }
        }
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }
}
