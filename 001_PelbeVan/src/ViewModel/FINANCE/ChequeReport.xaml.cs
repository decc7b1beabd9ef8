/*
 * Shows a cheque report grid filtered by entry date range, bank account, cheque type and
 * optionally cost centre, and exports or prints it. The constructor sets both pickers to today and
 * fills the bank and cost centre combo boxes from the database. It shows the cost centre filter
 * only when the organisation rule enables it. ChequeReports checks the filters, builds the WHERE
 * clause and binds the grid to the query result, and the Excel and print handlers read that grid
 * directly. Other handlers delete the selected row after confirmation and change the grid's font
 * size.
 */
using LiveChartsCore.Geo;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using MySqlConnector;
using PelbeVan.cs;
using PelbeVan.Dialogs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for ChequeReport.xaml
    /// </summary>
    public partial class ChequeReport : UserControl
    {
        public ChequeReport()
        {
            InitializeComponent();

            cqdatefrom.SelectedDate = DateTime.Now;
            cqdateto.SelectedDate = DateTime.Now;

            LoadChequeReport();
            LoadCostcentre();

            // The cost centre combo box and its label are shown or collapsed together, following a
            // single organisation setting.
            if (PelbevanPref._orgRules.costCenter)
            {
                Costcentre.Visibility = Visibility.Visible;
                costtest.Visibility = Visibility.Visible;

            }
            else
            {
                Costcentre.Visibility = Visibility.Collapsed;
                costtest.Visibility = Visibility.Collapsed;
            }
        }

        public void LoadCostcentre()
        {
            // All is added as a plain string before the query runs, so it stays even when the
            // query returns null.
            Costcentre.Items.Clear();
            Costcentre.Items.Add("All");

            // Each cost centre name is read from the JSON moredetails of pelbevan_pref rows in
            // mode Cost Centre, with the newest id first.
            string qyery = "SELECT  id,moredetails->>'$.CostCent' as 'Costcentre' FROM pelbevan_pref where mode ='Cost Centre' order by id DESC;";
            DataTable df = PelbeVanDb.MySQLSelectAda(qyery);

            if (df == null)
            {
                return;
            }

            foreach (DataRow row in df.Rows)
            {
                ComboBoxItem newComboBoxItem = new ComboBoxItem();
                newComboBoxItem.Content = row["Costcentre"].ToString();
                newComboBoxItem.Tag = row["id"].ToString();
                Costcentre.Items.Add(newComboBoxItem);
            }

            // Index 0 is the All entry, so the filter starts unrestricted. This runs only when the
            // query returned a table.
            Costcentre.SelectedIndex = 0;
        }

        private void Button_Click_198(object sender, RoutedEventArgs e)
        {
            ChequeReports();
        }

      

        /// <summary>
        /// Deletion waits for an awaited Yes/No dialog, and any answer but Yes does nothing.
        /// </summary>
        private async void Button_Click_199(object sender, RoutedEventArgs e)
        {
            ZendeRix.Constants.MessageBoxResult _mr = await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.None);
            if (_mr == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    // With no row selected, the cast yields null, the indexer throws, and the
                    // catch shows the exception message. The grid is not reloaded after a delete.
                    string dlt = (cheque_report.SelectedItem as DataRowView).Row["id"].ToString();
                    PelbeVanDb.MySQLWork("Delete From `cheque_managemrnt` where `id`='" + MySqlHelper.EscapeString(dlt) + "';", "Deleted");
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message);
                }
            }
        }

       

        public void LoadChequeReport()
        {
            // The query must return a Head column, because LoadCmbWithAll displays it; here Head
            // is aliased from AccountName.
            LoadCmbWithAll(cmbChequeBank, "SELECT *,`AccountName` AS 'Head' FROM accounts WHERE `subGroup`=21;", true);
        }
        /// <summary>
        /// A null or empty result leaves the box cleared, with no All entry and nothing selected.
        /// Each data item keeps its DataRow as DataContext, so ChequeReports can read the id later.
        /// </summary>
        public void LoadCmbWithAll(ComboBox cmb, string sql, bool addAll = true)
        {
            cmb.Items.Clear();

            DataTable dataTable = PelbeVanDb.MySQLSelectAda(sql);

            if (dataTable == null)
            {
                return;
            }

            if (dataTable.Rows.Count <= 0)
            {
                return;
            }

            if (addAll)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = "All";
                cmb.Items.Add(item);
            }

            foreach (DataRow row in dataTable.Rows)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = row["Head"].ToString();
                item.DataContext = row;

                cmb.Items.Add(item);
            }

            // Index 0 is All when addAll is true, otherwise the first data row.
            cmb.SelectedIndex = 0;
        }

        public void ChequeReports()
        {
            // Each check shows a message, focuses the empty control and returns before any query
            // runs.
            if (!cqdatefrom.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("'Date from' should not be blank");
                cqdatefrom.Focus();
                return;
            }

            if (!cqdateto.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("'Date to' should not be blank");
                cqdateto.Focus();
                return;
            }
            if (cmbChequeBank.SelectedItem == null)
            {
                MessageBox1.ShowN("Select any bank account");
                cmbChequeBank.Focus();
                return;
            }
            if (cmbChequeType.SelectedItem == null)
            {
                MessageBox1.ShowN("Select any cheque type");
                cmbChequeType.Focus();
                return;
            }

            String where_str = "";
            string field = "";
            string field2 = "";
            string field3 = "";
            string field4 = "";

            // The selected value is compared case-insensitively to pay and recieve. Any other
            // value adds no Type filter and leaves the account column empty.
            if (cmbChequeType.SelectedValue.ToString().ToLower() == "pay")
            {
                where_str += " AND `Type`= 'Payment' ";
                // For payments the bank is the credited account, so the bank filter applies to
                // AccountCr. The credit-side name (d) is headed Bank, and the debit-side name (c)
                // is headed Beneficiary.
                field = "AccountCr";
                field2 = "Bank";

                field3 = "Beneficiary";
            }
            else if (cmbChequeType.SelectedValue.ToString().ToLower() == "recieve")
            {
                where_str += " AND `Type`= 'Receipt' ";
                // For receipts the bank filter applies to AccountDr, and the headings swap, so the
                // debit-side name is headed Bank and the credit-side name Payee.
                field = "AccountDr";
                field2 = "Payee";
                field3 = "Bank";
            }

            // The All entry skips the account filter. Otherwise the id comes from the DataRow
            // stored on the selected item.
            if (cmbChequeBank.Text.ToLower() != "all")
            {
                DataRow cmbrow = (cmbChequeBank.SelectedItem as ComboBoxItem).DataContext as DataRow;
                where_str += " AND  `" + field + "` = '" + MySqlHelper.EscapeString(cmbrow["id"].ToString()) + "' ";
            }

            field4 = "";
            // The filter on the centres key of the transaction's moredetails JSON is added only
            // when a value other than All is selected.
            if (Costcentre.SelectedValue != null && Costcentre.SelectedValue.ToString() != "All")
            {
                string xxaa = Costcentre.SelectedValue.ToString();
                field4 = "and a.moredetails->>'$.centres'='" + MySqlHelper.EscapeString(xxaa) + "'";

            }

            // Here the range is on the entry date, and zero-amount rows are left out. Days is
            // today minus the cheque date, so a cheque dated five days ago shows 5 and a
            // future-dated one a negative number. Rows are sorted by cheque date.
            cheque_report.DataContext = PelbeVanDb.MySQLSelectAda("SELECT DATE_FORMAT(`date`,'%d-%m-%Y') AS 'Entry Date',DATE_FORMAT(`chqdate`,'%d-%m-%Y') AS 'Cheque Date',`ref` AS 'Refference',`Particular` AS 'Narration',\r\n                CONCAT(`perfix`,`entryno`) AS 'PelbeVan ID', c.`Name` AS '" + field3 + "',d.`Name` AS '" + field2 + "', `Amount`, DATEDIFF(CURDATE(), `chqdate`) AS 'Days' FROM acctransaction a\r\n                LEFT OUTER JOIN (" + Msql.AllAccounts(true) + ") c ON `AccountDr`= c.`id` LEFT OUTER JOIN (" + Msql.AllAccounts(true) + ") d ON `AccountCr`= d.`id`\r\n                WHERE `ccc`= 'Cheque' AND `Amount`!=0 " + field4 + " AND (`date` between '" + cqdatefrom.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + cqdateto.SelectedDate.Value.ToString("yyyy-MM-dd") + "' )  " + where_str + " ORDER BY `chqdate` ASC");
        }

        private void Button_Click_200(object sender, RoutedEventArgs e)
        {
            if (!cqdatefrom.SelectedDate.HasValue || !cqdateto.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("'Date from' and 'Date to' should not be blank");
                return;
            }
            // Exports the grid as it stands, from the last Show. The title's range is read from
            // the pickers now and can differ from the range shown.
            PelbeVanExcelHelper.toExcel("Cheque Report From " + cqdatefrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + cqdateto.SelectedDate.Value.ToString("dd/MM/yyyy"), cheque_report);
        }

        private void btnChequeReportPrint_Click_1(object sender, RoutedEventArgs e)
        {
            if (!cqdatefrom.SelectedDate.HasValue || !cqdateto.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("'Date from' and 'Date to' should not be blank");
                return;
            }
            string heading3 = "Cheque Report From " + cqdatefrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + cqdateto.SelectedDate.Value.ToString("dd/MM/yyyy");
            // Prints the grid's current contents under a fixed heading, with a subtitle built from
            // the pickers.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("CHEQUE REPORT", heading3, cheque_report);
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Shrinking stops once the size is 2 or less; for example, 3 goes to 2 and then stays.
            if (cheque_report.FontSize >2)
            {
                cheque_report.FontSize = cheque_report.FontSize - 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // Growth has no upper limit.
            cheque_report.FontSize = cheque_report.FontSize + 1;
        }
    }
}
