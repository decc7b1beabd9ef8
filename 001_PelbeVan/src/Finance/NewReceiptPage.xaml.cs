/*
 * Code-behind for a receipt or payment voucher window. The constructor builds a FinanceVoucherVM
 * from the edit id, account and mode arguments and binds it. It then gives the VM two callbacks:
 * one closes this window and one opens a UPI history dialog owned by it. The other handlers are
 * keyboard and mouse glue for the payee search box and list: they pass the selected account to the
 * VM's select command and move focus between the search box, the list and the details field. A
 * second partial class opens an edit-history window for either a receipt or an expense report.
 */
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for NewReceiptPage.xaml
    /// </summary>
    public partial class NewReceiptPage : Wpf.Ui.Controls.FluentWindow
    {

        FinanceVoucherVM VM;
        public NewReceiptPage(string EditIdx = "", string ac = "", string RorP = "Receipt", string account = "")
        {
            InitializeComponent();
            VM = new FinanceVoucherVM(EditIdx, ac, RorP, account);
            this.DataContext = VM;
            VM.CloseWindow = new Action(() =>
            {
                Close();
            });
            // ShowDialog blocks until the history window closes, and setting Owner ties that
            // dialog to this window.
            VM.OpenUpiHistoryAction = (entryNo, amount) => new UpiHistoryWindow(entryNo, amount) { Owner = this }.ShowDialog();
        }
        /// <summary>
        /// Counts Up-key releases while the first payee is selected; the second such release sends
        /// focus back to the search box and resets the count.
        /// </summary>
        int upPressesAtTop = 0;

        private void payeeList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (payeeList.SelectedItem != null)
                VM.SelectPayeeCommand.Execute(((AllAccounts)payeeList.SelectedItem).ShallowCopy());
        }

        private void payeeList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (payeeList.SelectedItem != null)
                    VM.SelectPayeeCommand.Execute(((AllAccounts)payeeList.SelectedItem).ShallowCopy());
                // Focus moves to the details field even when no payee was selected.
                details.Focus();
            }
            if (e.Key == Key.Up)
            {
                if (payeeList.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if (upPressesAtTop == 2)
                    {
                        payeeSerachTxt.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }

        /// <summary>A new payment method offers the payment accounts of that method.</summary>
        private void CCCck_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VM.RefreshPaymentAccountsForCurrentMethod();
        }

        private void payeeSerachTxt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                payeeList.Focus();
                payeeList.SelectedIndex = 0;
            }
        }


    }

    public partial class ReceiptEditHistory:Wpf.Ui.Controls.FluentWindow
    {
        public ReceiptEditHistory(ReceiptReportModel obj)
        {
            InitializeComponent();
            DataContext = new ReceiptEditHistoryVM(obj);
        }

        public ReceiptEditHistory(ExpenceReportListModel obj)
        {
            InitializeComponent();
            DataContext = new ExpenceEditHistoryVM(obj);
        }
    }
}
