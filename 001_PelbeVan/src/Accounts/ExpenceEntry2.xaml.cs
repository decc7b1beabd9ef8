/*
 * Runs an expense entry window over a ShallowCopy of the ExpenceMainModel it is given, and binds
 * that copy as DataContext once loading finishes. Loading awaits the shared account list, loads
 * cost centres and then wires window-wide shortcuts. A null model closes the window after the
 * account load. Keyboard and mouse handlers move focus between the payee search, its results list,
 * the account list and the description, and copy a picked AllAccounts into TempSelectedItem or
 * TempSelectedAcc on the entry. Helper services open the account, cost-centre, reference and
 * attachment dialogs, after which the affected lists are reloaded; saving goes through
 * SaveExpence, which closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace PelbeVan.Accounts
{
    public partial class ExpenceEntry2 : Window
    {
        /// <summary>
        /// Stays null when the constructor is given null; Window_Loaded checks for this and closes
        /// the window.
        /// </summary>
        ExpenceMainModel ExpMain;

        public ExpenceEntry2(ExpenceMainModel exp)
        {
            InitializeComponent();
            if (exp != null)
            {
                ExpMain = exp.ShallowCopy();
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Awaited before the null check, so the account list is loaded even when the window is
            // about to close.
            await AccountsModel._allAccList.LoadAllAccounts();

            if (ExpMain == null)
            {
                Close();
                return;
            }

            ExpMain.LoadCostCentres();

            DataContext = ExpMain;

            datetxt.Focus();
            // Registered only after loading, so Ctrl+S and Escape do nothing until the model is
            // bound; the handler receives KeyDown events bubbling up from child controls.
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
        }

        private void HandleKeyDownEvent(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers are tested by mask, so extra held keys do not block a match: Ctrl+Shift+S
            // also saves without printing.
            if ((e.Key == Key.S) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                SaveExpence(false);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            else if ((e.Key == Key.C) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) && ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt))
            {
                // Ctrl+Alt+C is only marked handled, which stops it from routing any further.
                e.Handled = true;
            }
        }

        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void btnAddItem_Click(object sender, RoutedEventArgs e)
        {
            NewAccAddFn();
        }
        /// <summary>
        /// Opens the account-add service, then reloads the shared account list and reruns the payee
        /// search so that a newly added account can show in the results.
        /// </summary>
        public async void NewAccAddFn()
        {
            PelbeVanHelper2.GetService().OpenAccountAdd();
            await AccountsModel._allAccList.LoadAllAccounts();
            ExpMain.ExpenceEntry.SearchPayeeAccount();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            NewAccAddFn();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // AddExp gets a ShallowCopy of the current entry rather than the entry object itself;
            // focus then returns to the item search for the next line.
            ExpMain.AddExp(ExpMain.ExpenceEntry.ShallowCopy());
            txtItemNameSearch.Focus();
        }

        private void Button_Click_cost(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanFinanceHelper2.GetService().ViewCostCentres();
            // Reloads the model's cost centres after the viewer so that changes made there show in
            // this window.
            ExpMain.LoadCostCentres();
        }

        private void amounttxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanFinanceHelper2.GetService().ExpenceRefSelect(ExpMain);
        }

        private void btnAttachment_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanFinanceHelper2.GetService().UploadDocFile(ExpMain);
        }
        private void SavePrint_Click(object sender, RoutedEventArgs e)
        {
            SaveExpence(true);
        }
        /// <summary>
        /// Called by Ctrl+S and by both save buttons; the print flag is passed straight to
        /// SaveExpense.
        /// </summary>
        public async void SaveExpence(bool print)
        {
            // An empty account stops the save and sends focus to paymenttxt, and the window stays
            // open.
            if (ExpMain.ExpenceEntry.Account == "")
            {
                MessageBox1.Alert("Please select Account", "", MessageType.Warning);
                paymenttxt.Focus();
                return;
            }
            await ExpMain.SaveExpense(print);
            // Reached only once the awaited save completes without throwing.
            Close();
        }

        private void payeetxt_KeyUp(object sender, KeyEventArgs e)
        {
            // Down moves into the results list with its first row selected; Enter moves to the
            // description only when the item search box has text.
            if (e.Key == Key.Down)
            {
                listUsers.Focus();
                listUsers.SelectedIndex = 0;
            }
            if (e.Key == Key.Enter)
            {
                if (!string.IsNullOrEmpty(txtItemNameSearch.Text))
                {

                    decriptiontxt.Focus();
                }
            }
        }

        private void Accpayeetxt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                acclist.Focus();
                acclist.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Shared by listUsers and acclist, it counts Up presses made while the first row is
        /// selected. For example, two Up presses at index 0 take the count to 1 and then 2, which
        /// refocuses the list and resets the count to 0.
        /// </summary>
        int upPressesAtTop = 0;
        private void listUsers_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter copies the selected account into TempSelectedItem when a row is selected,
                // and moves to the description either way.
                if (listUsers.SelectedItem != null)
                {
                    ExpMain.ExpenceEntry.TempSelectedItem = ((AllAccounts)listUsers.SelectedItem).ShallowCopy();
                }
                decriptiontxt.Focus();
            }
            if (e.Key == Key.Up && listUsers.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    listUsers.Focus();
                    upPressesAtTop = 0;
                }

            }

        }

        private void Acclist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Unlike listUsers, Enter here stores TempSelectedAcc but leaves focus where it
                // is.
                if (acclist.SelectedItem != null)
                {
                    ExpMain.ExpenceEntry.TempSelectedAcc = ((AllAccounts)acclist.SelectedItem).ShallowCopy();
                }
            }
            if (e.Key == Key.Up && acclist.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    acclist.Focus();
                    upPressesAtTop = 0;
                }

            }

        }

        private void Button_Click_20(object sender, RoutedEventArgs e)
        {
            SaveExpence(false);
        }

        private void AddNewPayeeAcc_Click(object sender, RoutedEventArgs e)
        {
            NewAccAddFn();
        }

        private void listUsers_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click acts only when a row is selected, unlike Enter in listUsers_KeyUp, which
            // moves focus regardless.
            if (listUsers.SelectedItem != null)
            {
                ExpMain.ExpenceEntry.TempSelectedItem = ((AllAccounts)listUsers.SelectedItem).ShallowCopy();
                decriptiontxt.Focus();
            }

        }

        private void Acclist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (acclist.SelectedItem != null)
            {
                ExpMain.ExpenceEntry.TempSelectedAcc = ((AllAccounts)acclist.SelectedItem).ShallowCopy();
            }

        }

        /// <summary>
        /// Places the caret at the end, then selects all the text so that typing replaces the whole
        /// amount.
        /// </summary>
        private void amounttxt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }
    }
}
