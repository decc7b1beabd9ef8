/*
 * The control lists one day's sales invoices in two grids and moves invoices between invoice types
 * in the `sales_items` table. loadinvoicelist reads the invdates picker and fills invgrd with
 * invoices typed 'Form8be', empty or 'Bill1', and invgrd_Copy with those typed 'Form8b', empty or
 * 'Bill1'. It then puts each grid's summed Total into a text box. The move handlers ask for
 * confirmation, update each chosen invoice, and end by calling loadinvoicelist so the grids and
 * totals match the database.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using PelbeVan.cs;
using static ZendeRix.cs.PelbeVanDb;
using PelbeVan.cs;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for ChangeInvoice.xaml
    /// </summary>
    public partial class ChangeInvoice : UserControl
    {
        public ChangeInvoice()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Turns any value into text for a single-quoted SQL literal; a null value becomes an empty
        /// string before escaping instead of throwing.
        /// </summary>
        private static string Esc(object value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value?.ToString() ?? "");
        }
        /// <summary>
        /// A failure stops at the failing query and is shown in a message box, so a grid filled
        /// before that point keeps its new data.
        /// </summary>
        public void loadinvoicelist()
        {
            try
            {
                // Total rounds each invoice's summed GTotal, e.g. lines of 100 and 50.4 give 150.
                // The left outer join keeps lines with no matching item, but their BuyingPrice is
                // NULL, so SUM leaves them out of Profit. Rows typed '' or 'Bill1' match both
                // queries and appear in both grids.
                var listQuery = "SELECT InvoiceNo,DATE_FORMAT(date,'%d/%m/%Y') as Date,CosName as 'Customer Name',refinvoice,ROUND(sum(GTotal)) as Total,ROUND(sum(GTotal-(BuyingPrice*s.Qty)),2) as 'Profit' FROM `sales_items` s left outer join `items` i on i.UID=s.ItemID where Date = '" + invdates.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and (`invoicetype`='Form8be' or `invoicetype`='' or `invoicetype`='Bill1')   group by `InvoiceNo`";
                invgrd.DataContext = PelbeVanDb.MySQLSelectAda(listQuery, "");
                // Grouping by invvid as well means one InvoiceNo with several invvid values shows
                // as several rows.
                var form8bQuery = "SELECT `InvoiceNo`,invvid,DATE_FORMAT(date,'%d/%m/%Y') as Date,CosName as 'Customer Name',refinvoice,ROUND(sum(GTotal)) as Total,ROUND(sum(GTotal-(BuyingPrice*s.Qty)),2) as 'Profit' FROM `sales_items` s left outer join `items` i on i.UID=s.ItemID where Date = '" + invdates.SelectedDate.Value.ToString("yyyy-MM-dd") + "'  and (`invoicetype`='Form8b' or `invoicetype`='' or `invoicetype`='Bill1') group by `invvid`,`InvoiceNo`";
                invgrd_Copy.DataContext = PelbeVanDb.MySQLSelectAda(form8bQuery, "");

                // The grid query is wrapped as a derived table, so each footer is the sum of the
                // already rounded per-invoice Totals shown in the grid (150 + 200 = 350).
                fomettl.Text = PelbeVanDb.MySQLString("select sum(Total) from (" + listQuery + ") x");
                fomettl1.Text = PelbeVanDb.MySQLString("select sum(Total) from (" + form8bQuery + ") x");
            }
            catch(Exception ex) { MessageBox1.ShowE (ex.Message, ex.Source, 2); }
        }
        /// <summary>
        /// Moves the selected invgrd_Copy invoices back to 'Form8be'. Only invoicetype changes, so
        /// InvoiceNo and refinvoice keep their values. Each row runs its own update, so a failure
        /// partway leaves the earlier rows moved.
        /// </summary>
        private async void Button_Click_77(object sender, RoutedEventArgs e)
        {
            try
            {
                var Fits = await MessageBox1.ShowMD("About to Move the current row.\n\nProceed?", "Move Form8b",
                    ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question);
                if (Fits == ZendeRix.Constants.MessageBoxResult.OK)
                {

                    // SelectedIndex is -1 when nothing is selected, and then nothing is updated or
                    // reloaded.
                    if (invgrd_Copy.SelectedIndex >= 0)
                    {
                        for (int intcnd = 0; intcnd <= invgrd_Copy.SelectedItems.Count - 1; intcnd++)
                        {
                            DataRowView dr = invgrd_Copy.SelectedItems[intcnd] as DataRowView;
                            // The filter is by InvoiceNo alone, so every line of that invoice
                            // changes, whatever its invvid.
                            PelbeVanDb.MySQLWork("update `sales_items` set `invoicetype`='Form8be' where `InvoiceNo`='" + Esc(dr.Row["InvoiceNo"]) + "';", "", "");
                        }
                        loadinvoicelist();
                    }

                }
                else if (Fits == ZendeRix.Constants.MessageBoxResult.Cancel)
                {
                    e.Handled = true;
                }
               
            }
            catch (Exception exp)
            {
                MessageBox1.ShowMD(exp.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None);
            }
        }

        /// <summary>
        /// After confirmation, and only when a row is selected, this only reloads the lists; it
        /// writes nothing.
        /// </summary>
        private async void Button_Click_100(object sender, RoutedEventArgs e)
        {
            try
            {
                var Fits = await MessageBox1.ShowMD("About to Move the current row.\n\nProceed?", "Move Form8b",
                    ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question);
                if (Fits == ZendeRix.Constants.MessageBoxResult.OK)
                {

                    if (invgrd_Copy.SelectedIndex >= 0)
                    {
                        loadinvoicelist();
                    }

                }
                else if (Fits == ZendeRix.Constants.MessageBoxResult.Cancel)
                {
                    e.Handled = true;
                }

            }
            catch (Exception exp)
            {
                MessageBox1.ShowMD(exp.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None);
            }
        }
        private void Button_Click_74(object sender, RoutedEventArgs e)
        {
            loadinvoicelist();
        }

        private void Btn_excel_changeinvoiceR(object sender, RoutedEventArgs e)
        {
            // Only invgrd is exported, not the Form8b grid.
            PelbeVanExcelHelper.toExcel("", invgrd);
        }

        /// <summary>
        /// Moves the selected invgrd invoices to 'Form8b' and gives them new numbers. The type
        /// update has to run first, while the row still has its old InvoiceNo, because the
        /// renumbering step then replaces that number.
        /// </summary>
        private async void Button_Click_75(object sender, RoutedEventArgs e)
        {
            try
            {
                var Fits = await MessageBox1.ShowMD("About to Move the current row.\n\nProceed?", "Move Form8b",
                    ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question);
                if (Fits == ZendeRix.Constants.MessageBoxResult.OK)
                {
                    if (this.invgrd.SelectedIndex >= 0)
                    {
                        for (int intcnd = 0; intcnd <= invgrd.SelectedItems.Count - 1; intcnd++)
                        {
                            DataRowView dr = invgrd.SelectedItems[intcnd] as DataRowView;
                            PelbeVanDb.MySQLWork("update `sales_items` set `invoicetype`='Form8b' where `InvoiceNo`='" + Esc(dr.Row["InvoiceNo"]) + "';", "", "");
                          // Increments the counter in table invoiceno and reads it back in one
                          // call. Every selected row takes a number, including rows that keep
                          // their InvoiceNo below; for example, a counter of 41 yields 42.
                          var  refno = PelbeVanDb.MySQLString("update invoiceno set invoicenoC=invoicenoC+1; select invoicenoC from invoiceno;"); 
                            // Only rows with an empty refinvoice are renumbered. Rows that already
                            // have a refinvoice keep their current InvoiceNo.
                            if (dr.Row["refinvoice"].ToString() == "")
                            {
                                // The old number is kept in refinvoice. For example, InvoiceNo
                                // '1005' with refno 42 becomes InvoiceNo 'B42' and refinvoice
                                // '1005'.
                                PelbeVanDb.MySQLWork("update `sales_items` set `refinvoice`='" + Esc(dr.Row["InvoiceNo"]) + "',`InvoiceNo`='B" + refno +"' where `InvoiceNo`='" + Esc(dr.Row["InvoiceNo"]) + "';", "", "");

                            }
                        }
                                
                    }
                    // Runs after OK even when no row was selected.
                    loadinvoicelist();
                }
                else if (Fits == ZendeRix.Constants.MessageBoxResult.Cancel)
                {
                    e.Handled = true;
                }
            }
            catch (Exception exp)
            {
                MessageBox1.ShowMD(exp.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None);
            }
        }
        /// <summary>
        /// Moves invgrd invoices to 'Form8b' in grid order and renumbers them as the manual move
        /// does. It stops once the day's Form8b total exceeds the amount in maxva, then steps the
        /// date picker forward one day and reloads.
        /// </summary>
        private async void Button_Click_76(object sender, RoutedEventArgs e)
        {
            try
            {
                var Fits = await MessageBox1.ShowMD("About to Move the current row.\n\nProceed?", "Move Form8b",
                    ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Question);
                if (Fits == ZendeRix.Constants.MessageBoxResult.OK)
                {

                    if (this.invgrd.Items.Count >= 0)
                    {
                        for (int intcnd = 0; intcnd <= invgrd.Items.Count - 1; intcnd++)
                        {
                            // The day's total is read again from the database before each row, so
                            // it includes rows moved earlier in this loop. With maxva at 1000 and
                            // a total of 950, a 200 row is still moved, giving 1150, and the next
                            // pass breaks. The total can therefore pass the limit by one invoice.
                            double totamm = Convert.ToDouble(PelbeVanDb.MySQLString("select ROUND(sum(GTotal)) from `sales_items` where `invoicetype`='Form8b' and date='"+invdates.SelectedDate.Value.ToString("yyyy-MM-dd")+"' "));
                            // A non-numeric maxva throws here. The catch below shows the
                            // error, and the date does not advance.
                            if (totamm > Convert.ToDouble(maxva.Text))
                                break;
                            // Items were loaded before the loop and are not reloaded inside it, so
                            // the indexes stay stable while the database changes.
                            DataRowView dr = invgrd.Items[intcnd] as DataRowView;
                            PelbeVanDb.MySQLWork("update `sales_items` set `invoicetype`='Form8b' where `InvoiceNo`='" + Esc(dr.Row["InvoiceNo"]) + "';", "", "");
                            // As in the manual move, only rows without a refinvoice are
                            // renumbered.
                            var refno = PelbeVanDb.MySQLString("update invoiceno set invoicenoC=invoicenoC+1; select invoicenoC from invoiceno;");
                            if (dr.Row["refinvoice"].ToString() == "")
                                PelbeVanDb.MySQLWork("update `sales_items` set `refinvoice`='" + Esc(dr.Row["InvoiceNo"]) + "',`InvoiceNo`='B" + refno + "' where `InvoiceNo`='" + Esc(dr.Row["InvoiceNo"]) + "';", "", "");

                        }
                        loadinvoicelist();
                    }

                }
                else if (Fits == ZendeRix.Constants.MessageBoxResult.Cancel)
                {
                    e.Handled = true;
                }
                // This sits outside the OK and Cancel branches, so it runs after either answer and
                // moves the picker to the next day for the next click.
                invdates.SelectedDate = invdates.SelectedDate.Value.AddDays(1);
                loadinvoicelist();
            }
            catch (Exception exp)
            {
                MessageBox1.ShowMD(exp.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None);
            }
        }
    }
}
