/*
 * Card for one booking: the DataContext is a BookOrders entry and the Tag is the BookOrdersList
 * that holds the shared InvoiceMain. Clicking the card loads that booking into InvoiceMain.
 * Double-clicking opens an invoice preview. Its buttons show more details, disable, cancel, or
 * check out the booking's RFID lines.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using PelbeVan.cs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UIbookings.xaml
    /// </summary>
    public partial class UIbookings : UserControl
    {
        private BookOrders _Book = new BookOrders();
        public DataRowView _row;
        public InvMoreDetails _moredetails = new InvMoreDetails();
        public InvoiceDetailsSingle _InvoiceDtx1 = new InvoiceDetailsSingle();
        public UIbookings()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // RFID backup data is loaded into _InvoiceDtx1 only for bookings that show the
            // Finished button.
            if ((this.DataContext as BookOrders).ShowFinishedButton == true)
                ZendeRix.cs.PelbeVanInvoiceHelper.LoadBackupRfid(_InvoiceDtx1);
        }

        private void Card_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(this.DataContext is BookOrders))
                return;

            // A booking whose BillStatus is "Disable" gets a notice instead of a preview.
            if ((this.DataContext as BookOrders).BillStatus != "Disable")
                PelbeVanHelper2.GetService().OpenInvPreview((this.DataContext as BookOrders).InvoiceNo, (this.DataContext as BookOrders).BillMode.ToString(), (this.DataContext as BookOrders).Table);
            else
                MessageBox1.ShowN("This item was Disabled", "");

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.wpMore.Visibility = this.wpMore.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void btnDisableInv_Click(object sender, RoutedEventArgs e)
        {



            // The invoice number, table and bill mode are read before the awaited dialog, and
            // ShowBillDisable is set only after the user answers Yes.
            if (this.DataContext is BookOrders)
            {
                string Invoiceno = (this.DataContext as BookOrders).InvoiceNo;
                string Table = (this.DataContext as BookOrders).Table;
                BillMode Billmode = (this.DataContext as BookOrders).BillMode;
                if (await MessageBox1.ShowMD("Are you sure this Booking Disabled", "Disabled Booking", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question) == ZendeRix.Constants.MessageBoxResult.Yes)
                    ZendeRix.cs.PelbeVanInvoiceHelper.DisableInvoice(Invoiceno, Table, Billmode);
                else
                    return;
                (this.DataContext as BookOrders).ShowBillDisable = true;
            }
        }

        private void btnCancellInv_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanInvoiceHelper2.GetService().ShowBookingSlotCancel(this.DataContext as BookOrders);
        }

        private async void btnFinished_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the MobileOrder setting is on. It then matches invoices in the
            // welcome view's list by invoice number.
            if (SettingsModel._PelbevanSet.MobileOrder)
            {
                var i = PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Where(j => j.InvoiceNo == (this.DataContext as BookOrders).InvoiceNo).ToList();
                foreach (var item in i)
                {
                    List<InvoiceData> dataList = new List<InvoiceData>();
                    // The loop runs over a copy of Data, so changes to item.Data during the
                    // awaited saves don't change which lines get saved.
                    dataList = item.Data.ToList();
                    foreach (InvoiceData x in dataList)
                    {
                        // Each line's checkout save is awaited in turn, so lines are saved one at
                        // a time and in order.
                        await ZendeRix.cs.PelbeVanInvoiceHelper.RFIDCheckoutSave(item, x);
                    }
                }
            }
        }

        private async void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The invoice number, bill mode and table are written into the shared InvoiceMain
            // before LoadInvoice is awaited. inputchenge then runs once the load has finished.
            if (this.DataContext is BookOrders)
            {
                (this.Tag as BookOrdersList).InvoiceMain.InvoiceNo = (this.DataContext as BookOrders).InvoiceNo;
                (this.Tag as BookOrdersList).InvoiceMain.BillMode = (this.DataContext as BookOrders).BillMode;
                (this.Tag as BookOrdersList).InvoiceMain.Table = (this.DataContext as BookOrders).Table;
                await (this.Tag as BookOrdersList).InvoiceMain.LoadInvoice();
                (this.Tag as BookOrdersList).InvoiceMain.inputchenge();
            }
        }
    }
}
