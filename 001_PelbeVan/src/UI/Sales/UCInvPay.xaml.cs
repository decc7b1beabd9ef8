/*
 * Code-behind for a payment panel bound to an InvPaymentModel. Its handlers keep the cash and bank
 * boxes in step with the model: an empty box sets the matching amount to zero, focus selects the
 * text, and bank text is parsed into BankPay on each change. Wheel motion over the cash chips
 * scrolls them sideways.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;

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
            if (this.DataContext is InvPaymentModel) {
                // Only an empty box is handled; any other text leaves cash as it is here.
                if (this.txtCash.Text == "") {
                    (this.DataContext as InvPaymentModel).cash = 0;
                }
            }
        }

        private void txtCash_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
            ((TextBox)sender).CaretIndex = ((TextBox)sender).Text.Length;
        }

        private void txtAdditionalAmt_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tbox)
            {
                tbox.SelectAll();
                tbox.ScrollToHome();
            }
        }
        public void FocusCashAmount()
        {
            if (this.DataContext is InvPaymentModel d && d.ShowXCashOptions)
            {
                this.txtCash.Focus();
                Keyboard.Focus(this.txtCash);
                this.txtCash.SelectAll();
            }
        }
        private void CashChips_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // With no horizontal room the event stays unhandled and reaches the enclosing
            // scroller.
            if (sender is ScrollViewer sv && sv.ScrollableWidth > 0)
            {
                // A standard wheel notch has Delta 120, so each notch moves 60 units; scrolling
                // down gives a negative Delta, which raises the offset and moves the content
                // right.
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta / 2.0);
                e.Handled = true;
            }
        }

        private void txtCash_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.DataContext is not InvPaymentModel d) return;
            if (sender is not TextBox tb) return;

            // Writing "0" back raises TextChanged again; that second pass sees non-empty text and
            // only moves the caret to the end.
            if (string.IsNullOrEmpty(tb.Text))
            {
                d.cash = 0;
                tb.Text = "0";
                tb.SelectAll();
                tb.Focus();
                return;
            }

            tb.CaretIndex = tb.Text.Length;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                // Once a box using this handler holds exactly one character, focus moves to the
                // next control in tab order.
                if (tb.Text.Length == 1)
                {
                    tb.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
            }
        }

        private void BankAmount_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is InvPaymentModel) {
                if (this.BankAmount.Text == "") {
                    (this.DataContext as InvPaymentModel).BankPay = 0;
                }
            }
        }

        private void BankAmount_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
            ((TextBox)sender).CaretIndex = ((TextBox)sender).Text.Length;
        }

        private void BankAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.DataContext is InvPaymentModel) {
                // Unlike the cash box, empty bank text is not replaced with "0", so the box stays
                // blank while BankPay is zero.
                if (this.BankAmount.Text == "") {
                    (this.DataContext as InvPaymentModel).BankPay = 0;
                    this.BankAmount.SelectAll();
                    this.BankAmount.Focus();
                } else {
                    try {
                        double bankamt = ZendeRixHelper.ToDouble(this.BankAmount.Text);
                        (this.DataContext as InvPaymentModel).BankPay = bankamt;
                        this.BankAmount.CaretIndex = BankAmount.Text.Length;
                    } catch {
                    }
                }
            }
        }
    }
}
