/*
 * Shows one invoice line whose DataContext is expected to be an InvoiceData, and routes its
 * buttons and the P, D and T keys to dialogs that act on InvoiceStatic._CurrentInvoice. Each
 * editing action ends with an inputchenge call so the current invoice registers the change.
 * Discount and price change first check PelbevanPref._accessLimit and stop with an access-denied
 * message when not permitted. Resizing collapses lower-priority columns as dockMain narrows past
 * 600, 550 and 500.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Properties;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UCInvoiceItems.xaml
    /// </summary>
    public partial class UCInvoiceItems : UserControl
    {
        public UCInvoiceItems()
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
            SizeChanged += UserControl_SizeChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Register the event handler here
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
        }

        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            // Only P, D and T are intercepted and marked handled; any other key keeps propagating.
            switch (e.Key)
            {
                case Key.P:
                    pricechenge();
                    // Set Handled to true to prevent further propagation of the event
                    e.Handled = true;
                    break;
                case Key.D:
                    itemDiscount();
                    e.Handled = true;
                    break;
                case Key.T:
                    ShowTransactionDialog();
                    e.Handled = true;
                    break;
            }
        }

        private void ShowTransactionDialog()
        {
            if (DataContext is InvoiceData currentInvoiceBill)
            {
                //save all details in Current inovice
                var ts = new Tx(currentInvoiceBill);
                ts.ShowDialog();

                // After the dialog closes, the result of ShallowCopy on the edited line becomes
                // the current invoice's _InvoiceData before inputchenge runs.
                InvoiceStatic._CurrentInvoice._InvoiceData = currentInvoiceBill.ShallowCopy();
                InvoiceStatic._CurrentInvoice.inputchenge();
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is InvoiceData item)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.DeleteFromInvoiceData(InvoiceStatic._CurrentInvoice, item);
            }
        }

        private void btnDiscount_Click(object sender, RoutedEventArgs e)
        {
            itemDiscount();
        }

        private void btnPriceChange_Click(object sender, RoutedEventArgs e)
        {
            pricechenge();
        }

        private void btnDiscription_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is InvoiceData currentInvoiceBill)
            {
                // Opens the same Tx dialog as the T shortcut, but does not assign this line to
                // _InvoiceData before inputchenge.
                var ts = new Tx(currentInvoiceBill);
                ts.ShowDialog();

                InvoiceStatic._CurrentInvoice.inputchenge();
            }
        }

        private void btnMoreDetails_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is InvoiceData currentInvoiceBill)
            {
                // Makes this line the current item, swaps item search for the more-details panel
                // and carries the line's agent onto the invoice.
                InvoiceStatic._CurrentInvoice._InvoiceData = currentInvoiceBill.ShallowCopy();


                InvoiceStatic._CurrentInvoice.UI.ShowItemMoreDetails = true;
                InvoiceStatic._CurrentInvoice.UI.ItemSearchShow = false;

                InvoiceStatic._CurrentInvoice.Agent = currentInvoiceBill.moreDetails.AgentId;

                InvoiceStatic._CurrentInvoice._InvoiceData.inputchenge();
            }
        }

        public void itemDiscount()
        {
            if (!PelbevanPref._accessLimit.sales.salesDiscount)
            {
                MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
                return;
            }
            try
            {
                // When DataContext is not an InvoiceData the identifier passed is null; exceptions
                // from the dialog are shown through MessageBox1.Debug rather than propagated.
                var c = new discount(InvoiceStatic._CurrentInvoice, false, (DataContext as InvoiceData)?.uniqid);
                c.ShowDialog();
                InvoiceStatic._CurrentInvoice.inputchenge();
            }
            catch (Exception e)
            {
                MessageBox1.Debug(e.Message);
            }
        }

        public void pricechenge()
        {
            if (!PelbevanPref._accessLimit.sales.priceChange)
            {
                MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
                return;
            }
            // Unlike itemDiscount, nothing opens without an InvoiceData context, and exceptions
            // are not caught here.
            if (DataContext is InvoiceData bill)
            {
                var c = new pricechenge(bill, InvoiceStatic._CurrentInvoice);
                c.ShowDialog();
                InvoiceStatic._CurrentInvoice.inputchenge();
            }
        }

        private void IsUserVisible(FrameworkElement container)
        {
            // A hidden container keeps the current column state; otherwise all columns are reset
            // to visible first, so widening restores columns collapsed earlier.
            if (!container.IsVisible)
                return;

            grdUID.Visibility =
            grdPrice.Visibility =
            txtTax.Visibility =
            txtDisc.Visibility =
            txtBundle.Visibility = Visibility.Visible;

            // For example, at width 520 the uid, tax and discount columns collapse while price and
            // bundle stay; at 580 only uid and discount collapse; from 600 up all five show.
            if (container.ActualWidth < 500)
            {
                grdUID.Visibility =
                grdPrice.Visibility =
                txtTax.Visibility =
                txtDisc.Visibility =
                txtBundle.Visibility = Visibility.Collapsed;
            }
            else if (container.ActualWidth < 550)
            {
                grdUID.Visibility =
                txtDisc.Visibility =
                txtTax.Visibility = Visibility.Collapsed;
            }
            else if (container.ActualWidth < 600)
            {
                grdUID.Visibility =
                txtDisc.Visibility = Visibility.Collapsed;
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Width is measured on dockMain, not on this control.
            IsUserVisible(dockMain);
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox value is not read here; clicking only notifies the current invoice
            // through inputchenge.
            InvoiceStatic._CurrentInvoice.inputchenge();
        }
    }
}
