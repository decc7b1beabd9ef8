/*
 * Lets a user choose a staff account and a date range, then fills two grids and two totals from
 * the database: activity log entries, invoices billed by that account, total sales and profit.
 * LoadUsers fills the account combo box from the login table; each item shows the name and keeps
 * the account id in its ToolTip. The search handler reads that id back from the ToolTip. The list
 * is loaded in the constructor and again when the grid loads.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.HRM
{
    public partial class StaffLoginDetails : UserControl
    {
        public StaffLoginDetails()
        {
            InitializeComponent();
            LoadUsers();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void Grid_Loaded_10(object sender, RoutedEventArgs e)
        {
            // Both date pickers default to today, so a search right after loading covers the
            // current day.
            userlogDate1.SelectedDate = DateTime.Now;
            userlogDate2.SelectedDate = DateTime.Now;
            LoadUsers();
        }


        private void Button_Click_59(object sender, RoutedEventArgs e)

        {
            try
            {
                // The blank entry added first in LoadUsers is a plain string, not a ComboBoxItem,
                // so choosing it shows the "No Row Selected" message instead of querying.
                if (userlogName.SelectedItem is ComboBoxItem cmbItem)
                {
                    // The end bound is moved one day forward because the log time has a time of
                    // day. With an end date of the 10th, the bound becomes the 11th at midnight,
                    // so entries later on the 10th are still included.
                    userloglist.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT DATE_FORMAT(`Time`,'%d/%b/%Y  %h:%i %p') as 'Time',`userlog` FROM userlog where `Userid`='" + cmbItem.ToolTip?.ToString() + "' and `time` BETWEEN '" + userlogDate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + userlogDate2.SelectedDate.Value.AddDays(1).ToString("yyyy-MM-dd") + "';", "");
                    // Rows are grouped per invoice. Total is rounded to a whole number, while
                    // profit (GTotal minus Wholesale) keeps two decimals.
                    userinvoicelist.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT InvoiceNo,DATE_FORMAT(date,'%d/%m/%Y') as Date,CosName as 'Customer Name',ROUND(sum(GTotal)) as Total,ROUND(sum(GTotal)-sum(Wholesale),2) as 'Profit' FROM `sales_items` where `Date` BETWEEN '" + userlogDate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + userlogDate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "'  and `Biller`='" + cmbItem.ToolTip?.ToString() + "'  group by `InvoiceNo`", "");
                    // Each invoice is rounded before the outer sum. Two invoices of 10.4 give 10 +
                    // 10 = 20, not the rounded 20.8 = 21, so this figure matches the sum of the
                    // grid's Total column.
                    usersales.Text = ZendeRix.cs.PelbeVanDb.MySQLString("SELECT sum(a.Total) from ( SELECT ROUND(sum(GTotal)) as Total FROM `sales_items` where `Date` BETWEEN '" + userlogDate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + userlogDate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "'  and `Biller`='" + cmbItem.ToolTip?.ToString() + "' group by `InvoiceNo`) a;");
                    userprofit.Text = ZendeRix.cs.PelbeVanDb.MySQLString("SELECT ROUND(sum(GTotal)-sum(Wholesale),2) as 'Profit' FROM `sales_items` where `Date` BETWEEN '" + userlogDate1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + userlogDate2.SelectedDate.Value.ToString("yyyy-MM-dd") + "'  and `Biller`='" + cmbItem.ToolTip?.ToString() + "' ");
                }
                else
                {
                    PelbeVan.cs.MessageBox1.ShowI(" No Row Selected");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a date picker with no selected date (reading Value on an
                // empty Nullable throws), ends up here as a message box.
                PelbeVan.cs.MessageBox1.ShowE(ex.Message, "User Log");
            }
        }

        public void LoadUsers()
        {
            try
            {
                DataTable dt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT `id`, `Name` FROM login;", "");
                userlogName.Items.Clear();

                if (dt != null && dt.Rows.Count > 0)
                {
                    // The empty first item stays at index 0, so the selection made below starts
                    // with no account chosen.
                    userlogName.Items.Add("");

                    foreach (DataRow row in dt.Rows)
                    {
                        ComboBoxItem cmbItem = new ComboBoxItem();
                        cmbItem.Content = row["Name"].ToString();
                        cmbItem.ToolTip = row["id"].ToString();
                        userlogName.Items.Add(cmbItem);
                    }
                }
                userlogName.SelectedIndex = 0;


                // A null LoginData or userpower becomes an empty string, so a missing login is
                // treated as non-admin.
                if ((PelbevanPref._runtime.LoginData?.userpower ?? "").ToLower() != "admin")
                {
                    var dt1 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT `id`, `Name` FROM login WHERE `id`='" + PelbevanPref._runtime.LoginData?.userId + "' ", "");

                    if (dt1 != null && dt1.Rows.Count > 0)
                    {
                        var row = dt1.Rows[0];
                        var cmbItemx = new ComboBoxItem { DataContext = row };
                        cmbItemx.Content = row["Name"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "");
            }
        }
    }
}
