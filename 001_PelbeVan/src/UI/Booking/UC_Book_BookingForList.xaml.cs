/*
 * Code-behind for a booking list item whose constructor only loads the XAML-defined content.
 */
using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UC_Book_BookingForList.xaml
    /// </summary>
    public partial class UC_Book_BookingForList : UserControl
    {
        InvoiceMainDatas? _InvoiceDtx;
        public UC_Book_BookingForList()
        {
            InitializeComponent();
        }
    }
}
