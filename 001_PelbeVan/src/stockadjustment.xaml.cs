/*
 * Stock adjustment window. The user searches items, loads one item's prices, tax and current
 * stock, then enters either a counted quantity or a signed change. Adjustments are collected in a
 * grid and written to the inventory table in one batch. Typing in uid fills the itemlist
 * suggestions; Enter, a click or selectitem calls loadall, which fills the form and puts current
 * stock in code_Copy. The two quantity boxes convert into each other against that stock, and each
 * price box converts between with-tax and without-tax on lost focus. additem moves the entry into
 * _invetorylist; save inserts every collected row under one shared InvId and then closes through
 * the exit confirmation.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for StockAdjustment.xaml
    /// </summary>
    public partial class StockAdjustment
    {
        /// <summary>
        /// An optional item UID may be passed in; it is kept in _id and loaded once the window has
        /// loaded. The adjustment date starts at the current date.
        /// </summary>
        public StockAdjustment(string id="")
        {
            InitializeComponent();
            da.SelectedDate = DateTime.Now;
            _id = id;
        }
        /// <summary>
        /// Rows collected for the current batch; additem binds them to DataGridTest, save writes
        /// them, and they are disposed when the window closes.
        /// </summary>
        InvetoryList _invetorylist = new();
        /// <summary>
        /// Counts Up key releases while the first suggestion is selected; it is reset after
        /// reaching two.
        /// </summary>
        int upPressesAtTop;
        string _id="";
        private void addbtn_Copy3_Click(object sender, RoutedEventArgs e)
        {
            additem();
        }
        public void additem()
        {
            try
            {
                if (!String.IsNullOrEmpty(qnty.Text)&& !String.IsNullOrEmpty(uidtxt.Text))
                {
                    double buyingPrice = Convert.ToDouble(ItemBuyingPriceNEW.Text);
                    double sellingPrice = Convert.ToDouble(ItemSellingPriceNEW.Text);
                    // qnty holds the signed change to stock, not the counted total, so a shortage
                    // is a negative number.
                    double adjustQty = Convert.ToDouble(qnty.Text);
                    double mrp = Convert.ToDouble(Imrp.Text);
                    double avlbl = Convert.ToDouble(qnty_Copy1.Text);
                    double tx = Convert.ToDouble(Tax.Text);
                    
                    InvetoryItem i = new()
                    {
                        uid = uidtxt.Text,
                        Itemname = ItemnameNEW.Text,
                        Tax = tx,
                        BuyingPriceDummy = buyingPrice,
                        MRP = mrp,
                        ItemSellingPrice = sellingPrice,
                        Qty =adjustQty,
                    };
                    _invetorylist.Data.Add(i);
                    DataGridTest.ItemsSource = _invetorylist.Data;
                    uid.Focus();
                    // Clearing also re-enables qnty_Copy1, which loadall may have disabled for the
                    // previous item.
                    cleardata();
                }
                else
                {
                    MessageBox1.ShowMD("Please Fill Filds");
                }
            }
            catch (Exception ee)
            {
                MessageBox1.ShowMD(ee.Message);
            }
        }
        void cleardata()
        {
            ItemBuyingPriceNEW.Text = "";
            ItemSellingPriceNEW.Text = "";
            // Emptying uid fires uid_TextChanged, which hides the suggestion list.
            uid.Text = "";
            uidtxt.Text = "";
            code.Text = "";
            code_Copy.Text = "";
            ItemnameNEW.Text = "";
            qnty.Text = "";
            Imrp.Text = "";
            qnty_Copy1.Text = "";
            BpriceWT.Text = "";
            BpriceWOT.Text = "";
            sss.Text = "";
            SpPriceCtnWOT.Text = "";
            SpPriceCtnWT.Text = "";
            SpPriceWT.Text = "";
            SpPriceWOT.Text = "";
            qnty_Copy1.IsEnabled = true;
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            selectitem();
        }
        /// <summary>
        /// Enter in the search box lands here. The first suggestion is selected whatever was
        /// highlighted, so the top match is loaded; with no suggestions nothing happens.
        /// </summary>
        public void selectitem()
        {
            itemlist.SelectedIndex = 0;
            if (itemlist.SelectedItem != null)
            {
                ListBoxItem selectedItem = itemlist.SelectedItem as ListBoxItem;
                loadall(selectedItem.ToolTip.ToString());
                itemlist.Visibility = Visibility.Collapsed;
                ItemBuyingPriceNEW.Focus();
            }
        }
        public void loadall(string s)
        {
            // An empty UID is ignored. A UID with no item row leaves the fields as they were,
            // apart from uidtxt, which is already set.
            if (!string.IsNullOrEmpty(s))
            {
                uidtxt.Text = s;
                DataTable itemTable = PelbeVanDb.MySQLSelectAda("select * from `items` where UID='" + PelbeVanDb.MEs(s) + "';");
                if (itemTable != null)
                {
                    if (itemTable.Rows.Count > 0)
                    {
                        ItemnameNEW.Text = itemTable.Rows[0]["Name"].ToString();
                        uid.Text = itemTable.Rows[0]["UID"].ToString();
                        // The stored buying price fills both the entry field and the with-tax
                        // buying box. The stored selling price fills both the entry field and the
                        // without-tax selling box. The other box of each pair is derived below.
                        BpriceWT.Text = ItemBuyingPriceNEW.Text = itemTable.Rows[0]["BuyingPrice"].ToString();
                        Tax.Text = itemTable.Rows[0]["VAT"].ToString();
                        SpPriceWOT.Text = ItemSellingPriceNEW.Text = itemTable.Rows[0]["SellingPrice"].ToString();
                        Imrp.Text = itemTable.Rows[0]["MRP"].ToString();
                        code.Text = itemTable.Rows[0]["code"].ToString();
                        sss.Text = itemTable.Rows[0]["bundle"].ToString();
                        // Current stock, rounded to four decimals, goes into code_Copy, and both
                        // quantity boxes compute against this value.
                        code_Copy.Text = PelbeVanDb.MySQLString("SELECT ROUND(`stock`,4) from stock where UID='" + PelbeVanDb.MEs(s) + "'");
                        SpPriceCtnWOT.Text = itemTable.Rows[0]["SellingPriceCtn"].ToString();
                        // With prvstk checked, an item that already has a Stock Adjustment row in
                        // inventory gets its counted-quantity box disabled, so only the change box
                        // can be used.
                        if (prvstk.IsChecked == true)
                        {
                            if (!string.IsNullOrEmpty(PelbeVanDb.MySQLString("SELECT * FROM inventory where uid='" + PelbeVanDb.MEs(s) + "' and Ref='Stock Adjustment' ;")))
                            {
                                qnty_Copy1.IsEnabled = false;
                            }
                            
                        }
                        double Tax1 =ZendeRixHelper.ToDouble( Tax.Text);
                        BpriceWOT.Text = Math.Round(ZendeRixHelper.ReverseCalc(ZendeRixHelper.ToDouble(BpriceWT.Text), Tax1), 4).ToString();
                        // Tax is a percentage: a selling price of 100 with Tax 5 gives 100 + 100 *
                        // 5 / 100 = 105.
                        SpPriceWT.Text = Math.Round(ZendeRixHelper.ToDouble(ItemSellingPriceNEW.Text) + ZendeRixHelper.ToDouble(ItemSellingPriceNEW.Text) * Tax1 / 100, 4).ToString();
                        SpPriceCtnWT.Text = Math.Round(ZendeRixHelper.ToDouble(SpPriceCtnWOT.Text) + ZendeRixHelper.ToDouble(SpPriceCtnWOT.Text) * Tax1 / 100, 4).ToString();
                        // Setting uid.Text above re-runs the search and shows the list again, so
                        // the list is hidden only after that.
                        itemlist.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }
        /// <summary>
        /// Asks before removing the selected grid row; if no row is selected, answering Yes does
        /// nothing.
        /// </summary>
        public async void deletef()
        {
            try
            {
                if (
                    await MessageBox1.ShowMD("Are You Sure Delete the current row.\n\nProceed?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                    MessageBoxResult.Yes)
                {
                    if (DataGridTest.SelectedItem != null)
                    {

                        _invetorylist.Data.Remove(DataGridTest.SelectedItem as InvetoryItem);
                    }
                }
            }
            catch (Exception ee)
            {
                MessageBox1.ShowMD(ee.Message);
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            save();
        }
        public async void save()
        {
            // Every row of this batch shares one InvId. It is one more than the highest InvId in
            // inventory, or 1001 when the table has none yet.
            int inno = ZendeRixHelper.ConvertToInt(PelbeVanDb.MySQLString($"SELECT COALESCE(MAX(InvId),1000)+1 FROM inventory;"));
            foreach (InvetoryItem item in _invetorylist.Data)
            {
                // Each row is tagged Stock Adjustment as supplier, Ref and Notes, which is the Ref
                // that loadall checks when prvstk is on. The picked date fills Date, DDate and
                // SDate as yyyy/MM/dd. The buying price and total are read from the item's
                // BuyingPrice and TotalPricewithTax members.
                PelbeVanDb.MySQLWork("INSERT INTO `inventory` (`uid`, `Date`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, `supplier`, `Qty`, `TotalPrice`,`Ref`, `BillNo`, `InvId`, `DDate`, `SDate`,`Additional`,`Discount`,`Notes`) VALUES ('" + PelbeVanDb.MEs(item.uid) + "', '" + da.SelectedDate.Value.ToString("yyyy/MM/dd") + "', '" + PelbeVanDb.MEs(item.Itemname) + "', '" + item.BuyingPrice.ToString() + "', '" + item.ItemSellingPrice.ToString() + "', 'Stock Adjustment', '" + item.Qty.ToString() + "', '" + item.TotalPricewithTax.ToString() + "','Stock Adjustment', '', '" + inno.ToString() + "', '" + da.SelectedDate.Value.ToString("yyyy/MM/dd") + "', '" + da.SelectedDate.Value.ToString("yyyy/MM/dd") + "','0','0','Stock Adjustment');");

            }
            // Called without awaiting, as on window load.
            PelbeVanItemHelper.WorkerMethodAsync();
            MessageBox1.ShowMD("Done");
            // Close passes through Window_Closing, so the exit confirmation still appears; the
            // rows are already written by then.
            Close();
        }

        private void DataGridTest_KeyUp(object sender, KeyEventArgs e)
        {
            // Delete on the grid goes through the same confirmation as the delete button.
            if (e.Key == Key.Delete)
            {
                deletef();
            }
        }
        /// <summary>
        /// Despite its name, this returns true when the text contains any character other than a
        /// digit, '.' or '-'.
        /// </summary>
        private static bool IsTextNumeric(string str)
        {
            Regex reg = new Regex("[^0-9.-]"); //regex that matches disallowed text
            return reg.IsMatch(str);
        }
        private void qnty_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                additem();
        }

        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter on a suggestion copies its name into the search box and loads the item by the
            // UID held in ToolTip.
            if (e.Key == Key.Enter)
            {
                if (itemlist.SelectedItem != null)
                {
                    ListBoxItem selectedItem = itemlist.SelectedItem as ListBoxItem;
                    uidtxt.Text = selectedItem.ToolTip.ToString();
                    ItemnameNEW.Text = selectedItem.Content.ToString();
                    uid.Text = selectedItem.Content.ToString();
                    
                    loadall(selectedItem.ToolTip.ToString());
                    itemlist.Visibility = Visibility.Collapsed;
                }
            }
            // Two Up releases while the first suggestion is selected send focus back to the search
            // box.
            if (e.Key==Key.Up)
            {
                if (itemlist.SelectedIndex==0)
                {
                    upPressesAtTop = upPressesAtTop + 1;
                    if (upPressesAtTop==2)
                    {
                        uid.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }

        private void uid_TextChanged(object sender, TextChangedEventArgs e)
        {
            string s = uid.Text;
            // Any failure in the query or in building the list is swallowed, so the list keeps
            // whatever it showed before.
            try
            {
                if (!String.IsNullOrEmpty(uid.Text))
                {
                    itemlist.Visibility = Visibility.Visible;

                    // Matches a partial name, or a part number inside the JSON moredetails column,
                    // or an exact code, UID, NameAli or Description. For rows whose moredetails is
                    // not valid JSON, the part test yields null and does not match. Each value
                    // goes through MEs before it is placed in the SQL text.
                    DataTable dt = PelbeVanDb.MySQLSelectAda("select * from `items` where `Name` like '%" + PelbeVanDb.MEs(uid.Text) + "%' or `code`='" + PelbeVanDb.MEs(uid.Text) + "' or `uid`='" + PelbeVanDb.MEs(uid.Text) + "' or `NameAli`='" + PelbeVanDb.MEs(uid.Text) + "' or `Description`='" + PelbeVanDb.MEs(uid.Text) + "' or  CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.StockDetails.Part' ELSE null END   like '%" + PelbeVanDb.MEs(uid.Text) + "%';");
                    // The list is rebuilt on every text change. Each match shows its Name and
                    // carries its UID in ToolTip, which the selection handlers pass to loadall.
                    itemlist.Items.Clear();
                    foreach (DataRow r in dt.Rows)
                    {
                        ListBoxItem listBoxItem = new();
                        listBoxItem.Content = r["Name"].ToString();
                        listBoxItem.ToolTip = r["UID"].ToString();
                        itemlist.Items.Add(listBoxItem);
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
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Marking the input as handled discards it, so only digits, dots and minus signs reach
            // the box.
            e.Handled = IsTextNumeric(e.Text);
        }

        private void itemlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (itemlist.SelectedItem != null)
            {
                ListBoxItem selectedItem = itemlist.SelectedItem as ListBoxItem;
                uidtxt.Text = selectedItem.ToolTip.ToString();
                ItemnameNEW.Text = selectedItem.Content.ToString();
                loadall(selectedItem.ToolTip.ToString());
                itemlist.Visibility = Visibility.Collapsed;
            }
        }

        private void uid_KeyUp(object sender, KeyEventArgs e)
        {
            // Down hands keyboard focus to the suggestions, with the first one selected.
            if (e.Key == Key.Down)
            {
                itemlist.Focus();
                itemlist.SelectedIndex = 0;
            }
            if (e.Key ==Key.Enter)
            {
                selectitem();
            }
        }

        private void Delete(object sender, RoutedEventArgs e)
        {
            deletef();
        }

        private void qnty_Copy_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key==Key.Enter)
            {
                try
                {
                    // Converts a carton count into units using the bundle size in sss: 3 cartons
                    // with a bundle of 12 gives 36. Input that is not a number leaves qnty
                    // unchanged.
                    qnty.Text = (Convert.ToDouble(qnty_Copy.Text) * Convert.ToDouble(sss.Text)).ToString();
                }
                catch
                {
                }
            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Writes the edited bundle size and prices straight back to the item's row in items,
            // outside the batch. BuyingPriceCtn is sent as the product of the two quoted values,
            // so the database does the multiplication.
            if (uidtxt.Text != "00000000")
            {
                PelbeVanDb.MySQLWork("UPDATE `items` SET `bundle` = '" + PelbeVanDb.MEs(sss.Text) + "',BuyingPrice='" + PelbeVanDb.MEs(BpriceWT.Text) + "',BuyingPriceCtn='" + PelbeVanDb.MEs(BpriceWT.Text) + "'*'" + PelbeVanDb.MEs(sss.Text) + "',SellingPrice='" + PelbeVanDb.MEs(SpPriceWOT.Text) + "',SellingPriceCtn='" + PelbeVanDb.MEs(SpPriceCtnWOT.Text) + "',`plocation`='x' where `UID`='" + PelbeVanDb.MEs(uidtxt.Text) + "';", "Update");
               
            }
            else
            {
                MessageBox1.ShowMD("Please Add Item");
            }
        }

        /// <summary>
        /// Each price has a with-tax box and a without-tax box. Leaving one recomputes the other
        /// from Tax, rounded to four decimals; going from with-tax to without-tax uses ReverseCalc.
        /// </summary>
        private void BpriceWT_LostFocus(object sender, RoutedEventArgs e)
        {
            double Tax1 = ZendeRixHelper.ToDouble(Tax.Text);
            BpriceWOT.Text = Math.Round(ZendeRixHelper.ReverseCalc(ZendeRixHelper.ToDouble(BpriceWT.Text), Tax1), 4).ToString();
        }

        private void BpriceWOT_LostFocus(object sender, RoutedEventArgs e)
        {
            double Tax2 = ZendeRixHelper.ToDouble(Tax.Text);
            // Going from without-tax to with-tax adds the percentage: 200 at Tax 10 becomes 220.
            BpriceWT.Text = Math.Round(ZendeRixHelper.ToDouble(BpriceWOT.Text) + ZendeRixHelper.ToDouble(BpriceWOT.Text) * Tax2 / 100, 4).ToString(); ;
        }

        private void SpPriceWT_LostFocus(object sender, RoutedEventArgs e)
        {
            double Tax3 = ZendeRixHelper.ToDouble(Tax.Text);
            SpPriceWOT.Text = Math.Round(ZendeRixHelper.ReverseCalc(ZendeRixHelper.ToDouble(SpPriceWT.Text), Tax3), 4).ToString();
        }

        private void SpPriceWOT_LostFocus(object sender, RoutedEventArgs e)
        {
            double Tax4 = ZendeRixHelper.ToDouble(Tax.Text);
            SpPriceWT.Text = Math.Round(ZendeRixHelper.ToDouble(SpPriceWOT.Text) + ZendeRixHelper.ToDouble(SpPriceWOT.Text) * Tax4 / 100, 4).ToString();
        }

        private void SpPriceCtnWT_LostFocus(object sender, RoutedEventArgs e)
        {
            double Tax5 = ZendeRixHelper.ToDouble(Tax.Text);
            SpPriceCtnWOT.Text = Math.Round(ZendeRixHelper.ReverseCalc(ZendeRixHelper.ToDouble(SpPriceCtnWT.Text), Tax5), 4).ToString(); ;
        }

        private void SpPriceCtnWOT_LostFocus(object sender, RoutedEventArgs e)
        {
            double Tax6 = ZendeRixHelper.ToDouble(Tax.Text);
            SpPriceCtnWT.Text = Math.Round(ZendeRixHelper.ToDouble(SpPriceCtnWOT.Text) + ZendeRixHelper.ToDouble(SpPriceCtnWOT.Text) * Tax6 / 100, 4).ToString();
        }

        private void SpPriceCtnWOT_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void Btn_StockAdjExport_Click(object sender, RoutedEventArgs e)
        {
            // Exports the rows currently in the grid under the title Stock Adjustment.
            PelbeVanExcelHelper.toExcel("Stock Adjustment", DataGridTest);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PelbeVanItemHelper.WorkerMethodAsync();
            // When the window was opened with a UID, that item is loaded straight into the form.
            if (!string.IsNullOrEmpty(_id)) loadall(_id);
        }

        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag stays true until a confirmed close, so closing asks for confirmation.
            if (askBeforeClosing)
            {
                // Cancel has to be set before the await. The handler returns to WPF at the await,
                // and the close would otherwise go ahead before the answer is known.
                e.Cancel = true;
                if (await MessageBox1.ShowMD("Are you sure want to exit?", "Pelbevan", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // After Yes, the batch is disposed and the flag is cleared, so the second
                    // Close passes through this handler without asking again.
                    _invetorylist.Dispose();
                    Owner?.Activate();
                    askBeforeClosing = false;
                    Close();
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void qnty_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Turns the counted total into the change: qnty = counted - current stock, so counted 7
        /// with stock 10 gives -3. Both quantity handlers return early when the other box has
        /// focus, so only the box being typed in drives the other.
        /// </summary>
        private void qnty_Copy1_TextChanged(object sender, RoutedEventArgs e)
        {
            if (qnty.IsKeyboardFocusWithin) return;
            try
            {
                // Clearing the counted box clears the change too.
                if (qnty_Copy1.Text=="")
                {
                    qnty.Text= "";
                }
                else
                {
                    qnty.Text = (Convert.ToDouble(qnty_Copy1.Text) - Convert.ToDouble(code_Copy.Text)).ToString();
                }
            }
            catch
            {
            }
        }
        bool askBeforeClosing = true;//close flag should be true
        private void qnty_GotFocus(object sender, TextChangedEventArgs e)
        {
            if (qnty_Copy1.IsKeyboardFocusWithin) return;
            try
            {
                if (qnty.Text == "")
                {
                    qnty_Copy1.Text = "";
                }
                else
                {
                    // code_Copy - qnty * -1 is stock plus change, so stock 10 with qnty 5 gives
                    // 15. Conversion errors, such as having no stock loaded yet, are swallowed.
                    qnty_Copy1.Text = (Convert.ToDouble(code_Copy.Text) - Convert.ToDouble(qnty.Text) * -1).ToString();
                }
            }
            catch
            {
            }
        }
    }
}
