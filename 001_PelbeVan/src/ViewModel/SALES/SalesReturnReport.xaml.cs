/*
 * Lists sales-return line items from the sales_items table for a chosen date range and binds them
 * to the dgreturn grid, optionally narrowed to one customer and one invoice number. The
 * constructor fills the customer box with "All" plus each customer that has returns, and sets both
 * date pickers to today. The search button runs the query. Printing and Excel export both take
 * whatever the grid currently shows, titled with the date range. An edit button per row loads that
 * invoice into the shared view model and opens it in sales-return edit mode.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using System.Data;
using System;
using ZendeRix.VM;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// このユーザー コントロールの動作を定義します
    /// </summary>
    public partial class SalesReturnReport : UserControl
    {
        /// <summary>
        /// One view model is reused by every edit click, and each click overwrites InvoiceNo, Table
        /// and BillMode before the open call.
        /// </summary>
        InvoicePreviewVM VM = new InvoicePreviewVM();
        public SalesReturnReport()
        {
            // Must run before LoadCusName and the date assignments, because it creates the combo
            // box and the pickers they use.
            InitializeComponent();
            LoadCusName();
            // Both pickers start at today, so the first search lists only today's returns and the
            // report titles have dates to format.
            dtpfrm.SelectedDate = DateTime.Now;
            dtpto.SelectedDate = DateTime.Now;
        }

        public void salesretrn()
        {
            try
            {
            // The box's text is compared, so "All" means no customer filter.
            if (Cmb_cuName.Text == "All")
            {
                // An empty Invoice No box lists every return in the range; otherwise only that
                // invoice is listed, still within the date, type and status filters.
                DataTable dt5 = PelbeVanDb.MySQLSelectAda(
              "select  InvoiceNo ,DATE_FORMAT(date, '%d/%m/%Y') as Date,`ItemID` as 'uid',Item,CosName as 'Customer Name',`Vat` as 'Tax',ROUND((GTotal) -`TaxAmd`, 2) as 'ValueOfGoods',`TaxAmd`,ROUND((GTotal), 2) as 'TotalAmt',(Qty) as Qty, ROUND((GTotal), 2) as Total  from sales_items  where (Date between '" + dtpfrm.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + dtpto.SelectedDate.Value.ToString("yyyy-MM-dd") + "')  AND `invoicetype` = 'Return' AND `BillStatus` != 'Disable' AND ('" + MySqlHelper.EscapeString(Txt_InvoiceNo.Text) + "' = '' OR `InvoiceNo`='" + MySqlHelper.EscapeString(Txt_InvoiceNo.Text) + "');"
              , "");
                // On a null result the grid keeps showing the previous search.
                if (dt5 != null)
                {
                    dgreturn.DataContext = dt5;
                }
            }
            else
            {
                // The same query as for "All", narrowed to one customer.
                DataTable dt5 = PelbeVanDb.MySQLSelectAda(
              "select  InvoiceNo ,DATE_FORMAT(date, '%d/%m/%Y') as Date,`ItemID` as 'uid',Item,CosName as 'Customer Name',`Vat` as 'Tax',ROUND((GTotal) -`TaxAmd`, 2) as 'ValueOfGoods',`TaxAmd`,ROUND((GTotal), 2) as 'TotalAmt',(Qty) as Qty, ROUND((GTotal), 2) as Total  from sales_items  where (Date between '" + dtpfrm.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + dtpto.SelectedDate.Value.ToString("yyyy-MM-dd") + "') AND `invoicetype` = 'Return' AND `CosName`= '" + MySqlHelper.EscapeString(Cmb_cuName.Text) + "'  and `invoicetype` = 'Return' AND `BillStatus` != 'Disable' AND ('" + MySqlHelper.EscapeString(Txt_InvoiceNo.Text) + "' = '' OR `InvoiceNo`='" + MySqlHelper.EscapeString(Txt_InvoiceNo.Text) + "');"
              , "");
                if (dt5 != null)
                {
                    dgreturn.DataContext = dt5;
                }

            }
            }
            catch (Exception ex)
            {
                // Any failure, such as a database error or a cleared date picker whose Value
                // throws, is shown in a message, and the grid stays unchanged.
                MessageBox1.ShowE(ex.Message);
            }
        }
        private void btnsrch_Click(Object sender, RoutedEventArgs e)
        {
            salesretrn();
        }

        private void salesreport_Click(Object sender, RoutedEventArgs e)
        {
            // Dates are shown day-first (dd/MM/yyyy) here, while the query uses yyyy-MM-dd.
            string sub = "Sales return report From " + dtpfrm.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dtpto.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SALES RETURN REPORT", sub, dgreturn);
        }
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // For whole-number sizes the floor is 2: from 3 one click gives 2, and further clicks
            // do nothing.
            if (this.dgreturn.FontSize > 2)
            {
                this.dgreturn.FontSize = this.dgreturn.FontSize - 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // There is no upper limit on the size.
            this.dgreturn.FontSize = this.dgreturn.FontSize + 1;
        }
        private void LoadCusName()
        {
            Cmb_cuName.Items.Clear();
            // "All" is added first, so SelectedIndex 0 below selects it.
            Cmb_cuName.Items.Add(new ComboBoxItem { Content = "All", Tag = "All" });
            {
                // GROUP BY yields one row per distinct customer name across every return row,
                // whatever its date or bill status.
                var qty = PelbeVanDb.MySQLSelectAda("SELECT CosName FROM sales_items where invoicetype = 'Return' group by CosName ", "");
                foreach (DataRow row in qty.Rows)
                {
                    // Content and Tag both hold the name, and the search filters on the displayed
                    // text.
                    Cmb_cuName.Items.Add(new ComboBoxItem { Content = row["CosName"].ToString(), Tag = row["CosName"].ToString() });
                }
            }
            Cmb_cuName.SelectedIndex = 0;
        }

        private void Btn_ExpSalesReturn_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanExcelHelper.toExcel("Sales return report From " + dtpfrm.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + dtpto.SelectedDate.Value.ToString("dd/MM/yyyy"), dgreturn);
        }

        private void Grid_Loaded_2(object sender, RoutedEventArgs e)
        {
            // Puts the filter back to "All" whenever the grid loads.
            Cmb_cuName.Text = "All";
        }

        private async void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row's invoice number.
            string invoiceno = (sender as Button).Tag.ToString();
            VM.InvoiceMain.InvoiceNo = invoiceno;
            VM.InvoiceMain.Table = "sales_items";
            VM.BillMode = ZendeRix.Constants.BillMode.SalesReturnEdit;
            if (await PelbeVanMainHelper.OpenInvoiceToEdit(VM.InvoiceMain))
            {
                // After a successful open, the handler waits one second before it finishes and
                // leaves the grid untouched.
                await Task.Delay(1000);
            }
            else
            {
                // A false result from the open call gets only this generic message.
                MessageBox1.ShowN("Something went wrong!", "OpenInvoiceToEdit");
            }
        }
    }
}
