/*
 * A WPF window for entering or editing one journal voucher: a set of debit and credit lines that
 * share one voucher number and one narration. The constructor either loads an existing voucher's
 * lines from the journal table by number or reserves the next number. It binds the grid to
 * _Journallist.Data and the entry fields to _JournalDatas. The user picks an account from a popup
 * search list, can tie the line to that account's open invoices through InvoiceSelect, and Add
 * copies _JournalDatas into the list and recomputes the totals. Saving needs a narration and a
 * balance of "0"; it then deletes every journal row with the voucher number, re-inserts the list
 * in the same statement string, optionally prints, and closes.
 */
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using QRCoder;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.JournalModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for JournalEntries.xaml
    /// </summary>
    public partial class JournalEntries : Window
    {
        #region "-------ini--------"

        /// <summary>
        /// Counts Up presses made while the first item of listUsers is selected; listUsers_KeyUp
        /// resets it to 0 when it reaches 2.
        /// </summary>
        int upPressesAtTop;
        /// <summary>
        /// The one object the entry fields are bound to. Add stores a shallow copy of it in the
        /// list and then clears it, so the same instance is reused line after line until editing a
        /// row replaces it with a copy.
        /// </summary>
        public JournalDatas _JournalDatas = new JournalDatas();
        public JournalList _Journallist = new JournalList();
        /// <summary>
        /// Holds the chosen account's open invoices; loadinvoices2 fills it and InvoiceSelect edits
        /// it when a line is referred to invoices.
        /// </summary>
        public CreditInvModel creditInvModel = new CreditInvModel();
        /// <summary>
        /// Static, so every JournalEntries window shares it. PrintReport reads its PrintMethod, but
        /// nothing in this class assigns it.
        /// </summary>
        public static JournalDatas _PelbevanSets = new JournalDatas();

        /// <summary>
        /// Number of the voucher being edited. An empty value means a new voucher, and
        /// NewJournNumber then picks a fresh number.
        /// </summary>
        public string editjourn = "";
        /// <summary>
        /// Base name of the print layout file under print/ that PrintReport reads; it is "Journal"
        /// unless the constructor receives another value.
        /// </summary>
        string _RorP = "Journal";

        /// <summary>
        /// An empty editidjv opens a new voucher, and Prop selects the print layout for the
        /// save-and-print path.
        /// </summary>
        public JournalEntries(string editidjv = "",string Prop = "Journal")
        {
            InitializeComponent();
            _RorP = Prop;
            this.DataContext = _JournalDatas;
            editjourn = editidjv;

            load(editjourn);
            dg.ItemsSource = _Journallist.Data;

            // Not awaited, so the account list may still be loading while the window opens; a
            // search made before it finishes finds an empty list and leaves the results unchanged.
            custSearchListLoadAll();
            // Registered with AddHandler on the window, so key presses reach HandleKeyDownEvent
            // from whichever child control has focus.
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));

            // The cost centre controls are shown only when the organisation rule costCenter is on.
            if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.costCenter)
            {
                Costcentre.Visibility = Visibility.Visible;
            }
            else
            {
                Costcentre.Visibility = Visibility.Collapsed;
            }
        }
        #endregion 

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Dp_Journal.Focus();
            // The cost centre list is reloaded each time the window loads and again after the cost
            // centre dialog closes.
            LoadCostcentre();

        }
        /// <summary>
        /// For an existing voucher, each database row is written into _JournalDatas, a shallow copy
        /// is added to the list, and Dispose is called before the next row, so rows never share one
        /// object.
        /// </summary>
        private void load(string editidjv)
        {
            if (!String.IsNullOrEmpty(editidjv))
            {
                _Journallist.jvno = editidjv;
                // Ref and centres are read from the moredetails JSON column, and COALESCE turns a
                // missing key into an empty string. SQL formats Date as day/month/year to match
                // the "dd/MM/yyyy" parse below.
                foreach (DataRow row in ZendeRix.cs.PelbeVanDb.MySQLSelectAda($"select `id`,ParticulerId,DATE_FORMAT(Date,'%d/%m/%Y') as 'Date',`jvno`,`ac`,`Debit`,`Credit`,`Memo`,`Particuler`,`Narration`,COALESCE(moredetails->>'$.Ref','') as 'ref',COALESCE(moredetails->>'$.centres','') as 'costcentr' from journal where jvno='{ZendeRix.cs.PelbeVanDb.MEs(editidjv)}'; ", "").Rows)
                {
                    narration.Text = row["Narration"].ToString();
                    _JournalDatas.Ac = row["ac"].ToString();
                    _JournalDatas.id = row["id"].ToString();
                    _JournalDatas.JDate = DateTime.ParseExact(row["Date"].ToString(), "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    _JournalDatas.debit = row["Debit"].ToString().ToDouble();
                    _JournalDatas.credit = row["Credit"].ToString().ToDouble();
                    _JournalDatas.Memo = row["Memo"].ToString();
                    _JournalDatas.Particulars = row["Particuler"].ToString();
                    _JournalDatas.ParticularsID = row["ParticulerId"].ToString();
                    _JournalDatas.CosMored.Ref = row["ref"].ToString();
                    _JournalDatas.Costcentretxts = row["costcentr"].ToString();
                    _Journallist.Data.Add(_JournalDatas.ShallowCopy());
                    _JournalDatas.Dispose();
                }
                // Totals are computed once, after every loaded line is in the list.
                sumttl();

            }
            else
            {
                NewJournNumber(editidjv);
            }
            jvnotxt.Text = _Journallist.jvno;
        }

        /// <summary>
        /// Queries only for a new voucher (empty editidjv): the next number is the highest jvno
        /// plus 1, or 1001 when the table is empty, since COALESCE falls back to 1000. SavePayment
        /// calls this again, so a new voucher's number is read a second time at save and moves on
        /// if another voucher took it in the meantime.
        /// </summary>
        private string NewJournNumber(string editidjv)
        {
            if (editidjv == "")
            {
                _Journallist.jvno = ZendeRix.cs.PelbeVanDb.MySQLString("SELECT  coalesce(max(jvno),1000)+1 FROM journal;");
            }
            return _Journallist.jvno;
        }
      
        /// <summary>
        /// An async void wrapper lets the constructor and the Add Account button start the load
        /// without awaiting it.
        /// </summary>
        async private void custSearchListLoadAll()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
        }

        #region "-------- Keyboard Action----------"


        /// <summary>
        /// Down in the search box moves focus into the result list and selects its first entry.
        /// </summary>
        private void txtStatement_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                listUsers.Focus();
                listUsers.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Ctrl+S saves without printing, Escape closes without asking, and Ctrl+Alt+C is only
        /// marked handled so no child control receives it.
        /// </summary>
        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {

            switch (e.Key)
            {
                case Key.S:
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        SavePayment(false);
                        e.Handled = true;

                    }
                    break;
                case Key.Escape:
                    this.Close();
                    e.Handled = true;
                    break;
                case Key.C:
                    if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                        {
                            e.Handled = true;
                        }
                    }
                    break;

            }

        }
        #endregion

        #region "------------Search-----------"

        /// <summary>
        /// Each keystroke filters the list again and opens the popup.
        /// </summary>
        private void txtStatementSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            custSearchListView(txtStatementSearch.Text);
            PopupInvItemSearch.IsOpen = true;
        }

        /// <summary>
        /// An account matches when the keyword is a case-insensitive substring of its Name, Address
        /// or id. An empty keyword matches every account, because Contains("") is true. When the
        /// account list is empty, listUsers keeps its previous results.
        /// </summary>
        private void custSearchListView(string _keyword)
        {
            try
            {
                if (AccountsModel._allAccList._usersList.Any())
                {
                    List<AllAccounts> users = AccountsModel._allAccList._usersList.Where(s => s.Name.Contains(_keyword, StringComparison.OrdinalIgnoreCase) || s.Address.Contains(_keyword, StringComparison.OrdinalIgnoreCase) || s.id.Contains(_keyword, StringComparison.OrdinalIgnoreCase)).ToList();

                    listUsers.DataContext = users;
                }


            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message);
            }


        }
        #endregion

        #region "-----------listview----------"

        /// <summary>
        /// Picking an account writes its id and name into the current line and loads that account's
        /// open invoices for referring.
        /// </summary>
        private void listUsers_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (listUsers.SelectedItem != null)
            {
                AllAccounts AllACs = listUsers.SelectedItem as AllAccounts;

                txtStatementSearch.Text = AllACs.Name;
                _JournalDatas.ParticularsID = AllACs.id;
                _JournalDatas.Particulars = AllACs.Name;
                PopupInvItemSearch.IsOpen = false;
                loadinvoices2();
            }
        }

        private void listUsers_KeyUp(object sender, KeyEventArgs e)
        {
            // The cast happens before the key check, so user is null when nothing is selected; the
            // null check below guards its use.
            AllAccounts user = listUsers.SelectedItem as AllAccounts;
            if (e.Key == Key.Enter)
            {
                if (listUsers.SelectedItem != null)
                {
                    txtStatementSearch.Text = user.Name;
                    _JournalDatas.ParticularsID = user.id;
                    _JournalDatas.Particulars = user.Name;
                    PopupInvItemSearch.IsOpen = false;
                    loadinvoices2();
                }

                // Focus returns to the search box on Enter even when no account was selected.
                txtStatementSearch.Focus();
            }
            // Up on the first item moves focus back to the search box, but only on the second
            // press. The first press lets the list handle it, and upPressesAtTop counts the presses.
            if (e.Key == Key.Up)
            {
                if (listUsers.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if (upPressesAtTop == 2)
                    {
                        txtStatementSearch.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }

        #endregion

        #region"-----------ComboBox---------------"

        /// <summary>
        /// Static helper that fills any ComboBox with one item per account row: the item shows the
        /// row's col value and keeps the whole DataRow as its DataContext. The combo box is cleared
        /// before the query, so it stays empty if the query throws.
        /// </summary>
        public async static void LoadToComboBox(string id, string col, string table, ComboBox Cmbx)
        {
            try
            {

                Cmbx.Items.Clear();

                DataTable dtable = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda(Msql.AllAccounts(true), true);
                foreach (DataRow row in dtable.Rows)
                {
                    ComboBoxItem itm = new ComboBoxItem();

                    itm.Content = row[col];
                    itm.DataContext = row;
                    Cmbx.Items.Add(itm);

                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message + "\nRef:" + table + " " + col + " " + id, " Erorr in : Load To ComboBox ");
            }
        }
        #endregion

        #region"--------------NextTab-------"

        /// <summary>
        /// Focus movement on key presses is left to the shared helper.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }
        #endregion

        #region "-------------------print--------------"

        /// <summary>
        /// sql supplies the detail rows and sql2 the totals. The layout is read from
        /// print/&lt;filepath&gt;.json relative to the working directory, and nothing prints when
        /// the detail table is null or empty. Any exception, including a missing layout file,
        /// appears as a "Print Error" message.
        /// </summary>
        public async void PrintReport(string sql, string sql2, string filepath)
        {
            try
            {
                DataTable dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql, "");
                DataTable dt2 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql2, "");
                if (dt != null)
                {
                    if (dt.Rows.Count != 0)
                    {
                        string Json = System.IO.File.ReadAllText("print/" + filepath + ".json");
                        // The print route comes from the static _PelbevanSets. "document" sends
                        // the job to BillPrinter1; any other value uses PrintAll with an empty
                        // printer name.
                        if (_PelbevanSets.PrintMethod == "document")
                        {
                            await ZendeRix.cs.PrintBulid2.GetService().PrintCommonDocAsync(Json, SettingsModel._PelbevanSet.BillPrinter1, dt, false, dt2);
                        }
                        else
                        {
                            ZendeRix.cs.PrintBulid2.GetService().PrintAll(Json, "", dt, false, dt2);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message, "Print Error");
            }
        }
        #endregion

        #region "-----------btnSumbitPrint-----------"

        /// <summary>
        /// Saves the voucher and then prints it.
        /// </summary>
        private void btnSumbitPrint_Click(object sender, RoutedEventArgs e)
        {
            SavePayment(true);
        }

        #endregion

        #region "--Save--"

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SavePayment(false);
        }

        /// <summary>
        /// Checks run before any database work: the narration must not be empty and the balance
        /// text must be exactly "0". Because sumttl writes SumBalance.ToString(), a balance of 0.5
        /// shows "0.5" and blocks the save.
        /// </summary>
        private void SavePayment(bool print = false)
        {
            if (narration.Text == "")
            {
                PelbeVan.cs.MessageBox1.ShowMD("Please Fill Narration Field");
                narration.Focus();
                return;
            }
            if (ttlbalance.Text != "0")
            {
                PelbeVan.cs.MessageBox1.ShowMD("Amount Not Tally");
                ttlbalance.Focus();
                return;
            }


            // For an edit, the number comes back unchanged; for a new voucher it is read again
            // here, and the DELETE below uses the same refreshed _Journallist.jvno.
            string Jvno = NewJournNumber(editjourn);

            // The voucher is rewritten, not updated: one DELETE for the whole number followed by
            // one INSERT per list line, all joined into a single string for MySQLWork. Every line
            // gets the window's narration and Jvno, and the current user is written into CosMored
            // before it is serialized into moredetails.
            string sql = "DELETE FROM `journal` WHERE (`jvno` = '" + ZendeRix.cs.PelbeVanDb.MEs(_Journallist.jvno) + "');";

            foreach (JournalDatas JorD in _Journallist.Data)
            {
                JorD.CosMored.user = SettingsModel._PelbevanSet.usertxt;
                string moreDetails = JsonConvert.SerializeObject(JorD.CosMored, ZendeRixHelper.JsonSettings);

                // Dates go out as yyyy-MM-dd, and amounts use the invariant culture so the decimal
                // mark is always a point, e.g. 1234.5 is written as '1234.5' on every locale.
                sql += "INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`,`moredetails`) " +
                        $"VALUES('','{JorD.JDate.ToString("yyyy-MM-dd")}', '{JorD.debit.ToString(System.Globalization.CultureInfo.InvariantCulture)}', '{JorD.credit.ToString(System.Globalization.CultureInfo.InvariantCulture)}', '{ZendeRix.cs.PelbeVanDb.MEs(JorD.Memo)}', " +
                        $"'{ZendeRix.cs.PelbeVanDb.MEs(JorD.Particulars)}', '{ZendeRix.cs.PelbeVanDb.MEs(narration.Text)}','{ZendeRix.cs.PelbeVanDb.MEs(Jvno)}','{ZendeRix.cs.PelbeVanDb.MEs(JorD.ParticularsID)}','{ZendeRix.cs.PelbeVanDb.MEs(JorD.Ac)}','{ZendeRix.cs.PelbeVanDb.MEs(moreDetails)}');";

            }

            // Printing, clearing and closing happen only when MySQLWork reports success; on
            // failure the window stays open with its lines intact.
            if (ZendeRix.cs.PelbeVanDb.MySQLWork(sql, "Journal Entry Successfully Added"))
            {

                if (print == true)
                {
                    // The print queries read back the rows that were just saved: the lines for the
                    // voucher, then the sums of their debits and credits.
                    string sql2 = "Select * from `journal` where `jvno`='" + ZendeRix.cs.PelbeVanDb.MEs(Jvno) + "';";
                    string sql3 = $" select sum(Debit) as 'SDebit', sum(Credit) as 'SCredit' from journal where jvno = '{ ZendeRix.cs.PelbeVanDb.MEs(Jvno) }' ";
                    PrintReport(sql2, sql3, _RorP);
                }
                ClrJrnl();
                this.Close();

            }

        }
        #endregion

        #region "--Clear--"

        /// <summary>
        /// Resets the totals text to "00", empties the inputs, detaches the grid and disposes both
        /// models, then calls load("") to start a new voucher with a fresh number. The grid is
        /// bound again only when Add runs.
        /// </summary>
        public void ClrJrnl()
        {
            ttldebit.Text = "00";
            ttlcredit.Text = "00";
            ttlbalance.Text = "00";
            narration.Text = "";
            txtStatementSearch.Text = "";
            Jrnl_Debit.Text = "";
            Jrnl_Credit.Text = "";
            JrnlMemo.Text = "";
            dg.ItemsSource = "";
            txtStatementSearch.Focus();
            _JournalDatas.Dispose();
            _Journallist.Dispose();
            load("");

        }
        #endregion

        #region "----------Add btn--------"

        /// <summary>
        /// The check needs the search text to match at least one account with the same filter as
        /// custSearchListView. The stored line takes ParticularsID from the last account picked
        /// from the list.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(txtStatementSearch.Text) && AccountsModel._allAccList._usersList.Any() && AccountsModel._allAccList._usersList.Where(s => s.Name.Contains(txtStatementSearch.Text, StringComparison.OrdinalIgnoreCase) || s.Address.Contains(txtStatementSearch.Text, StringComparison.OrdinalIgnoreCase) || s.id.Contains(txtStatementSearch.Text, StringComparison.OrdinalIgnoreCase)).ToList().Count > 0)
            {
                // A non-empty id means a grid line is being edited: the old line is removed by id
                // first. Single throws when no line, or more than one, has that id.
                if (!string.IsNullOrEmpty(_JournalDatas.id))
                {
                    _Journallist.Data.Remove(_Journallist.Data.Where(i => i.id == _JournalDatas.id).Single());
                    addbtn.Style = this.FindResource("AddButton") as Style;
                }
                if (txtStatementSearch.Text != null)
                {
                    ParticularId.Text = _JournalDatas.ParticularsID;
                }
                // A line with both amounts at zero is still added; only the focus moves to the
                // debit box.
                if (_JournalDatas.credit == 0 && _JournalDatas.debit == 0)
                {
                    Jrnl_Debit.Focus();
                }
                // Every added line gets a new 32-hex-digit GUID ("N" format), edited lines
                // included; lines loaded from the database keep their stored id until they are
                // edited.
                _JournalDatas.id = Guid.NewGuid().ToString("N");
                _Journallist.Data.Add(_JournalDatas.ShallowCopy());
                dg.ItemsSource = _Journallist.Data;
                sumttl();
                // The result only decides where focus goes next: true sends it to the narration,
                // false to the date picker for another line.
                if (_Journallist.SumCredit == _Journallist.SumBalance)
                {
                    JrnlClr(true);
                }
                else
                {
                    JrnlClr(false);
                }
                // ReferAmountbtn_Click disables Reference once a line is referred to invoices; it
                // is enabled again here for the next line.
                Reference.IsEnabled = true;
                addbtn.Style = this.FindResource("AddButton") as Style;
                PopupInvItemSearch.IsOpen = false;
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowMD("Please Fill valid Particular Field");
                txtStatementSearch.Focus();
            }
        }

        /// <summary>
        /// Writes the three list sums as text with default ToString, so the format follows the
        /// current culture; SavePayment compares the balance text to "0".
        /// </summary>
        private void sumttl()
        {
            ttldebit.Text = _Journallist.SumDebit.ToString();
            ttlcredit.Text = _Journallist.SumCredit.ToString();
            ttlbalance.Text = _Journallist.SumBalance.ToString();
        }


        /// <summary>
        /// Clears the entry object and its text boxes and re-enables both amount boxes. last
        /// chooses between the narration and the date picker for focus.
        /// </summary>
        public void JrnlClr(bool last)
        {
            _JournalDatas.Dispose();
            txtStatementSearch.Text = "";
            JrnlMemo.Text = "";
            Jrnl_Debit.Text = "";
            Jrnl_Credit.Text = "";

            if (last)
            {
                narration.Focus();
            }
            else
            {
                Dp_Journal.Focus();
            }
            Jrnl_Debit.IsEnabled = true;
            Jrnl_Credit.IsEnabled = true;
        }

        #endregion

        #region "----------EditSelectedRow---------------"

        /// <summary>
        /// Takes the grid's selected line into the entry fields for editing; Add then replaces the
        /// line (its id is kept) instead of adding another.
        /// </summary>
        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            // A shallow copy is edited so the grid line stays unchanged until Add removes it by
            // its id. The fields are rebound to the copy, and the button changes to its update
            // style.
            if (dg.SelectedItem is JournalDatas jn)
            {
                _JournalDatas = jn.ShallowCopy();
                this.DataContext = _JournalDatas;
                txtStatementSearch.Text = _JournalDatas.Particulars;
                PopupInvItemSearch.IsOpen = false;
                addbtn.Style = this.FindResource("UpdateButton") as Style;
                Jrnl_Debit.Focus();
            }
        }
        #endregion

        #region "----------DeleteSelcteRow---------------"

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            deletef();
        }

        /// <summary>
        /// Removes the selected grid line only after the user answers OK, then recomputes the
        /// totals.
        /// </summary>
        public async void deletef()
        {
            if (dg.SelectedItem != null)
            {
                if (await PelbeVan.cs.MessageBox1.ShowMD("Are You Sure Delete the current row.\n\nProceed?", "Delete", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question) == ZendeRix.Constants.MessageBoxResult.OK)
                {
                    JournalDatas jn = (JournalDatas)dg.SelectedItem;
                    _Journallist.Data.Remove(jn);
                    dg.ItemsSource = _Journallist.Data;
                    sumttl();
                }
            }
        }
        #endregion

        #region "-----------Add Account Button---------------"
        /// <summary>
        /// Opens the account form, then reloads the account list so a newly added account can be
        /// found in the search.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanHelper2.GetService().OpenAccountAdd();
            custSearchListLoadAll();
        }
        #endregion

        #region "------------CloseBtn----------------"
        /// <summary>
        /// On OK this clears the form and starts a new voucher with a fresh number; the window
        /// itself stays open.
        /// </summary>
        private async void Button_Click_4(object sender, RoutedEventArgs e)
        {
            if (await PelbeVan.cs.MessageBox1.ShowMD("Are You Sure Close .\n\nProceed?", "Delete", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question) == ZendeRix.Constants.MessageBoxResult.OK)
            {
                ClrJrnl();
            }
        }
        #endregion

        #region "------Debit TextChanged----------"

        /// <summary>
        /// Emptying the debit box puts "0" back at once, so the bound debit never sees an empty
        /// string.
        /// </summary>
        private void Jrnl_Debit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Jrnl_Debit.Text == "")
            {
                Jrnl_Debit.Text = "0";
            }
        }

        #endregion

        #region "-----------Text boxs---------"

        /// <summary>
        /// The caret moves to the end and then all text is selected, so typing replaces the whole
        /// value.
        /// </summary>
        private void Txt_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }

        private void Jrnl_Debit_LostFocus(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region "----------Particulars ac invoice search---------"
        /// <summary>
        /// Builds the open items of the chosen account. The inner union lists credit sales, sales
        /// returns, part-paid dues, receipts and payments, credit purchases, purchase returns and
        /// journal lines carrying a Ref. The outer query nets credit minus debit per InvoiceNo and
        /// keeps only GTotal &gt; 0. For example, 500 of credit sales against 200 of referred
        /// journal debit leaves 300, so that row is kept, while a fully settled invoice nets to 0
        /// and is dropped. With no ParticularsID the table stays empty, and the list is cleared.
        /// </summary>
        public void loadinvoices2()
        {
            DataTable dt = new DataTable();

            if (!String.IsNullOrEmpty(_JournalDatas.ParticularsID))
            {
                string _Id = ZendeRix.cs.PelbeVanDb.MEs(_JournalDatas.ParticularsID);
                // For sales, adds the shipment charge and subtracts the advance amount from the
                // sales moredetails JSON, using 0 when a key is missing.
                string ShpStr = "+COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)-COALESCE(m.`MoreDetails`->>'$.Orderx.AdvanceAmount',0) ";
                string TotalDueStr = " (Case When json_valid(m.moredetails) Then m.moredetails->>'$.PayX.TDue' else null end) ";
                string smdmStr = "left outer join moredetails m on s.`InvoiceNo`=`m`.RefNo AND m.`Table`='sales_items' ";

                // For purchases, adds shipment and additional charges, subtracts Discound and adds
                // Roundoff, each 0 when missing.
                string ShpStr2 = "+COALESCE(m.`MoreDetails`->>'$.Shipment',0)+COALESCE(m.`MoreDetails`->>'$.Additional',0)-COALESCE(m.`MoreDetails`->>'$.Discound',0) + COALESCE(m.`MoreDetails`->>'$.Roundoff',0) ";
                // Only moredetails rows for inventory in purchase mode are joined to purchase
                // invoices.
                string smdmStr2 = " left outer join (select * from moredetails where `Table`='inventory' AND `mode`='purchase') m on `inventory`.`InvId`=`m`.RefNo  ";

                creditInvModel.type = "Sales";
                dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda($@"SELECT * FROM (
SELECT false as 'chk', SUM(CREDIT) - SUM(DEBIT) as 'GTotal', `Date`, `InvoiceNo` FROM(
SELECT 0 AS 'DEBIT', (SUM(GTotal)){ShpStr} as 'CREDIT', `Date`, `InvoiceNo` FROM `sales_items` s {smdmStr} WHERE `Cosid`= '{_Id}' and `invoicetype`!='Return' AND `Billstatus` != 'Disable' and `ccc` IN ('Credit','Due') GROUP BY `InvoiceNo`, `invoicetype` 
UNION ALL
SELECT (SUM(GTotal * -1)){ShpStr} AS 'DEBIT', 0 as 'CREDIT', `Date`, COALESCE(m.`MoreDetails`->>'$.Orderx.PrevInvno','') AS 'InvoiceNo' FROM `sales_items` s {smdmStr} AND m.`mode`='Return' WHERE `Cosid`= '{_Id}' and `invoicetype`='Return' AND `Billstatus` != 'Disable' GROUP BY `InvoiceNo`, `invoicetype` 
UNION ALL
SELECT 0 AS 'DEBIT', {TotalDueStr} as 'CREDIT', `Date`, `InvoiceNo` FROM `sales_items` s {smdmStr} AND m.`mode`!='Return' WHERE `Cosid`= '{_Id}'and (Case When json_valid(m.moredetails) Then m.moredetails->>'$.PayX.ccc' else null end)='Part' and `invoicetype`!='Return' AND `Billstatus` != 'Disable' GROUP BY `InvoiceNo`, `invoicetype` 
UNION ALL
SELECT COALESCE((SUM(Amount))) as 'DEBIT', 0 as 'CREDIT',  `Date`, `Reference` FROM `acctransaction` WHERE `AccountDr`= '{_Id}' and `PelbevanRef`= 'CreditInvoice' GROUP BY `Reference`,`Type`
UNION ALL
SELECT 0 AS 'DEBIT', (SUM(`TotalPrice`)){ShpStr2}  AS 'CREDIT', `Date`, `InvId` AS 'InvoiceNo' FROM `inventory` {smdmStr2}  WHERE `SupplierId`= '{_Id}' and (case when json_valid(m.moredetails) then m.moredetails->>'$.ccc' else null end) = 'Credit' and Ref != 'Return' GROUP BY `InvId`
UNION ALL 
SELECT (SUM(Amount)) AS 'DEBIT', 0 as 'CREDIT', `Date`, `Reference` FROM `acctransaction` WHERE `AccountCr`= '{_Id}' and Type = 'Purchase' and PelbevanRef = 'Inventory' GROUP BY `AccountCr`
UNION ALL
SELECT 0 AS 'DEBIT', (SUM(Amount)) as 'CREDIT', `Date`, `Reference` FROM `acctransaction` WHERE `AccountDr`= '{_Id}' and Type = 'Receipt' GROUP BY `AccountCr`
union all 
SELECT 0 AS 'DEBIT', (SUM(`TotalPrice`)) AS 'CREDIT', `Date`, `InvId` AS 'InvoiceNo' FROM `inventory` WHERE `SupplierId`= '{_Id}' and Ref = 'Return' GROUP BY `InvId`
UNION ALL
SELECT (SUM(Amount)) as 'DEBIT', 0 as 'CREDIT', `Date`, `Reference` FROM `acctransaction` WHERE `AccountCr`= '{_Id}' and `PelbevanRef`= 'CreditPurchase' and Type = 'Payment' GROUP BY `Reference`,`Type`
UNION ALL
SELECT (SUM(Credit)) as 'DEBIT', 0 as 'CREDIT', `Date`, coalesce(moredetails->>'$.Ref','') as 'Reference' FROM journal WHERE `ParticulerId` = '{_Id}' and coalesce(moredetails->>'$.Ref','') != '' group by coalesce(moredetails->>'$.Ref','')
UNION ALL
SELECT (SUM(Debit)) as 'DEBIT', 0 as 'CREDIT', `Date`, coalesce(moredetails->>'$.Ref','') as 'Reference' FROM journal WHERE `ParticulerId` = '{_Id}' and coalesce(moredetails->>'$.Ref','') != '' group by coalesce(moredetails->>'$.Ref',''))x
GROUP BY InvoiceNo) y WHERE GTotal > 0", "");

                creditInvModel.type = "Purchases";
            }

            // Cleared even when no query ran, so an account without an id shows no invoices; every
            // row starts unticked with PaidAmnt 0.
            creditInvModel.Data.Clear();
            foreach (DataRow row in dt.Rows)
            {
                creditInvModel.Data.Add(new()
                {
                    chk = Convert.ToBoolean(row["chk"]),
                    Date = row["Date"].ToString(),
                    InvoiceNo = row["InvoiceNo"].ToString(),
                    GTotal = row["GTotal"].ToString().ToDouble(),
                    PaidAmnt = 0
                });
            }
        }
        #endregion

        #region "-------Decim;----------"
        private void Jrnl_Debit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

        }

        private void Jrnl_Credit_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

        }
        #endregion

        #region "---Cost center---"

        /// <summary>
        /// Reloads the shared cost centre list held in PelbevanPref.
        /// </summary>
        public void LoadCostcentre()
        {
            ZendeRix.Models.Sealed.PelbevanPref._CostCentreList.LoadCostCentre();
        }
        private void Button_Click_cost(object sender, RoutedEventArgs e)
        {
            // Shown modally, so the list reload below runs only after the dialog closes and new
            // centres then appear.
            CostCentres costp = new CostCentres(new(), false);
            costp.ShowDialog();
            LoadCostcentre();
        }


        #endregion

        #region "---Refer--"

        /// <summary>
        /// InvoiceSelect edits creditInvModel modally, and CalcSum then gives PaidTotal. When it is
        /// positive, OK makes the line a credit of that total and Cancel makes it a debit. The
        /// ticked invoice numbers are joined with commas into CosMored.Ref, e.g. A1 and A2 become
        /// "A1,A2".
        /// </summary>
        private async void ReferAmountbtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new InvoiceSelect(creditInvModel, true).ShowDialog();
                creditInvModel.CalcSum();

                if (creditInvModel.PaidTotal > 0)
                {
                    if (await PelbeVan.cs.MessageBox1.ShowMD("is this amount going to be converted into credit?", "Journal Amount", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.None) == ZendeRix.Constants.MessageBoxResult.OK)
                    {
                        _JournalDatas.credit = creditInvModel.PaidTotal;
                        _JournalDatas.debit = 0;
                        List<string> temp = new List<string>();
                        foreach (CreditInvoices ii in creditInvModel.Data)
                        {
                            if (ii.chk)
                            {
                                temp.Add(ii.InvoiceNo);
                            }
                        }
                        _JournalDatas.CosMored.Ref = string.Join(",", temp);
                        // Reference stays disabled until Add enables it again; the amount box for
                        // the chosen side is made read-only.
                        Reference.IsEnabled = false;
                        Jrnl_Credit.IsReadOnly = true;
                        Jrnl_Debit.IsReadOnly = false;
                    }
                    else
                    {
                        _JournalDatas.debit = creditInvModel.PaidTotal;
                        _JournalDatas.credit = 0;
                        List<string> temp = new List<string>();
                        foreach (CreditInvoices ii in creditInvModel.Data)
                        {
                            if (ii.chk)
                            {
                                temp.Add(ii.InvoiceNo);
                            }
                        }
                        _JournalDatas.CosMored.Ref = string.Join(",", temp);
                        Reference.IsEnabled = false;
                        Jrnl_Debit.IsReadOnly = true;
                        Jrnl_Credit.IsReadOnly = false;
                    }
                    this.DataContext = _JournalDatas;
                }
                else
                {
                    // When nothing is referred, the credit box becomes editable again.
                    Jrnl_Credit.IsReadOnly = false;
                }

            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message);
            }
        }

        #endregion
    }
}
