/*
 * Window for recording a stock adjustment: the user searches for an item, picks it, enters a
 * counted or difference quantity, and collects rows in _invetorylist.Data before saving them as
 * inventory records. Typing in cmbItems runs a LIKE search that fills the Itemlist popup. Choosing
 * an entry loads the item's master row and current stock into _invetorylist._invetoryitem, which
 * the bound fields display. qnty_Copy1 (new count) and qnty (difference from stock) are kept in
 * step, and additem copies the current item and its quantity into a grid row. save writes every
 * row under one new InvId, while Button_Click separately updates the item's prices in items.
 */
using PelbeVan.cs;
using PelbeVan.Inventoryx;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for StockAdjustment1.xaml
    /// </summary>
    public partial class StockAdjustment1 : Window
    {
        /// <summary>
        /// Bound as DataContext; holds the item being edited (_invetoryitem), the pending
        /// adjustment rows (Data) and StockListIsopen, which controls the search popup.
        /// </summary>
        private InvetoryList _invetorylist = new InvetoryList();
        
        /// <summary>
        /// Counts Up presses while the first list entry is selected; itemlist_KeyUp sends focus
        /// back to the search box on the second press and resets it to 0. Other keys do not reset
        /// it.
        /// </summary>
        int upPressesAtTop;
        string _id = "";
        /// <summary>
        /// A non-empty id lets a caller open the window on one item, which Window_Loaded loads. The
        /// date defaults to now because save reads SelectedDate.Value for every date column.
        /// </summary>
        public StockAdjustment1(string id = "")
        {
            InitializeComponent();
            this.DataContext = _invetorylist;
            da.SelectedDate = DateTime.Now;
            _id = id;
        }

        private void cmbItems_TextChanged(object sender, TextChangedEventArgs e)
        {
           LoadAlldata( cmbItems.Text);

        }

        /// <summary>
        /// Rebuilds the suggestion list for the search text. Exceptions are swallowed, and because
        /// it is async void the caller does not wait, so the list fills only after the query
        /// returns.
        /// </summary>
        private async void  LoadAlldata(string searchText)
        {
            try
            {
                _invetorylist._invetoryitem.Dispose();

                // The emptiness check reads cmbItems.Text directly; the only caller passes that
                // same text. Empty text just closes the popup.
                if (!string.IsNullOrEmpty(cmbItems.Text))
                {
                    _invetorylist.StockListIsopen = false;
                    string term = PelbeVanDb.MEs(searchText);
                    // Matches the term anywhere in Name, UID or code; for example, 'ab' finds an
                    // item named 'Tab12' as well as any code containing 'ab'.
                    DataTable dt2 = await ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT Name,UID,code FROM items where (`Name` like '%" + term + "%'  or UID like '%" + term + "%' or code like '%" + term + "%') ;", true);                                    
                              
                    // Old entries are cleared before the null and zero-row checks, so a search
                    // with no matches leaves an empty, closed list.
                    Itemlist.Items.Clear();
                    if (dt2 == null)
                    {
                        return;
                    }

                    if (dt2.Rows.Count <= 0)
                    {
                        return;
                    }

                    foreach (DataRow dr in dt2.Rows)
                    {
                        // Each entry shows the Name, and the UID is kept in Tag, which SelectData
                        // later reads to load the item.
                        ListBoxItem item1 = new ListBoxItem();
                        item1.Content = dr["Name"].ToString();
                        item1.ToolTip = dr["UID"].ToString();

                        item1.Tag = dr["UID"].ToString();
                        Itemlist.Items.Add(item1);
                    }

                    if (Itemlist.Items.Count > 0)
                    {
                        // After a selection the uid is already set by the time results arrive, so
                        // the popup stays closed; otherwise it opens only while uid is empty.
                        if (_invetorylist._invetoryitem.uid=="")
                        {
                            _invetorylist.StockListIsopen = true;
                        }
                        else
                        {
                            _invetorylist.StockListIsopen = false;
                        }
                    }
                    else
                    {
                        _invetorylist.StockListIsopen = false;
                    }


                }
                else
                {
                    _invetorylist.StockListIsopen = false;
                }
            }
            catch
            {

            }  
        }

        private void cmbItems_KeyUp(object sender, KeyEventArgs e)
        {

            // Down arrow moves into the suggestion list with its first entry selected, so pressing
            // Enter there picks it.
            if (e.Key == Key.Down)
            {
                Itemlist.Focus();
                Itemlist.SelectedIndex = 0;


            }
        }





        private void cmbItems_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Enter acts like Tab and moves focus to the next control; marking the event
                // handled stops the key from reaching other handlers.
                if (e.Key == Key.Enter)
                {

                    TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                    UIElement elementWithFocus = Keyboard.FocusedElement as UIElement;
                    if (elementWithFocus != null)
                        elementWithFocus.MoveFocus(request);
                    e.Handled = true;



                }

            }
            catch (Exception x)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowMD(x.Message);
            }


        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {

        }
        private void itemlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            SelectData($"{Itemlist.SelectedItem}");
        }

        /// <summary>
        /// Takes the highlighted ListBoxItem, shows its name in the search box and loads the full
        /// item by the UID kept in Tag. The popup is closed whether or not anything was selected.
        /// </summary>
        void SelectData(string ddt)
        {
            if (Itemlist.SelectedItem != null)
            {
                ListBoxItem selItem = Itemlist.SelectedItem as ListBoxItem;
                string name = selItem.Content.ToString();

                // Setting the text fires cmbItems_TextChanged and starts a new search before uid
                // is assigned below, which is why LoadAlldata checks uid when its results arrive.
                cmbItems.Text = name;

                _invetorylist._invetoryitem.uid = selItem.Tag.ToString();
                loadalll(_invetorylist._invetoryitem.uid);
                _invetorylist.StockListIsopen = false;

            }
            _invetorylist.StockListIsopen = false;
        }

        /// <summary>
        /// Loads one item by UID into a new _invetoryitem, replacing the previous object. A null
        /// result returns silently and zero rows show 'No data found'. Qty is read only when its
        /// column is non-empty, while SellingPrice is converted directly.
        /// </summary>
        public void loadalll(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {


                DataTable dt = PelbeVanDb.MySQLSelectAda("select * from `items` where  UID = '" + PelbeVanDb.MEs(s) + "'", "");
                if (dt == null)
                {
                    return;
                }

                if (dt.Rows.Count == 0)
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowMD("No data found");
                    return;
                }

                _invetorylist._invetoryitem = new InvetoryItem();

                _invetorylist._invetoryitem.BuyingPriceDummy = ZendeRixHelper.ToDouble(dt.Rows[0]["BuyingPrice"].ToString());


                _invetorylist._invetoryitem.Itemname = dt.Rows[0]["Name"].ToString();
                if (!string.IsNullOrEmpty(dt.Rows[0]["Qty"].ToString()))
                {
                    _invetorylist._invetoryitem.Qty = Convert.ToDouble(dt.Rows[0]["Qty"].ToString());
                }

                _invetorylist._invetoryitem.ItemSellingPrice = Convert.ToDouble(dt.Rows[0]["SellingPrice"].ToString());
                _invetorylist._invetoryitem.uid = dt.Rows[0]["UID"].ToString();
                _invetorylist._invetoryitem.Tax = ZendeRixHelper.ToDouble(dt.Rows[0]["VAT"].ToString());

                _invetorylist._invetoryitem.ItemSellingPriceCtn = ZendeRixHelper.ToDouble(dt.Rows[0]["SellingPriceCtn"].ToString());

                _invetorylist._invetoryitem.barcodeD = dt.Rows[0]["code"].ToString();
                _invetorylist._invetoryitem.bundle = ZendeRixHelper.ToDouble(dt.Rows[0]["bundle"].ToString());
                // Current stock comes from the separate stock table, not from items;
                // qnty_Copy1_TextChanged and qnty_GotFocus calculate against it.
                _invetorylist._invetoryitem.Stock = (ZendeRixHelper.ToDouble(PelbeVanDb.MySQLString("SELECT Stock FROM stock where UID = '" + PelbeVanDb.MEs(dt.Rows[0]["UID"].ToString()) + "'")));




                // The new-count field is re-enabled for each item. It is disabled only when prvstk
                // is checked and inventory already holds a row for this uid with 'Stock
                // Adjustment' as BillNo or Ref, which is the Ref value save writes.
                qnty_Copy1.IsEnabled = true;
                if (prvstk.IsChecked==true)
                {
                    if (!string.IsNullOrEmpty(PelbeVanDb.MySQLString("SELECT * FROM inventory where uid='" + PelbeVanDb.MEs(s) + "' and (BillNo='Stock Adjustment' or Ref='Stock Adjustment') ;")))
                    {
                        qnty_Copy1.IsEnabled = false;
                    }

                }

                

                this.DataContext = _invetorylist;
                _invetorylist.StockListIsopen = false;
            }
        }



        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // uidtxt showing 00000000 is treated as no item loaded.
            if (uidtxt.Text != "00000000")
            {
                // Writes the current item's prices back to items. BuyingPriceCtn is computed by
                // MySQL from two values: BuyingPriceDummy 2.5 and bundle 12 give 2.5*12 = 30.
                // SellingPrice comes from the SpPriceWOT text rather than from the bound item.
                PelbeVanDb.MySQLWork("UPDATE `items` SET `bundle` = '" + _invetorylist._invetoryitem.bundle + "',BuyingPrice='" + _invetorylist._invetoryitem.BuyingPriceDummy + "',BuyingPriceCtn=" +_invetorylist._invetoryitem.BuyingPriceDummy + "*" + _invetorylist._invetoryitem.bundle + ",SellingPrice='" + PelbeVanDb.MEs(SpPriceWOT.Text) + "',SellingPriceCtn='" + _invetorylist._invetoryitem.ItemSellingPriceCtn + "',`plocation`='x' where `UID`='" + PelbeVanDb.MEs(_invetorylist._invetoryitem.uid) + "';", "Update");
            }
            else
            {
                ZendeRix.cs.MessageBox2.GetService().ShowMD("Please Add Item");
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {


            save();

        }

        /// <summary>
        /// Writes each pending row as an inventory record, with all rows sharing one InvId, then
        /// shows 'Done' and closes. With no rows it still shows 'Done' and closes.
        /// </summary>
        public async void save()
        {
            // The next invoice number is one above the highest InvId, or 1001 when the table is
            // empty, since COALESCE supplies 1000.
            int invid = ZendeRixHelper.ConvertToInt(PelbeVanDb.MySQLString(@"SELECT COALESCE(MAX(InvId),1000)+1 FROM inventory;"));
            foreach (var r in _invetorylist.Data)
            {

               

                // supplier, Ref and Notes carry 'Stock Adjustment' and BillNo is blank. Date,
                // DDate and SDate all take the picker's date as yyyy/MM/dd, and Qty is the signed
                // difference entered in qnty.
                PelbeVanDb.MySQLWork(@"INSERT INTO `inventory` (`uid`, `Date`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, `supplier`, `Qty`, `TotalPrice`,`Ref`, `BillNo`, `InvId`, `DDate`, `SDate`,`Additional`,`Discount`,`Notes`) VALUES ('" + PelbeVanDb.MEs(r.uid) + "', '" + da.SelectedDate.Value.ToString("yyyy/MM/dd") + "', '" + PelbeVanDb.MEs(r.Itemname) + "', '" + r.BuyingPrice + "', '" + r.ItemSellingPrice + "', 'Stock Adjustment', '" + r.Qty + "', '" + r.TotalPricewithTax + "','Stock Adjustment', '', '" + invid + "', '" + da.SelectedDate.Value.ToString("yyyy/MM/dd") + "', '" + da.SelectedDate.Value.ToString("yyyy/MM/dd") + "','0','0','Stock Adjustment');");

             


            }
            // Called without await, just before the window closes.
            PelbeVanItemHelper.WorkerMethodAsync();
            ZendeRix.cs.MessageBox2.GetService().ShowMD("Done");
            this.Close();


        }

        private void Btn_StockAdjExport_Click(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.PelbeVanExcelHelper.toExcel("Stock Adjustment", DataGridTest);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The same helper runs when the window opens. A non-empty id from the constructor
            // preloads that item as if it had been picked from the list.
            PelbeVanItemHelper.WorkerMethodAsync();
            if (!string.IsNullOrEmpty(_id)) {

                loadalll(_id);

            }
            
        }

        private void Delete(object sender, RoutedEventArgs e)
        {
            deletef();
        }
        /// <summary>
        /// Asks for confirmation, then removes the grid's selected row from Data; nothing is
        /// removed if no row is selected. Used by both the Delete button and the Delete key in the
        /// grid.
        /// </summary>
        public async void deletef()
        {
            try
            {
                var re = await MessageBox2.GetService().ShowMD("Are You Sure Delete the current row.\n\nProceed?", "Delete", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question);

                if (re == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    if (DataGridTest.SelectedItem != null)
                    {
                        _invetorylist.Data.Remove(DataGridTest.SelectedItem as InvetoryItem);
                    }
                    
                }
            }
            catch (Exception x)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowMD(x.Message);
            }
        }

        /// <summary>
        /// Enter picks the highlighted suggestion. Up while the first entry is selected increments
        /// upPressesAtTop, and on the second such press focus returns to cmbItems.
        /// </summary>
        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Itemlist.SelectedItem != null)
                {

                    SelectData($"{Itemlist.SelectedItem}");
                }
            }


            if (e.Key == Key.Up)
            {

                if (Itemlist.SelectedIndex == 0)
                {
                    upPressesAtTop = upPressesAtTop + 1;


                    if (upPressesAtTop == 2)
                    {
                        cmbItems.Focus();
                        upPressesAtTop = 0;
                    }
                }

            }



           
        }

        private void itemlist_GotFocus(object sender, RoutedEventArgs e)
        {
            // Reopens the popup whenever the list takes focus, including after the Down-arrow jump
            // from the search box.
            _invetorylist.StockListIsopen = true;
        }

        private void qnty_Copy_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                try
                {
                    // Multiplies qnty_Copy by the number in sss, so 3 and 12 put 36 in qnty.
                    // Non-numeric input is ignored.
                    qnty.Text = Convert.ToDouble(qnty_Copy.Text) * Convert.ToDouble(sss.Text) + "";

                }
                catch
                {

                }
            }
        }

        private void qnty_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                additem();               

            }
        }

        /// <summary>
        /// Appends the current item with the quantity from qnty as a new row, then clears the entry
        /// fields for the next item. qnty and uidtxt must both be non-empty, and a non-numeric
        /// quantity reaches the catch and is shown as a message.
        /// </summary>
        public void additem()
        {
            try
            {
                if (!string.IsNullOrEmpty(qnty.Text) && !string.IsNullOrEmpty(uidtxt.Text))
                {
                    double no = Convert.ToDouble(qnty.Text);
                   
                 

                    // Only these fields are copied, and BuyingPriceDummy takes the current item's
                    // BPriceDummy.
                    var newItem = new InvetoryItem
                    {
                        uid = _invetorylist._invetoryitem.uid,                   
                        Itemname = _invetorylist._invetoryitem.Itemname,
                        Tax = _invetorylist._invetoryitem.Tax,
                        BuyingPriceDummy = _invetorylist._invetoryitem.BPriceDummy,
                        MRP = _invetorylist._invetoryitem.MRP,                                                 
                        ItemSellingPrice = _invetorylist._invetoryitem.ItemSellingPrice,
                        Qty = no,
                    };
                    _invetorylist.Data.Add(newItem);
                    DataGridTest.ItemsSource = _invetorylist.Data;
                    cmbItems.Focus();


                    // Clearing cmbItems afterwards triggers an empty search, which closes the
                    // popup.
                    _invetorylist._invetoryitem.Dispose();
                    qnty_Copy.Text = "";
                    qnty_Copy1.Text = "";
                    qnty.Text = "";
                    cmbItems.Text = "";


                }
                else
                {
                    ZendeRix.cs.MessageBox2.GetService().ShowMD("Please Fill Filds");
                }
            }
            catch (Exception x)

            {
                ZendeRix.cs.MessageBox2.GetService().ShowMD(x.Message);
            }

        }

        private void qnty_Copy1_TextChanged(object sender, RoutedEventArgs e)
        {

            try
            {
                if (qnty_Copy1.Text == "")
                {
                    qnty.Text = "";
                }
                else
                {
                    // qnty holds the new count minus stock: a count of 40 against stock 45 gives
                    // -5, and 50 gives 5. An empty field clears qnty, and parse errors are
                    // ignored.
                    qnty.Text = Convert.ToDouble(qnty_Copy1.Text) - Convert.ToDouble(_invetorylist._invetoryitem.Stock) + "";
                }
                

            }
            catch
            {

            }
        }

        private void qnty_GotFocus(object sender, TextChangedEventArgs e)
        {
            try
            {
                if (qnty.Text == "")
                {
                    qnty_Copy1.Text = "";
                }
                else
                {
                    // This is the inverse calculation. Because * binds tighter than -, it works
                    // out to Stock + qnty, so stock 45 and qnty -5 give 40 back in qnty_Copy1.
                    qnty_Copy1.Text = Convert.ToDouble(_invetorylist._invetoryitem.Stock) - Convert.ToDouble(qnty.Text) * -1 + "";
                }
                
            }
            catch
            {

            }
        }

        private void DataGridTest_KeyUp(object sender, KeyEventArgs e)
        {
            // The Delete key in the grid goes through the same confirmation as the Delete button.
            if (e.Key == Key.Delete)
            {
                deletef();
            }
        }
        
        private void addbtn_Copy3_Click(object sender, RoutedEventArgs e)
        {
            additem();
        }

        private void qnty_Copy1_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
