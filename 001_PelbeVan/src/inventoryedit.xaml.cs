/*
 * Edits one stored inventory row and, when asked, the matching item record. Invertoryse or
 * loadDatas fills the form. loadDatas then calls loadwithtax, which puts the tax-inclusive selling
 * price into ise_Copy, and then ise_Copy_TextChanged, which derives the discount amount, subtotal
 * and grand total and writes ex-tax prices back into ise and iwhp. Focus-loss and Enter handlers
 * rerun that recalculation. Typing in the item box searches the items table and lists matches. The
 * save button builds one UPDATE string, sends it through PelbeVanDb.MySQLWork and closes.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using MySql.Data.MySqlClient;

namespace PelbeVan
{
    public partial class inventoryedit : Window
    {
        /// <summary>
        /// Turns an item uid into an inventory slno with one lookup and loads that row. A null uid
        /// is searched as empty text.
        /// </summary>
        public void Invertoryse(string uid)
        {
            loadDatas(PelbeVanDb.MySQLString("SELECT slno FROM inventory where uid='" + (MySqlHelper.EscapeString(uid ?? "")) + "';"));
        }

        int upPressesAtTop;

        public inventoryedit()
        {
            InitializeComponent();
            // Filling isup here means the supplier choices are present before loadDatas sets
            // isup.Text.
            loadsupp();
        }

        /// <summary>
        /// Fills the form from the inventory row whose slno is rowSlno. Only the last matching row
        /// stays on screen. Afterwards the tax-inclusive selling price is rebuilt and the derived
        /// fields are recalculated.
        /// </summary>
        public void loadDatas(string rowSlno)
        {
            DataTable dt2 = PelbeVanDb.MySQLSelectAda("select * from `inventory`"+
                " " + " where slno='" + (MySqlHelper.EscapeString(rowSlno ?? "")) + "' ;", "");
            foreach (DataRow dr in dt2.Rows)
            {
                sl.Text = dr["slno"].ToString();
                ino.Text = dr["InvId"].ToString();
                idate.Text = dr["Date"].ToString();
                itemtxt.Text = dr["Itemname"].ToString();
                iwhp_Copy.Text = dr["ItemBuyingPrice"].ToString();
                ise.Text = dr["ItemSellingPrice"].ToString();
                isup.Text = dr["Supplier"].ToString();
                ino_Copy.Text = dr["uid"].ToString();
                Tax.Text = dr["Tax"].ToString();
                itemDiscountT.Text = dr["itemDiscount"].ToString();
                // itemDiscountP is assigned again below from itemDiscount, so this Discount value
                // does not remain on screen.
                itemDiscountP.Text = dr["Discount"].ToString();
                free.Text = dr["free"].ToString();
                qty.Text = dr["Qty"].ToString();
                itemDiscountP.Text = dr["itemDiscount"].ToString();

                // This is a text comparison: only a stored mrp that reads exactly "0" falls back
                // to the item's current MRP, looked up by the row's uid.
                if (dr["mrp"].ToString() == "0")
                {
                    MRP.Text = PelbeVanDb.MySQLString("select `MRP` from items where `uid`='" + (MySqlHelper.EscapeString(dr["uid"].ToString())) + "' ");
                }
                else
                {
                    MRP.Text = dr["mrp"].ToString();
                }

                // Setting itemtxt.Text above fires itemtxt_TextChanged, which shows the suggestion
                // list, so the list is hidden again afterwards.
                itemlist.Visibility = Visibility.Collapsed;
            }
            // Order matters here. loadwithtax builds ise_Copy from the stored ise, and then
            // ise_Copy_TextChanged reads ise_Copy and rewrites ise. With ise 100 and Tax 18,
            // ise_Copy becomes 118 and ise returns to 118 − 118 × 18/118 = 100. If the two calls
            // were swapped, the recalculation would read whatever ise_Copy held before.
            loadwithtax();
            ise_Copy_TextChanged();
        }
        public void loadsupp()
        {
            try
            {
                // Clearing first keeps repeated calls from listing suppliers twice. Each entry
                // shows the name and carries SupplierId as its tooltip. Errors are swallowed,
                // which can leave the list partly filled.
                isup.Items.Clear();
                DataTable dt2 = PelbeVanDb.MySQLSelectAda("SELECT * FROM  `supplier` ;"+
                "", "");
                foreach (DataRow dr in dt2.Rows)
                {
                    ListBoxItem item = new ListBoxItem();
                    item.Content = dr["Supplier"].ToString();
                    item.ToolTip = dr["SupplierId"].ToString();
                    isup.Items.Add(item);
                }
            }
            catch
            {
            }
        }
        private void itemtxt_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Down moves focus into the suggestions with the first one selected. Enter hands off
            // to selectitem.
            if (e.Key == System.Windows.Input.Key.Down)
            {
                itemlist.Focus();
                itemlist.SelectedIndex = 0;
            }
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                selectitem();
            }
        }

        public void selectitem()
        {
            // Forcing index 0 means Enter in the item box always takes the first suggestion. The
            // method only hides the list and leaves itemtxt as typed.
            itemlist.SelectedIndex = 0;
            if (itemlist.SelectedItem != null)
            {
                ListBoxItem val = itemlist.SelectedItem as ListBoxItem;
                itemlist.Visibility = Visibility.Collapsed;
            }
        }
        private void itemtxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            string ss = itemtxt.Text;
            try
            {
                // Empty text hides the list without running a query.
                if (!string.IsNullOrEmpty(itemtxt.Text))
                {
                    itemlist.Visibility = Visibility.Visible;
                    // The escaped text is matched as a name prefix or as an exact uid or code, so
                    // "sug" finds "Sugar" and a full code finds its item.
                    string search = MySqlHelper.EscapeString(itemtxt.Text);
                    DataTable dt2 = PelbeVanDb.MySQLSelectAda("select * from `items` where "+
                    "`Name` like '" + (search) + "%' or uid='" + (search) + "' or `code`='" + (search) + "' ;"+
                    "", "");
                    // The list is rebuilt on every change, with the name as content and the UID as
                    // tooltip.
                    itemlist.Items.Clear();
                    foreach (DataRow dr in dt2.Rows)
                    {
                        ListBoxItem item = new ListBoxItem();
                        item.Content = dr["Name"].ToString();
                        item.ToolTip = dr["UID"].ToString();
                        itemlist.Items.Add(item);
                    }
                }
                else
                {
                    itemlist.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        private void itemlist_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (itemlist.SelectedItem != null)
                {
                    ListBoxItem val = itemlist.SelectedItem as ListBoxItem;
                    // After both assignments itemtxt holds the name. Each assignment reruns the
                    // search, which shows the list again, so the list is collapsed last.
                    itemtxt.Text = val.ToolTip.ToString();
                    itemtxt.Text = val.Content.ToString();
                    itemlist.Visibility = Visibility.Collapsed;
                }
            }
            // Pressing Up on the first entry returns focus to the item box only on the second
            // press. upPressesAtTop counts those presses and resets after the jump.
            if (e.Key == System.Windows.Input.Key.Up && itemlist.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    itemtxt.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        private void itemlist_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (itemlist.SelectedItem != null)
            {
                ListBoxItem val = itemlist.SelectedItem as ListBoxItem;
                // A mouse pick leaves the UID, not the name, in itemtxt. The uid match in the
                // search still finds the item.
                itemtxt.Text = val.ToolTip.ToString();
                itemlist.Visibility = Visibility.Collapsed;
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                // TotalPrice uses iwhp, the ex-tax buying price from the last recalculation, so
                // qty 2 at 100 stores 200, while ItemBuyingPrice is saved from iwhp_Copy as
                // entered. A non-numeric qty or iwhp throws here; the message is shown and nothing
                // is saved.
                double Usp = Convert.ToDouble(qty.Text) * Convert.ToDouble(iwhp.Text);


                // SelectedDate.Value throws when no date is picked, and that lands in the same
                // catch.
                string datee = idate.SelectedDate.Value.ToString("yyyy-MM-dd");
                string query = "UPDATE `inventory` SET " +
                    "`Date`='" + (datee) + "'," +
                    "`Itemname`='" + (MySqlHelper.EscapeString(itemtxt.Text)) + "'," +
                    "`Tax`='" + (MySqlHelper.EscapeString(Tax.Text)) + "'," +
                    "`itemDiscount`='" + (MySqlHelper.EscapeString(itemDiscountP.Text)) + "',"+
                    

                    "`ItemBuyingPrice`='" + (MySqlHelper.EscapeString(iwhp_Copy.Text)) + "'," +
                    "`ItemSellingPrice`='" + (MySqlHelper.EscapeString(ise.Text)) + "'," +
                    "`Supplier`='" + (MySqlHelper.EscapeString(isup.Text)) + "'," +
                    "`Qty`='" + (MySqlHelper.EscapeString(qty.Text)) + "'," +
                    "`TotalPrice`='" + (Usp.ToString()) + "'," +
                    "`InvId`='" + MySqlHelper.EscapeString(ino.Text) + "'," +
                    " `itemDiscount`='" + (MySqlHelper.EscapeString(itemDiscountT.Text)) + "',"+
                    "`Discount`= '" + (MySqlHelper.EscapeString(itemDiscountP.Text)) + "', "+
                    "`free` = '" + (MySqlHelper.EscapeString(free.Text)) + "' " +
                    "WHERE `slno`='" + (MySqlHelper.EscapeString(sl.Text)) + "';";
                // With itemeffect ticked, a second statement is appended to the same string. It
                // updates the items row whose UID equals the inventory row's uid and sets verify
                // to 'Update', and both statements go out in one MySQLWork call.
                if (itemeffect.IsChecked == true)
                {

                    query += "update `items` set `verify` = 'Update',  `Name`='" + (MySqlHelper.EscapeString(itemtxt.Text)) + "'," +
                        "`BuyingPrice`='" + (MySqlHelper.EscapeString(iwhp.Text)) + "' ," +
                        "`SellingPrice`='" + (MySqlHelper.EscapeString(ise.Text)) + "' , `MRP`='" + (MySqlHelper.EscapeString(MRP.Text)) + "' " +
                        " where UID='" + (MySqlHelper.EscapeString(ino_Copy.Text)) + "';";
                }

                PelbeVanDb.MySQLWork(query, "Done", "");

                // This is reached only if MySQLWork returns without throwing; otherwise the window
                // stays open with the error shown.
                Close();


            }
            catch (System.Exception ex)
            {
                MessageBox1.ShowMD(ex.Message,"", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }

        private void ise_Copy_TextChanged()
        {
            try
            {
                // All six fields are parsed before any control changes, so one bad value shows a
                // message and leaves every derived box untouched.
                double whp = Convert.ToDouble(iwhp_Copy.Text);
                double se = Convert.ToDouble(ise_Copy.Text);
                double tax = Convert.ToDouble(Tax.Text);
                double qtyy = Convert.ToDouble(qty.Text);
                double dis = Convert.ToDouble(itemDiscountT.Text);
                double itemDisc = Convert.ToDouble(itemDiscountP.Text);

                // The discount amount is a percent of the unit price: whp 200 with dis 10 gives
                // 20.
                itemDiscountP.Text = ((whp * dis) / 100).ToString();



                subtotoal.Text = Math.Round((whp * qtyy), 2).ToString();
                // The grand total subtracts the computed discount amount shown in itemDiscountP,
                // not the raw percent. For example, 100 × 2 − 100 × 5 / 100 = 195.
                gtotoal.Text = Math.Round((whp * qtyy - (whp * dis) / 100), 2).ToString();


                // Both prices are treated as tax-inclusive and reduced to ex-tax, rounded to four
                // places: 118 at 18% gives 100.
                ise.Text = Math.Round(se -(se * (tax / (100 + tax))), 4).ToString();
                iwhp.Text = Math.Round(whp -(whp * (tax / (100 + tax))), 4).ToString();

            }
            catch (System.Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }
        /// <summary>
        /// Adds tax onto the ex-tax selling price: 100 at 18% gives 118. se is read but never used,
        /// and an unparsable iwhp does not abort the method.
        /// </summary>
        public void loadwithtax()
        {
            try
            {
                // Here whp is the ex-tax selling price read from ise, not a buying price. A
                // non-numeric ise or Tax shows the error and leaves ise_Copy unchanged.
                double whp = Convert.ToDouble(ise.Text);
                double tax = Convert.ToDouble(Tax.Text);
                double se;
                double.TryParse(iwhp.Text, out se);
                double withtax = ((whp * tax / 100) + whp);
                ise_Copy.Text = Math.Round(withtax, 4).ToString();
            }
            catch (System.Exception ex)
            {
                MessageBox1.ShowMD("loadwithtax",ex.Message, ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }

        /// <summary>
        /// Leaving either price box, or pressing Enter in it or in any box wired to aLL_KeyUp,
        /// reruns the full recalculation, which also rewrites ise and iwhp.
        /// </summary>
        private void iwhp_Copy_LostFocus(object sender, RoutedEventArgs e)
        {
            ise_Copy_TextChanged();
        }
        private void ise_Copy_LostFocus(object sender, RoutedEventArgs e)
        {
            ise_Copy_TextChanged();
        }
        private void iwhp_Copy_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ise_Copy_TextChanged();
            }
        }
        private void ise_Copy_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ise_Copy_TextChanged();
            }
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void aLL_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ise_Copy_TextChanged();
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Closes without writing anything to the database.
            this.Close();
        }
    }
}
