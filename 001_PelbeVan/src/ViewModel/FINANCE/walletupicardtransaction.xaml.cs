/*
 * Lists UPI, card and part-payment receipts for a date range from sales and orders, lets the user
 * tick the unconfirmed ones, and posts a settlement receipt between account -2 and a chosen bank
 * account, with any commission written to the journal. SearchWallet builds the grid rows. Grid
 * clicks and the AllSelect checkbox set each row's selectRow, and getSelectedUPITotal sums the
 * ticked rows into the text boxes. findWalletSettleBalance then derives the balance that
 * SaveWalletSettlement requires to read exactly "0". The account loaders and MakeDefaultAccounts
 * keep the fixed account ids -1 and -2 that the queries and postings depend on. After a successful
 * save, the posted rows are marked confirmed in the database and the search reruns, so they come
 * back disabled.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Button = System.Windows.Controls.Button;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for WalletUpiCardTransaction.xaml
    /// </summary>
    public partial class WalletUpiCardTransaction : UserControl
    {
        /// <summary>
        /// Both date pickers start on today, so the first search covers a single day. The
        /// cost-centre combo and its label are shown only when the organisation rules enable cost
        /// centres. When they are hidden the combo still holds "All", so no cost-centre filter is
        /// applied.
        /// </summary>
        public WalletUpiCardTransaction()
        {
            InitializeComponent();

            WalletDateFrom.SelectedDate = DateTime.Now;
            WalletDateTo.SelectedDate = DateTime.Now;

            LoadCostcentre();
            Costcentre.Visibility = PelbevanPref._orgRules.costCenter ? Visibility.Visible : Visibility.Collapsed;
            costtest.Visibility = PelbevanPref._orgRules.costCenter ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reruns the whole database search on every text change, so each keystroke in the search
        /// box issues a new query.
        /// </summary>
        private void SearchBtnWallet_TextChanged(object sender, RoutedEventArgs e)
        {
            SearchWallet();
        }

        private void SearchBtnWallet_Click(object sender, RoutedEventArgs e)
        {
            SearchWallet();
        }

        /// <summary>
        /// Builds one SQL statement from the filters, loads it into UPIWallet rows and binds them
        /// to the grid. Any exception, including a date picker left empty (SelectedDate.Value then
        /// throws), is caught and shown through MessageBox1.ShowE instead of propagating out of
        /// this async void method.
        /// </summary>
        public async void SearchWallet()
        {
            try
            {
                // The query dates use yyyy-MM-dd for the BETWEEN comparison, while the caption
                // below uses dd/MM/yyyy for display.
                string From = WalletDateFrom.SelectedDate.Value.ToString("yyyy-MM-dd");
                string To = WalletDateTo.SelectedDate.Value.ToString("yyyy-MM-dd");

                txtWalletDate.Text = "Transaction from " + WalletDateFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + WalletDateTo.SelectedDate.Value.ToString("dd/MM/yyyy");

                string Method = "";
                string Status = "";

                // Method and the search fragment each end with "AND " because they are spliced
                // directly in front of the next condition in every WHERE clause. For example,
                // choosing UPI gives "`CCC` = 'UPI' AND ( `ccc`='UPI' OR ...".
                if (cmbWalletMethods.Text != "All")
                {
                    Method = "  `CCC` = '" + cmbWalletMethods.Text.MEs() + "'  AND ";
                }

                // The status filter is a full WHERE clause applied to the outer union alias x. It
                // therefore filters on the computed Status column ('Pending' or 'confirm') and not
                // on any stored column.
                if (cmbWalletStatus.Text != "All")
                {
                    Status = " WHERE `Status` = '" + cmbWalletStatus.Text.MEs() + "' ";
                }

                // The search text is matched as a substring against either the customer name or
                // the reference.
                if (!string.IsNullOrEmpty(txtWalletSearch.Text))
                {
                    Method = Method + " ( `CosName` LIKE '%" + txtWalletSearch.Text.MEs() + "%' OR `Ref` LIKE '%" + txtWalletSearch.Text.MEs() + "%') AND ";
                }

                // CCFilter starts with "and" so it can follow the date condition directly. It
                // compares the cost_center key inside the row's JSON moredetails, and a missing
                // key counts as an empty string.
                string CCFilter = "";
                if (Costcentre.SelectedValue != null && Costcentre.SelectedValue.ToString() != "All")
                {
                    string selectedcc = Costcentre.SelectedValue.ToString();
                    CCFilter = $"and COALESCE(m.`MoreDetails`->>'$.Orderx.cost_center','')='{selectedcc.MEs()}'";
                }

                // Three branches are joined with UNION ALL. The v1 branch takes sales_items paid
                // fully by UPI or Card, with status read from cusother (blank means Pending). The
                // two v2 branches take part-paid sales and orders joined to their acctransaction
                // rows credited to account -2, with status read from the $.cnfm key in that
                // transaction's moredetails. accID carries the transaction id so a save can stamp
                // it. InvoiceTotal adds the card fee from moredetails, and Comm exposes that same
                // fee.
                DataTable dtUPIWallet = await PelbeVanDb.MySQLSelectAda(@"
SELECT * FROM (
    SELECT `InvoiceNo`,`invoicetype`, DATE_FORMAT(date, '%d/%m/%Y') AS 'Date', `CosName` AS 'Customer', `ccc` AS 'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal',
    ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount', ROUND(sum(TaxAmd), 2) AS 'Taxamd', ROUND(sum(GTotal) + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0), 2) AS 'InvoiceTotal', CONCAT('CASH : ', `payment`, '\n', `ccc`, ' : ', `cardpayment`) AS 'PaidAmount',
    `cardpayment` AS 'CardAmount', IF(`cusother`='','Pending',`cusother`) AS 'Status', 'v1' AS 'ver', '' AS 'accID',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm' FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='sales_items' ) m on s.`InvoiceNo`=`m`.RefNo
    WHERE (`Date` BETWEEN '" + From + @"' AND '" + To + @"') " + CCFilter + @" AND " + Method + @" ( `ccc`='UPI' OR `ccc`='Card') AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` 
UNION ALL
    SELECT `InvoiceNo`, `invoicetype`,  s.`Date`, `Customer`, `Method`, `refinvoice`, `SubTotal`, `Discount`, `Taxamd`, `InvoiceTotal`, CONCAT('PART PAYMENT', '\n', a.`ccc`, ' : ', `Amount`) AS 'PaidAmount',
    `Amount` AS 'CardAmount', IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending','confirm') AS 'Status', 'v2' AS 'ver', a.`id` AS 'accID', `Comm` FROM ( SELECT `InvoiceNo`,`invoicetype`, DATE_FORMAT(date, '%d/%m/%Y') AS 'Date', `CosName` AS 'Customer', `ccc` AS 'Method',`refinvoice`, 
    ROUND(sum(Total), 2) AS 'SubTotal', ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount',ROUND(sum(TaxAmd), 2) AS 'Taxamd', ROUND(sum(GTotal)  + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0), 2) AS 'InvoiceTotal',
    `cardpayment` AS 'CardAmount',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm' FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='sales_items' ) m on s.`InvoiceNo`=`m`.RefNo
    WHERE (`Date` BETWEEN '" + From + @"' AND '" + To + @"') " + CCFilter + @" AND " + Method + @"  `ccc`='Part' AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` ) s,
    acctransaction a WHERE s.`InvoiceNo`=a.`Reference` AND a.`Type` IN ('Invoice') AND a.`AccountCr`='-2' 
UNION ALL
    SELECT `InvoiceNo`, `invoicetype`,  s.`Date`, `Customer`, `Method`, `refinvoice`, `SubTotal`, `Discount`, `Taxamd`, `InvoiceTotal`, CONCAT('PART PAYMENT', '\n', a.`ccc`, ' : ', `Amount`) AS 'PaidAmount',
    `Amount` AS 'CardAmount', IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending','confirm') AS 'Status', 'v2' AS 'ver', a.`id` AS 'accID', `Comm` FROM ( SELECT `InvoiceNo`,`invoicetype`, DATE_FORMAT(date, '%d/%m/%Y') AS 'Date', `CosName` AS 'Customer', `ccc` AS 'Method',`refinvoice`, 
    ROUND(sum(Total), 2) AS 'SubTotal', ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount',ROUND(sum(TaxAmd), 2) AS 'Taxamd', ROUND(sum(GTotal) + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0), 2) AS 'InvoiceTotal',
    `cardpayment` AS 'CardAmount',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm' FROM `orders` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='orders' ) m on s.`InvoiceNo`=`m`.RefNo
    WHERE (`Date` BETWEEN '" + From + @"' AND '" + To + @"') " + CCFilter + @" AND " + Method + @" `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` ) s,
    acctransaction a WHERE s.`InvoiceNo`=a.`Reference` AND a.`Type` IN ('Order') AND a.`AccountCr`='-2' 
) x " + Status + @" ORDER BY `InvoiceNo`;", true);

                // A confirmed row is disabled and its selectRow stays null, so it can never be
                // ticked or counted. Every other row takes the current state of the AllSelect
                // checkbox.
                var WalletUPICard = new ObservableCollection<UPIWallet>();
                foreach (DataRow dr in dtUPIWallet.Rows)
                {
                    bool ena = true;
                    bool? slrw = null;
                    if (dr["Status"].ToString().ToLower() == "confirm")
                    {
                        ena = false;
                    }
                    else if (AllSelect.IsChecked.GetValueOrDefault() == true)
                    {
                        slrw = true;
                    }
                    else if (AllSelect.IsChecked.GetValueOrDefault() == false)
                    {
                        slrw = false;
                    }
                    

                    WalletUPICard.Add(new UPIWallet
                    {
                        Date = dr["date"].ToString(),
                        InvNo = dr["InvoiceNo"].ToString(),
                        InvType = dr["invoicetype"].ToString(),
                        Customer = dr["Customer"].ToString(),
                        Method = dr["Method"].ToString(),
                        Ref = dr["refinvoice"].ToString(),
                        InvTotal = dr["InvoiceTotal"].ToString().ToDouble(),
                        Payment = dr["PaidAmount"].ToString(),
                        Status = dr["Status"].ToString(),
                        CardAmount = dr["CardAmount"].ToString().ToDouble(),
                        Comm = dr["Comm"].ToString().ToDouble(),
                        selectRow = slrw,
                        enabled = ena,
                        ver = dr["ver"].ToString(),
                        accID = dr["accID"].ToString(),
                    });
                }

                // Wrapping the collection in a ListCollectionView and then clearing the selection
                // resets the grid. The totals are recomputed straight away so the text boxes match
                // the new rows.
                ListCollectionView collsecc = new ListCollectionView(WalletUPICard);
                dgridWallet.ItemsSource = collsecc;
                dgridWallet.SelectedItem = null;
                getSelectedUPITotal();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Adds up CardAmount and Comm for rows whose selectRow is true. It writes both sums into
        /// the text boxes and then recomputes the balance from those boxes. Disabled rows have a
        /// null selectRow and are never counted.
        /// </summary>
        private void getSelectedUPITotal()
        {
            double swallettotal = 0;
            double swalletcomm = 0;
            foreach (UPIWallet item in dgridWallet.Items)
            {
                if (item.selectRow == true)
                {
                    swallettotal = swallettotal + item.CardAmount;

                    swalletcomm = swalletcomm + item.Comm;

                }
            }
            MessageBox1.ShowS(swalletcomm.ToString());
            txtWalletCommission.Text = swalletcomm.ToString();
            txtWalletSelectedTotal.Text = swallettotal.ToString();


            findWalletSettleBalance();
        }

        /// <summary>
        /// Balance = selected total − commission − bank amount, rounded to 2 places, read from the
        /// text boxes. For example, 1000 selected, 20 commission and 980 banked gives 0, which is
        /// the only value that allows a save.
        /// </summary>
        private void findWalletSettleBalance()
        {

            string SelectedTotal = txtWalletSelectedTotal.Text;
            string WalletComission = txtWalletCommission.Text; 
            string BankAmount = txtWalletBankAmount.Text;

            
            // Empty boxes are written back as "0" so the later text comparisons against "0" in
            // SaveWalletSettlement see a number. The local strings already read keep their empty
            // values.
            if(SelectedTotal == "")
            {
                txtWalletSelectedTotal.Text = "0";
            }

            if (WalletComission == "")
            {
                txtWalletCommission.Text = "0";
            }

            if (BankAmount == "")
            {
                txtWalletBankAmount.Text = "0";
            }

            double swallettotal = SelectedTotal.ToDouble();
            double swalletcomm = WalletComission.ToDouble();
            double swalletbank = BankAmount.ToDouble();
            double swalletbalance = Math.Round(swallettotal - swalletcomm - swalletbank, 2);
            // Math.Round can return negative zero, for example 0.1 − 0.1 − 0.0000001 rounded. −0.0
            // == 0 is true, so this assignment replaces it with positive zero. The box then shows
            // "0" rather than "-0", which the save check requires.
            if (swalletbalance == 0)
            {
                swalletbalance = 0;
            }
            txtWalletBalance.Text = swalletbalance.ToString();

        }

        /// <summary>
        /// Clicking a row flips its tick only when the row is enabled, that is, not yet confirmed,
        /// and then refreshes the totals.
        /// </summary>
        private void dgridWallet_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (dgridWallet.SelectedItems.Count > 0)
            {
                if (((UPIWallet)dgridWallet.SelectedItem).enabled == true)
                {
                    if (((UPIWallet)dgridWallet.SelectedItem).selectRow == true)
                    {
                        ((UPIWallet)dgridWallet.SelectedItem).selectRow = false;
                    }
                    else if (((UPIWallet)dgridWallet.SelectedItem).selectRow == false)
                    {
                        ((UPIWallet)dgridWallet.SelectedItem).selectRow = true;
                    }

                    getSelectedUPITotal();
                }
            }

            // Clearing the selection afterwards lets the next click on the same row select it
            // again and flip it back.
            dgridWallet.SelectedItem = null;
        }

        private void btnWalletAddCommisionAcc_Click(object sender, RoutedEventArgs e)
        {
            OpenAddCommissionAcc();
        }

        /// <summary>
        /// The account-add service is called first and the commission combo is reloaded afterwards,
        /// so an account created there appears in the list.
        /// </summary>
        private void OpenAddCommissionAcc()
        {

            PelbeVanHelper2.GetService().OpenAccountAdd("");
            LoadCommissionAccToCmb();
        }

        /// <summary>
        /// Commission accounts are those in group 14, subgroup 127, matching what
        /// UPIWalletInitCheck and MakeDefaultAccounts insert. When the query returns no rows, the
        /// combo is left untouched rather than cleared. The table is returned so callers can check
        /// whether any account exists.
        /// </summary>
        public DataTable LoadCommissionAccToCmb()
        {
            DataTable dtaccs = PelbeVanDb.MySQLSelectAda("SELECT * FROM accounts WHERE `Group`=14 AND `subGroup` = 127;", "");


            if(dtaccs.Rows.Count != 0)
            {
                cmbWalletCommisionAcc.Items.Clear();

                foreach (DataRow dr in dtaccs.Rows)
                {
                    ComboBoxItem cct = new ComboBoxItem();
                    cct.Content = dr["AccountName"].ToString();
                    cct.DataContext = dr;

                    cmbWalletCommisionAcc.Items.Add(cct);
                }
                cmbWalletCommisionAcc.SelectedIndex = 0;
            }

            return dtaccs;
        }

        /// <summary>
        /// Recalculates the balance as the user types a commission by hand, overriding the summed
        /// value.
        /// </summary>
        private void txtWalletCommission_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            findWalletSettleBalance();
        }

        private void txtWalletBankAmount_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            findWalletSettleBalance();
        }

        private void btnWalletAddBank_Click(object sender, RoutedEventArgs e)
        {
            OpenAddBankAcc();
        }

        /// <summary>
        /// Opens the new-account window modally, owned by the main window, and reloads the bank
        /// combo only after it closes.
        /// </summary>
        private void OpenAddBankAcc()
        {
            PelbeVan.Finance.vmNewAccount window = new PelbeVan.Finance.vmNewAccount("");
            PelbeVan.MainWindow mw = System.Windows.Window.GetWindow(this) as PelbeVan.MainWindow;
            window.Owner = mw;
            window.ShowDialog();

            LoadBankAccToCmb();
        }

        /// <summary>
        /// Bank accounts are group 3, subgroup 21. As with commissions, an empty result keeps the
        /// existing combo items, and the first account is preselected when any are found.
        /// </summary>
        public DataTable LoadBankAccToCmb()
        {
            DataTable dtaccs = PelbeVanDb.MySQLSelectAda("SELECT * FROM accounts WHERE `Group`=3 AND `subGroup` = 21;", "");


            if (dtaccs.Rows.Count != 0)
            {
                cmbWalletBankAcc.Items.Clear();

                foreach (DataRow dr in dtaccs.Rows)
                {
                    ComboBoxItem cct = new ComboBoxItem();
                    cct.Content = dr["AccountName"].ToString();
                    cct.DataContext = dr;

                    cmbWalletBankAcc.Items.Add(cct);
                }
                cmbWalletBankAcc.SelectedIndex = 0;
            }

            return dtaccs;
        }

        /// <summary>
        /// Ensures both combos have something to choose before a settlement. If no commission
        /// account exists, the user may accept creating the fixed account -1. The default accounts
        /// are then ensured, and if no bank account exists, the user may open the new-account
        /// window.
        /// </summary>
        public async void UPIWalletInitCheck()
        {
            if (LoadCommissionAccToCmb().Rows.Count == 0)
            {
                MessageBoxResult MsgResult = await MessageBox1.ShowMD("No commision accounts found.\nDo you want to create a new one?", "Create a new Commission Account", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (MsgResult == MessageBoxResult.Yes)
                {
                    // The inserted row uses id -1 with group 14 and subgroup 127, so the following
                    // reload finds it and selects it.
                    if (PelbeVanDb.MySQLWork("INSERT INTO `accounts`(`id`,`AccountName`,`Alias`,`Group`,`subGroup`,`Address`,`Address1`,`BankDetails`,`taxble`,`TaxRegNo`,`OpDate`,`Opening`) VALUES (-1, 'Wallet/UPI/Card Commissions', 'Wallet/UPI/Card Commissions', 14, 127, '', '', 'null', '0', '', '0001-01-01', '0');", "", ""))
                    {
                        MessageBox1.ShowMD(@"New Commission Account account created.
Account name : Wallet/UPI/Card Commissions.
Group name: Indirect Expenses.
Subgroup name : Commissions and fees.", "Account created", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadCommissionAccToCmb();
                    }
                }
            }


            MakeDefaultAccounts();
            // MakeDefaultAccounts runs before this check whether or not the user accepted the
            // commission prompt above.
            if (LoadBankAccToCmb().Rows.Count == 0)
            {
                MessageBoxResult MsgResult = await MessageBox1.ShowMD("No Bank accounts found.\nDo you want to create a new one?", "Create a new Commission Account", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (MsgResult == MessageBoxResult.Yes)
                {
                    OpenAddBankAcc();
                    LoadBankAccToCmb();
                }
            }

        }

        /// <summary>
        /// Creates the fixed accounts -2 (receivable) and -1 (commissions) when they are missing.
        /// Each is checked separately, so an existing one is never inserted twice. A null query
        /// result skips the insert.
        /// </summary>
        public void MakeDefaultAccounts()
        {
            DataTable dtaccsw = PelbeVanDb.MySQLSelectAda("SELECT * FROM accounts WHERE `id` = '-2';", "");
            if (dtaccsw != null && dtaccsw.Rows.Count == 0)
            {
                // Together with creating -2, existing Card and UPI transactions credited to
                // account 0 are moved to -2. The search query's part-payment branches select only
                // transactions with AccountCr -2.
                PelbeVanDb.MySQLWork(@"INSERT INTO `accounts`(`id`,`AccountName`,`Alias`,`Group`,`subGroup`,`Address`,`Address1`,`BankDetails`,`taxble`,`TaxRegNo`,`OpDate`,`Opening`) VALUES (-2, 'Wallet/UPI/Card Receivable',
'Wallet/UPI/Card Receivable', 1, 1, '', '', 'null', '0', '', '0001-01-01', '0'); UPDATE `acctransaction` SET `AccountCr` = '-2' WHERE(`AccountCr` = '0' AND(`ccc` = 'Card' OR `ccc` = 'UPI'));", "", "");
            }

            DataTable dtaccsc = PelbeVanDb.MySQLSelectAda("SELECT * FROM accounts WHERE `id` = '-1';", "");
            if (dtaccsc != null && dtaccsc.Rows.Count == 0)
            {
                PelbeVanDb.MySQLWork(@"INSERT INTO `accounts`(`id`,`AccountName`,`Alias`,`Group`,`subGroup`,`Address`,`Address1`,`BankDetails`,`taxble`,`TaxRegNo`,`OpDate`,`Opening`) VALUES (-1, 'Wallet/UPI/Card Commissions',
'Wallet/UPI/Card Commissions', 14, 127, '', '', 'null', '0', '', '0001-01-01', '0'); ", "", "");
            }
        }

        private void btnWalletSubmitSettlement_Click(object sender, RoutedEventArgs e)
        {
            SaveWalletSettlement();
            
        }

        /// <summary>
        /// Checks run in order: posting date, bank account, commission account. The first one
        /// missing shows a message, focuses that control and stops. The save then requires the
        /// balance text to be exactly "0" and the bank amount to be non-zero.
        /// </summary>
        public void SaveWalletSettlement()
        {
            string Docdate = "";
            string AccCr = "";
            string ComAcc = "";
            if (dtWalletDate.SelectedDate.HasValue)
            {
                Docdate = dtWalletDate.SelectedDate.Value.ToString("yyyy-MM-dd");
            }
            else
            {
                MessageBox1.ShowI("Select a date", "", 2);
                dtWalletDate.Focus();
                return;
            }

            if (cmbWalletBankAcc.SelectedItem != null)
            {
                // The account id comes from the DataRow stored as the ComboBoxItem's DataContext
                // by the loaders.
                AccCr = ((DataRow)((ComboBoxItem)cmbWalletBankAcc.SelectedItem).DataContext)["id"].ToString();
            }
            else
            {
                MessageBox1.ShowI("Select a bank account", "", 2);
                cmbWalletBankAcc.Focus();
                return;
            }

            if (cmbWalletCommisionAcc.SelectedItem != null)
            {
                ComAcc = ((DataRow)((ComboBoxItem)cmbWalletCommisionAcc.SelectedItem).DataContext)["id"].ToString();
            }
            else
            {
                MessageBox1.ShowI("Select a commission account", "", 2);
                cmbWalletCommisionAcc.Focus();
                return;
            }


            // The next number is the highest existing number plus one, starting from 1000. With no
            // REC receipts yet, entryno is 1001. With a highest jvno of 1040, jvnon is 1041.
            string entrynon = PelbeVanDb.MySQLString(@"(SELECT COALESCE(MAX(`entryno`),1000)+1 FROM `acctransaction` WHERE `perfix`='REC')");
            string jvnon = PelbeVanDb.MySQLString(@"(SELECT COALESCE(MAX(`jvno`),1000)+1 FROM `journal`)");
            string sql_acctransupdates = "";

            if (txtWalletBalance.Text == "0")
            {
                if (txtWalletBankAmount.Text != "0")
                {
                    List<string> ColInv = new List<string>();
                    List<DateTime> ColInvDt = new List<DateTime>();
                    foreach (UPIWallet item in dgridWallet.Items)
                    {
                        if (item.selectRow == true)
                        {
                            ColInv.Add(item.InvNo);
                            // The grid dates were produced by DATE_FORMAT '%d/%m/%Y' in every
                            // query branch, so they parse exactly with dd/MM/yyyy.
                            DateTime iDate = DateTime.ParseExact(item.Date, "dd/MM/yyyy",
                                        CultureInfo.InvariantCulture);
                            ColInvDt.Add(iDate);

                            // v2 rows are confirmed by writing a cnfm timestamp into their
                            // acctransaction moredetails, since the search reads $.cnfm to decide
                            // Pending or confirm. Existing JSON is kept when valid; otherwise a
                            // fresh object is used.
                            if (item.ver == "v2" && !string.IsNullOrEmpty(item.accID))
                            {
                                AccTransMoreDetails amds = new AccTransMoreDetails();
                                string moredetails = PelbeVanDb.MySQLString(@"SELECT `moredetails` FROM `acctransaction` WHERE  `id` = '" + item.accID.MEs() + "' ");
                                if (ZendeRixHelper.IsValidJson(moredetails))
                                {
                                    amds = JsonConvert.DeserializeObject<AccTransMoreDetails>(moredetails);
                                }

                                amds.cnfm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                string jsonsamds = JsonConvert.SerializeObject(amds, ZendeRixHelper.JsonSettings);

                                sql_acctransupdates = sql_acctransupdates + " UPDATE `acctransaction` SET `moredetails` = '" + jsonsamds.MEs() + "' WHERE `id` = '" + item.accID.MEs() + "' ; ";
                            }
                            else
                            {
                                // v1 rows are confirmed by setting cusother, which the search maps
                                // directly to Status. The update matches both the invoice number
                                // and the invoice type.
                                sql_acctransupdates = sql_acctransupdates + " UPDATE `sales_items` SET `cusother` = 'confirm' WHERE(`InvoiceNo` = '" + item.InvNo.MEs() + "' AND `invoicetype` = '" + item.InvType.MEs() + "' ); ";
                            }
                        }
                    }
                    // The two lists are sorted separately. InvoiceNos becomes an ordered,
                    // comma-joined memo, and First and Last give the earliest and latest invoice
                    // dates for the narration.
                    ColInv.Sort();
                    ColInvDt.Sort();

                    string sqlcommrecs = "";
                    string InvoiceNos = string.Join(",", ColInv.ToArray());
                    // A commission other than "0" adds a balanced pair of journal lines under
                    // jvnon: a debit to the chosen commission account and an equal credit to -2.
                    // Deleting any existing lines with that jvno first keeps the pair from being
                    // duplicated.
                    if (txtWalletCommission.Text != "0")
                    {
                        sqlcommrecs = @" DELETE FROM `journal` WHERE (`jvno` = '" + jvnon + @"'); 
                         INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`) VALUES 
                         ('','" + Docdate + "', '" + txtWalletCommission.Text.MEs() + "', '0', '" + InvoiceNos.MEs() + "', 'Wallet/UPI/Card Commissions', 'Transaction AS on " + ColInvDt.First().ToString("dd/MM/yyyy") + @"
to " + ColInvDt.Last().ToString("dd/MM/yyyy") + "','" + jvnon + "','" + ComAcc + @"','WUC'); 
                         INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`) VALUES 
                         ('','" + Docdate + "', '0', '" + txtWalletCommission.Text.MEs() + "', '" + InvoiceNos.MEs() + "', 'Wallet/UPI/Card Receivable', 'Transaction AS on " + ColInvDt.First().ToString("dd/MM/yyyy") + @"
to " + ColInvDt.Last().ToString("dd/MM/yyyy") + "','" + jvnon + "','-2','WUC');";

                    }

                    // The receipt's moredetails records only the logged-in user id.
                    AccTransMoreDetails adms = new AccTransMoreDetails()
                    {
                        user = PelbevanPref._runtime.LoginData.userId,
                    };
                    string jsons = JsonConvert.SerializeObject(adms, ZendeRixHelper.JsonSettings);

                    // Everything, including the confirmation updates, the receipt and the optional
                    // journal, is concatenated and sent in a single MySQLWork call. Stale REC rows
                    // with the same entryno are deleted before the insert. The receipt puts the
                    // bank id in AccountCr and -2 in AccountDr.
                    string sql_acctran = sql_acctransupdates + @"
                         DELETE FROM `acctransaction` WHERE (`entryno` = '" + entrynon + @"' AND `perfix`='REC'); 
                         INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `entryno`,`perfix`,`PelbevanRef`,`moredetails`) VALUES 
                         ('" + Docdate + "', '" + entrynon + "', '" + AccCr + "', '-2', '" + txtWalletRemarks.Text.MEs() + "', 'Receipt', '" + txtWalletBankAmount.Text.MEs() + @"', '" + entrynon + @"', 
'REC', 'UPI_CARD', '" + jsons.MEs() + "');" + sqlcommrecs;
                    MessageBox2.GetService().Debug(sql_acctran);

                    if (PelbeVanDb.MySQLWork(sql_acctran, "Added", ""))
                    {
                        txtWalletRemarks.Text = "";
                        txtWalletSelectedTotal.Text = "0";
                        txtWalletBankAmount.Text = "0";
                        txtWalletCommission.Text = "0";
                        txtWalletBalance.Text = "0";

                        dtWalletDate.SelectedDate = DateTime.Now;

                        // Clearing the amounts and searching again reloads the rows, so the ones
                        // just confirmed now show as disabled.
                        SearchWallet();
                    }
                }
                else
                {
                    MessageBox1.ShowI("Enter debited amount", "", 2);
                    txtWalletBankAmount.Focus();
                }
            }
            else
            {
                MessageBox1.ShowI("Difference Should be zero!", "", 2);
            }
        }

        /// <summary>
        /// Input is blocked once the box already holds 15 characters. Below that, e.Handled takes
        /// the result of IsTextNumber, and a handled event stops the typed text from being
        /// inserted.
        /// </summary>
        private void NumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if ((sender as TextBox).Text.Length < 15)
            {
                e.Handled = PelbevanValidate.IsTextNumber(e.Text);
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The account combos are filled when the grid loads rather than in the constructor, and
        /// the posting date defaults to today.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            LoadCommissionAccToCmb();
            LoadBankAccToCmb();

            dtWalletDate.SelectedDate = DateTime.Today;
        }

        /// <summary>
        /// "All" is always the first item, so index 0 means no cost-centre filter in SearchWallet.
        /// The remaining items list configured cost centres, newest id first, each with its id in
        /// Tag.
        /// </summary>
        public void LoadCostcentre()
        {
            Costcentre.Items.Clear();
            Costcentre.Items.Add("All");


            DataTable dtCc = PelbeVanDb.MySQLSelectAda("SELECT  id,COALESCE(moredetails->>'$.CostCent','') AS 'Costcentre' FROM pelbevan_pref where mode ='Cost Centre' order by id DESC;", "");

            // With no result the combo holds only "All" and no item is selected.
            if (dtCc == null)
            {
                return;
            }
            foreach (DataRow dr in dtCc.Rows)
            {
                ComboBoxItem cmbItem = new ComboBoxItem();
                cmbItem.Content = dr["Costcentre"].ToString();
                cmbItem.Tag = dr["id"].ToString();
                Costcentre.Items.Add(cmbItem);
            }

            Costcentre.SelectedIndex = 0;
        }
        /// <summary>
        /// Reruns the search so every unconfirmed row's tick is reset from the checkbox. Ticks made
        /// by clicking rows are lost.
        /// </summary>
        private void AllSelect_Click(object sender, RoutedEventArgs e)
        {
            SearchWallet();
        }




    }
}
