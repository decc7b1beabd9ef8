/*
 * Lists invoices whose bill status is Disable within a chosen date range, and lets the user print
 * them, export them to Excel, or open one in a preview by double-clicking. Both date pickers start
 * at today. The search builds a MySQL query and binds its result to the grid's DataContext. The
 * print, Excel and preview handlers then read from that grid.
 */
using PelbeVan.cs;
using PelbeVan.ViewModel.SALES;
using ZendeRix.cs;
using System.Data;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;


namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for InvoiceTrash.xaml
    /// </summary>
    public partial class InvoiceTrash : UserControl
    {

        public InvoiceTrash()
        {
            InitializeComponent();
            invTrashFrom.SelectedDate = DateTime.Today;
            invTrashTo.SelectedDate = DateTime.Today;
        }

        private void btnInvTrashSearch_Click(object sender, RoutedEventArgs e)
        {
           SearchInvTrash();
        }
        public void SearchInvTrash()
        {
            // Each picker is checked on its own so the message names the empty one.
            if (!invTrashFrom.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("Date cannot be blank", "From Date", 2);
                return;
            }
            if (!invTrashTo.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("Date cannot be blank", "To Date", 2);
                return;
            }
            string fdate = invTrashFrom.SelectedDate.Value.ToString("yyyy-MM-dd");
            string tdate = invTrashTo.SelectedDate.Value.ToString("yyyy-MM-dd");

            // Returns one row per invoice number and invoice type whose BillStatus is Disable and
            // whose Date falls between the two dates, both ends included. The user variable @a,
            // set to 0 by the joined subselect, numbers the rows in the # column. Method joins the
            // payment type and, after a line break, an amount. Card or UPI show cardpayment, Cash
            // shows payment, and Credit shows the grand total less both, so 500 with 100 by card
            // and 150 in cash gives 250. Other types show 0. The moredetails join keeps only its
            // row with the highest id.
            string qry = @"SELECT  @a:=@a+1 AS '#', `InvoiceNo` AS 'Invoice#' ,DATE_FORMAT(`Date`,'%d/%m/%Y') as 'Invoice Date',`CosName` as 'Customer',
TRUNCATE(ROUND(sum(Total),2),2) as SubTotal, TRUNCATE(ROUND(sum(Total*s.Disc/100),2),2) as Discount, 
TRUNCATE(ROUND(sum(TaxAmd),2),2) as Taxamd, REPLACE(FORMAT(sum(GTotal),2), ',', '') as Total, 
concat(ccc,'\n',IF(`ccc`='Card',ROUND(`cardpayment`,2),IF(`ccc`='UPI',ROUND(`cardpayment`,2), 
IF(`ccc`='Cash',ROUND(`payment`,2),IF(`ccc`='Credit',ROUND((SUM(`GTotal`)-`cardpayment`-`payment`),2),0))))) as 'Method', 
`invoicetype` as 'Mode'  FROM (SELECT @a:= 0) AS a, `sales_items` s left outer join 
(select * from moredetails where moredetails.Table='sales_items' ORDER BY `id` DESC LIMIT 1) m on `s`.`InvoiceNo`=`m`.RefNo and
'sales_items'=m.`Table` left outer join `items` i on i.UID=s.ItemID WHERE `BillStatus`= 'Disable' AND (`Date` BETWEEN '" + fdate + "' AND '" + tdate + "') GROUP BY `InvoiceNo`,`invoicetype`  order by @a ";

            dtInvTrash.DataContext = PelbeVanDb.MySQLSelectAda(qry, "");
        }

        private void btnInvTrashPrint_Click(object sender, RoutedEventArgs e)
        {
            if (!invTrashFrom.SelectedDate.HasValue || !invTrashTo.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("Date cannot be blank", "Date", 2);
                return;
            }
            string showdate = "Invoice trash From " + invTrashFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to "
                + invTrashTo.SelectedDate.Value.ToString("dd/MM/yyyy");
            // The grid itself is passed, so the printout holds whatever the last search displayed,
            // while the heading uses the dates the pickers show now.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Invoice trash", showdate, dtInvTrash);
        }

        private void btnInvTrashExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!invTrashFrom.SelectedDate.HasValue || !invTrashTo.SelectedDate.HasValue)
            {
                MessageBox1.ShowN("Date cannot be blank", "Date", 2);
                return;
            }
            PelbeVanExcelHelper.toExcel("Invoice trash From " + invTrashFrom.SelectedDate.Value.ToString("dd/MM/yyyy") + " to "
                + invTrashTo.SelectedDate.Value.ToString("dd/MM/yyyy"), dtInvTrash);
        }

        private void dtInvTrash_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dtInvTrash.SelectedItem != null)
            {
                // Reads the Invoice# and Mode columns by the aliases set in the search query, so
                // renaming those aliases breaks the preview.
                string invNo = ((DataRowView)dtInvTrash.SelectedItem).Row["Invoice#"].ToString();
                string mod = ((DataRowView)dtInvTrash.SelectedItem).Row["Mode"].ToString();
                PelbeVanHelper2.GetService().OpenInvPreview(invNo, mod, "sales_items", false, false, true);
            }
        }
    }
}
