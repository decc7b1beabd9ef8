/*
 * Lists one customer's earlier bills and, for the bill picked in the list, its lines, both read
 * from sales_items. The customer id comes from the bill passed in; without one, Window_Loaded
 * shows a prompt and runs no query. Bills are built by grouping lines by invoice number and date,
 * newest first, at most 200, and their totals are summed into the summary. Picking a bill loads
 * its lines, matched on both the invoice number and the customer id. Query errors are shown in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.Sales
{
    /// <summary>
    /// The earlier bills of the bill's customer (newest first, the last 200), and the lines of the
    /// bill picked in the list.
    /// </summary>
    public partial class SaleHistory : Wpf.Ui.Controls.FluentWindow
    {
        private readonly string _customerId;

        public SaleHistory(InvoiceMainDatas invoice)
        {
            InitializeComponent();
            // An empty id, from a missing bill or a missing customer, makes Window_Loaded skip
            // both queries.
            _customerId = invoice?.Customerx?.cosid ?? "";
            tbCustomer.Text = invoice?.Customerx?.cosname ?? "";
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_customerId))
            {
                tbSummary.Text = "Select a customer to see the sales history.";
                return;
            }
            try
            {
                var bills = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT `InvoiceNo` AS 'Invoice', `Date`, MAX(`Time`) AS 'Time', COUNT(*) AS 'Lines', ROUND(SUM(`GTotal`), 2) AS 'Total', MAX(`BillStatus`) AS 'Status' " +
                    "FROM `sales_items` WHERE `Cosid` = @cos GROUP BY `InvoiceNo`, `Date` ORDER BY `Date` DESC, `InvoiceNo` DESC LIMIT 200;",
                    true, new Dictionary<string, object?> { ["@cos"] = _customerId });
                dgBills.ItemsSource = bills?.DefaultView;
                // Example: two bills totalling 10.50 and 4.25 give "2 bills, total 14.75"; the sum
                // covers only the rows loaded, at most 200.
                double total = 0;
                if (bills != null)
                    foreach (DataRow r in bills.Rows) total += ZendeRixHelper.ToDouble(Convert.ToString(r["Total"]));
                tbSummary.Text = $"{bills?.Rows.Count ?? 0} bills, total {total:0.00}";
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Sales history");
            }
        }

        private async void dgBills_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dgBills.SelectedItem is not DataRowView row) return;
            try
            {
                // Matching on the customer too keeps out lines that carry the same invoice number
                // under another customer.
                var items = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT `Item`, `Qty`, `Price`, `Disc`, `Vat`, `GTotal` AS 'Total' FROM `sales_items` WHERE `InvoiceNo` = @inv AND `Cosid` = @cos ORDER BY `slno`;",
                    true, new Dictionary<string, object?> { ["@inv"] = Convert.ToString(row["Invoice"]), ["@cos"] = _customerId });
                dgItems.ItemsSource = items?.DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Sales history");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
