/*
 * Records production runs: the user searches for a product by name or UID, picks it, and enters a
 * date and quantity. On save, that product's ingredient rows are read from the production table.
 * With confirmation, the item itself is used instead. Every row is stamped with the run quantity,
 * and the shared _more object is serialized to JSON and inserted with the run into preproduction.
 * The runs grid is reloaded after each insert or delete. Clicking a run deserializes its stored
 * JSON to list its ingredients with total buying cost, count and quantity. Agent and cost centre
 * combo boxes are filled from staff and preference tables when the control is built.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for ProductionDepartment.xaml
    /// </summary>
    public partial class ProductionDepartment : UserControl
    {
        /// <summary>
        /// Static, so every ProductionDepartment instance binds to and overwrites this same object;
        /// whatever prePrd holds at save time becomes the JSON stored in moredetails.
        /// </summary>
        private static productionMore _more = new productionMore();

        public ProductionDepartment()
        {
            InitializeComponent();
            DataContext = _more;
            loadagent();
            
            LoadCostcentre();

            // Compares the string form of the rule with "True", so a bool true or the exact string
            // "True" shows the cost centre selector; anything else collapses it.
            if (PelbevanPref._orgRules.costCenter.ToString() == "True")
            {
                Costcenter.Visibility = Visibility.Visible;
            }
            else
            {
                Costcenter.Visibility = Visibility.Collapsed;
            }
        }

        private async void Button_Click_28(object sender, RoutedEventArgs e)
        {
            // Checks run in order (date text, escaped name, quantity, chosen UID), and the first
            // one that fails shows its message and stops the save.
            if (Dt_Preprodct.Text == "")
            {
                MessageBox1.ShowI("Fill all fields");

                return;
            }

            if (PelbeVanDb.MEs(ProdctionName.Text) == "")
            {
                MessageBox1.ShowI("Fill all fields");

                return;
            }

            if (Txt_PreQty.Text == "")
            {
                MessageBox1.ShowI("Fill all fields");

                return;
            }

            // id_prdname is empty when a name was typed but no suggestion was picked, because
            // ProdctionName_TextChanged clears it on every edit.
            if (id_prdname.Text == "")
            {
                MessageBox1.ShowI("Select a product from the list");

                return;
            }

            if (!string.IsNullOrEmpty(PelbeVanDb.MEs(ProdctionName.Text)))
            {
                // The product UID comes from the hidden id_prdname, set only when a suggestion is
                // picked from the list; editing the name clears it.
                var pr = id_prdname.Text.ToString();
                DataTable dt = new DataTable();
                dt = PelbeVanDb.MySQLSelectAda($"SELECT p.`ingredient_id`, p.`ingredient_qty`, i.`Name`, i.`BuyingPrice`, i.`SellingPrice`, i.`VAT` FROM `production` p\r\n                            LEFT OUTER JOIN `items` i ON p.`ingredient_id`=i.`UID` WHERE `prd_id` = '{PelbeVanDb.MEs(pr)}' ");

                // When the ingredient query returns null, the user can choose to treat the item
                // itself as the single ingredient; declining ends the save with nothing written.
                if (dt == null)
                {
                    var msgb = await MessageBox1.ShowMD("Do you want to add production item", "This item is not Exist in preproduction\n", ZendeRix.Constants.MessageBoxButton.YesNo);
                    if (msgb == ZendeRix.Constants.MessageBoxResult.Yes)
                    {
                        // Columns are aliased to the same names as the ingredient query so the row
                        // loop below reads them unchanged; the item's own Qty becomes
                        // ingredient_qty.
                        dt = PelbeVanDb.MySQLSelectAda($"SELECT UID as 'ingredient_id', Qty as 'ingredient_qty', Name, BuyingPrice, SellingPrice, VAT FROM `items`  WHERE `UID` = '{PelbeVanDb.MEs(pr)}' ");
                    }
                    else
                    {
                        return;
                    }
                }

                try
                {
                    // Cleared first so the shared list holds only this run's lines; if conversion
                    // throws partway, the list stays partly filled but the method returns before
                    // any insert.
                    _more.prePrd.Clear();

                    foreach (DataRow row in dt.Rows)
                    {
                        _more.prePrd.Add(new ZendeRix.Models.PProduction.PreProductionModel()
                        {
                            uid = row["ingredient_id"].ToString(),
                            name = row["Name"].ToString(),
                            bp = ZendeRixHelper.ToDouble(row["BuyingPrice"].ToString()),
                            sp = ZendeRixHelper.ToDouble(row["SellingPrice"].ToString()),
                            tx = ZendeRixHelper.ToDouble(row["VAT"].ToString()),
                            qty = ZendeRixHelper.ToDouble(row["ingredient_qty"].ToString())
                        });
                    }

                    // Quantity text "5" gives 5, which is copied onto every ingredient line below.
                    var pqty = ZendeRixHelper.ToDouble(Txt_PreQty.Text.ToString());

                    //update production qty...
                    _more.prePrd.All(x =>
                    {
                        // All is used only to visit each element; returning true keeps it going
                        // through the whole list.
                        x.PrdQty = pqty;
                        return true;
                    });
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowE(ex.Message, "Production Failed");
                    return;
                }

                // The whole _more object, not only prePrd, is serialized, then escaped with MEs
                // because it is placed inside a quoted SQL literal.
                string PreProdMore = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(_more));

                // Date goes in as yyyy-MM-dd; name and quantity are stored as the typed text,
                // escaped.
                PelbeVanDb.MySQLWork("INSERT INTO `preproduction` (`id`, `date`, `ItemIDPre`, `ItemNamePre`,`QuantityPre`,`moredetails`) VALUES('', " +
                    "'" + Dt_Preprodct.SelectedDate.Value.ToString("yyyy-MM-dd") + "'," +
                    "'" + PelbeVanDb.MEs(pr) + "' , " +
                    "'" + PelbeVanDb.MEs(ProdctionName.Text) + "'," +
                    "'" + PelbeVanDb.MEs(Txt_PreQty.Text) + "'," +
                    $"'{PreProdMore}'); ", "Added");

                showGridPrePrd();
                // Clearing ProdctionName fires TextChanged, which blanks id_prdname and, through
                // SelectProd's empty-text branch, closes the suggestion popup.
                cleardt();

                //run worker

                PelbeVanItemHelper.WorkerMethodAsync();
            }
        }

        private void cleardt()
        {
            // Reset to today rather than null so the date check passes on the next save without
            // re-picking.
            Dt_Preprodct.SelectedDate = DateTime.Today;
            ProdctionName.Text = "";
            Txt_PreQty.Text = "";
            id_prdname.Text = "";
            slctagent.Text = "";
            Txt_PreCost.Text = "";
            Txt_PreDesc.Text = "";
        }

        public void LoadCostcentre()
        {
            Txt_PreCost.Items.Clear();
            // A blank first entry lets the user leave the cost centre unselected.
            Txt_PreCost.Items.Add("");
            // The ->> JSON path operator returns CostCent as unquoted text; each item shows that
            // text and carries the pref row id in Tag.
            DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT  id,moredetails->>'$.CostCent' as 'Costcentre' FROM pelbevan_pref where mode ='Cost Centre';");
            if (dt == null)
            {
                return;
            }
            foreach (DataRow row in dt.Rows)
            {
                ComboBoxItem cbb = new ComboBoxItem();
                cbb.Content = row["Costcentre"].ToString();
                cbb.Tag = row["id"].ToString();
                Txt_PreCost.Items.Add(cbb);
            }

            if(!string.IsNullOrEmpty(_more.Costcentretxts))
            {
                slctagent.SelectedValue = _more.Costcentretxts;
            }
        }


        public void showGridPrePrd()
        {
            // The aliases ID and ITEM NAME are read back by the row click and delete handlers, so
            // renaming them breaks both; the date is shown as dd/mm/yyyy.
            Dg_PrePrdct.DataContext = PelbeVanDb.MySQLSelectAda("SELECT `id` AS 'ID',DATE_FORMAT(`date`,'%d/%m/%Y') AS 'DATE', `ItemIDPre` as 'ITEM ID', `ItemNamePre` AS 'ITEM NAME', `QuantityPre` AS 'QUANTITY'  FROM `preproduction`");
        }

        private void Grid_Preprd_Loaded(object sender, RoutedEventArgs e)
        {
            // Both pickers default to today when the grid loads, and the saved runs are shown at
            // once.
            expdate.SelectedDate = DateTime.Today;
            Dt_Preprodct.SelectedDate = DateTime.Now.Date;
            showGridPrePrd();
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            if (!(sender is TextBox))
            {
                return;
            }

            // Setting Handled to true rejects the typed text; under 15 characters the result of
            // IsTextNumber decides, and at 15 or more every keystroke is rejected.
            if ((sender as TextBox).Text.Length < 15)
            {
                e.Handled = PelbevanValidate.IsTextNumber(e.Text); 
            }

            else
            {
                e.Handled = true;
            }
        }

        private void Prdct_ListBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Prdct_ListBox.SelectedItem != null)
                {
                    ListBoxItem listBoxItem = Prdct_ListBox.SelectedItem as ListBoxItem;
                    // The name must be set before the UID: setting the text fires TextChanged,
                    // which clears id_prdname and reruns the search, so the reverse order would
                    // lose the UID.
                    ProdctionName.Text = listBoxItem.Content.ToString();
                    id_prdname.Text = listBoxItem.Tag.ToString();

                    // Closed after the text change because SelectProd may have just reopened it
                    // with fresh matches.
                    PopupInvStockSearch.IsOpen = false;
                    Txt_PreQty.Focus();
                }
            }
        }

        private void ProdctionName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit invalidates a previously chosen UID until a suggestion is picked again.
            id_prdname.Text = "";
            SelectProd();
        }

        public void SelectProd()
        {
            if(!string.IsNullOrEmpty(PelbeVanDb.MEs(ProdctionName.Text)))
            {
                // Matches a name substring or an exact UID, capped at 50 rows; the list is cleared
                // only when there is search text, and a null result leaves the popup as it was.
                DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT DISTINCT `Name`, `UID` FROM `items`  WHERE Name LIKE '%" + PelbeVanDb.MEs(ProdctionName.Text) + "%' OR UID = '" + PelbeVanDb.MEs(ProdctionName.Text) + "' LIMIT 50;");
            Prdct_ListBox.Items.Clear();

                if (dt != null)
                {
                    if (dt.Rows.Count > 0)
                    {
                        PopupInvStockSearch.IsOpen = true;

                        foreach (DataRow row in dt.Rows)
                        {
                            ListBoxItem tools = new ListBoxItem();
                            tools.Tag = row["UID"].ToString();
                            tools.Content = row["Name"].ToString();
                            Prdct_ListBox.Items.Add(tools);
                        }
                    }
                    else
                    {
                        PopupInvStockSearch.IsOpen = false;
                        return;
                    }
                }
            }
            else
            {
                PopupInvStockSearch.IsOpen = false;
            }
        }

        private void Prdct_ListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Prdct_ListBox.SelectedItem != null)
            {
                ListBoxItem listBoxItem = Prdct_ListBox.SelectedItem as ListBoxItem;
                ProdctionName.Text = listBoxItem.Content.ToString();
                id_prdname.Text = listBoxItem.Tag.ToString();

                PopupInvStockSearch.IsOpen = false;
                Txt_PreQty.Focus();
            }
        }

        private void ProdctionName_KeyUp(object sender, KeyEventArgs e)
        {
            // Down arrow moves focus into the suggestions and selects the first one, so Enter in
            // Prdct_ListBox_KeyUp can pick it.
            if (e.Key == Key.Down)
            {
                Prdct_ListBox.Focus();
                Prdct_ListBox.SelectedIndex = 0;
            }
        }

        public void showingredListWithCost(string pid)
        {
            // Loads one saved run by its id and rebuilds its ingredient view from the stored JSON
            // rather than from current production rows.
            DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM preproduction WHERE id='" + PelbeVanDb.MEs(pid) + "'; ");

            if (dt == null)
            {
                return;
            }

            if (dt.Rows.Count == 0)
            {
                return;
            }

            DataRow row = dt.Rows[0];

            var foodmore = new productionMore();

            // If moredetails is not valid JSON, the freshly constructed productionMore is used
            // instead of deserialized data.
            if (ZendeRixHelper.IsValidJson(row["moredetails"].ToString()))
            {
                foodmore = Newtonsoft.Json.JsonConvert.DeserializeObject<productionMore>(row["moredetails"].ToString());
            }


            var PrdQty = ZendeRixHelper.ToDouble(row["QuantityPre"].ToString());

            //apply qty to products....
            foodmore.prePrd.All(x =>
            {
                // The stored run quantity is applied again to every line so each line's TotalBp
                // reflects this run.
                x.PrdQty = PrdQty;
                return true;
            });

            //Bind to list....

            Dg_PrePrdct_Copy.ItemsSource = foodmore.prePrd;

            // Sums TotalBp across lines; for example, lines of 10 and 2.5 display "12.5".
            tbPrdDeptCost.Text = foodmore.prePrd.Select(x => x.TotalBp).Sum().ToString();
            tbPrdDeptCount.Text = foodmore.prePrd.Count().ToString();
            tbPrdDeptQnty.Text = PrdQty.ToString();
        
        }

        private void btnPrdDeptPrint_Click(object sender, RoutedEventArgs e)
        {
            // The print header joins the three Main text boxes with ", ".
            string data = tbPrdDeptNameMain.Text + ", " + tbPrdDeptIDMain.Text + ", " + tbPrdDeptQntyMain.Text;
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("PRODUCTION LIST", data, Dg_PrePrdct_Copy, null, null, null, grdFooter, null, null, null, 1, "Report", null, null, null, null);
        }

        void loadagent()
        {

            // Only staff whose moredetails Agent field is not empty are listed; each entry carries
            // the staff id in both Tag and ToolTip.
            DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM staff_register where moredetails->>'$.Agent' != '' ");

            if (dt != null)
            {
                // The list is cleared only when the query returned data, so a null result keeps
                // the previous entries.
                slctagent.Items.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    ComboBoxItem combobox_staffregister = new ComboBoxItem();
                    combobox_staffregister.Content = row["fname_staff"].ToString()  + " " + row["lname_staff"].ToString();
                    combobox_staffregister.ToolTip = row["idstaff_register"].ToString();
                    combobox_staffregister.Tag = row["idstaff_register"].ToString();

                    slctagent.Items.Add(combobox_staffregister);
                }

                if (!string.IsNullOrEmpty(_more.agentid))
                {
                    slctagent.SelectedValue = _more.agentid;
                }
            }
        }
        private void Dg_PrePrdct_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Dg_PrePrdct.SelectedItem != null)
            {
                // The chained assignment shows the run id and passes the same value to
                // showingredListWithCost.
                var id = tbPrdDeptID.Text = (Dg_PrePrdct.SelectedItem as DataRowView).Row["ID"].ToString();
                tbPrdDeptName.Text = (Dg_PrePrdct.SelectedItem as DataRowView).Row["ITEM NAME"].ToString();

                showingredListWithCost(id);
            }
        }

        private async void Btn_Dlt_Preprd_Click(object sender, RoutedEventArgs e)
        {
            var msgb = await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.YesNo);
            if (msgb == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    // With no row selected the cast yields null, the Row access throws, and the
                    // catch shows the message instead of deleting.
                    string id = (Dg_PrePrdct.SelectedItem as DataRowView).Row["ID"].ToString();
                    PelbeVanDb.MySQLWork("Delete From `preproduction`  where `id`='" + PelbeVanDb.MEs(id) + "';", "Deleted");

                    showGridPrePrd();
                    PelbeVanItemHelper.WorkerMethodAsync();
                }
                catch (Exception erx)
                {
                    MessageBox1.ShowMD(erx.Message, "", ZendeRix.Constants.MessageBoxButton.OK);
                }
            }
        }

        private void Button_Click_cost(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the cost centres are reloaded only after it closes, picking
            // up any newly added ones.
            new Accounts.CostCentres(new Costcentre(), false).ShowDialog();
            LoadCostcentre();
        }
    }

}
