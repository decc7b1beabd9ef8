/*
 * Shows an invoice's cart in a separate, borderless window that keeps the newest line in view.
 * Assigning _InvoiceDtx moves the CollectionChanged subscription from the old invoice's Data to
 * the new one and makes the new invoice the DataContext. Closing the window drops both the
 * subscription and the reference. Each change to Data schedules a short delayed scroll of listCart
 * to its last item, while the other handlers move, maximize, restore and close the window.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;
using Wpf.Ui.Controls;

namespace PelbeVan.Sales
{
    public partial class CustomerDisplay : FluentWindow
    {
        private InvoiceMainDatas? __InvoiceDtx;

        public InvoiceMainDatas? _InvoiceDtx
        {
            get => __InvoiceDtx;
            set
            {
                // Setting the same instance again stops here, so neither the handler nor the
                // DataContext is touched.
                if (__InvoiceDtx == value)
                    return;

                // Remove old event handler
                if (__InvoiceDtx?.Data != null)
                {
                    __InvoiceDtx.Data.CollectionChanged -= ListBox_CollectionChanged;
                }

                __InvoiceDtx = value;

                OnInvoiceDtxChanged();
            }
        }

        private void OnInvoiceDtxChanged()
        {
            // A null invoice leaves the handler detached and keeps whatever DataContext was
            // already set.
            if (_InvoiceDtx == null)
                return;

            _InvoiceDtx.Data.CollectionChanged += ListBox_CollectionChanged;
            DataContext = _InvoiceDtx;
        }

        public CustomerDisplay()
        {
            // The backing field is always null at this point, so the window starts with no
            // DataContext until _InvoiceDtx is assigned.
            DataContext = _InvoiceDtx;
            InitializeComponent();
            Closed += (_, __) =>
            {
                // Unsubscribe event handler
                if (__InvoiceDtx?.Data != null)
                {
                    __InvoiceDtx.Data.CollectionChanged -= ListBox_CollectionChanged;
                }

                // Clearing the field directly skips OnInvoiceDtxChanged, so nothing is
                // resubscribed while the window closes.
                __InvoiceDtx = null;
            };
        }
        private void btnFullScreen_Click(object sender, RoutedEventArgs e)
        {
            // Both branches remove the window chrome; only the state toggles between maximized and
            // normal.
            if (WindowState == WindowState.Maximized)
            {
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Normal;
            }
            else
            {
                WindowStyle = WindowStyle.None;
                WindowState = WindowState.Maximized;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Window_DragLeave(object sender, DragEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }
        private async void ListBox_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_InvoiceDtx == null)
                return;


            try
            {
                if (_InvoiceDtx == null)
                    return;

                // The 100 ms wait lets the list render the new item first. Data.Last() is read
                // after the wait, and any exception, such as Last() on a list emptied in the
                // meantime, ends in the empty catch.
                if (_InvoiceDtx.Data.Count > 0)
                {
                    await System.Threading.Tasks.Task.Delay(100); // UI refresh wait
                    listCart.ScrollIntoView(_InvoiceDtx.Data.Last());
                }
            }
            catch
            {
            }

        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
