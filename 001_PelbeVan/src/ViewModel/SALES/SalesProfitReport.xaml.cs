/*
 * Builds a sales margin report from the sales_items table for a chosen date range, leaving out
 * rows whose BillStatus is 'Disable'. The user groups it by invoice, day, customer, department or
 * item. Button_Click_112 picks an aggregate MySQL query for the chosen grouping, binds its rows to
 * the grid, and then runs the same query again as a derived table to fill the total boxes. For
 * Item Group, three cascading checkbox dropdowns narrow the items: category, then main, then sub,
 * filled from the category, maincat and subcat tables. Closing one of these dropdowns with a
 * partial selection loads the next level and shows it through flags on searchModel. The grid and
 * totals then feed printing, Excel export, and a double-click that opens an invoice preview.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    ///     Interaction logic for SalesProfitReport.xaml
    /// </summary>
    public partial class SalesProfitReport : UserControl
    {
        /// <summary>
        /// Serves as the XAML DataContext and holds the checked-label lists and All flags that the
        /// search builds. Its AllmainCatVis and AllsubCatVis flags decide whether the main and sub
        /// dropdowns are shown, and also whether Button_Click_112 reads them at all.
        /// </summary>
        SalesMarginSearchModel searchModel = new SalesMarginSearchModel();
        /// <summary>
        /// Both date pickers start at today, so a search run straight away covers the current day.
        /// groupitemcheck then brings the filter dropdowns in line with the grouping that is first
        /// selected.
        /// </summary>
        public SalesProfitReport()
        {
            InitializeComponent();

            daSales_Copy1.SelectedDate = DateTime.Now;
            daSales1_Copy1.SelectedDate = DateTime.Now;
            DataContext = searchModel;
            groupitemcheck();
        }
        /// <summary>
        /// Picks one query shape by comparing profitGroup.Text exactly against five labels. Every
        /// shape rounds money to the currency's decimal places and percentages to 2. A line's
        /// selling value is Total minus Disc percent of Total, and its cost is
        /// Wholesale*Qty*Bundle. Example: Total 200 and Disc 10 give 200-(2*10)=180; Wholesale 5,
        /// Qty 4 and Bundle 3 give cost 60. Profit is then 120, Net Profit % is 120/60*100=200, and
        /// Gross is 120/180*100=66.67.
        /// </summary>
        private void Button_Click_112(object sender, RoutedEventArgs e)
        {
            string query = "";
            if (profitGroup.Text == "Invoice Group")
            {
                 // Gives one row per invoice number and type. The Invoice No column is built as
                 // type + "# " + number, and the double-click handler splits that text back into
                 // its two parts, so the two formats must stay the same.
                 query = "SELECT DATE_FORMAT(s.`date`, '%d/%m/%Y') AS Date, CONCAT(`invoicetype`, '# ', `InvoiceNo`) AS 'Invoice No',"
            + $" SUM(s.Qty) AS 'Quantity', ROUND(SUM(Wholesale * s.Qty * s.`Bundle`), {PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'BuyingCost',"
            + $" ROUND(SUM(Total - ((Total / 100) * Disc)), {PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'SellingTotal',"
            + $" ROUND((SUM(Total - ((Total / 100) * Disc))) - SUM(Wholesale * s.Qty * s.`Bundle`), {PelbevanPref._CurrencyList.CurrencyDecimal}) AS 'Profit',"
            + " ROUND(((SUM(Total - ((Total / 100) * Disc))) - SUM(Wholesale * s.Qty * s.`Bundle`)) / SUM(Wholesale * s.Qty * s.`Bundle`) * 100, 2) AS 'Net Profit %', ROUND(((SUM(Total - ((Total / 100) * Disc))) - SUM(Wholesale * s.Qty * s.`Bundle`)) / (SUM(Total - ((Total / 100) * Disc))) * 100, 2) AS 'Gross Proft %' FROM `sales_items` s where `date` between '" + daSales_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and  '" + daSales1_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' AND `BillStatus`!='Disable' group by `InvoiceNo`,`invoicetype` ORDER BY s.`date` ASC";
            }
            else if (profitGroup.Text == "Day Group")
            {
                // Gives one row per sale date, with no quantity column.
                query = "SELECT DATE_FORMAT(s.`date`,'%d/%m/%Y') as Date,"
                + $" ROUND(sum(Wholesale*s.Qty * s.`Bundle`),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'BuyingCost',"
                + $" ROUND(sum(Total-((Total/100)*Disc)),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'SellingTotal',"
                + $" ROUND((sum(Total-((Total/100)*Disc))) - sum(Wholesale*s.Qty * s.`Bundle`) ,{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Profit',"
                + " ROUND(((SUM(Total - ((Total / 100) * Disc))) - SUM(Wholesale * s.Qty * s.`Bundle`)) / SUM(Wholesale * s.Qty * s.`Bundle`) * 100, 2) AS 'Net Profit %', ROUND(((SUM(Total - ((Total / 100) * Disc))) - SUM(Wholesale * s.Qty * s.`Bundle`)) / (SUM(Total - ((Total / 100) * Disc))) * 100, 2) AS 'Gross Proft %' FROM `sales_items` s  where `date` between '" + daSales_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and  '" + daSales1_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' AND `BillStatus`!='Disable'  group by `date` ORDER BY s.`date` ASC";
            }
            else if (profitGroup.Text == "Customer Group")
            {
                // Groups by customer id and shows the stored customer name. Lines with an empty
                // Cosid are left out, so sales with no customer do not appear in this grouping.
                query = "SELECT s.`CosName` AS 'Customer',  sum(s.Qty) as 'Quantity',"
                + $" ROUND(sum(s.Wholesale*s.Qty * s.`Bundle`),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'BuyingCost',"
                + $" ROUND(sum(s.Total-((s.Total/100)*s.Disc)),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'SellingTotal',"
                + $" ROUND((sum(s.Total-((s.Total/100)*s.Disc))) - sum(s.Wholesale*s.Qty * s.`Bundle`) ,{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Profit',"
                + " ROUND(((SUM(s.Total - ((s.Total / 100) * s.Disc))) - SUM(s.Wholesale * s.Qty * s.`Bundle`)) / SUM(s.Wholesale * s.Qty * s.`Bundle`) * 100, 2) AS 'Net Profit %',  ROUND(((SUM(s.Total - ((s.Total / 100) * s.Disc))) - SUM(s.Wholesale * s.Qty * s.`Bundle`)) / (SUM(s.Total - ((s.Total / 100) * s.Disc))) * 100, 2) AS 'Gross Proft %' FROM `sales_items` s where `date` between '" + daSales_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and  '" + daSales1_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' AND `BillStatus`!='Disable' and s.Cosid !='' group by s.Cosid";
            }
            else if (profitGroup.Text == "Department Group")
            {
                // Gets the department from items through a left join on ItemID=UID. A sales line
                // with no matching item has a NULL Category, and comparing NULL with != '' is not
                // true in SQL, so those lines drop out together with the empty categories.
                query = "SELECT i.Category as 'Category', sum(s.Qty) as 'Quantity',"
                + $" ROUND(sum(s.Wholesale*s.Qty * s.`Bundle`),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'BuyingCost',"
                + $" ROUND(sum(s.Total-((s.Total/100)*s.Disc)),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'SellingTotal',"
                + $" ROUND((sum(s.Total-((s.Total/100)*s.Disc))) - sum(s.Wholesale*s.Qty * s.`Bundle`) ,{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Profit',"
                + " ROUND(((SUM(s.Total - ((s.Total / 100) * s.Disc))) - SUM(s.Wholesale * s.Qty * s.`Bundle`)) / SUM(s.Wholesale * s.Qty * s.`Bundle`) * 100, 2) AS 'Net Profit %', ROUND(((SUM(s.Total - ((s.Total / 100) * s.Disc))) - SUM(s.Wholesale * s.Qty * s.`Bundle`)) / (SUM(s.Total - ((s.Total / 100) * s.Disc))) * 100, 2) AS 'Gross Proft %' FROM `sales_items` s left join `items` i on s.ItemID=i.UID where `date` between '" + daSales_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and  '" + daSales1_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' AND `BillStatus`!='Disable' and `Category`!='' group by i.Category";
            }
            else if (profitGroup.Text == "Item Group")
            {

                // Clears the lists and All flags on every search, so selections from an earlier
                // click do not build up.
                searchModel.CheckedCat.Clear();
                searchModel.CheckedMainCat.Clear();
                searchModel.CheckedSubCat.Clear();
                searchModel.AllCat = false;
                searchModel.AllmainCat = false;
                searchModel.AllSubCat = false;
                // If the "All" entry (compared case-insensitively) is checked, AllCat is set and
                // the scan stops, because no IN filter is needed. Otherwise each checked label is
                // added as a quoted MySQL literal with backslashes and single quotes doubled. For
                // example, O'Neil becomes 'O''Neil'.
                foreach (var item in salescat_Copy.Items)//cat
                {
                    if (item.GetType() == typeof(CheckBox))
                    {
                        if ((item as CheckBox).Content.ToString().ToLower() == "all")
                        {
                            if ((item as CheckBox).IsChecked == true)
                                {
                                    searchModel.AllCat = true;
                                    break;//exit loop for all cat
                                }
                        }
                        if ((item as CheckBox).IsChecked == true)
                        {
                            searchModel.CheckedCat.Add("'" + (item as CheckBox).Content.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'");
                        }
                    }
                }
                //maincat
                if (searchModel.AllmainCatVis)
                foreach (var item in salesmaincat.Items)
                {
                    // This loop runs only when AllmainCatVis is true, which is set only after a
                    // partial category selection has loaded the main list. Otherwise
                    // CheckedMainCat stays empty and adds no filter. The All and quoting rules are
                    // the same as in the category loop.
                    if (item.GetType() == typeof(CheckBox))
                    {
                        if ((item as CheckBox).Content.ToString().ToLower() == "all")
                        {
                            if ((item as CheckBox).IsChecked == true)
                            {
                                searchModel.AllmainCat = true;
                                break;//exit loop for all main cat
                            }
                        }
                        if ((item as CheckBox).IsChecked == true)
                        {
                            searchModel.CheckedMainCat.Add("'" + (item as CheckBox).Content.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'");
                        }
                    }
                }
                //subcat
                if (searchModel.AllsubCatVis)
                foreach (var item in salesubcat.Items)
                {
                    // Reads the sub-category list only when AllsubCatVis is true, using the same
                    // All and quoting rules as the other two levels.
                    if (item.GetType() == typeof(CheckBox))
                    {
                        if ((item as CheckBox).Content.ToString().ToLower() == "all")
                        {
                            if ((item as CheckBox).IsChecked == true)
                            {
                                searchModel.AllSubCat = true;
                                break;//exit loop for all sub cat
                            }
                        }
                        if ((item as CheckBox).IsChecked == true)
                        {
                            searchModel.CheckedSubCat.Add("'" + (item as CheckBox).Content.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'");
                        }
                    }
                }

                //initial value is empty string
                string condition = "";

                // A level adds "and i.`Category`/`main`/`sub` IN (...)" only when its All flag is
                // false and at least one label was collected. For example, Drinks and Snacks
                // checked give "and i.`Category` IN ('Drinks','Snacks')". The levels are joined
                // with AND, so each deeper level narrows the one above it. A level with nothing
                // collected adds no clause.
                if (searchModel.AllCat == false)
                {
                    if (searchModel.CheckedCat.Count > 0)
                    {
                        string catcheck = string.Join(",", searchModel.CheckedCat);
                        condition = condition + " and i.`Category` IN (" + catcheck + ") ";
                    }

                }
                if (searchModel.AllmainCat == false)
                {
                    if (searchModel.CheckedMainCat.Count > 0)
                    {
                        string catcheck = string.Join(",", searchModel.CheckedMainCat);

                        condition = condition + " and i.`main` IN (" + catcheck + ") ";
                    }

                }
                if (searchModel.AllSubCat == false)
                {
                    if (searchModel.CheckedSubCat.Count > 0)
                    {
                        string catcheck = string.Join(",", searchModel.CheckedSubCat);

                        condition = condition + " and i.`sub` IN (" + catcheck + ") ";
                    }

                }

                // Joins items so that the Category, main and sub columns used by the condition are
                // available, then gives one row per ItemId with that item's id and name.
                query = "SELECT s.ItemID AS 'Item ID', s.Item AS 'Item Name',"
                + $" SUM(s.Qty) AS 'Quantity', ROUND(sum(s.Wholesale*s.Qty * s.`Bundle`),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'BuyingCost',"
                + $" ROUND(sum(s.Total-((s.Total/100)*s.Disc)),{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'SellingTotal',"
                + $" ROUND((sum(s.Total-((s.Total/100)*s.Disc))) - sum(s.Wholesale*s.Qty * s.`Bundle`) ,{PelbevanPref._CurrencyList.CurrencyDecimal}) as 'Profit',"
                + " ROUND(((SUM(s.Total - ((s.Total / 100) * s.Disc))) - SUM(s.Wholesale * s.Qty * s.`Bundle`)) / SUM(s.Wholesale * s.Qty * s.`Bundle`) * 100, 2) AS 'Net Profit %', ROUND(((SUM(s.Total - ((s.Total / 100) * s.Disc))) - SUM(s.Wholesale * s.Qty * s.`Bundle`)) / (SUM(s.Total - ((s.Total / 100) * s.Disc))) * 100, 2) AS 'Gross Proft %' FROM `sales_items` s left join `items` i on s.ItemID=i.UID where `date` between '" + daSales_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and  '" + daSales1_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "' AND `BillStatus`!='Disable' " + condition + " group by `ItemId`";
            }
            // The grid is bound to the query's result. Each total below wraps the same query as
            // derived table x and sums its columns, so the totals are built from the already
            // rounded per-group values. COALESCE turns an empty result into 0.
            invoicereport_Copy1.DataContext = PelbeVanDb.MySQLSelectAda(query, "");
            taxttl1.Text = PelbeVanDb.MySQLString($"select ROUND(COALESCE(sum(`Profit`),0),{PelbevanPref._CurrencyList.CurrencyDecimal}) from (" + query + ")x");
            totalBuy.Text = PelbeVanDb.MySQLString($"select ROUND(COALESCE(sum(`BuyingCost`),0),{PelbevanPref._CurrencyList.CurrencyDecimal}) from (" + query + ")x");
            totalSell.Text = PelbeVanDb.MySQLString($"select ROUND(COALESCE(sum(`SellingTotal`),0),{PelbevanPref._CurrencyList.CurrencyDecimal}) from (" + query + ")x");
            // The overall percentages are worked out again from the summed columns, not averaged
            // from the per-row percentages. Example: groups with (cost 60, sell 180) and (cost 40,
            // sell 50) give sums of 100 and 230. Net is then 130/100*100=130 and gross is
            // 130/230*100=56.52.
            totProfit.Text = PelbeVanDb.MySQLString("select ROUND(COALESCE(sum(SellingTotal-BuyingCost)/sum(BuyingCost)*100,0),2) from (" + query + ")x");
            totGrossProfit.Text = PelbeVanDb.MySQLString("select ROUND(COALESCE(sum(SellingTotal-BuyingCost)/sum(SellingTotal)*100,0),2) from (" + query + ")x");
        }

        /// <summary>
        /// Prints the grid together with the gridTotalProfit panel. The subtitle is the date range,
        /// read from the pickers as they are at the time of the click.
        /// </summary>
        private void profitreport_Click(object sender, RoutedEventArgs e)
        {
            string custom = "Sales Margin report From " + daSales_Copy1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + daSales1_Copy1.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SALES MARGIN REPORT", custom, invoicereport_Copy1, null, null, null, gridTotalProfit, null, null, null, 1, "Report", null, null, null, null);
        }

        /// <summary>
        /// Puts the total boxes into key/value ExelTotal entries and serializes the list to
        /// indented JSON in the order added. That JSON is passed to toExcel1 along with the grid
        /// and a title built from the date range. The values are the texts shown after the last
        /// search.
        /// </summary>
        private void Button_Click_149(object sender, RoutedEventArgs e)
        {
            List<ExelTotal> totals = new List<ExelTotal>();
            ExelTotal buyingTotal = new ExelTotal();
            buyingTotal.key = "Total Buying Price";
            buyingTotal.value = totalBuy.Text;
            ExelTotal sellingTotal = new ExelTotal();
            sellingTotal.key = "Total Selling Price";
            sellingTotal.value = totalSell.Text;
            ExelTotal profitTotal = new ExelTotal();
            profitTotal.key = "Total Profit (Amount)";
            profitTotal.value = taxttl1.Text;
            ExelTotal profitPercentTotal = new ExelTotal();
            profitPercentTotal.key = "Total Profit (%)";
            profitPercentTotal.value = totProfit.Text;
            totals.Add(buyingTotal);
            totals.Add(sellingTotal);
            totals.Add(profitTotal);

            string tot = JsonConvert.SerializeObject(totals, Newtonsoft.Json.Formatting.Indented);
            PelbeVanExcelHelper.toExcel1("Sales Margin report From " + daSales_Copy1.SelectedDate.Value.ToString("dd/MM/yyyy") + " to " + daSales1_Copy1.SelectedDate.Value.ToString("dd/MM/yyyy"), invoicereport_Copy1, tot);
        }

        /// <summary>
        /// Shrinks the grid font by one point, but only while the size is above 2.
        /// </summary>
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            if (invoicereport_Copy1.FontSize > 2)
            {
                invoicereport_Copy1.FontSize = invoicereport_Copy1.FontSize - 1;
            }
        }

        /// <summary>
        /// Grows the grid font by one point, with no upper limit.
        /// </summary>
        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            invoicereport_Copy1.FontSize = invoicereport_Copy1.FontSize + 1;
        }

        /// <summary>
        /// Only works in Invoice Group, because only that layout has the "Invoice No" column.
        /// "type# number" is split on "# ", and the preview is called with the number first and the
        /// type second. If the split gives anything other than exactly two parts, the double-click
        /// is ignored.
        /// </summary>
        private void invoicereport_Copy1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (profitGroup.Text != "Invoice Group")
                return;
            if (invoicereport_Copy1.SelectedItem != null)
            {
                string[] sf = ((DataRowView)invoicereport_Copy1.SelectedItem).Row["Invoice No"].ToString().Split("# ");
                if (sf.Length == 2)
                {
                    PelbeVanHelper2.GetService().OpenInvPreview(sf[1], sf[0], "sales_items", true, true, true);
                }
            }
        }
        /// <summary>
        /// Applies the filter visibility again whenever a grouping is picked.
        /// </summary>
        private void GroupBy_DropDownClosed(object sender, EventArgs e)
        {
            groupitemcheck();
        }
        /// <summary>
        /// Item Group shows the department filter and reloads the categories, but keeps the main
        /// and sub levels hidden until a partial category selection is made. Every other grouping
        /// hides all three, so the item filters are not read.
        /// </summary>
        void groupitemcheck()
        {
            if (profitGroup.Text == "Item Group")
            {
                searchModel.DeptVis = true;
                searchModel.AllmainCatVis = false;
                searchModel.AllsubCatVis = false;
                LoadCat();
            }
            else
            {
                searchModel.DeptVis = false;
                searchModel.AllmainCatVis = false;
                searchModel.AllsubCatVis = false;
            }
        }
        /// <summary>
        /// async void: the list is cleared and rebuilt only after the category query returns. A
        /// green "All" checkbox always goes first, at index 0, which the Unchecked handlers rely
        /// on. It is followed by one checked box per category row, so the default state means
        /// everything is selected. Each item's Unchecked handler keeps the All box consistent with
        /// the rest.
        /// </summary>
        public async void LoadCat()
        {

            DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM  `category`", true);
            salescat_Copy.Items.Clear();

            CheckBox cb = new CheckBox();
            cb.Content = "All";
            cb.IsChecked = true;
            cb.Click += CheckBoxAll_Click;
            cb.Foreground = Brushes.Green;
            salescat_Copy.Items.Add(cb);
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow r in dt.Rows)
                {
                    CheckBox c = new CheckBox();
                    c.Content = r["Category"].ToString();
                    c.IsChecked = true;
                    c.Unchecked += CheckBox_Unchecked;
                    salescat_Copy.Items.Add(c);
                }
            }
            salescat_Copy.SelectedIndex = 0;
            searchModel.AllmainCatVis = false;
        }
        /// <summary>
        /// WPF raises Click after the toggle, so the sender's IsChecked is already the new state.
        /// Checking All checks every unchecked box, and unchecking All unchecks every checked box.
        /// Each uncheck raises CheckBox_Unchecked, which only sets All to false again.
        /// </summary>
        private void CheckBoxAll_Click(object sender, RoutedEventArgs e)
        {
            var check = false;
            var uncheck = false;
            if ((sender as CheckBox).IsChecked == true)
            {
                check = false;
                uncheck = true;
            }
            else
            {
                check = true;
                uncheck = false;
            }

            foreach (var item in salescat_Copy.Items)//cat
            {
                if (item.GetType() == typeof(CheckBox))
                {
                    if ((item as CheckBox).IsChecked == check)
                    {
                        (item as CheckBox).IsChecked = uncheck;
                    }

                }
            }

        }
        /// <summary>
        /// Clears the All box at index 0 whenever any single category is unchecked, so All stays
        /// checked only while every box is checked. Setting IsChecked in code does not raise Click,
        /// so this does not trigger CheckBoxAll_Click.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            ((salescat_Copy.Items[0] as CheckBox)).IsChecked = false;
        }

        /// <summary>
        /// Hides the deeper levels first, so a full or empty category selection leaves them hidden
        /// and unused by the search. The count includes the All box, so vals.Count matches
        /// Items.Count only when everything is checked. Example: with 3 categories and only Drinks
        /// checked, vals is [Drinks], and 1 is less than 4, so the main level is shown and loaded
        /// for "Drinks".
        /// </summary>
        private void salescat_Copy_DropDownClosed(object sender, EventArgs e)
        {
            List<string> vals = new List<string>();
            searchModel.AllmainCatVis = false;
            searchModel.AllsubCatVis = false;
            foreach (var item in salescat_Copy.Items)
            {
                if (item.GetType() == typeof(CheckBox))
                {
                    if ((item as CheckBox).IsChecked == true)
                    {
                        vals.Add((item as CheckBox).Content.ToString());

                    }
                }
            }
            if (vals.Count == 0)
            {
                salescat_Copy.Text = "None";
            }
            else if (vals.Count == salescat_Copy.Items.Count)
            {
                salescat_Copy.Text = "All";
            }
            else
            {
                string catcheck = string.Join(",", vals);
                salescat_Copy.SelectedValue = catcheck;
                searchModel.AllmainCatVis = true;
                LoadMainCat(catcheck);
            }
        }
        /// <summary>
        /// async void: splits the comma-joined names back apart and, for each name in order, awaits
        /// a maincat query where main equals the quoted name. Each returned row adds a checked box
        /// labelled from its Category column, after a green All box at index 0. Setting
        /// SelectedIndex and hiding the sub level happen on every pass, so the sub level stays
        /// hidden until the main dropdown is closed with a partial selection.
        /// </summary>
        public async void LoadMainCat(string catchecklist)
        {
            string[] cats = catchecklist.Split(',');
            salesmaincat.Items.Clear();
            CheckBox cb = new CheckBox();
            cb.Content = "All";
            cb.IsChecked = true;
            cb.Click += CheckBoxAllMain_Click;
            cb.Foreground = Brushes.Green;
            salesmaincat.Items.Add(cb);
            foreach (var cat in cats)
            {
                DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM  `maincat` where `main` = '" + cat.Replace("\\", "\\\\").Replace("'", "''") + "'", true);
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        CheckBox c = new CheckBox();
                        c.Content = r["Category"].ToString();
                        c.IsChecked = true;
                        c.Unchecked += CheckBox_Unchecked_main;
                        salesmaincat.Items.Add(c);
                    }
                }
                salesmaincat.SelectedIndex = 0;
                searchModel.AllsubCatVis = false;
            }
        }
        /// <summary>
        /// Works the same way as CheckBoxAll_Click, but on the main-category list.
        /// </summary>
        private void CheckBoxAllMain_Click(object sender, RoutedEventArgs e)
        {
            var check = false;
            var uncheck = false;
            if ((sender as CheckBox).IsChecked == true)
            {
                check = false;
                uncheck = true;
            }
            else
            {
                check = true;
                uncheck = false;
            }

            foreach (var item in salesmaincat.Items)
            {
                if (item.GetType() == typeof(CheckBox))
                {
                    if ((item as CheckBox).IsChecked == check)
                    {
                        (item as CheckBox).IsChecked = uncheck;
                    }

                }
            }

        }
        /// <summary>
        /// Works the same way as CheckBoxAll_Click, but on the sub-category list.
        /// </summary>
        private void CheckBoxAllSub_Click(object sender, RoutedEventArgs e)
        {
            var check = false;
            var uncheck = false;
            if ((sender as CheckBox).IsChecked == true)
            {
                check = false;
                uncheck = true;
            }
            else
            {
                check = true;
                uncheck = false;
            }

            foreach (var item in salesubcat.Items)
            {
                if (item.GetType() == typeof(CheckBox))
                {
                    if ((item as CheckBox).IsChecked == check)
                    {
                        (item as CheckBox).IsChecked = uncheck;
                    }

                }
            }

        }
        /// <summary>
        /// Clears the main list's All box at index 0 whenever any main-category box is unchecked.
        /// </summary>
        private void CheckBox_Unchecked_main(object sender, RoutedEventArgs e)
        {
            ((salesmaincat.Items[0] as CheckBox)).IsChecked = false;
        }
        /// <summary>
        /// Clears the sub list's All box at index 0 whenever any sub-category box is unchecked.
        /// </summary>
        private void CheckBox_Unchecked_sub(object sender, RoutedEventArgs e)
        {
            ((salesubcat.Items[0] as CheckBox)).IsChecked = false;
        }

        /// <summary>
        /// Works the same way as the category dropdown's close handler, one level down. A partial
        /// main selection shows the sub level and loads it for the checked names. All or None
        /// leaves the sub level hidden.
        /// </summary>
        private void sales_Maincat_DropDownClosed(object sender, EventArgs e)
        {
            List<string> vals = new List<string>();
            searchModel.AllsubCatVis = false;
            foreach (var item in salesmaincat.Items)
            {
                if (item.GetType() == typeof(CheckBox))
                {
                    if ((item as CheckBox).IsChecked == true)
                    {
                        vals.Add((item as CheckBox).Content.ToString());

                    }
                }
            }
            if (vals.Count == 0)
            {
                salesmaincat.Text = "None";
            }
            else if (vals.Count == salesmaincat.Items.Count)
            {
                salesmaincat.Text = "All";
            }
            else
            {
                string catcheck = string.Join(",", vals);
                salesmaincat.SelectedValue = catcheck;
                searchModel.AllsubCatVis = true;
                LoadSubCat(catcheck);
            }
        }
        
        /// <summary>
        /// async void: works the same way as LoadMainCat, but queries subcat where category equals
        /// each quoted name, and labels each box from the sub column. The All box at index 0 uses
        /// CheckBoxAllSub_Click.
        /// </summary>
        public async void LoadSubCat(string catchecklist)
        {
            string[] cats = catchecklist.Split(',');
            salesubcat.Items.Clear();
            CheckBox cb = new CheckBox();
            cb.Content = "All";
            cb.IsChecked = true;
            cb.Click += CheckBoxAllSub_Click;
            cb.Foreground = Brushes.Green;
            salesubcat.Items.Add(cb);
            foreach (var cat in cats)
            {
                DataTable dt = await PelbeVanDb.MySQLSelectAda("SELECT * FROM  `subcat` where `category` = '" + cat.Replace("\\", "\\\\").Replace("'", "''") + "'", true);
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        CheckBox c = new CheckBox();
                        c.Content = r["sub"].ToString();
                        c.IsChecked = true;
                        c.Unchecked += CheckBox_Unchecked_sub;
                        salesubcat.Items.Add(c);
                    }
                }
                salesubcat.SelectedIndex = 0;
            }
        }
        private void NextTab(object sender, KeyEventArgs e)
        {

        }
    }
}
