/*
 * Records a production expense in a dialog window. Typing in paymenttxt filters the loaded account
 * list in a popup. The user picks an account with Enter or a click, which fills in both its name
 * and paymentid. Saving first checks that an account and an amount are given. It then creates the
 * fixed 'Production Expence' account with id -7 when that account is absent, takes the next expid,
 * and inserts one expence row built from the static _cos model, which the entry fields bind to.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Items
{
    /// <summary>
    /// Interaction logic for addExpProduction.xaml
    /// </summary>
    public partial class addExpProduction : Window
    {
        /// <summary>
        /// Holds the expid computed on load and computed again before each insert.
        /// </summary>
        private string idx = "";
        /// <summary>
        /// Counts Enter presses while the first list entry is selected; it resets to zero on the
        /// second press.
        /// </summary>
        private int enterPressesAtTop;
        /// <summary>
        /// Id of the chosen account; while it is empty, saving is refused.
        /// </summary>
        private string paymentid = "";
        public addExpProduction()
        {
            InitializeComponent();
            // Because _cos is static, every instance of this window binds to the same model
            // object.
            this.DataContext = _cos;
        }
        private void txtStatementSearch_TextChangedP(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the picked id, so after changing the name the account must be chosen
            // from the list again.
            paymentid = "";
            custSearchListViewP(paymenttxt.Text);
            PopupInvItemSearch1.IsOpen = true;
        }
        private void custSearchListViewP(string _keyword)
        {
            try
            {
                if (AccountsModel._allAccList._UsersListGroup3.Any())
                {
                    // The match is a case-insensitive substring test on Name, and an empty keyword
                    // keeps every account. When the source list is empty, the list view keeps
                    // whatever data it had before.
                    List<AllAccounts> cutomList = AccountsModel._allAccList._UsersListGroup3.Where(s => s.Name.Contains(_keyword, StringComparison.OrdinalIgnoreCase)).ToList();
                    listUsersP.DataContext = cutomList;
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD("" + ex.Message, "");
            }
        }
        private static ExpenceEntryModel _cos = new ExpenceEntryModel();
        private void NextKey(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    var request = new TraversalRequest(FocusNavigationDirection.Next);
                    var focusedElement = Keyboard.FocusedElement as UIElement;
                    if (focusedElement != null)
                        focusedElement.MoveFocus(request);
                    // Marking the key handled keeps Enter from being processed further once focus
                    // has moved.
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD("" + ex.Message, "");
            }
        }
        private void paymenttxt_KeyUp(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.F2)
            {
                custSearchListViewP(paymenttxt.Text);
                PopupInvItemSearch1.IsOpen = true;
                listUsersP.Focus();
                // Selecting index 0 lets the user confirm the first match with Enter straight
                // away.
                listUsersP.SelectedIndex = 0;
            }
        }
        private void listUsers_KeyUpP(object sender, KeyEventArgs e)
        {
            var search = listUsersP.SelectedItem as AllAccounts;
            if (e.Key == Key.Enter && listUsersP.SelectedItem != null)
            {
                paymenttxt.Text = search.Name;
                // paymentid is assigned after Text, so a clear by the text-changed handler, if
                // this assignment raises it, is overwritten.
                paymentid = search.id;
                PopupInvItemSearch1.IsOpen = false;
            }
            // Key.Return and Key.Enter are the same value, so one press on the top entry can run
            // both blocks.
            if (e.Key == Key.Return && listUsersP.SelectedIndex == 0)
            {
                enterPressesAtTop++;
                if (enterPressesAtTop == 2)
                {
                    listUsersP.Focus();
                    enterPressesAtTop = 0;
                }

            }
        }
        private void listUsers_MouseUpP(object sender, MouseButtonEventArgs e)
        {
            if (listUsersP.SelectedItem != null)
            {
                var search = listUsersP.SelectedItem as AllAccounts;
                paymenttxt.Text = search.Name;
                paymentid= search.id;
                PopupInvItemSearch1.IsOpen = false;
            }
        }
        private async void custSearchListLoadAll()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            PelbeVanHelper2.GetService().OpenAccountAdd("");
            // The reload is started without being awaited, so the handler returns before the
            // account list is refreshed.
            custSearchListLoadAll();
        }

        private void dialogHost_DialogClosing(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            dialogHost.IsOpen = true;
            custSearchListLoadAll();
            Description.Focus();
            // The next expense id is the current maximum plus one, or 1001 on an empty table. It
            // is read again just before each save.
            idx = PelbeVanDb.MySQLString("select coalesce(max(`expid`),1000)+1 from expence ");
        }

        private void AddProdExp_Click(object sender, RoutedEventArgs e)
        {
            // The account must be picked from the list so that its id is known.
            if(paymenttxt.Text =="" || paymentid == "")
            {
                MessageBox1.ShowE("Please select Payment Account");
                paymenttxt.Focus();
                return;
            }
            if (ProdAmount.Text == "")
            {
                MessageBox1.ShowE("Please Enter Amount");
                ProdAmount.Focus();
                return;
            }
            try
            {
                // The extra details held in _cos.cosMore are stored as JSON in the moredetails
                // column.
                string mydetailsx = Newtonsoft.Json.JsonConvert.SerializeObject(_cos.cosMore, ZendeRixHelper.JsonSettings);
                // When no account has this name, one is inserted with id -7, group 15, subgroup
                // 168 and today's date; the expense row below uses -7 as Payee.
                if(PelbeVanDb.MySQLString("select AccountName from accounts where AccountName = 'Production Expence'")=="")
                {
                    PelbeVanDb.MySQLWork("INSERT INTO accounts (`id`,`AccountName`,`Alias`,`Group`,`subGroup`,`Address`,`Address1`,`taxble`,`TaxRegNo`,`OpDate`,`Opening`,`status`) VALUES ('-7','Production Expence','Production Expence','15','168','','','0','','" + DateTime.Today.ToString("yyyy-MM-dd") + "','0','')", "", "");
                }
                idx = PelbeVanDb.MySQLString("select coalesce(max(`expid`),1000)+1 from expence ");
                // Text values pass through PelbeVanDb.MEs before going into the SQL. The Date
                // column gets the date alone and the Expence column the date with time. For
                // example, if the largest expid is 1042, this row gets 1043.
                PelbeVanDb.MySQLWork("INSERT INTO `expence` (`Date`, `Expence`, `PayeeName`,`Amount`, `RefNo`,`PayeeRef`, `Payee`,`locaction`,`account`,`acoountref`,`expid`,`tax`,`moredetails`) VALUES( '" + _cos.Date.ToString("yyyy-MM-dd") + "','" + _cos.Date.ToString("yyyy-MM-dd HH:mm:ss") + "', 'Production Expence','" + _cos.Amount.ToString() + "', '" + PelbeVanDb.MEs(_cos.RefNo) + "', '" + PelbeVanDb.MEs(_cos.PayeeRef) + "','-7','','" + PelbeVanDb.MEs(paymentid) + "','" + PelbeVanDb.MEs(Convert.ToString(_cos.AccountRef)) + "','" + idx + "','','" + PelbeVanDb.MEs(mydetailsx) + "');", "added");
                // _cos is disposed only after the insert returns; if an exception is thrown first,
                // the entered values stay.
                _cos.Dispose();
            }
            catch (Exception ex)
            {
                // Any database or serialization error is shown, and the window stays open.
                MessageBox1.ShowE("" + ex.Message);
            }
        }
    }
}
