/*
 * Binds to the shared SettingsModel._PelbevanSet. Its order button opens the Woo orders tab with
 * no argument, then has a new WooOrdersVM, built with an empty string, load its statuses.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetWoo : UserControl
{
    public WidgetWoo()
    {
        InitializeComponent();
        DataContext = SettingsModel._PelbevanSet;
    }

    private void moveorderpage(object sender, RoutedEventArgs e)
    {
        PelbeVanMainHelper.OpenWooOrdersTab(null);
        new PelbeVan.ViewModel.ECOMMERS.WooOrdersVM("").LoadStatus();
    }

    public static async void wooCheckOrders()
    {
        // Returns at once unless the runtime reports a logged-in user.
        if (!PelbevanPref._runtime.IsLoggedIn)
            return;

        var wooConfig = SettingsModel._PelbevanSet.ecom.woocom.Woo;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }
}
