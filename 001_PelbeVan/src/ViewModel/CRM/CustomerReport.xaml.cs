/*
 * Runs customer sales summaries over a date range in two setups. The regular setup groups each
 * customer's invoices by week, month or day. The valuable-customer setup totals each customer over
 * the whole range, with optional thresholds on gross total and bill count. Customer_AdvanceFun
 * picks the setup by filling the mode list, setting dates and showing or hiding the filter panel.
 * Search, filter and text-change events all call Customer_AdvanceSearch, which stores its result
 * both as the grid's DataContext and in a field that export and print read. A group button moves
 * every customer currently shown in the grid into the chosen customer group.
 */
using Notification.Wpf;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static PelbeVan.cs.PelbeVanHelper;
using MySqlHelper = MySql.Data.MySqlClient.MySqlHelper;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for CustomerReport.xaml
    /// </summary>
    public partial class CustomerReport : UserControl
    {
        public string _mode = "";

        /// <summary>
        /// Holds the last search result for export and print. It starts as an empty table.
        /// </summary>
        private DataTable CustomerAdvDataTable = new DataTable();

        public CustomerReport()
        {
            InitializeComponent();
            loadCustomerGroup();
        }



        private void Button_Click_51(object sender, RoutedEventArgs e)
        {
            Customer_AdvanceSearch(Customer_AdvanceMode.Text, Cus_search.Text);
        }

        private void TextBox_TextChanged_cus_rpt(object sender, RoutedEventArgs e)
        {
            Customer_AdvanceSearch(Customer_AdvanceMode.Text, Cus_search.Text);
        }


        /// <summary>
        /// Once the box holds 15 characters, all further typing is blocked. Below that, the typed
        /// text is dropped whenever PelbevanValidate.IsTextNumber returns true for it, because its
        /// result is assigned to Handled.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb.Text.Length < 15)
            {
                e.Handled = PelbevanValidate.IsTextNumber(e.Text);
            }
            else
            {
                e.Handled = true;
            }
        }


        private void btnCustReportFilter_Click(object sender, RoutedEventArgs e)
        {
            Customer_AdvanceSearch(Customer_AdvanceMode.Text, Cus_search.Text);
        }


        private void btnCustReportGroup_Click(object sender, RoutedEventArgs e)
        {
            // Works from what the grid currently shows, so nothing happens before the first search
            // has set a DataTable.
            DataTable exportdt = cusReportAdv.DataContext as DataTable;
            if (exportdt == null) return;
            if (cmbCustReportGroup.SelectedItem == null)
            {
                MessageBox1.ShowN("Select a customer group first");
                cmbCustReportGroup.Focus();
                return;
            }
            string customerGroupID = cmbCustReportGroup.SelectedValue.ToString();
            if (exportdt.Rows.Count > 0)
            {

                // Each shown CustomerID gets its own UPDATE with the escaped group id. After the
                // loop, the shared customer list is marked as updated.
                foreach (DataRow item in exportdt.Rows)
                {
                    string id = item["CustomerID"].ToString();
                    PelbeVanDb.MySQLWork("UPDATE `customer` SET `group`='" + MySqlHelper.EscapeString(customerGroupID) + "' WHERE `id`='" + MySqlHelper.EscapeString(id) + "' ");
                }
                ZendeRix.Models.CrmStatic._customerList.LastUpdated();
            }
            else
            {
                MessageBox1.ShowN("No data");
            }
            // This message appears after both branches, including the "No data" case.
            PelbeVan.cs.MessageBox1.ShowMD("Done!");
        }

        #region CustomerAdvance
        /// <summary>
        /// Each mode first sums GTotal per invoice, rounded to the currency's decimal places,
        /// within the inclusive date range and skipping empty Cosid. It then groups those invoice
        /// totals per customer. For example, invoices of 40 and 60 in one period give Gtotal 100
        /// and TotalBills 2. The Date column joins the earliest and latest invoice dates of the
        /// group with " To ". A mode not listed here leaves the grid and stored table unchanged.
        /// </summary>
        public void Customer_AdvanceSearch(string mode, string search)
        {
            // The escaped text is wrapped in % on both sides, so it matches any part of CosName,
            // and a null search becomes empty. The condition is applied to the outer result, after
            // grouping.
            string search1 = " where CosName like '%" + MySqlHelper.EscapeString(search ?? "") + "%'";
            // Weekly groups by year and WEEK number, while the Week label is built from WEEKOFYEAR
            // and the year. The result is sorted on that label as text.
            if (mode == "Weekly")
            {
                cusReportAdv.DataContext
                    = CustomerAdvDataTable
                    = PelbeVanDb.MySQLSelectAda($@"select * from(select CONCAT(min(Date),' To ',max(Date)) as 'Date', Cosid as 'CustomerID', CosName, sum( GTotal) as 'Gtotal',
CONCAT( WEEKOFYEAR(Date), ' week of ', YEAR(Date) ) as 'Week',count(InvoiceNo) as 'TotalBills' from (SELECT Date,Cosid,CosName,round(sum(GTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'GTotal',
InvoiceNo FROM sales_items where (`date` between '{Customer_AdvanceDa1.SelectedDate.Value.ToString("yyyy-MM-dd")}' and '{Customer_AdvanceDa2.SelectedDate.Value.ToString("yyyy-MM-dd")}') and Cosid!=''
group by InvoiceNo)x group by CONCAT(YEAR(Date), '/', WEEK(Date)),Cosid)xx {search1} order by week desc;");
            }


            else if (mode == "Daily")
            {
                // Daily groups by the calendar date, DATE(Date), so each day of each month and
                // year forms its own group.
                cusReportAdv.DataContext
                    = CustomerAdvDataTable
                    = PelbeVanDb.MySQLSelectAda($@"select * from(select CONCAT(min(Date),' To ',max(Date)) as 'Date', Cosid as 'CustomerID', CosName, sum( GTotal) as 'Gtotal',DATE_FORMAT(Date,'%d-%M-%Y') as 'DAY',
count(InvoiceNo) as 'TotalBills' from (SELECT Date,Cosid,CosName,round(sum(GTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'GTotal',InvoiceNo FROM sales_items
where (`date` between '{Customer_AdvanceDa1.SelectedDate.Value.ToString("yyyy-MM-dd")}' and '{Customer_AdvanceDa2.SelectedDate.Value.ToString("yyyy-MM-dd")}') and Cosid!='' group by InvoiceNo)x 
group by DATE(Date),Cosid)xx {search1} order by  DAY desc;");
            }


            else if (mode == "Monthly")
            {
                // Monthly groups by year and month number. The Month label is the month name, a
                // dash and the year, and sorting is on that text.
                cusReportAdv.DataContext
                    = CustomerAdvDataTable
                    = PelbeVanDb.MySQLSelectAda($@"select * from(select CONCAT(min(Date),' To ',max(Date)) as 'Date', Cosid as 'CustomerID' , CosName, sum( GTotal) as 'Gtotal',
CONCAT(MONTHNAME(Date), '-', YEAR(Date)) as 'Month',count(InvoiceNo) as 'TotalBills' from (SELECT Date,Cosid,CosName,round(sum(GTotal),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'GTotal',
InvoiceNo FROM sales_items where (`date` between '{Customer_AdvanceDa1.SelectedDate.Value.ToString("yyyy-MM-dd")}' and '{Customer_AdvanceDa2.SelectedDate.Value.ToString("yyyy-MM-dd")}') and Cosid!='' 
group by InvoiceNo)x group by CONCAT(YEAR(Date), '/', MONTH(Date)),Cosid)xx {search1} order by month desc;");
            }
            else if (mode == "Valuable Customer")
            {
                // Threshold conditions are appended after the name search and act on the
                // aggregated Gtotal and TotalBills columns of y.
                string cusvalfilter = FilterCustValReport();

                // The invoice totals are grouped by Cosid alone, so TotalBills counts every
                // invoice in the whole range. Gtotal is rounded again after summing.
                cusReportAdv.DataContext
                    = CustomerAdvDataTable
                    = PelbeVanDb.MySQLSelectAda($@"SELECT `CosName` as 'CustomerName', `Cosid` as 'CustomerID', `TotalBills`, `Gtotal` FROM ( SELECT `CosName`,  `Cosid`, count(`InvoiceNo`) as 'TotalBills',
round(sum(`GTotal`),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Gtotal'  from (SELECT `CosName`, round(sum(`GTotal`),{ZendeRix.Models.Sealed.PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Gtotal',
`InvoiceNo`,`Cosid` FROM `sales_items` where (`date` between '{Customer_AdvanceDa1.SelectedDate.Value.ToString("yyyy-MM-dd")}' and '{Customer_AdvanceDa2.SelectedDate.Value.ToString("yyyy-MM-dd")}') and `Cosid`!='' group by `InvoiceNo`) x 
group by `Cosid`) y {search1 + cusvalfilter};");

            }
        }
        #endregion





        private void Btn_Clickexcel_customerR(object sender, RoutedEventArgs e)
        {
            // Export uses the stored table, not the grid, with both dates in day/month/year form
            // in the title.
            PelbeVanExcelHelper.ToExcel("Customer Advance From " + Customer_AdvanceDa1.SelectedDate.Value.ToString("dd/MM/yyyy") + " To " + Customer_AdvanceDa2.SelectedDate.Value.ToString("dd/MM/yyyy"), CustomerAdvDataTable);
        }

        private void Btn_Clickprint_customerR(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("CUSTOMER ADVANCE", "From " + Customer_AdvanceDa1.SelectedDate.Value.ToString("dd/MM/yyyy") + " To " + Customer_AdvanceDa2.SelectedDate.Value.ToString("dd/MM/yyyy"), CustomerAdvDataTable);
        }

        /// <summary>
        /// "Valuable" shows the mode, sets the range from one year back to today, offers a single
        /// mode, shows the filter panel and reloads the groups. "Reguler" moves only the start date
        /// back one month, leaving the end date as it is, and offers three period modes with the
        /// filter panel collapsed. OpenCustomerReport runs for any mode, including one that matches
        /// neither branch.
        /// </summary>
        public void Customer_AdvanceFun(string mode)
        {

            if (mode == "Valuable")
            {
                PelbeVan.cs.MessageBox1.ShowI(mode);
                Customer_AdvanceDa1.SelectedDate = DateTime.Now.AddYears(-1);
                Customer_AdvanceDa2.SelectedDate = DateTime.Now;

                Customer_AdvanceMode.Items.Clear();
                Customer_AdvanceMode.Items.Add("Valuable Customer");
                Customer_AdvanceMode.SelectedIndex = 0;
                stpnlFilterCustReport.Visibility = Visibility.Visible;

                loadCustomerGroup();
            }
            else if (mode == "Reguler")
            {
                Customer_AdvanceDa1.SelectedDate = DateTime.Now.AddMonths(-1);
                Customer_AdvanceMode.Items.Clear();
                Customer_AdvanceMode.Items.Add("Weekly");
                Customer_AdvanceMode.Items.Add("Monthly");
                Customer_AdvanceMode.Items.Add("Daily");
                Customer_AdvanceMode.SelectedIndex = 0;
                stpnlFilterCustReport.Visibility = Visibility.Collapsed;
            }
            PelbeVan.cs.PelbeVanMainHelper.OpenCustomerReport();

        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            if (cusReportAdv.FontSize > 2) cusReportAdv.FontSize -= 1;
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            cusReportAdv.FontSize += 1;
        }

        /// <summary>
        /// Rebuilds the group combo from scratch on each call and reselects the first item. Each
        /// item keeps the group id in Tag and the whole row in DataContext. Any failure, including
        /// in the query, is shown in a message box captioned for this combo.
        /// </summary>
        private async void loadCustomerGroup()
        {
            try
            {
                DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM customergroup ORDER BY `CustomerGroupName`; ", true);
                cmbCustReportGroup.Items.Clear();

                foreach (DataRow var in dt.Rows)
                {
                    ComboBoxItem item2 = new ComboBoxItem();
                    item2.Content = var["CustomerGroupName"].ToString();
                    item2.DataContext = var;
                    item2.Tag = var["id"].ToString();

                    cmbCustReportGroup.Items.Add(item2);
                }
                cmbCustReportGroup.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message, "Customer groups combobox");
            }

        }
        public string FilterCustValReport()
        {
            string str = "";
            if (cmbCustReportFilterGT.SelectedItem != null)
            {
                double val = ZendeRix.cs.ZendeRixHelper.ToDouble(txtCustReportFilterGT.Text);
                switch (cmbCustReportFilterGT.SelectedValue.ToString().ToLower())
                {
                    case "":
                        str += "  ";
                        break;
                    case "greater":
                        str += " AND `Gtotal` > " + val;
                        break;
                    case "equals":
                        str += " AND `Gtotal` = " + val;
                        break;
                    case "less":
                        str += " AND `Gtotal` < " + val;
                        break;
                }
            }
            if (cmbCustReportFilterInvoices.SelectedItem != null)
            {
                double val = ZendeRix.cs.ZendeRixHelper.ToDouble(txtCustReportFilterInvoices.Text);
                switch (cmbCustReportFilterInvoices.SelectedValue.ToString().ToLower())
                {
                    case "":
                        str += "  ";
                        break;
                    case "greater":
                        str += " AND `TotalBills` > " + val;
                        break;
                    case "equals":
                        str += " AND `TotalBills` = " + val;
                        break;
                    case "less":
                        str += " AND `TotalBills` < " + val;
                        break;
                }
            }
            return str;
        }

        /// <summary>
        /// Loading reloads the groups and resets both date pickers to today.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            loadCustomerGroup();
            Customer_AdvanceDa1.SelectedDate = DateTime.Now;
            Customer_AdvanceDa2.SelectedDate = DateTime.Now;
        }
    }
}
