/*
 * Code-behind for a payment entry view that expects an InvPaymentModel as its DataContext and
 * keeps the cash and bank amount boxes in step with the model's cash and BankPay values. For both
 * boxes, an empty entry becomes a zero amount, the text is selected on focus, and the caret moves
 * to the end while typing. The bank box also parses every edit into BankPay.
 */
using ZendeRix.Customer;
using ZendeRix.Models.SalesModel;
using ZendeRix.Reports.Resources;
using ZendeRix.cs;
using ZendeRix.cs.cp;
using ZendeRix.cs.la;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// Interaction logic for UCInvPay.xaml
    /// </summary>
    public partial class UCInvPay : UserControl
    {
        public UCInvPay()
        {
            InitializeComponent();
        }

        private void txtCash_LostFocus(object sender, RoutedEventArgs e)
        {
            // Handlers that read the model do nothing when the DataContext is not an
            // InvPaymentModel.
            if (!(DataContext is InvPaymentModel model))
                return;

            if (txtCash.Text == "")
                model.cash = 0;
        }

        private void txtCash_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
        }

        public void FocusCashAmount()
        {
            // Focus is moved only while the model shows the cash options; otherwise the call is
            // ignored.
            if (DataContext is not InvPaymentModel model || !model.ShowXCashOptions)
                return;

            txtCash.Focus();
            Keyboard.Focus(txtCash);
            txtCash.SelectAll();
        }

        private void txtCash_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is not InvPaymentModel model)
                return;

            if (sender is not TextBox textBox)
                return;

            // Clearing the box writes 0 to the model and puts "0" back into the text, which raises
            // TextChanged again; that second pass takes the else branch because the text is no
            // longer empty.
            if (string.IsNullOrEmpty(textBox.Text))
            {
                model.cash = 0;
                textBox.Text = "0";
                textBox.SelectAll();
                textBox.Focus();
            }
            else
            {
                textBox.CaretIndex = textBox.Text.Length;
            }
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moves focus to the next control as soon as the box holds exactly one character.
            if (sender is TextBox textBox && textBox.Text.Length == 1)
            {
                var tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                textBox.MoveFocus(tRequest);
            }
        }

        private void BankAmount_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is InvPaymentModel))
                return;

            if (BankAmount.Text == "")
                (DataContext as InvPaymentModel).BankPay = 0;
        }

        private void BankAmount_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
        }

        private void BankAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(DataContext is InvPaymentModel))
                return;

            if (BankAmount.Text == "")
            {
                (DataContext as InvPaymentModel).BankPay = 0;
                BankAmount.SelectAll();
                BankAmount.Focus();
            }
            else
            {
                try
                {
                    double amt = ZendeRixHelper.ToDouble(BankAmount.Text);
                    (DataContext as InvPaymentModel).BankPay = amt;
                    BankAmount.CaretIndex = BankAmount.Text.Length;
                }
                catch { }
            }
        }
    }
}
