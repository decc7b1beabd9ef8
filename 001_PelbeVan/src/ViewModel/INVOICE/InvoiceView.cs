/*
 * Code-behind for three WPF user controls: an invoice view, a booking list and an order list. The
 * booking and order lists bind their main grid to static objects on SalesModelStatic, so every
 * instance of those controls shares one booking list and one order list. Each order-list button
 * runs the same steps: prepare the shared orders, disable the clicked button, await LoadOrderList,
 * then re-enable the button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using Formatting = Newtonsoft.Json.Formatting;


namespace PelbeVan.ViewModel.INVOICE
{
    /// <summary>
    /// Interaction logic for InvoiceView.xaml
    /// </summary>
    public partial class InvoiceView : UserControl
    {
        public InvoiceView()
        {
            InitializeComponent();
        }

        private void PayLaterBtnClick(object sender, RoutedEventArgs e)
        {
        }
        private void  CloseBtnClick(object sender, RoutedEventArgs e)
        {
        }
        private void PrintBtnClick(object sender, RoutedEventArgs e)
        {
        }


        private void RunningBtnClick(object sender, RoutedEventArgs e)
        {
        }
    }



    /// <summary>
    /// Interaction logic for vmBookingList.xaml
    /// </summary>
    public partial class vmBookingList : UserControl
    {
        /// <summary>
        /// Set on each Loaded from the control's DataContext; it is null when that DataContext is
        /// not an InvoiceMainDatas.
        /// </summary>
        InvoiceMainDatas _InvoiceDtx;

        public vmBookingList()
        {
            InitializeComponent();
        }

        private void btnLoadMore_Click(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _InvoiceDtx = this.DataContext as InvoiceMainDatas;

            // The grid is bound before the null check, so the shared booking list is shown even
            // without an InvoiceMainDatas; in that case nothing is reloaded.
            grdMain.DataContext = SalesModelStatic._BookOrder;

            if (_InvoiceDtx == null)
                return;


            if (_InvoiceDtx.UI.ShowOrderList)
            {
                // Dispose and the reload run only when UI.ShowOrderList is true; otherwise the
                // grid shows whatever the shared booking object already holds.
                SalesModelStatic._BookOrder.Dispose();
                SalesModelStatic._BookOrder.LoadBookOrderList();
            }

        }



    }

    /// <summary>
    /// Interaction logic for vmOrderList.xaml
    /// </summary>
    public partial class vmOrderList : UserControl
    {

        public vmOrderList()
        {
            InitializeComponent();
            // Bound in the constructor, so the grid points at the shared orders before Loaded
            // fires.
            grdMain.DataContext = SalesModelStatic._curOrders;


        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Every load of this control sets OrderLoadMore back to false on the shared order
            // object.
            SalesModelStatic._curOrders.OrderLoadMore = false;

        }

        private async void btnOrderListFilterAll_Click(object sender, RoutedEventArgs e)
        {
            SalesModelStatic._curOrders.Dispose();
            // The clicked button stays disabled during the await, so it cannot start a second load
            // until LoadOrderList finishes.
            DisableButton(sender);
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);
        }

        private async void btnOrderListFilterTable_Click(object sender, RoutedEventArgs e)
        {
            SalesModelStatic._curOrders.Dispose();
            DisableButton(sender);
            // The filter string is added after Dispose, just before loading; the All button adds
            // no entry.
            SalesModelStatic._curOrders.ordertypex.Add("Table Order");
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);
        }

        private async void btnOrderListFilterDelivery_Click(object sender, RoutedEventArgs e)
        {
            SalesModelStatic._curOrders.Dispose();
            DisableButton(sender);
            SalesModelStatic._curOrders.ordertypex.Add("Home Delivery");
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);
        }

        private async void btnOrderListFilterTakeaway_Click(object sender, RoutedEventArgs e)
        {
            SalesModelStatic._curOrders.Dispose();
            DisableButton(sender);
            SalesModelStatic._curOrders.ordertypex.Add("Take Away");
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);
        }

        private async void btnOrderListFilterOnline_Click(object sender, RoutedEventArgs e)
        {
            SalesModelStatic._curOrders.Dispose();
            DisableButton(sender);
            SalesModelStatic._curOrders.ordertypex.Add("Online Order");
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);
        }

        private async void btnReload_Click(object sender, RoutedEventArgs e)
        {

            // Sets clearList instead of calling Dispose, so this handler does not touch ordertypex
            // before reloading.
            SalesModelStatic._curOrders.clearList = true;
            DisableButton(sender);
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);

        }

        private async void btnLoadMore_Click(object sender, RoutedEventArgs e)
        {
            DisableButton(sender);
            // Neither Dispose nor clearList is used here; LoadOrderList runs on the shared object
            // as it stands.
            await SalesModelStatic._curOrders.LoadOrderList();
            EnableButton(sender);

        }


        public void EnableButton(object sender)
        {
            (sender as Button).IsEnabled = true;
        }
        public void DisableButton(object sender)
        {
            (sender as Button).IsEnabled = false;
        }
    }
}
