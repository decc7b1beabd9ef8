/*
 * Represents one invoice line in the sale screen, bound through DataContext to an InvoiceData. It
 * lets the user change its price, add a discount, open the Tx dialog, delete the line or open the
 * booking list, by button or by the P, D and T keys. Every action works on the shared
 * InvoiceStatic._CurrentInvoice. After each dialog closes, inputchenge is called on that invoice
 * so the edit is picked up.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using PelbeVan.ViewModel.SALES.Sale;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_Book_PackageGrid : UserControl
    {
        public UC_Book_PackageGrid()
        {
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // The handler is attached to the control itself, so key presses that bubble up from
            // any element inside the row reach it.
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));

        }

        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            // Marking the event handled stops the shortcut key from routing further once its
            // dialog has run.
            if (e.Key == Key.P)
            {
                pricechenge();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.D)
            {
                itemDiscount();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.T)
            {
                Tx r = new Tx(this.DataContext as InvoiceData);
                r.ShowDialog();
                // After the modal Tx dialog closes, the result of ShallowCopy on this line is
                // placed in the invoice's _InvoiceData slot, and only then is inputchenge called.
                InvoiceStatic._CurrentInvoice._InvoiceData = (this.DataContext as InvoiceData).ShallowCopy();
                InvoiceStatic._CurrentInvoice.inputchenge();
                e.Handled = true;
                return;
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Both guards are needed because DeleteItem dereferences the DataContext and the
            // current invoice without checking them.
            if (!(this.DataContext is InvoiceData))
            {
                return;
            }
            if (InvoiceStatic._CurrentInvoice == null)
            {
                return;
            }
            DeleteItem();
        }

        public async void DeleteItem()
        {
            try
            {
                // The prompt joins name and price with "x" and no spaces, so "Tea" at 2.5 reads
                // "Teax2.5".
                if (await MessageBox1.ShowMD("About to delete \n\n" + (DataContext as InvoiceData).Name + "x" + (DataContext as InvoiceData).price + ".\n\nProceed?", "Delete", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question) == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    // With EditItemNew on, a line already saved ("edit") is kept as a zero-priced
                    // cancelled "delete1" entry and not removed; other lines are removed.
                    if (SettingsModel._PelbevanSet.EditItemNew)
                    {
                        // The "edit" test lowercases NUE, so "Edit" also matches. A null NUE
                        // throws here and lands in the catch below.
                        if (((this.DataContext as InvoiceData).NUE.ToLower() == "edit"))
                        {
                            (this.DataContext as InvoiceData).NUE = "delete1";
                            (this.DataContext as InvoiceData).CancelOrder = true;
                            (this.DataContext as InvoiceData).price = 0;
                        }
                        else
                        {
                            // This exact line is removed, even when other lines share its name.
                            InvoiceStatic._CurrentInvoice.RemoveData(this.DataContext as InvoiceData);
                        }
                    }
                    else
                    {
                        InvoiceStatic._CurrentInvoice.RemoveData(this.DataContext as InvoiceData);
                    }
                }
            }
            catch (Exception x)
            {
                // An async void method has no caller to receive its exceptions, so they are shown
                // to the user here instead.
                MessageBox1.ShowE(x.Message);

            }


        }
        public void pricechenge()
        {
            if (InvoiceStatic._CurrentInvoice == null) return;
            // The dialog opens only when the price-change permission is set. It receives both the
            // line and the invoice, and the invoice is refreshed after it closes.
            if (PelbevanPref._accessLimit.sales.priceChange)
            {
                new pricechenge(this.DataContext as InvoiceData, InvoiceStatic._CurrentInvoice).ShowDialog();
                InvoiceStatic._CurrentInvoice.inputchenge();
            }
            else
            {
                MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!");
            }


        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice == null) return;

            // A checkbox toggle only refreshes the invoice. It asks for no confirmation and no
            // permission.
            InvoiceStatic._CurrentInvoice.inputchenge();

        }

        public void itemDiscount()
        {
            try
            {
                if (PelbevanPref._accessLimit.sales.salesDiscount)
                {
                    // Only the discount permission is checked here. The dialog gets the invoice,
                    // false, and this line's uniqid.
                    new discount(InvoiceStatic._CurrentInvoice, false, (this.DataContext as InvoiceData).uniqid).ShowDialog();
                    InvoiceStatic._CurrentInvoice.inputchenge();
                }
                else
                {
                    MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!");
                }
            }
            catch (Exception x)
            {
                // Failures here go to MessageBox1.Debug, not to the error popup used by
                // DeleteItem.
                MessageBox1.Debug(x.Message);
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

        private void btnDelt_item_Click(object sender, RoutedEventArgs e)
        {
            // This button deletes through the helper at once, with no confirmation and no
            // EditItemNew handling, unlike btnRemove.
            ZendeRix.cs.PelbeVanInvoiceHelper.DeleteFromInvoiceData(InvoiceStatic._CurrentInvoice, this.DataContext as InvoiceData);
            InvoiceStatic._CurrentInvoice.inputchenge();
        }

        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the same card twice hides the list again. Each click also records this line
            // as InvoiceDataTemp.
            InvoiceStatic._CurrentInvoice.UI.ShowBookingList = !InvoiceStatic._CurrentInvoice.UI.ShowBookingList;
            InvoiceStatic._CurrentInvoice.UI.InvoiceDataTemp = this.DataContext as InvoiceData;
        }
    }
}
