/*
 * Shows damaged-stock entries from the inventory table in a grid, filtered by a date range, a
 * status choice and a name or uid search, with buying-price and selling-price totals beside it.
 * The constructor sets both date pickers and fills the status list before any search runs. The
 * search button, text changes and the add button all funnel into loadinv("Damage"), which rebuilds
 * the query from the controls on each call. Export, print and delete act on the rows the grid last
 * loaded.
 */
using PelbeVan.cs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using ZendeRix.cs;
using ZendeRix.Constants;
using MySql.Data.MySqlClient;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for vmdamagemanagement.xaml
    /// </summary>
    public partial class vmDamageManagement : UserControl
    {
        public vmDamageManagement()
        {
            InitializeComponent();
            // Both pickers start on the current date, so loadinv can read SelectedDate.Value on
            // the first search.
            damagedateTxt.SelectedDate = DateTime.Now;
            damagedateTxt1.SelectedDate = DateTime.Now;
            loadstatus();
        }


        private void Button_Click_167(object sender, RoutedEventArgs e)
        {
            loadinv("Damage");
        }

        private void TextBox_TextChanged_dmg(object sender, RoutedEventArgs e)
        {
            loadinv("Damage");
        }

        private void Button_Click_165(object sender, RoutedEventArgs e)
        {
            // When the add-dialog call returns, the grid and the status list are both reloaded, so
            // a newly added entry or status shows up.
            ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenDamageadd(null);
            loadinv("Damage");
            loadstatus();
        }
        public void loadinv(string Damage = "")
        {
            string addcondition = "";
            string addcondition2 = "";
            // Only the exact argument "Damage" builds a query; the default empty string or any
            // other value leaves the grid and totals as they were.
            if (Damage == "Damage")
            {
                string addcondition1 = "";
                // Choosing ALL drops the ref filter; any other entry, such as Dead, adds
                // ref='Dead'.
                if (statussearch.Text != "ALL")
                {
                    addcondition1 = " and `ref`='" + MySqlHelper.EscapeString(statussearch.Text) + "' ";
                }
                string searchText = MySqlHelper.EscapeString(dmgtxt.Text);
                // The ItemName/uid pair sits in brackets so its OR cannot bypass the Supplier and
                // BillNo checks; typing fan matches names containing fan or a uid equal to fan.
                addcondition = "AND `Supplier`='Damage' and `BillNo`='Damage' AND (`ItemName` like '%" + searchText + "%' or `uid`='" + searchText + "') " + addcondition1;
                // BETWEEN takes both dates inclusively; the end picker's day runs to its last
                // second, so that day's entries (stored with their time) are in.
                // SelectedDate.Value throws if a picker has been cleared.
                addcondition2 = "select slno,uid,DATE_FORMAT(Date,'%d/%m/%Y') as 'Date',`ItemName`,`Ref`,`Notes`,ItemBuyingPrice as 'BPrice',ItemSellingPrice as 'SPrice',mrp,Supplier,Qty,(ItemBuyingPrice*Qty) as 'TotalPrice(WP)',(ItemSellingPrice*Qty) as 'TotalPrice(SP)'  from `inventory` where (`Date` between '" + damagedateTxt.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + damagedateTxt1.SelectedDate.Value.ToString("yyyy-MM-dd 23:59:59") + "' ) " + addcondition + " ";
                dmggrid.DataContext = PelbeVanDb.MySQLSelectAda(addcondition2);
                // The outer query sums over the inner select through its BPrice alias: rows with
                // BPrice 50, Qty 2 and BPrice 10, Qty 3 give 130. SQL SUM over no rows returns
                // NULL.
                Total_WPDamage.Text = PelbeVanDb.MySQLString("Select sum(BPrice*Qty) FROM (" + addcondition2 + ")s; ");
                Total_SPDamage.Text = PelbeVanDb.MySQLString("Select sum(SPrice*Qty) FROM (" + addcondition2 + ")s; ");
            }
        }
        public void loadstatus()
        {
            try
            {
                DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM  `damagestatusadd`");
                // The list is cleared and rebuilt on each call, so the three fixed entries come
                // first, and a database status equal to one of them appears twice.
                statussearch.Items.Clear();
                statussearch.Items.Add("ALL");
                statussearch.Items.Add("Dead");
                statussearch.Items.Add("Replaced");
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        statussearch.Items.Add(dr["status"].ToString());
                    }
                }
                // Index 0 is ALL, so the next search has no status filter.
                statussearch.SelectedIndex = 0;
            }
            catch
            {
                MessageBox1.ShowMD("Error in category Load");
            }
        }

        private void btn_damage_ClickexcelR(object sender, RoutedEventArgs e)
        {
            // The title reads the pickers at click time, while the exported rows are those from
            // the last loadinv call.
            string name = "Damage Report From " + damagedateTxt.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + damagedateTxt1.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVanExcelHelper.toExcel(name, dmggrid);
        }

        private void damagereportprint(object sender, RoutedEventArgs e)
        {
            string name = "Damage Report From " + damagedateTxt.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + damagedateTxt1.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("DAMAGE REPORT", name, dmggrid);
        }

        private async void button24_Click(object sender, RoutedEventArgs e)
        {
            if (await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.YesNo)
                == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    // With no row selected the cast yields null, and the resulting exception is
                    // caught and its message shown.
                    string slno = (dmggrid.SelectedItem as DataRowView).Row["slno"].ToString();
                    PelbeVanDb.MySQLWork("Delete From `inventory`  where `slno`='" + MySqlHelper.EscapeString(slno) + "';", "Deleted");
                    loadinv("Damage");
                }
                catch (Exception ee)
                {
                    MessageBox1.ShowMD(ee.Message);
                }
            }
        }

        private void ToDeadBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        private void ReplacedBtn_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
