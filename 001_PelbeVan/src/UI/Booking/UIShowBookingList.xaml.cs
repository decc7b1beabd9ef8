using ZendeRix.Models.SalesModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Lists the booked slots of the package line picked on the bill (UI.InvoiceDataTemp, set by
    /// the package grid before this opens); with no line picked, the slots of every bill line.
    /// Close cancels the caller's token source, which closes the host.
    /// </summary>
    public partial class UIShowBookingList : UserControl
    {
        private readonly CancellationTokenSource _cancellationTokenSource;

        public UIShowBookingList(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            this._cancellationTokenSource = _cancellationTokenSource;
            InitializeComponent();

            var line = _InvoiceDtx?.UI?.InvoiceDataTemp;
            if (line != null)
            {
                txtHead.Text = line.Name;
                grdSlots.ItemsSource = line.moreDetails?.bookingX?.slot?.ToList();
            }
            else
            {
                txtHead.Text = _InvoiceDtx?.InvoiceNo;
                grdSlots.ItemsSource = _InvoiceDtx?.Data?
                    .SelectMany(x => x.moreDetails?.bookingX?.slot ?? Enumerable.Empty<BookingDetails>())
                    .ToList();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
        }
    }
}
