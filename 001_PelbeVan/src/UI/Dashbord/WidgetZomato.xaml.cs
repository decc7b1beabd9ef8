/*
 * Dashboard tile bound to the shared Zomato._ZomVM. It checks authorization on load and forwards
 * its buttons to ZomatoHelper for login, logout, restaurant info, opening one order and switching
 * the shop online or offline. It also opens modal shop-info and order-history windows, and two
 * list items set IsMobileNo to true or false.
 */
using PelbeVan.cs;
using PelbeVan.Woo;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.Zomato;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Dashbord;

public partial class WidgetZomato : UserControl
{
    public WidgetZomato()
    {
        InitializeComponent();
        DataContext = Zomato._ZomVM;
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        await ZomatoHelper.AuthCheck();
    }

    private void btnLogin_Click(object sender, RoutedEventArgs e)
        => PelbeVanHelper2.GetService().OpenWebload(EcomWebLoads.Zomato);

    private void btnSummary_Click(object sender, RoutedEventArgs e)
    {
        // The order passed is the button's own DataContext cast with as, so a context of another
        // type passes null.
        ZomatoHelper.openOrder((sender as Button).DataContext as ZomAllOrderData);
    }
    private async void btnOnline_Click(object sender, RoutedEventArgs e)
    {
        // Only the first entity's delivery_status counts; if no entities are loaded, the click
        // does nothing.
        if (Zomato._ZomRestInfo.entities.Count == 0) return;
        ZomatoHelper.ShopStatus status;
        // The switch goes the other way from the current state: delivery_status 0 asks for Online,
        // and any other value, such as 1, asks for Offline.
        if (Zomato._ZomRestInfo.entities[0].delivery_status == 0)
        {
            status = ZomatoHelper.ShopStatus.Online;
        }
        else
        {
            status = ZomatoHelper.ShopStatus.Offline;
        }

        // AuthCheck runs again only when changeOnlineStatus returns true.
        if (await ZomatoHelper.changeOnlineStatus(status))
            await ZomatoHelper.AuthCheck();
    }


    private void btnRestInfo_Click(object sender, RoutedEventArgs e)
    {
        var w = new ZomatoShopInfo();
        w.ShowDialog();
    }
    private async void btnHistory_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the Swiggy tile, progress here is shown by this control's own prgrss element
        // while the history loads.
        this.prgrss.Visibility = Visibility.Visible;

        var hasOrderData = await Zomato._ZomHistoryVM.LoadInitial();

        this.prgrss.Visibility = Visibility.Collapsed;
        if (hasOrderData)
        {
            var w = new ZomatoOrderHistory();
            w.ShowDialog();
        }
        else
        {
            ZendeRix.cs.MessageBox2.GetService().ShowN(ZendeRix.Properties.language.lang.Nodatatoshow);
        }
    }


    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        await ZomatoHelper.RestaurantInfo();
    }

    private void ListBoxItem_Selected(object sender, RoutedEventArgs e)
    {
        Zomato._ZomVM.IsMobileNo = true;
    }

    private void ListBoxItem_Selected_1(object sender, RoutedEventArgs e)
    {
        Zomato._ZomVM.IsMobileNo = false;
    }

    private void btnLogout_Click(object sender, RoutedEventArgs e)
    {
        ZomatoHelper.Logout();
    }
}
