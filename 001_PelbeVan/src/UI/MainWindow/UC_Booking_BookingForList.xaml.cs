/*
 * Caches its InvoiceMainDatas DataContext when it loads, opens the booking-for member list, and
 * adds or removes member ids in the booking's fam collection as checkboxes are ticked, recomputing
 * the members total after each change.
 */
using ZendeRix.Models.SalesModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_Book_BookingForList : UserControl
    {
        private InvoiceMainDatas _InvoiceDtx;
        public UC_Book_BookingForList()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext is read once; one set after Loaded is not seen, and both handlers
            // return early while the cache is null.
            _InvoiceDtx = this.DataContext as InvoiceMainDatas;
        }
        private void btnBookingFor_Click(object sender, RoutedEventArgs e)
        {
            if (_InvoiceDtx == null)
            {
                return;
            }
            _InvoiceDtx.Customerx.ShowBookingForList = true;
            this.listMembers.Items.Refresh();
        }
        private void chkFam_Click(object sender, RoutedEventArgs e)
        {
            if (_InvoiceDtx == null)
            {
                return;
            }
            var chk = sender as CheckBox;
            // Each checkbox carries the member id in its Tag, and a Tag that is not an int ends
            // the handler.
            var dt = chk.Tag as int?;
            if (dt == null)
            {
                return;
            }
            if (chk.IsChecked ?? false)
            {
                _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.fam.Add(dt.Value);
            }
            else
            {
                _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.fam.Remove(dt.Value);
            }
            // CalcTotal runs after both adding and removing, so the total follows the current fam
            // ids.
            _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.CalcTotal();
        }
    }
}
