/*
 * Builds a per-customer summary of sales and payments for a date range, shown in a grid with three
 * totals. The range can be narrowed to one agent and to a customer text search. The constructor
 * fills the agent list and then sets both date pickers to today. The search button and every
 * change to the search box rebuild the report through one loader. That loader reuses the grid's
 * SQL as a subquery to sum gross total, paid and balance. Export and print take the grid and the
 * picked dates.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MySqlHelper = MySql.Data.MySqlClient.MySqlHelper;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for CustPerfomanceReport.xaml
    /// </summary>
    public partial class CustPerfomanceReport : UserControl
    {
        public CustPerfomanceReport()
        {
            InitializeComponent(); agentload(); From.SelectedDate = DateTime.Now; To.SelectedDate = DateTime.Now;
        }

        /// <summary>
        /// Fills the agent combo with a leading "All" item and then one item per staff row whose
        /// moredetails JSON has Agent equal to 'true'. Rows with invalid JSON give null there and
        /// are left out. When the query returns null, the combo keeps its old items.
        /// </summary>
        public void agentload()
        {
            DataTable dt3 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda($"SELECT * FROM staff_register where (Case when json_valid(moredetails) then moredetails->>'$.Agent' else null end) = 'true'", "");
            
            if (dt3 != null)
            {
                agent.Items.Clear();
                ComboBoxItem all = new ComboBoxItem();
                all.Content = "All";
                all.Tag = "All";

                agent.Items.Add(all);
                foreach (DataRow row in dt3.Rows)
                {

                    ComboBoxItem acc = new ComboBoxItem();
                    // A DBNull column gives an empty string, so a missing last name leaves a
                    // trailing space.
                    acc.Content = row["fname_staff"]?.ToString() + ' ' + row["lname_staff"]?.ToString();
                    acc.Tag = row["idstaff_register"].ToString();

                    agent.Items.Add(acc);
                }
                agent.SelectedIndex = 0;
            }
        }

        private void customersearchtxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            custperflistload();
        }

        private void Btn_CustPerfomanceReportSearch_Click(object sender, RoutedEventArgs e)
        {
            custperflistload();

        }

        private void custperflistload()
        {
            try
            {
                string agentquery = "";
                string customersearch = "";

                // The same where clause is placed both in the paid-amount subquery and in the
                // outer query, so the date and agent filters limit both sales totals and payments.
                string main = $" where (s.Date between '{From.SelectedDate.Value.ToString("yyyy-MM-dd")}' and '{To.SelectedDate.Value.ToString("yyyy-MM-dd")}') ";


                // The agent condition is added only for a selection other than "All". The value is
                // escaped and compared as a quoted string.
                if (agent.SelectedValue.ToString() != "All")
                {
                    agentquery = $" and s.AgentId = '{MySqlHelper.EscapeString(agent.SelectedValue?.ToString() ?? "")}'";
                }

                // An empty search box adds no condition. Otherwise the escaped text is matched
                // anywhere in name, address or mobile number.
                if (!string.IsNullOrEmpty(customersearchtxt.Text))
                {
                    string searchText = MySqlHelper.EscapeString(customersearchtxt.Text);
                    customersearch = $" and  (c.`Name` LIKE '%{searchText}%'   OR c.`address` LIKE '%{searchText}%' OR c.`MobNo` LIKE '%{searchText}%')";


                }

                // Per customer, gtotal is the sum of sales GTotal rounded to 2 places. paidamount
                // sums PayX.TPaid from moredetails rows for table sales_items whose (RefNo, mode)
                // match one of that customer's invoice number and type pairs within the same
                // filters, and counts 0 when there are none. The outer select derives balance, so
                // 150.00 billed and 100.00 paid gives 50.00. Because the where clause tests s
                // columns, customers without a matching sale drop out.
                string v = $"select *,gtotal-paidamount as 'balance' from (SELECT date_format(s.Date,'%d-%m-%Y') as 'date',c.Name as 'name',c.MobNo as 'mobile',round(sum(s.GTotal),2) as 'gtotal',round(COALESCE((select sum(case when json_valid(m.moredetails) then m.moredetails->'$.PayX.TPaid' else null end) from `moredetails` m where m.`Table` = 'sales_items' and (m.RefNo, m.mode) in (select s.InvoiceNo, s.invoicetype from `sales_items` s {main}{agentquery} and s.Cosid = c.id)),0),2) as 'paidamount',COALESCE(r.fname_staff,'') as 'agent'  FROM `customer` c left join `sales_items` s on c.id = s.Cosid left outer join `staff_register` r on s.AgentId = r.idstaff_register {main}{agentquery}{customersearch} group by s.Cosid)x";
                DataTable dt = PelbeVanDb.MySQLSelectAda(v, "");
                DataGrid_CusperReport.DataContext = dt;
                // Each footer total wraps the full report query as derived table y, so it sums
                // exactly the rows the grid shows.
                finaltotal.Text = PelbeVanDb.MySQLString($"select sum(gtotal) as gtotal from ({v})y");
                finalpaid.Text = PelbeVanDb.MySQLString($"select sum(paidamount) as paidamount from ({v})y");
                finalbal.Text = PelbeVanDb.MySQLString($"select sum(balance) as balance from ({v})y");
            }
            catch (Exception ex)
            {

            }
        }

        private void CustPerfomanceExport_Click(object sender, RoutedEventArgs e)
        {
            // The title carries both dates as day/month/year, and the grid itself is exported.
            PelbeVanExcelHelper.toExcel1($"Customer Performance Report {From.SelectedDate.Value.ToString("dd/MM/yyyy")} to { To.SelectedDate.Value.ToString("dd/MM/yyyy")}", DataGrid_CusperReport, "");
        }

        private void print_CustPerfomanceReport_Click(object sender, RoutedEventArgs e)
        {

            string reportHead = $"Customer Performance Report {From.SelectedDate.Value.ToString("dd/MM/yyyy")} to { To.SelectedDate.Value.ToString("dd/MM/yyyy")}";
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Customer Performance REPORT", reportHead, DataGrid_CusperReport);
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            DataGrid_CusperReport.FontSize += 1;
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Shrinking happens only while the size is above 2, so whole-number sizes stop at 2.
            if (DataGrid_CusperReport.FontSize > 2) DataGrid_CusperReport.FontSize -= 1;
        }
    }
}
