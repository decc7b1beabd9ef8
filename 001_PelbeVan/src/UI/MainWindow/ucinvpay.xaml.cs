/*
 * Code-behind for a WPF payment panel on an invoice. It reads and writes every value through the
 * DataContext, cast to InvPaymentModel: cash (typed or picked from a currency chip), bank amount,
 * a list of additional payments and an OTP check for the customer. On Loaded the account combo is
 * filled. Picking an account prefills a temporary entry from the outstanding balance. Adding it
 * appends a copy to the list and disposes the temporary entry. Handlers that change amounts call
 * CalcTotalBalance so the shown balance follows.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;

namespace PelbeVan.UI.MainWindow
{
	/// <summary>
	/// Interaction logic for UCInvPay.xaml
	/// </summary>
	public partial class UCInvPay : UserControl {
	
		public UCInvPay() {
			InitializeComponent();
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e) {
			cmbaddpay();
		}
		/// <summary>
		/// Clears the combo, then adds four fixed methods whose Tag differs from the label (for
		/// example "Card" for "Debit/Credit Card"). It then awaits the moredetails JSON of the
		/// FinancierName preference row and adds one item per financier, using the name as both
		/// label and tag. If the result is not valid JSON, only the four fixed methods stay.
		/// </summary>
		public async void cmbaddpay()
		{
		

			FinancierList financier = new FinancierList();
			// Loaded can fire again when the control is re-attached, and clearing first stops the
			// items from being duplicated.
			cmbAdditionalPayment.Items.Clear();
			ComboBoxItem itemc = new ComboBoxItem() { Content = "Cash", Tag = "Cash" };
			ComboBoxItem itemdc = new ComboBoxItem() { Content = "Debit/Credit Card", Tag = "Card" };
			ComboBoxItem itemubi = new ComboBoxItem() { Content = "UPI", Tag = "UPI" };
			ComboBoxItem itemw = new ComboBoxItem() { Content = "Wallet", Tag = "Wallet" };
			cmbAdditionalPayment.Items.Add(itemc);
			cmbAdditionalPayment.Items.Add(itemdc);
			cmbAdditionalPayment.Items.Add(itemubi);
			cmbAdditionalPayment.Items.Add(itemw);
			var mdata = await ZendeRix.cs.PelbeVanDb.MySQLStringAsync("select `moredetails` from `pelbevan_pref` where `mode`='FinancierName'");
			
			if (ZendeRix.cs.ZendeRixHelper.IsValidJson(mdata))
			{
				financier.more = JsonConvert.DeserializeObject<System.Collections.ObjectModel.ObservableCollection<financierModel>>(mdata);
				foreach(var obj in financier.more)
                {
					ComboBoxItem items = new ComboBoxItem() { Content = obj.FinancierName.ToString(), Tag = obj.FinancierName.ToString() };
					cmbAdditionalPayment.Items.Add(items);
				}
			}

		}
		private void chipCurrency_Click(object sender, RoutedEventArgs e) {
			SetCashPaid(sender);
		}

		/// <summary>
		/// The chip's DataContext is a currencySet, and its amt replaces cash rather than adding to
		/// it: typing 200 and then clicking a 500 chip leaves cash at 500.
		/// </summary>
		public void SetCashPaid(object sender) {
			var denom = (sender as Chip).DataContext as currencySet;
			(DataContext as InvPaymentModel).cash = denom.amt;
		}

		/// <summary>
		/// Only cash and the additional list are reset; BankPay is left as it is.
		/// </summary>
		public void ResetAllPaymentMethod() {
			(DataContext as InvPaymentModel).cash = 0;
			(DataContext as InvPaymentModel).addPay.Clear();
		}
		/// <summary>
		/// A null selection, as after the combo is cleared, hides the amount grid. Otherwise
		/// CalcTotalBalance runs before the prefill so TBal is current, and again after so the
		/// totals include the prefilled amount.
		/// </summary>
		private void cmbAdditionalPayment_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (cmbAdditionalPayment.SelectedItem == null) {
				grdAdditionalPayment.Visibility = Visibility.Collapsed;
				return;
			}
			else {
				grdAdditionalPayment.Visibility = Visibility.Visible;
				txtAdditionalAmt.Focus();
				txtAdditionalAmt.SelectAll();
				(DataContext as InvPaymentModel).CalcTotalBalance();
				// For the "SW" account the prefill is capped by the wallet: if the outstanding
				// balance exceeds walletBalance the amount becomes walletBalance (0 if negative),
				// otherwise the full balance. Example: TBal 500, walletBalance 300 gives 300;
				// TBal 200 gives 200.
				if ((DataContext as InvPaymentModel)._tempAdditional.id == "SW") {
					(DataContext as InvPaymentModel)._tempAdditional.amt = ((DataContext as InvPaymentModel).TBal > (DataContext as InvPaymentModel).walletBalance) ? Math.Max((DataContext as InvPaymentModel).walletBalance, 0) : (DataContext as InvPaymentModel).TBal;
				}
				else {
					// For other accounts the amount is prefilled only when something is still
					// owed; with TBal 0 or negative, the earlier amount stays.
					if ((DataContext as InvPaymentModel).TBal > 0)
						(DataContext as InvPaymentModel)._tempAdditional.amt = (DataContext as InvPaymentModel).TBal;
				}
				(DataContext as InvPaymentModel).CalcTotalBalance();
			}
		}

		private void btnAddAddtionalPayment_Click(object sender, RoutedEventArgs e) {
			AddAddionalPaymentToList();
		}

		

		/// <summary>
		/// Rejects the entry if the account id is empty or the amount is zero. For "SW" it sums the
		/// wallet entries already listed (ccc compared case-insensitively) plus the new amount
		/// against AccBalance. Example: AccBalance 1000, 700 already listed, 400 new gives 1100,
		/// which is rejected.
		/// </summary>
		private void AddAddionalPaymentToList() {
			if ((DataContext as InvPaymentModel)._tempAdditional.id == "") {
				MessageBox1.Alert("Payment Account cannot be empty!", "No Payment Account");
				return;
			}
			if ((DataContext as InvPaymentModel)._tempAdditional.amt == 0) {
				MessageBox1.Alert("Amount should not be zero!", "Zero Payment");
				return;
			}

			if ((DataContext as InvPaymentModel)._tempAdditional.id == "SW") {
				if ((DataContext as InvPaymentModel).AccBalance <
				(from x in (DataContext as InvPaymentModel).addPay
				 where x.ccc.ToLower() == "wallet"
				 select x.amt).Sum() + (DataContext as InvPaymentModel)._tempAdditional.amt) {
					MessageBox1.Alert("Not enough balance in customer wallet", "Insufficient Balance");
					return;
				}
			}
			( DataContext as InvPaymentModel).AddaddPay((DataContext as InvPaymentModel)._tempAdditional.ShallowCopy());
			(DataContext as InvPaymentModel)._tempAdditional.Dispose();
			// The list is redrawn by hand after the model changes.
			listAdditionalPayments.Items.Refresh();
		}

		private void btnDelAddtionalPayment_Click(object sender, RoutedEventArgs e) {
			(DataContext as InvPaymentModel).RemoveaddPay((sender as Button).DataContext as AdditionalPayment);
		}
		/// <summary>
		/// An emptied box becomes 0 in the model once focus leaves.
		/// </summary>
		private void txtCash_LostFocus(object sender, RoutedEventArgs e) {
			if (txtCash.Text == "")
				(DataContext as InvPaymentModel).cash = 0;
		}

		private void txtCash_GotFocus(object sender, RoutedEventArgs e) {
			(sender as TextBox).SelectAll();
			(sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
		}

		/// <summary>
		/// After a Yes, the two trade flags, invTotal and Payee are saved before Dispose and
		/// restored after it. XPart is set, and the balance is recalculated from the restored
		/// invoice total before the flags are put back.
		/// </summary>
		private async void btnClearAll_Click(object sender, RoutedEventArgs e) {
			if ((await PelbeVan.cs.MessageBox1.ShowMD("Are you sure want to clear all payment entries?", "Clear All", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Asterisk)) == ZendeRix.Constants.MessageBoxResult.Yes) {
				bool showTradeOnly = (DataContext as InvPaymentModel).ShowTradeOnlyPay;
				bool showTradeOnlyEstimate = (DataContext as InvPaymentModel).ShowTradeOnlyEstimate;
				var invTotal = (DataContext as InvPaymentModel).invTotal;
				var p = (DataContext as InvPaymentModel).Payee;

				(DataContext as InvPaymentModel).Dispose();
				(DataContext as InvPaymentModel).XPart = true;

				(DataContext as InvPaymentModel).invTotal = invTotal;
				(DataContext as InvPaymentModel).Payee = p;

				(DataContext as InvPaymentModel).CalcTotalBalance();
				(DataContext as InvPaymentModel).ShowTradeOnlyPay = showTradeOnly;
				(DataContext as InvPaymentModel).ShowTradeOnlyEstimate = showTradeOnlyEstimate;
			}
		}

		/// <summary>
		/// Empty text sets cash to 0 and writes "0" back, which raises this handler again with
		/// non-empty text. Selecting the "0" lets the next keystroke replace it. Otherwise the
		/// caret moves to the end.
		/// </summary>
		private void txtCash_TextChanged(object sender, TextChangedEventArgs e)
		{
			var obj = DataContext as InvPaymentModel;
			if (obj == null) return;

			var textBox = sender as TextBox;
			if (textBox == null) return;

			if (string.IsNullOrEmpty(textBox.Text))
			{
				obj.cash = 0;
				textBox.Text = "0";
				textBox.SelectAll();
				textBox.Focus();
				return;
			}
			textBox.CaretIndex = textBox.Text.Length;
		}
		/// <summary>
		/// Shows the input, then returns true for anything double.TryParse accepts. A lone "-" also
		/// returns true, since it has no '.'; any other unparsable text returns false.
		/// </summary>
		private bool IsValidDecimalInput(string input)
		{
			MessageBox1.ShowN(input);
			if (!double.TryParse(input, out double result))
			{
				if(input == "-")
					return input.Count(c => c == '.') == 0;
				else
				return false;
			}

			return true;
		}
		/// <summary>
		/// Marks the typed text handled, so it is blocked, when IsTextNumeric returns true. For
		/// example "a" is blocked and "5" or "." gets through.
		/// </summary>
		private void NumericOnly(System.Object sender, System.Windows.Input.TextCompositionEventArgs e)
		{
			e.Handled = IsTextNumeric(e.Text);
		}
		/// <summary>
		/// Returns true when str contains any character other than a digit or '.'.
		/// </summary>
		private static bool IsTextNumeric(string str)
		{
			var reg = new Regex("[^0-9.]");
			return reg.IsMatch(str);
		}
		/// <summary>
		/// The views switch before the customer check, so the password box shows even when no
		/// customer is set. With CusName present, the code awaited from BookingOtpsend for Cusmob
		/// is stored in GetOTP for the later comparison.
		/// </summary>
		public async void OTPChecking()
		{
			(DataContext as InvPaymentModel).OTPButtonView = false;
			(DataContext as InvPaymentModel).PasswordTextView = true;
			(DataContext as InvPaymentModel).OtpResendButton = true;
			P1_text.Focus();
			if (!(String.IsNullOrEmpty((DataContext as InvPaymentModel).CusName)))
			{ (DataContext as InvPaymentModel).GetOTP = await ZendeRix.cs.PelbeVanInvoiceHelper.BookingOtpsend((DataContext as InvPaymentModel).Cusmob); }
			else { MessageBox1.Alert("Please Select customer"); }

		}

		private void OTP_Click(object sender, RoutedEventArgs e)
		{
			OTPChecking();
		}

		/// <summary>
		/// Once a box holds exactly one character, focus moves to the next control, so characters
		/// flow across consecutive boxes.
		/// </summary>
		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox textBox = sender as TextBox;

			if (textBox != null && textBox.Text.Length == 1)
			{
				TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
				textBox.MoveFocus(tRequest);
			}
		}

		/// <summary>
		/// Runs on every text change and compares OTP with GetOTP. A match hides the entry and
		/// resend controls. Any mismatch calls DisposeOTP, keeps the entry visible, refocuses the
		/// first box and shows an error.
		/// </summary>
		private void TextBox_TextChanged_1(object sender, TextChangedEventArgs e)
		{
			if ((DataContext as InvPaymentModel).OTP == (DataContext as InvPaymentModel).GetOTP)
			{
				MessageBox1.ShowS("Verified");

				(DataContext as InvPaymentModel).PasswordTextView = false;
				(DataContext as InvPaymentModel).OtpResendButton = false;
			}
			else
			{
				(DataContext as InvPaymentModel).DisposeOTP();
				(DataContext as InvPaymentModel).PasswordTextView = true;
				(DataContext as InvPaymentModel).OtpResendButton = true;
				P1_text.Focus();
				MessageBox1.ShowE("Please Check OTP", "Incorrect OTP");
			}
		}

		/// <summary>
		/// Same path as OTP_Click.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			OTPChecking();
		}

		private void BankAmount_LostFocus(object sender, RoutedEventArgs e) {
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
			if (!(DataContext is InvPaymentModel obj))
				return;

			if (BankAmount.Text == "")
			{
				obj.BankPay = 0;
				BankAmount.SelectAll();
				BankAmount.Focus();
				return;
			}
			try
			{
				double val = ZendeRix.cs.ZendeRixHelper.ToDouble(BankAmount.Text);
				obj.BankPay = val;
				BankAmount.CaretIndex = BankAmount.Text.Length;
			}
			catch
			{ }
		}
	}
}
