/*
 * Code-behind for the balance panel shown after an invoice is finished, working only through the
 * shared InvoiceStatic._CurrentInvoice. Pressing Enter and two of the buttons all go through
 * CloseBalanceWindow. While the invoice is still saving, that method does nothing. Otherwise it
 * passes a thank-you line and the shop name to ZendeRixHelper.ToBCD and then clears
 * ShowBalanceWindow. Another button sends the invoice through
 * PelbeVanInvoiceHelper.WhatsappInvoice to the number typed in cosMob. A further button toggles
 * the invoice's auto-close flag.
 */
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZendeRix.cs;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_Balance : UserControl
    {
        public UC_Balance()
        {
            InitializeComponent();
            Handlers();
        }
        private void Handlers()
        {
            // The handler is added on the control itself, so Enter pressed in any child reaches it
            // by bubbling, unless a child has already marked the key handled.
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
        }

        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CloseBalanceWindow();
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            CloseBalanceWindow();
        }

        private void ppidbtn_Copy2_Click(object sender, RoutedEventArgs e)
        {
            CloseBalanceWindow();
        }

        private void CloseBalanceWindow()
        {
            // Closing is refused for as long as the save is running, so the panel stays open and
            // the user gets no feedback.
            if (InvoiceStatic._CurrentInvoice.IsSaving)
            {
                return;
            }
            // ToUpper is called on ShopName, so the settings must be loaded and ShopName must not
            // be null before the window can close.
            ShowShopName();
            InvoiceStatic._CurrentInvoice.ShowBalanceWindow = false;
        }

        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.SelectAllText(sender, e);
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }
        private static bool IsTextNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9.-]");
            return reg.IsMatch(str);
        }

        private async Task sentwax()
        {
            // The mobile number is taken from cosMob exactly as typed and is not checked here.
            await PelbeVanInvoiceHelper.WhatsappInvoice(InvoiceStatic._CurrentInvoice,cosMob.Text);
        }
        private async void ppidbtn_Copy_Click(object sender, RoutedEventArgs e)
        {
            await sentwax();
        }

        public void ShowShopName()
        {
            ZendeRix.cs.ZendeRixHelper.ToBCD("THANK YOU FOR SHOPPING WITH US.", SettingsModel._PelbevanSet.ShopName.ToUpper());
        }

        private void btnPausePlay_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the flag, which lives on the shared invoice rather than on this
            // control.
            InvoiceStatic._CurrentInvoice.playAutoClose = !InvoiceStatic._CurrentInvoice.playAutoClose;
        }
    }
} 
