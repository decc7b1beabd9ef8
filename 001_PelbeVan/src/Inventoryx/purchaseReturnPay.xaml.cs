/*
 * Completes a purchase return opened from a PurchesReturn window, found by the constructor among
 * the open windows and kept in _pur. Saving reads and changes _pur.mdList, sends one SQL batch,
 * and closes both windows. The batch deletes and rewrites the inventory rows as negative
 * quantities, deletes and rewrites the moredetails record, and deletes and, for payback only,
 * rewrites the account transaction. The mdList passed to the constructor is kept separately in
 * _inventory and feeds the totals display and the printed bill.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for purchaseReturnPay.xaml
    /// </summary>
    public partial class purchaseReturnPay : Window
    {
        public PurchesReturn _pur;
        NewInventoryMdlist _inventory;
        public purchaseReturnPay(NewInventoryMdlist mdList)
        {
            InitializeComponent();
            _inventory = mdList;
            LoadBankAccounts();
            _pur = Application.Current.Windows.OfType<PurchesReturn>().FirstOrDefault();
        }

        private void btnRtnSave_Click(object sender, RoutedEventArgs e)
        {
            save();
            Close();
        }

        /// <summary>
        /// Payback needs a bank account and marks the bill paid. To-wallet needs a supplier, moves
        /// the whole rounded total into balancetxt and marks the bill unpaid.
        /// </summary>
        private void save()
        {
            Double rBal = 0;
            if (_pur.mdList.Data.Count == 0)
            {
                MessageBox1.Alert("");
                Close();
                return;
            }
            if (radioRtnPayback.IsChecked == true)
            {
                if (cmbReturnAcc.SelectedItem == null)
                {
                    MessageBox1.Alert("");
                    cmbReturnAcc.Focus();
                    return;
                }
                _pur.mdList.towallet = false;
                _pur.mdList.BillStatus = "paid";
                // The combo item's Tag holds the accounts table id set in LoadBankAccounts.
                _pur.mdList.AccId = (cmbReturnAcc.SelectedItem as System.Windows.Controls.ComboBoxItem).Tag.ToString();
            }
            else if (radioRtnToWallet.IsChecked == true)
            {
                if (_pur.mdList.SupplierId == "")
                {
                    MessageBox1.Alert("Please select Supplier Name");
                    _pur.Supp.Focus();
                    CustomerAddress.Text = "Please Select a Supplier";
                    return;
                }
                // The supplier id copied into cusid here becomes the SupplierId column of every
                // inserted row.
                _pur.cusid.Text = _pur.Supp.SelectedValue.ToString();
                _pur.mdList.balancetxt = _pur.mdList.totalSumRound;
                _pur.mdList.towallet = true;
                _pur.mdList.BillStatus = "unpaid";
            }
            if (_pur.mdList.CCC == "Credit")
            {
                rBal = _pur.mdList.balancetxt;
            }
            else
            {
                rBal = _pur.mdList.totalSumRound;
            }

            _pur.mdList.cardamt = 0;
            _pur.mdList.CashpaidTxt = 0;
            string ITEMQ = "INSERT INTO `inventory` (`uid`, `Date`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, `Supplier`,`SupplierId`, `Qty`, `TotalPrice`, `BillNo`, `InvId`, `DDate`, `SDate`,`Discount`,`Tax`,`MRP`,`itemDiscount`,`mfg`,`exp`,`account`,`Notes`,`Ref`) VALUES ";
            List<string> sadd = new List<string>();
            String InvId = "";
            if (_pur.mdList != null)
            {
                // A new return takes MAX(InvId)+1, so the first one in an empty table gets 1001.
                // An edit keeps its InvId, so the deletes below clear its old rows.
                if (!_pur.mdList.isEditing)
                {
                    InvId = _pur.mdList.InvId = PelbeVanDb.MySQLString("SELECT COALESCE(MAX(InvId),1000)+1 FROM `inventory`");
                }
                else
                {
                    InvId = _pur.mdList.InvId;
                }
            }
            else
            {
                MessageBox1.ShowN("Data null");
            }
            // invRef is InvId passed through PelbeVanDb.MEs and is the key used in every statement
            // below.
            string invRef = PelbeVanDb.MEs(InvId ?? "");
            string ITEMDELETE = " DELETE FROM `inventory` WHERE `InvId` = '" + invRef + "'; DELETE FROM `moredetails` WHERE `RefNo` = '" + invRef + "' AND `Table` = 'inventory' AND `mode`='PurchaseReturn'; ";
            string MOREINSERT = " INSERT INTO `moredetails` (`RefNo`, `Table`, `mode`, `MoreDetails`) VALUES ('" + invRef + "','inventory','PurchaseReturn','" + PelbeVanDb.MEs(JsonConvert.SerializeObject(_pur.mdList._invetorymore, ZendeRixHelper.JsonSettings)) + "'); ";
            string MOREDELETE = " DELETE FROM `moredetails` WHERE `RefNo`='" + invRef + "' AND `Table`='inventory' AND `mode`='PurchaseReturn'; ";
            // The old transaction is always deleted, but a new one is inserted only for payback,
            // so a return saved to wallet ends with no acctransaction row.
            string ACTDELETE = " DELETE FROM `acctransaction` WHERE `Reference`='" + invRef + "' AND `Type`='Purchase' AND `PelbevanRef`='PurchaseReturn'; ";
            string ACTINSERT = "";
            if (radioRtnPayback.IsChecked == true)
            {
                // Credits the chosen account, debits the supplier id, and posts the rounded total
                // dated from _pur.da.
                ACTINSERT = " INSERT INTO `acctransaction` (`date`, `Reference`, `AccountCr`, `AccountDr`, `Type`, `Amount`, `PelbevanRef`) VALUES ('" + _pur.da.SelectedDate.Value.ToString("yyyy-MM-dd") + "','" + invRef + "','" + PelbeVanDb.MEs(Convert.ToString(_pur.mdList.AccId) ?? "") + "','" + PelbeVanDb.MEs(Convert.ToString(_pur.mdList.SupplierId) ?? "") + "','Purchase','" + _pur.mdList.totalSumRound.ToString() + "','PurchaseReturn');";
            }

            foreach (NewInventoryMd z in _pur.mdList.Data)
            {
                // Qty, TotalPricewithTax and itemDiscount are negated so return rows offset the
                // purchase rows: Qty 3 at a total of 150 is stored as '-3' and '-150'. The mfg and
                // exp columns get the selected date, and Ref is always 'Return'.
                sadd.Add("(" +
                    "'" + PelbeVanDb.MEs(Convert.ToString(z.uid) ?? "") + "', " +
                    "'" + _pur.da.SelectedDate.Value.ToString("yyyy-MM-dd") + "', " +
                   "'" + PelbeVanDb.MEs(z.Itemname ?? "") + "'," +
                   "'" + z.BuyingPrice.ToString() + "', " +
                   "'" + z.ItemSellingPrice.ToString() + "'," +
                  "'" + PelbeVanDb.MEs(_pur.Supp.Text) + "'," +
                   "'" + PelbeVanDb.MEs(_pur.cusid.Text) + "'," +
                   "'" + (z.Qty * -1).ToString() + "'," +
                   "'" + (z.TotalPricewithTax * -1).ToString() + "'," +
                   "'" + PelbeVanDb.MEs(Convert.ToString(z.BillNo) ?? "") + "', " +
                   "'" + invRef + "'," +
                   "'" + _pur.da.SelectedDate.Value.ToString("yyyy-MM-dd") + "'," +
                   "'" + _pur.da.SelectedDate.Value.ToString("yyyy-MM-dd") + "'," +
                   "'" + z.Discount.ToString() + "', " +
                    "'" + z.Tax.ToString() + "'," +
                    "'" + z.mrp.ToString() + "'," +
                    "'" + (z.itemDiscount * -1).ToString() + "'," +
                    "'" + _pur.da.SelectedDate.Value.ToString("yyyy-MM-dd") + "', " +
                    "'" + _pur.da.SelectedDate.Value.ToString("yyyy-MM-dd") + "'," +
                    "'" + PelbeVanDb.MEs(Convert.ToString(z.account) ?? "") + "'," +
                    "'" + PelbeVanDb.MEs(z.Notes ?? "") + "'," +
                    "'Return'" +
                    ")");

            }
            string QU1 = ITEMQ + string.Join(", ", sadd.ToArray());
            // Every delete runs before its insert in the one batch, so re-saving the same InvId
            // replaces its rows rather than adding duplicates.
            PelbeVanDb.MySQLWork(ITEMDELETE + QU1 + ";" + MOREDELETE + MOREINSERT + ACTDELETE + ACTINSERT, "Done", "");
            PelbeVanItemHelper.WorkerMethodAsync();
            MessageBox1.ShowS("Purchase returned");
            // Closes the parent PurchesReturn window; the calling handler then closes this one.
            _pur.Close();
        }
        /// <summary>
        /// BillPrint runs save itself, so this path saves once and then prints.
        /// </summary>
        private void btnRtnSavePrint_Click(object sender, RoutedEventArgs e)
        {
            BillPrint();
            Close();
        }
        public void LoadBankAccounts()
        {
            cmbReturnAcc.Items.Clear();
            // Only accounts with Group 3 or id -2 are offered, sorted by name.
            DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM accounts WHERE `Group`=3 OR `id`=-2 ORDER BY `AccountName` ");
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow z in dt.Rows)
                    {
                        ComboBoxItem li = new ComboBoxItem();
                        li.Content = z["AccountName"].ToString();
                        li.Tag = z["id"].ToString();
                        li.DataContext = z;
                        cmbReturnAcc.Items.Add(li);
                    }
                    cmbReturnAcc.SelectedValue = "0";
                }

            }
        }
        /// <summary>
        /// Prints with _inventory.InvId after save has run, with Table set to PurchaseReturn first.
        /// </summary>
        public void BillPrint()
        {
            save();
            if (_inventory != null)
            {
                _inventory.Table = "PurchaseReturn";
                PrintBulid2.GetService().PrintPurchaseBill("PurchaseReturn",
                   SettingsModel._PelbevanSet.BillPrinter1, "", _inventory.InvId.ToString(), false, false);
                Close();
            }
        }
        private void txt_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {

        }

        /// <summary>
        /// The account grid is enabled only when the event comes from radioRtnPayback and it is
        /// checked; any other radio event disables it, and exceptions are ignored.
        /// </summary>
        private void ShowHideRtnAcc(object sender, RoutedEventArgs e)
        {
            try
            {
                RadioButton rdSender = sender as RadioButton;
                if (rdSender == radioRtnPayback && rdSender.IsChecked == true)
                    grdRtnPaybackAcc.IsEnabled = true;
                else
                    grdRtnPaybackAcc.IsEnabled = false;
            }
            catch
            {
            }

        }

        private void PasswordBox_KeyUp(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Three boxes show the sum of TotalPricewithTax, so rows of 100 and 50.5 show "150.5". The
        /// selling total applies TaxCalc to each unit price, multiplies by Qty and rounds to 2
        /// places. PrevInv records the current InvId before inputchenge runs.
        /// </summary>
        public void loaddataa()
        {
            txtReturnBal.Text = _inventory.Data.Sum(x => x.TotalPricewithTax).ToString();
            TotalBPriceck.Text = _inventory.Data.Sum(x => x.TotalPricewithTax).ToString();
            TotalSellingPrice.Text = Math.Round(_inventory.Data.Sum(x => ZendeRixHelper.TaxCalc(x.ItemSellingPrice, x.Tax) * x.Qty), 2) + "";
            TotalRoundPrice.Text = _inventory.Data.Sum(x => x.TotalPricewithTax).ToString();
            _inventory._invetorymore.PrevInv = _inventory.InvId;
            _inventory.inputchenge();
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // The DataContext is set before loaddataa so the bindings use _inventory when the
            // totals are written.
            DataContext = _inventory;
            loaddataa();
        }
    }
}
