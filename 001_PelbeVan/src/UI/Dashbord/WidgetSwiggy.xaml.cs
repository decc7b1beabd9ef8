/*
 * Dashboard tile bound to the shared SwiggyModel._SwiggyVM. On load it calls
 * SwiggyHelper.CheckOrders, and its login button opens the Swiggy web load. Two buttons open modal
 * order-summary or order-history windows, and fall back to a "no data" message when there is
 * nothing to show.
 */
using PelbeVan.cs;
using PelbeVan.Woo;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetSwiggy : UserControl
{
    public WidgetSwiggy()
    {
        InitializeComponent();
        DataContext = SwiggyModel._SwiggyVM;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        SwiggyHelper.CheckOrders();
    }

    private void btnLogin_Click(object sender, RoutedEventArgs e)
        => PelbeVanHelper2.GetService().OpenWebload(EcomWebLoads.Swiggy);

    public void openOrder()
    {
        // Only the first restaurant is checked: the summary opens only if that restaurant has at
        // least one order, whatever later restaurants hold.
        if (ZendeRix.Models.SwiggyModel._SwiggyVM.OrderSummary.restaurantData.Count > 0
            && ZendeRix.Models.SwiggyModel._SwiggyVM.OrderSummary.restaurantData[0].orders.Count > 0)
        {
            var w = new SwiggyOrder();
            w.ShowDialog();
        }
        else
        {
            MessageBox1.ShowN("No data to show");
        }
    }
    private void btnSummary_Click(object sender, RoutedEventArgs e)
    {
        openOrder();
    }
    private async void btnHistory_Click(object sender, RoutedEventArgs e)
    {
        // The progress flag lives on the shared view model, so any view bound to it sees it. It is
        // cleared before any dialog or message is shown.
        ZendeRix.Models.SwiggyModel._SwiggyVM.prgrss = true;

        var hasOrderData = await ZendeRix.Models.SwiggyModel._SwiggyHistoryVM.LoadInitial();

        ZendeRix.Models.SwiggyModel._SwiggyVM.prgrss = false;
        if (hasOrderData)
        {
            var w = new SwiggyOrderHistory();
            w.ShowDialog();
        }
        else
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN(ZendeRix.Properties.language.lang.Nodatatoshow);
        }
    }
} 
