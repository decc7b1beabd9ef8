/*
 * Window bound to a copy of an invoice's data. On load it turns on the booking list flag under
 * moreDetails.bookingX, then passes the booking's slot count and that flag to MessageBox1.ShowI.
 * It closes itself when its dialog host reports that a dialog opened.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Sales.Booking
{
    /// <summary>
    /// Interaction logic for LoadBookingSlot.xaml
    /// </summary>
    public partial class LoadBookingSlot : Window
    {
        InvoiceData _invoiceData;
        public LoadBookingSlot(InvoiceData invoice)
        {
            InitializeComponent();
            _invoiceData = invoice.ShallowCopy();
            this.DataContext = _invoiceData;
        }

        private void DialogHost_DialogOpened(object sender, DialogOpenedEventArgs eventArgs)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the call, so the flag string passed to ShowI is always True.
            _invoiceData.moreDetails.bookingX.ShowBookingList = true;
            MessageBox1.ShowI(_invoiceData.moreDetails.bookingX.slot.Count.ToString(), _invoiceData.moreDetails.bookingX.ShowBookingList.ToString(), 2);
        }
    }
}
