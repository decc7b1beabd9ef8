/*
 * Shows a referrer sales report for a chosen date range. When the control loads, it fills the
 * referrer list from the agent table and picks this month's range. The search button builds a
 * WHERE clause for sales_items with an optional referrer condition and a shipment flag, binds the
 * resulting rows to the grid, then runs a second aggregate query over the same SELECT to fill the
 * total text boxes. Print and Excel export read the grid and those text boxes, so they show the
 * last completed search.
 */
using PelbeVan.cs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for vmRefererReport.xaml
    /// </summary>
    public partial class vmRefererReport : UserControl
    {
        /// <summary>
        /// Records the table used by the last search that finished without an exception; it is
        /// assigned only at the end of Button_Click_224.
        /// </summary>
        private string salestable = "";
        public vmRefererReport()
        {
            InitializeComponent();
        }
        private void Button_Click_226(object sender, RoutedEventArgs e)
        {
            // Both dates must be set before the report header can be built.
            if (EstimateDa1_Copy.SelectedDate == null || EstimateDa2_Copy.SelectedDate == null)
            {
                MessageBox1.ShowN("Please Select Date"); return;
            }
            string infotable = "Referrer Report from " + EstimateDa1_Copy.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + EstimateDa2_Copy.SelectedDate.Value.ToString("dd/MM/yyyy");
            // The header gives both ends of the range as dd/MM/yyyy, and the grid is printed with
            // whatever rows the last search bound to it.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Referrer Report REPORT", infotable, invoicereportAgent);
        }
        private void Btn_Click_agent_excelR(object sender, RoutedEventArgs e)
        {
            // The five totals come from the text boxes that the last search filled. They are
            // serialized as an indented JSON array of key/value pairs, which toExcel1 receives
            // alongside the grid. The JSON is built before the date check, so it is simply dropped
            // when a date is missing.
            string total = JsonConvert.SerializeObject(new List<ZendeRix.Models.ExelTotal> { new ZendeRix.Models.ExelTotal() { key = "Total Agent Commission :", value = TtlAgentCommission.Text },
                                                                                                 new ZendeRix.Models.ExelTotal() { key = "Total Invoice",value= ttinvAgent.Text }, new ZendeRix.Models.ExelTotal() { key = "Total without TAX", value= invgtotalAgent.Text },
                                                                                               new ZendeRix.Models.ExelTotal() { key = "Total TAX",value= invTaxtotalAgent.Text},new ZendeRix.Models.ExelTotal() { key = "Grand Total", value= invtotalAgent.Text}}, Newtonsoft.Json.Formatting.Indented);
            if (EstimateDa1_Copy.SelectedDate == null || EstimateDa2_Copy.SelectedDate == null)
            {
                MessageBox1.ShowN("Please Select Date"); return;
            }
            PelbeVanExcelHelper.toExcel1("Referrer Report report from " + EstimateDa1_Copy.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + EstimateDa2_Copy.SelectedDate.Value.ToString("dd/MM/yyyy"), invoicereportAgent, total);
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            invoicereportAgent.FontSize = invoicereportAgent.FontSize + 1;
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // The decrease stops once the size is 2 or less: from 3, one click gives 2, and
            // another click changes nothing.
            if (invoicereportAgent.FontSize <= 2)
            {
                return;
            }
            invoicereportAgent.FontSize = invoicereportAgent.FontSize - 1;
        }

        //---------Func
        private void RefererNameLoad()
        {
            // Clearing first keeps repeated loads from duplicating entries, and "All" with an
            // empty Tag always sits at index 0.
            RefererInv.Items.Clear();
            ComboBoxItem Citem0 = new ComboBoxItem();
            Citem0.Content = "All"; Citem0.Tag = "";
            RefererInv.Items.Add(Citem0);
            RefererInv.SelectedIndex = 0;
            // Each agent's id and name are read from JSON fields inside moredetails; every added
            // item keeps the name as Content and the id as Tag.
            DataTable Ldt = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT moredetails->> '$.idx' as 'id', moredetails->> '$.Name' as 'Name' from agent", "");
            if (Ldt == null)
            {
                return;
            }
            if (Ldt.Rows.Count == 0)
            {
                return;
            }
            foreach (DataRow row in Ldt.Rows)
            {
                ComboBoxItem Citem = new ComboBoxItem();
                Citem.Content = row["Name"].ToString();
                Citem.Tag = row["id"].ToString();
                RefererInv.Items.Add(Citem);
            }
            // This is reached only when agents were returned. On a null or empty result "All"
            // stays selected from above.
            RefererInv.SelectedIndex = 0;
        }
        private async void Button_Click_224(object sender, RoutedEventArgs e)
        {

            // A failure anywhere below shows the exception message, and any text box not yet
            // written keeps its earlier value.
            try
            {
                string table = "sales_items";
                string Serch_Direct = "";
                if (EstimateDa1_Copy.SelectedDate == null)
                {
                    EstimateDa1_Copy.Focus();
                    MessageBox1.ShowN("Please Select Date"); return;
                }
                if (EstimateDa2_Copy.SelectedDate == null)
                {
                    EstimateDa2_Copy.Focus();
                    MessageBox1.ShowN("Please Select Date"); return;
                }
                // The referrer condition is added only when something other than "All" is chosen.
                // Backslashes are doubled before single quotes are doubled, so the quote escaping
                // is not altered afterwards, and then the value is placed inside the quoted SQL
                // literal.
                if (RefererInv.Text != "All") { Serch_Direct = " and COALESCE(m.moredetails->>'$.Orderx.RefererId','') = '" + RefererInv.SelectedValue.ToString().Replace("\\", "\\\\").Replace("'", "''") + "' "; }
                DateTime DateTo = EstimateDa2_Copy.SelectedDate.Value, DateFrom = EstimateDa1_Copy.SelectedDate.Value;

                // The helper combines the date range, the referrer condition and the table name
                // into a WHERE clause, and the select builder then receives the shipment checkbox
                // state.
                string Wh = ZendeRix.cs.PelbeVanInvoiceHelper.serchbydaSqlWhereBuild(DateTo, DateFrom, _Direct: Serch_Direct, _salestable: table);
                bool getshipment = false;
                if (Shipment_Copy1.IsChecked == true) { getshipment = true; }
                var qury = ZendeRix.cs.PelbeVanInvoiceHelper.serchbydaSqlSelectBuild(table, Wh, getshipment);
                DataTable dt = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda(qury, true);
                // The grid binds to this DataTable through DataContext, so printing and Excel
                // export later read exactly these rows.
                invoicereportAgent.DataContext = dt;

                // The aggregate wraps the report query as a subquery and yields one row, so the
                // loop body runs once. c is the row count, and ttlwTax is the total minus tax: a
                // total of 110 with tax of 10 gives 100.
                foreach (DataRow Trow in (await ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT round(sum(a.Total),2) as 'total',round(sum(a.Taxamd),2) as 'TaxAmount',round(sum(a.Total)-sum(a.Taxamd),2) as 'ttlwTax',round(sum(a.Total),2) as 'total',count(*) as 'c',sum(a.AgentCommission) as 'AgentComm' from (" + qury + ") a;", true)).Rows)
                {
                    invtotalAgent.Text = Trow["total"].ToString();
                    ttinvAgent.Text = Trow["c"].ToString();
                    invTaxtotalAgent.Text = Trow["TaxAmount"].ToString();
                    invgtotalAgent.Text = Trow["ttlwTax"].ToString();
                    TtlAgentCommission.Text = Trow["AgentComm"].ToString();
                }
                salestable = table;
            }
            catch (Exception ce) { MessageBox1.ShowMD(ce.Message); }
        }

        private void grdAgentReport_Loaded(object sender, RoutedEventArgs e)
        {
            RefererNameLoad();
            // The default range runs from the first of the current month to today; on the 17th it
            // covers days 1 through 17.
            EstimateDa1_Copy.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            EstimateDa2_Copy.SelectedDate = DateTime.Today;
        }
    }
}
