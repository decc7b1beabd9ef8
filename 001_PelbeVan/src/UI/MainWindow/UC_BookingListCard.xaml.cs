/*
 * Card for one invoice line, whose DataContext is an InvoiceData. The P, D and T keys and the
 * matching buttons open modal dialogs for the price, the discount or Tx. After each dialog closes,
 * InvoiceStatic._CurrentInvoice.inputchenge() runs so the invoice reflects the edit. Price and
 * discount changes are allowed only when the matching PelbevanPref._accessLimit.sales flag is set.
 * The delete button, the checkbox and the details button also act on the shared invoice.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_BookingListCard : UserControl
    {
        public UC_BookingListCard()
        {
            InitializeComponent();

        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Keys are hooked when Loaded fires rather than in the constructor, and the handler is
            // added again every time Loaded fires.
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));

        }

        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.P)
            {
                pricechenge();
                // Marking the key handled stops the letter from bubbling on to handlers in parent
                // elements.
                e.Handled = true;

            }
            else if (e.Key == Key.D)
            {
                itemDiscount();
                e.Handled = true;

            }
            else if (e.Key == Key.T)
            {
                // ShowDialog blocks until the dialog closes, so the copy below holds the edited
                // line. Unlike btnDiscription_Click, the T key also copies the line into
                // _InvoiceData.
                new Tx(DataContext as InvoiceData).ShowDialog();
                InvoiceStatic._CurrentInvoice._InvoiceData = (DataContext as InvoiceData).ShallowCopy();
                InvoiceStatic._CurrentInvoice.inputchenge();
                e.Handled = true;

            }
        }

        public void itemDiscount()
        {
            try
            {
                if (PelbevanPref._accessLimit.sales.salesDiscount)
                {
                    // The dialog receives the current invoice and this line's uniqid.
                    new discount(InvoiceStatic._CurrentInvoice, false, (DataContext as InvoiceData).uniqid).ShowDialog();
                    InvoiceStatic._CurrentInvoice.inputchenge();

                }
                else
                {
                    MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a DataContext that is not an InvoiceData, is only
                // passed to MessageBox1.Debug, and inputchenge is skipped.
                MessageBox1.Debug(ex.Message);
            }
        }

        public void pricechenge()
        {
            // With no active invoice there is nothing to change, so the method returns before
            // checking access.
            if (InvoiceStatic._CurrentInvoice == null)
            {
                return;
            }
            if (PelbevanPref._accessLimit.sales.priceChange)
            {
                new pricechenge(DataContext as InvoiceData, InvoiceStatic._CurrentInvoice).ShowDialog();
                InvoiceStatic._CurrentInvoice.inputchenge();


            }
            else
            {
                MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!");
            }
        }
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // The helper removes this card's line from the shared invoice, and the totals are
            // rerun afterwards.
            ZendeRix.cs.PelbeVanInvoiceHelper.DeleteFromInvoiceData(InvoiceStatic._CurrentInvoice, DataContext as InvoiceData);
            InvoiceStatic._CurrentInvoice.inputchenge();
        }

        private void btnDiscount_Click(object sender, RoutedEventArgs e)
        {
            itemDiscount();

        }

        private void btnPriceChange_Click(object sender, RoutedEventArgs e)
        {
            pricechenge();
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The click changes no data here; it only reruns inputchenge on the shared invoice.
            InvoiceStatic._CurrentInvoice.inputchenge();

        }

        private void btnDiscription_Click(object sender, RoutedEventArgs e)
        {
            new Tx(DataContext as InvoiceData).ShowDialog();
            InvoiceStatic._CurrentInvoice.inputchenge();
        }

        private void btnMoreDetails_Click(object sender, RoutedEventArgs e)
        {
            // The more-details panel works on the object returned by ShallowCopy, not on the
            // card's own DataContext.
            InvoiceStatic._CurrentInvoice._InvoiceData  = (DataContext as InvoiceData).ShallowCopy();
            InvoiceStatic._CurrentInvoice.UI.ShowItemMoreDetails = true;
            InvoiceStatic._CurrentInvoice.UI.ItemSearchShow = false;
            // The invoice's agent is taken from the line's moreDetails, so moreDetails must not be
            // null.
            InvoiceStatic._CurrentInvoice.Agent = (DataContext as InvoiceData).moreDetails.AgentId;
            // Here inputchenge is called on the copied line, not on the invoice as in the other
            // handlers.
            InvoiceStatic._CurrentInvoice._InvoiceData.inputchenge();
        }
    }
}
