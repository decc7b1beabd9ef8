/*
 * On load, binds the main grid to the shared static booking order list. When the host invoice asks
 * for an order list, it clears that list and reloads it.
 */
using MySqlX.XDevAPI.Relational;
using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for vmBookingList.xaml
    /// </summary>
    public partial class vmBookingList : UserControl
    {
        InvoiceMainDatas _InvoiceDtx;
        public vmBookingList()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            _InvoiceDtx = this.DataContext as InvoiceMainDatas;
            // The grid is bound before the null check, so it gets the shared list even when
            // DataContext is not an InvoiceMainDatas.
            grdMain.DataContext = SalesModelStatic._BookOrder;

            if (_InvoiceDtx == null)
                return;
            
            if (_InvoiceDtx.UI.ShowOrderList)
            {
                SalesModelStatic._BookOrder.Dispose();
                SalesModelStatic._BookOrder.LoadBookOrderList();
            }
        }
    }
}
