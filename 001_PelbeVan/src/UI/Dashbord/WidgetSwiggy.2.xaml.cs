/*
 * Dashboard widget bound to the shared SwiggyModel._SwiggyVM. Loading the control triggers an
 * order check, and one button opens the Swiggy web login. The summary button opens the order
 * dialog only when the first restaurant has orders. The history button loads history with the
 * progress flag set before opening a history dialog.
 */
namespace PelbeVan.UI.Dashbord;

using PelbeVan.cs;
using PelbeVan.Woo;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

public partial class WidgetSwiggy : UserControl
{
    public WidgetSwiggy()
    {
        InitializeComponent();
        DataContext = SwiggyModel._SwiggyVM;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded more than once, so each time the widget is shown again the check
        // repeats.
        SwiggyHelper.CheckOrders();
    }

    private void btnLogin_Click(object sender, RoutedEventArgs e)
    {
        PelbeVanHelper2.GetService().OpenWebload(ZendeRix.Constants.EcomWebLoads.Swiggy);
    }

    public void openOrder()
    {        
        // With no restaurantData entry the no-data message shows; otherwise only the first entry's orders
        // decide whether the summary opens.
        if (SwiggyModel._SwiggyVM.OrderSummary.restaurantData.Count > 0
            && SwiggyModel._SwiggyVM.OrderSummary.restaurantData[0].orders.Count > 0)
        {
            // Open order
            SwiggyOrder orderList = new SwiggyOrder();
            // ShowDialog blocks this handler until the order window closes.
            orderList.ShowDialog();            
        }
        else MessageBox1.ShowN("No data to show", "", 2);
    }

    private void btnSummary_Click(object sender, RoutedEventArgs e)
    {
        openOrder();        
    }

    private async void btnHistory_Click(object sender, RoutedEventArgs e)
    {
        // prgrss is true only while LoadInitial is awaited, so bound progress shows during the
        // load.
        SwiggyModel._SwiggyVM.prgrss = true;
        bool loaded = await SwiggyModel._SwiggyHistoryVM.LoadInitial();
        SwiggyModel._SwiggyVM.prgrss = false;
        if (loaded)
        {
            SwiggyOrderHistory orderList = new SwiggyOrderHistory();
            orderList.ShowDialog();
        }
        else MessageBox2.GetService().ShowN(ZendeRix.Properties.language.lang.Nodatatoshow, "", 2);
    }
}
