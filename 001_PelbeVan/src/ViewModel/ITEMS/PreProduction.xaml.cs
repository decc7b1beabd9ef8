/*
 * Lets a user pick a sale item as a product, build its ingredient list in the `production` table,
 * and keep the product's BuyingPrice equal to the summed ingredient cost. Typing in the product
 * search box refreshes the product grid, and clicking a row sets prd_id and nameorid and loads the
 * ingredient grid through showingredlist. Typing in the ingredient box fills a suggestion list;
 * choosing a suggestion puts its UID in txt_ingrdients and its name in Txt_slctingredients. The
 * add, update and delete handlers change `production` rows, then recompute the total, write it
 * back with LoadBCostItem and refresh the grids. The text boxes prd_id, id and txt_ingrdients
 * carry state between these handlers.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MySql.Data.MySqlClient;

using PelbeVan.cs;

using ZendeRix.cs;
using ZendeRix.Constants;

using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.ViewModel.ITEMS
{
    public partial class PreProduction : UserControl
    {
        public PreProduction()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Escapes a value for use inside the single-quoted SQL literals built below; null becomes
        /// an empty string so the string building never meets null.
        /// </summary>
        private static string Esc(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// Adds one ingredient to the current product. It needs a product name in nameorid and
        /// non-empty ingredient text, ingredient UID and quantity. The UID comes from
        /// txt_ingrdients, which is set only when a suggestion is chosen, not from the typed name.
        /// </summary>
        private void Button_Click_65(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(nameorid.Text))
                {
                    if (!string.IsNullOrEmpty(Txt_slctingredients.Text) && !string.IsNullOrEmpty(txt_ingrdients.Text) && !string.IsNullOrEmpty(Txt_qtyingred.Text))
                    {
                        var incid = txt_ingrdients.Text.ToString();
                        // One call sends two statements: it flags the product's porc as
                        // 'production' and inserts the ingredient row, with '' for the id column.
                        // The reloads below run only when the call reports success.
                        if (PelbeVanDb.MySQLWork($"UPDATE `items` SET `porc` = 'production' WHERE `UID` = '{Esc(prd_id.Text)}'; INSERT INTO `production` (`id`, `prd_id`, `ingredient_id`, `ingredient_qty`) VALUES('', '{Esc(prd_id.Text)}', '{Esc(incid)}', '{Esc(Txt_qtyingred.Text)}'); ", "", ""))
                        {
                            MessageBox1.ShowS($"Added", "", 2);
                            showingredlist(prd_id.Text);
                            searchprd();
                        }

                    }
                    else
                    {
                        MessageBox1.ShowMD("Please Fill Ingredient Details", "", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
                else
                {
                    if (nameorid.Text == "")
                    {
                        MessageBox1.ShowMD("Please Select Product Name", "", MessageBoxButton.OK, MessageBoxImage.None);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the database call or the message helpers are shown, and the
                // handler ends.
                MessageBox1.ShowE(ex.Message, "", 2);
                return;
            }
        }

        /// <summary>
        /// Loads the ingredient rows of product pid, joined to items for each name and buying
        /// price. Cost per row is BuyingPrice times quantity, rounded to two places. For example, a
        /// price of 12.5 and a quantity of 3 give 37.50.
        /// </summary>
        public void showingredlist(string pid)
        {
            var sSql = "SELECT id,ingredient_id 'MaterialID',i.`Name` as 'Material', ingredient_qty as 'MaterialQty',round(BuyingPrice * ingredient_qty, 2) as 'Cost' " +
                "FROM production p right outer join items i on p.ingredient_id = i.UID where prd_id = '" + Esc(pid) + "'";
            // The same SELECT is then wrapped as derived table x, so the total sums exactly the
            // rows shown in the grid.
            grd_ingrdlist.DataContext = PelbeVanDb.MySQLSelectAda(sSql);

            //Total Cost of each Product
            Txt_TotalCostPrd.Text = PelbeVanDb.MySQLString("select sum(Cost) from (" + sSql + ")x;");
            // This must run after the total is set, because it reads Txt_TotalCostPrd and stores
            // it as the product's BuyingPrice.
            LoadBCostItem();

            // Clearing txt_ingrdients here means Button_Click_65 refuses another add until a new
            // suggestion is chosen.
            txt_ingrdients.Text = "";
            ingrd_name.Text = "";
            Txt_qtyingred.Text = "";
            Txt_slctingredients.Text = "";
            incid.Text = "";
        }

        /// <summary>
        /// An empty search text matches every sale item with a non-null name, because LIKE '%%'
        /// matches any such name, so the product grid starts full.
        /// </summary>
        private void Grid_Loaded_8(object sender, RoutedEventArgs e)
        {
            Txt_productionid.Focus();
            Cmb_ingred();
            searchprd();
        }

        private void Txt_slctingredients_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            Cmb_ingred();
        }

        /// <summary>
        /// Stores the displayed total as the BuyingPrice of the product in prd_id. Ingredient cost
        /// is computed from items.BuyingPrice, so a product used as another product's ingredient
        /// feeds this value into that product's next recalculation.
        /// </summary>
        public void LoadBCostItem()
        {
            PelbeVanDb.MySQLWork("UPDATE items SET `BuyingPrice`='" + Esc(Txt_TotalCostPrd.Text) + "' where `UID`='" + Esc(prd_id.Text) + "' ", "", "");
        }

        /// <summary>
        /// Lists sale items whose name contains the search text or whose UID or code equals it.
        /// DataContext is cleared first so the grid drops the old table before the new one is
        /// bound. The interpolated {1} yields the literal 1.
        /// </summary>
        public void searchprd()
        {
            itemgrid_prd.DataContext = null;
            itemgrid_prd.DataContext = PelbeVanDb.MySQLSelectAda($"select UID,Name,`BuyingPrice` AS 'Estimated Cost',SellingPrice from items where (Name like '%{Esc(Txt_productionid.Text)}%' or uid='{Esc(Txt_productionid.Text)}' or code='{Esc(Txt_productionid.Text)}') AND isSale = {1} ");
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// On Enter, copies the chosen suggestion into the fields: its name goes to incid and
        /// Txt_slctingredients, and its UID (Tag) goes to txt_ingrdients.
        /// </summary>
        private void listPreProductionItems_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (listPreProductItems.SelectedItem != null)
                {
                    var p = listPreProductItems.SelectedItem as ListBoxItem;
                    incid.Text = p.Content.ToString();
                    txt_ingrdients.Text = p.Tag.ToString();
                    Txt_slctingredients.Text = p.Content.ToString();
                    // Setting Txt_slctingredients fires TextChanged, and Cmb_ingred can reopen the
                    // list. Collapsing it after that assignment keeps it hidden.
                    listPreProductItems.Visibility = Visibility.Collapsed;
                    Txt_qtyingred.Focus();
                }
            }
        }

        /// <summary>
        /// This is the mouse version of the Enter handling above, with the same field copies and
        /// the same ordering reason for collapsing the list last.
        /// </summary>
        private void listPreProductItems_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (listPreProductItems.SelectedItem != null)
            {
                var p = listPreProductItems.SelectedItem as ListBoxItem;
                incid.Text = p.Content.ToString();
                txt_ingrdients.Text = p.Tag.ToString();
                Txt_slctingredients.Text = p.Content.ToString();
                listPreProductItems.Visibility = Visibility.Collapsed;
                Txt_qtyingred.Focus();
            }
        }

        /// <summary>
        /// Writes the new ingredient UID and quantity to the production row whose key
        /// Btn_EditPreProd_Click put in `id`. The total, stored cost and grids are recomputed after
        /// that call whatever its result.
        /// </summary>
        private void Up_ButtonIngredient_Click(object sender, RoutedEventArgs e)
        {
            var incid = txt_ingrdients.Text.ToString();
            if (PelbeVanDb.MySQLWork("UPDATE `production` SET `ingredient_id`= '" + Esc(incid) + "'" +
                                                    ",`ingredient_qty` = '" + Esc(Txt_qtyingred.Text) + "' " +
                                                     " WHERE `id` = '" + Esc(id.Text) + "' ", "", ""))
            {
                searchprd();
            }

            // The displayed total and the grid are refreshed here. BuyingPrice is then written by
            // LoadBCostItem before the product grid is refreshed.
            var sSql = "SELECT id,ingredient_id 'MaterialID',i.`Name` as 'Material', ingredient_qty as 'MaterialQty',round(BuyingPrice * ingredient_qty, 2) as 'Cost' " +
                "FROM production p left outer join items i on p.ingredient_id = i.UID where prd_id = '" + Esc(prd_id.Text) + "'";
            Txt_TotalCostPrd.Text = PelbeVanDb.MySQLString("select sum(Cost) from (" + sSql + ")x;");
            LoadBCostItem();
            searchprd();
            grd_ingrdlist.DataContext = PelbeVanDb.MySQLSelectAda(sSql);
            // Resetting the fields and swapping the buttons back returns the form from edit mode
            // to add mode.
            id.Text = "";
            MatID.Text = "";
            Txt_slctingredients.Text = "";
            Txt_qtyingred.Text = "";
            Btn_AddIngrd.Visibility = Visibility.Visible;
            Up_ButtonIngredient.Visibility = Visibility.Collapsed;
            MessageBox1.ShowS("Updated", "", 2);
        }

        private void Btn_searchredient_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Down arrow moves focus into the suggestion list and selects its first entry, so Enter
        /// can pick it at once.
        /// </summary>
        private void Txt_slctingredients_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                listPreProductItems.Focus();
                listPreProductItems.SelectedIndex = 0;
            }
        }

        private void Txt_productionid_TextChanged(object sender, TextChangedEventArgs e)
        {
            searchprd();
        }

        /// <summary>
        /// Fills the suggestion list with up to 50 items whose name contains the typed text or
        /// whose UID equals it. Each ListBoxItem holds the name as Content and the UID as Tag,
        /// which the selection handlers read.
        /// </summary>
        public void Cmb_ingred()
        {
            if (!string.IsNullOrEmpty(Txt_slctingredients.Text))
            {
                var ds = PelbeVanDb.MySQLSelectAda("SELECT DISTINCT `Name`, `UID` FROM `items`  WHERE  (Name LIKE '%" + Esc(Txt_slctingredients.Text) + "%' OR UID = '" + Esc(Txt_slctingredients.Text) + "') LIMIT 50;");
                // The list is cleared before the row check, so a search with no rows leaves it
                // empty as well as hidden. A null result clears the list but leaves its visibility
                // unchanged.
                listPreProductItems.Items.Clear();
                if (ds != null)
                    if (ds.Rows.Count > 0)
                    {
                        listPreProductItems.Visibility = Visibility.Visible;
                        foreach (DataRow row in ds.Rows)
                        {
                            ListBoxItem _listBoxItem = new ListBoxItem();
                            _listBoxItem.Tag = row["UID"].ToString();
                            _listBoxItem.Content = row["Name"].ToString();
                            listPreProductItems.Items.Add(_listBoxItem);
                        }
                    }
                    else
                    {
                        listPreProductItems.Visibility = Visibility.Collapsed;
                        return;
                    }
            }
            else
            {
                listPreProductItems.Visibility = Visibility.Collapsed;
                return;
            }
        }

        /// <summary>
        /// Copies the selected product into the fields, reading the name again from the database by
        /// UID. With no selection, the row is null, the indexer throws, and the message box shows
        /// the error.
        /// </summary>
        private void Btn_loadprd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (itemgrid_prd != null)
                {
                    DataRowView row = (DataRowView)itemgrid_prd.SelectedItem;
                    var name = row["UID"].ToString();
                    nameorid.Text = PelbeVanDb.MySQLString("select `Name` from `items` where `UID`='" + Esc(name) + "'; ");
                    // Setting the search text fires TextChanged, so searchprd narrows the product
                    // grid to this UID.
                    Txt_productionid.Text = name;
                    prd_id.Text = name;
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

        }

        /// <summary>
        /// Clicking a product makes it current. Loading its ingredient list also recomputes and
        /// stores its BuyingPrice.
        /// </summary>
        private void itemgrid_prd_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (itemgrid_prd.SelectedItem != null)
            {
                DataRowView row = (DataRowView)itemgrid_prd.SelectedItem;
                var name = prd_id.Text = row["UID"].ToString();
                nameorid.Text = row["Name"].ToString();
                grd_ingrdlist.DataContext = "";
                Txt_slctingredients.Text = "";
                showingredlist(name);
            }
        }

        /// <summary>
        /// After confirmation, switches to edit mode: Add is hidden, Update is shown, and the
        /// selected row's id, ingredient UID and name go into the fields. The quantity is read
        /// again from the production table.
        /// </summary>
        private async void Btn_EditPreProd_Click(object sender, RoutedEventArgs e)
        {
            if (grd_ingrdlist.SelectedItem == null)
            {
                MessageBox1.ShowMD("Please Select Row", "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            MessageBoxResult result = await MessageBox1.ShowMD("Are you sure want Edit this?", "Confirm Edit", MessageBoxButton.OKCancel, MessageBoxImage.None);
            if (result == MessageBoxResult.OK)
            {
                try
                {
                    Btn_AddIngrd.Visibility = Visibility.Collapsed;
                    Up_ButtonIngredient.Visibility = Visibility.Visible;
                    DataRowView row = (DataRowView)grd_ingrdlist.SelectedItem;
                    var pid = row["id"].ToString();
                    var iid = row["MaterialID"].ToString();

                    id.Text = pid;
                    MatID.Text = iid;
                    txt_ingrdients.Text = iid;
                    // Assigning the name fires TextChanged, so the suggestion search runs and may
                    // show the list.
                    Txt_slctingredients.Text = PelbeVanDb.MySQLString("Select `Name` FROM items  where UID= '" + Esc(iid) + "'");
                    Txt_qtyingred.Text = PelbeVanDb.MySQLString("Select `ingredient_qty` from `production` where `id`='" + Esc(pid) + "'");
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                    return;

                }
            }
        }

        /// <summary>
        /// After confirmation, deletes the selected production row by id. showingredlist then
        /// recomputes the total and stores the new BuyingPrice.
        /// </summary>
        private async void Btn_deleteingredient_Click(object sender, RoutedEventArgs e)
        {
            if (grd_ingrdlist.SelectedItem == null)
            {
                MessageBox1.ShowMD("Please Select Row", "", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            MessageBoxResult result = await MessageBox1.ShowMD("Are you sure want Delete this?", "Confirm Delete", MessageBoxButton.OKCancel, MessageBoxImage.None);
            if (result == MessageBoxResult.OK)
            {
                try
                {
                    DataRowView row = (DataRowView)grd_ingrdlist.SelectedItem;
                    var pid = row["id"].ToString();
                    PelbeVanDb.MySQLWork("DELETE FROM `production` WHERE `id`='" + Esc(pid) + "'", "", "");
                    showingredlist(prd_id.Text);
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None);
                    return;

                }
            }
        }
    }
}
