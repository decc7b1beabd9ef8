/*
 * Builds a reorder report of inventory items whose stock has fallen to or below their reorder
 * level. The constructor fills the supplier and department combo boxes. Choosing a department or
 * category cascades into the category and subcategory lists below it. Each search first rebuilds
 * the reorderlevel table through moveReorderlevel, then binds a query over that table, narrowed by
 * the text box and combo selections, to the reorderreport grid. The same grid feeds printing,
 * Excel export and the font size buttons.
 */
using System;
using PelbeVan.cs;
using ZendeRix.cs;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for ReorderReport.xaml
    /// </summary>
    public partial class ReorderReport : UserControl
    {
        public ReorderReport()
        {
            InitializeComponent();
            loadsupplier();
            Department();
            // Starts with the supplier filter off; any supplier other than All adds a Supplier
            // condition to the search.
            supp.Text = "All";
            
        }

        /// <summary>
        /// Runs the search. Each control that is not empty and not All adds one AND clause, so with
        /// every combo at All only the text box can narrow the rows. Stock here is recomputed
        /// through the StockQuery subquery rather than read from the reorderlevel stock column.
        /// </summary>
        private void button12_Copy_Click(object sender, RoutedEventArgs e)
        {
            string filter = "";

            string code = cosname_Copy.Text;
            if (!string.IsNullOrEmpty(code))
            {
                // Matches the typed text anywhere in the item code or the name, so "ab" finds any
                // item whose code or name contains ab.
                filter = filter + " AND (i.uid LIKE '%" + PelbeVanDb.MEs(code) + "%' OR i.Name LIKE '%" + PelbeVanDb.MEs(code) + "%') ";
            }
            if (Department_main.Text != "All")
            {
                // The department combo filters the items Category column, the category combo maps
                // to main, and the subcategory combo maps to sub.
                filter = filter + " And i.Category ='" + PelbeVanDb.MEs(Department_main.Text) + "' ";
            }
            // The empty check is needed because the category list stays empty until a department
            // is picked and its drop-down closes.
            if (category.Text != "All" && !string.IsNullOrEmpty(category.Text))
            {
                filter = filter + " And i.main ='" + PelbeVanDb.MEs(category.Text) + "' ";
            }
            if (subcat.Text != "All" && !string.IsNullOrEmpty(subcat.Text))
            {
                filter = filter + " And i.sub ='" + PelbeVanDb.MEs(subcat.Text) + "' ";
            }
            if (supp.Text != "All")
            {
                filter = filter + " And i.Supplier ='" + PelbeVanDb.MEs(supp.Text) + "' ";
            }


            // Refreshes reorderlevel first so the query below sees the current items and reorder
            // levels.
            moveReorderlevel();

            var StockQuery = ZendeRix.cs.PelbeVanItemHelper.StockQuery(false,"","","");
            // Keeps rows whose reorder level is at or above the computed stock, so a level of 10
            // with stock of 10 is listed. The sum is rounded to two places, and missing stock
            // counts as 0.
            string sql = "SELECT r.uid,r.Name,coalesce(round(sum(iQty - sQty),2),0) as 'Stock',r.ReorderLevel FROM `reorderlevel` r left join `items` i on i.UID=r.uid left outer join ("+StockQuery+")s on s.uid = i.uid" +
                "  where r.ReorderLevel>=`Stock` " + filter + " group by uid";
            reorderreport.DataContext = PelbeVanDb.MySQLSelectAda(sql,"");

            

        }
        /// <summary>
        /// Fills the supplier combo with All followed by each supplier name in ascending order,
        /// then selects All. Any failure is swallowed, which leaves whatever had been added so far.
        /// </summary>
        public void loadsupplier()
        {
            try
            {
                DataTable food = PelbeVanDb.MySQLSelectAda("SELECT Supplier FROM `supplier` order by `Supplier` asc ; ", "");
                supp.Items.Clear();
                supp.Items.Add("All");

                foreach (DataRow row in food.Rows)
                {

                    supp.Items.Add(row["Supplier"].ToString());
                }

                supp.SelectedIndex = 0;

            }
            catch
            {
            }

        }

        /// <summary>
        /// Fills the department combo from the Category column of the category table, in the same
        /// way as loadsupplier.
        /// </summary>
        public void Department()
        {
            try
            {
                DataTable food = PelbeVanDb.MySQLSelectAda("SELECT * FROM  `category`", "");
                Department_main.Items.Clear();
                Department_main.Items.Add("All");


                foreach (DataRow row in food.Rows)
                {

                    Department_main.Items.Add(row["Category"].ToString());
                }

                Department_main.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reloads the category list only when a department is selected, which also puts the
        /// category back to All.
        /// </summary>
        private void Department_DropDownClosed(object sender, EventArgs e)
        {
            if (Department_main.SelectedItem != null)
            {
                loadcatMain();
            }
        }

        /// <summary>
        /// Lists the categories whose main column equals the chosen department, with All placed
        /// first and selected.
        /// </summary>
        public void loadcatMain()
        {
            try
            {
                DataTable food = PelbeVanDb.MySQLSelectAda("SELECT `category` FROM  `maincat` where `main`='" + PelbeVanDb.MEs(Department_main.Text) + "' ", "");
                category.Items.Clear();
                category.Items.Add("All");
                foreach (DataRow row in food.Rows)
                {

                    category.Items.Add(row["category"].ToString());
                }

                category.SelectedIndex = 0;
            }
            catch
            {
            }

        }

        private void Category_DropDownClosed(object sender, EventArgs e)
        {
            if (category.SelectedItem != null)
            {
                loadcatsub();
            }
        }
        /// <summary>
        /// Does the same cascade one level down, listing the subcategories of the chosen category.
        /// Unlike the other loaders, a failure here is shown to the user.
        /// </summary>
        public void loadcatsub()
        {
            try
            {
                DataTable food = PelbeVanDb.MySQLSelectAda("SELECT `sub` FROM  `subcat` where `category`='" + PelbeVanDb.MEs(category.Text) + "' ", "");
                subcat.Items.Clear();
                subcat.Items.Add("All");

                foreach (DataRow row in food.Rows)
                {

                    subcat.Items.Add(row["sub"].ToString());
                }



                subcat.SelectedIndex = 0;


            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        /// <summary>
        /// Empties reorderlevel and refills it with one row per item not marked as service. Stock
        /// is total inventory qty minus total sales qty, so 50 received and 38 sold gives 12.
        /// COALESCE makes an item with no receipts or no sales count as 0 on that side.
        /// </summary>
        public void moveReorderlevel()
        {
            reoredlevelprog.Visibility = Visibility.Visible;
            PelbeVanDb.MySQLWork(@"DELETE FROM `reorderlevel`;
insert into reorderlevel SELECT 
      it.uid, 
      it.Name, 
      COALESCE( i.iQty,0) - COALESCE(s.sQty,0) as stock,it.ReorderLevel
   FROM 
      items it 
         left join ( select itemid, sum( qty ) as SQty
                        from sales_items
                        group by itemid ) s
            on it.uid = s.ItemID 
         left join ( select uid, sum( qty ) as IQty
                        from inventory
                        group by uid ) i
            on it.uid = i.uid 
WHERE it.`porc` != 'service'
   group by 
      it.uid","", "");
            reoredlevelprog.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Sends the rows currently in the grid to the print helper under the REORDER REPORT title.
        /// </summary>
        private void reorderreports_Click(object sender, RoutedEventArgs e)
        {           
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("REORDER REPORT", "REORDER REPORT", reorderreport,null,null,null,null,null,null,null,1,"Report");
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // The font never drops below 2: at 3, one click gives 2 and further clicks do nothing.
            // The plus button has no upper bound.
            if (reorderreport.FontSize > 2)
            {
                reorderreport.FontSize = reorderreport.FontSize - 1;
            }
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            reorderreport.FontSize = reorderreport.FontSize + 1;
        }

        /// <summary>
        /// Applies the same filters as the search button on every keystroke, but reads the stock
        /// stored in reorderlevel. It keeps only rows strictly below the reorder level, so an item
        /// sitting exactly at its level is not listed here.
        /// </summary>
        private void textBox5_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = "";

            string code = cosname_Copy.Text;
            if (!string.IsNullOrEmpty(code))
            {
                filter = filter + " AND (i.uid LIKE '%" + PelbeVanDb.MEs(code) + "%' OR i.Name LIKE '%" + PelbeVanDb.MEs(code) + "%') ";
            }
            if (Department_main.Text != "All")
            {
                filter = filter + " And i.Category ='" + PelbeVanDb.MEs(Department_main.Text) + "' ";
            }
            if (category.Text != "All" && !string.IsNullOrEmpty(category.Text))
            {
                filter = filter + " And i.main ='" + PelbeVanDb.MEs(category.Text) + "' ";
            }
            if (subcat.Text != "All" && !string.IsNullOrEmpty(subcat.Text))
            {
                filter = filter + " And i.sub ='" + PelbeVanDb.MEs(subcat.Text) + "' ";
            }
            if (supp.Text != "All")
            {
                filter = filter + " And i.Supplier ='" + PelbeVanDb.MEs(supp.Text) + "' ";
            }


            moveReorderlevel();

            reorderreport.DataContext = PelbeVanDb.MySQLSelectAda("SELECT r.uid,r.Name,r.stock,r.ReorderLevel FROM `reorderlevel` r left join `items` i on i.UID=r.uid where r.ReorderLevel>stock " + filter, "");
        }


        /// <summary>
        /// Exports the grid's current rows to Excel under the report title.
        /// </summary>
        private void Button_Click_120(object sender, RoutedEventArgs e)
        {
            PelbeVanExcelHelper.toExcel("REORDER REPORT", reorderreport);
        }
    }
}
