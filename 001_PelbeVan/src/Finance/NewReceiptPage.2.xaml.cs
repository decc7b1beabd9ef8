/*
 * Receipt or payment entry window whose constructor binds it to a new ReceiptVM and passes in the
 * mode string and a close callback. The key handlers let the user move by keyboard from the search
 * box into the payee list. Picking an account there by click or Enter stores a ShallowCopy of the
 * chosen AllAccounts row in the view model.
 */
using PelbeVan.cs;
using PelbeVan.UserControls;
using ZendeRix;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.Models.DrpDn;
using ZendeRix.VM;
using ZendeRix.Models.Setup;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ToolTip = System.Windows.Controls.ToolTip;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for NewReceiptPage.xaml
    /// </summary>
    public partial class NewReceiptPage : Wpf.Ui.Controls.FluentWindow
    {
        ZendeRix.VM.ReceiptVM VM = new ZendeRix.VM.ReceiptVM();
        public NewReceiptPage(string EditIdx = "", string ac = "", string RorP = "Receipt", string account = "")
        {
            InitializeComponent();
            VM.AccountMode = RorP;
            DataContext = VM;
            // Gives the view model a way to close this window by invoking the delegate.
            VM.CloseWindow = () => { Close(); };
        }
        /// <summary>
        /// Counts Up presses made while the first payee row is selected, and goes back to zero once
        /// it reaches two.
        /// </summary>
        int upPressesAtTop;

        private void payeeList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (payeeList.SelectedItem is not null)
            {
                VM.SelectedAccount = ((AllAccounts)(payeeList.SelectedItem)).ShallowCopy();
            }
        }

        private void payeeList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (payeeList.SelectedItem is not null)
                {
                    VM.SelectedAccount = ((AllAccounts)payeeList.SelectedItem).ShallowCopy();
                }
                // Focus moves to the details control on every Enter, even when no row is selected.
                details.Focus();
            }
            if (e.Key == Key.Up)
            {
                if(payeeList.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if(upPressesAtTop ==2)
                    {
                        payeeList.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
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
}
