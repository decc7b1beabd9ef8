/*
 * Lists purchase invoices from the inventory table for a date range, optionally narrowed by
 * supplier and account, and hands the chosen one back to the caller. The constructor fills the
 * supplier box and sets both dates to today. The button handler runs the report and binds the
 * result table to the grid. Picking a row copies its date, supplier and ID into three text boxes,
 * which the FooretunUid properties expose once the window has closed. Database errors in both
 * loaders are swallowed, so the controls stay as they were.
 */
using PelbeVan.cs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Data;
using ZendeRix.cs;
using ZendeRix;
using MySql.Data.MySqlClient;


namespace PelbeVan
{
    public partial class InvList : Window
    {
        #region Varibale init


        public readonly System.Windows.Window _form1;

        #endregion Varibale init
        public InvList(System.Windows.Window s)
        {

            _form1 = s;
            this.InitializeComponent();

            // Runs after InitializeComponent because it fills cmbsup, which exists only once the
            // markup is loaded.
            loadsupplier();
            dainv2.SelectedDate=DateTime.Now;
            dainv1.SelectedDate=DateTime.Now;
        }
        #region CallBackFunctions
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            loadpreport();
        }

        #endregion Designer Generated

        #region User Code
        public void loadsupplier() 
        {
            try
            {
                var dt1 = PelbeVanDb.MySQLSelectAda("SELECT Supplier FROM `supplier` order by `Supplier` asc ; ", "");
                cmbsup.Items.Clear();
                // The "All" entry at index 0 is the text loadpreport reads as no supplier filter,
                // and selecting it makes that the default.
                cmbsup.Items.Add("All");
                foreach (DataRow dr1 in dt1.Rows)
                {
                    cmbsup.Items.Add(dr1["Supplier"].ToString());
                }
                cmbsup.SelectedIndex = 0;
            }  
            catch 
            {
            }
        }
        public void loadpreport()
        {
            try{
                string queryy = "";
                string where_supp = "";
                string where_account= "";
                // Filters match substrings through LIKE '%…%', so a supplier "Agro" also picks up
                // "Agro Foods".
                if(cmbsup.Text != "All")
                {
                    where_supp = " and(i.`Supplier` like '%" + (MySqlHelper.EscapeString(cmbsup.Text)) + "%') ";
                }
                if (cmbsup_Copy.Text != "All")
                {
                    where_account = "  and (i.`account` like '%" + (MySqlHelper.EscapeString(cmbsup_Copy.Text)) + "%') ";
                }
                // Stored prices include tax. Total strips it as sum × Tax/(100+Tax), so a sum of
                // 118 at 18% gives 118 − 18 = 100, while GTotal keeps 118 and NetAmmout subtracts
                // Discount and adds Additional. Grouping by InvId, Date and Supplier gives one
                // line per invoice, and returns, stock adjustments, damage and blank suppliers are
                // left out.
                queryy = "SELECT DATE_FORMAT(`Date`,'%d/%m/%Y') as 'Date',i.`BillNo`,i.`Supplier`,s.`GST` as 'TRno',round(sum(ItemBuyingPrice*Qty)-sum(ItemBuyingPrice*Qty)*Tax/(100+Tax),2) as 'Total',"+
                "round(sum((TotalPrice*Tax/(100+Tax))),2) as 'Tax',round(sum(ItemBuyingPrice*Qty),2) as 'GTotal',`Discount`,`Additional`,round(sum(ItemBuyingPrice*Qty),2)"+
                "-`Discount`+`Additional` as 'NetAmmout',max(`invid`) as 'ID'\r\n"+
                "FROM `inventory` i left join  supplier s\r\n" +
                "            on i.Supplier = s.Supplier \r\n" +
                "where `Date` between '"+ (dainv1.SelectedDate.Value.ToString("yyyy-MM-dd")) + "' and  '"+ (dainv2.SelectedDate.Value.ToString("yyyy-MM-dd")) + "' and i.Supplier != '' and `Ref` != 'Return'" +
"  and i.Supplier != 'Stock Adjustment' and i.Supplier != 'Damage' " + (where_supp) + (where_account)+
"  group by InvId,Date,Supplier order by `date`";
                maininventory_Copy.DataContext = PelbeVanDb.MySQLSelectAda(queryy,"");

            
            }
            catch
            {
            }
        }
        public string FooretunUid
        {
            get
            {
                return retunUid.Text;
            }
        }
        public string FooretunUid1
        {
            get
            {
                return retunUid1.Text;
            }
        }
        public string FooretunUid2
        {
            get
            {
                return retunUid2.Text;
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Without a selection nothing happens and the window stays open. ID is the group's
            // max(invid).
            if (maininventory_Copy.SelectedItem != null)
            {
                retunUid.Text = ( (System.Data.DataRowView)maininventory_Copy.SelectedItem).Row["Date"].ToString();
                retunUid1.Text = ( (System.Data.DataRowView)maininventory_Copy.SelectedItem).Row["Supplier"].ToString();
                retunUid2.Text = ( (System.Data.DataRowView)maininventory_Copy.SelectedItem).Row["ID"].ToString();
                this.Close();
            }
        }
        #endregion User Code

    }
}
