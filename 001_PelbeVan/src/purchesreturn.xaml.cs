/*
 * Builds a purchase return for one supplier and stores it as negative-quantity inventory rows
 * under one InvId. The user picks a supplier, optionally a bill number, then searches items either
 * in that supplier's past purchases or in the full item table. The chosen record fills the edit
 * row mdList.InventoryDtx, and adding moves a copy of it into mdList.Data, which the grid shows.
 * save deletes any stored rows for the InvId, reinserts the list with Ref 'Return', and writes a
 * moredetails JSON record. Opening with an existing InvId loads its rows and sets isEditing, so
 * save keeps that id.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Collections.Generic;
using ZendeRix.cs;
using System.Windows.Input;
using ZendeRix.Constants;
using PelbeVan.cs;
using System.Linq;
using System.Text.RegularExpressions;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.Models;
using Newtonsoft.Json;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan
{
    public partial class PurchesReturn : Window
    {
        private readonly System.Windows.Window _form1;
        private int upPressesAtTop = 0;
        /// <summary>
        /// Shared state of the window: InvId, isEditing, the edit row InventoryDtx, the entry
        /// collection Data and the return Date. It is also the DataContext the form binds to.
        /// </summary>
        public NewInventoryMdlist mdList;

        /// <summary>
        /// An empty invidx starts a new return. Any other value is treated as the InvId of a stored
        /// return, which is loaded for editing.
        /// </summary>
        public PurchesReturn(System.Windows.Window s, string invidx = "")
        {
            _form1 = s;
            InitializeComponent();
            // Both pickers start at today. da feeds DDate in additem and is required by
            // addToModel; da_Copy1 feeds Date and SDate in additem.
            da.SelectedDate = DateTime.Today;
            da_Copy1.SelectedDate = DateTime.Today;
            // Suppliers are loaded first, so Supp already has its first entry selected and cusid
            // filled before any item search reads Supp.Text.
            loadsup();
            mdList = new NewInventoryMdlist();
            if (invidx == "")
            {
                // Takes the highest stored InvId plus one, or 1001 on an empty table because
                // COALESCE supplies 1000. For a new return, save runs this query again, so the id
                // written is the one current at save time.
                mdList.InvId = PelbeVanDb.MySQLString("SELECT COALESCE(MAX(InvId),1000)+1 FROM  `inventory`;");

            }
            else
            {
                // isEditing makes save reuse this InvId. Save's delete step then replaces the old
                // rows instead of adding a second set.
                mdList.isEditing = true;
                invid.Text = invidx;
                mdList.InvId = invidx;
                loadlist();
            }
            DataContext = mdList;

            // Registered on the window, so key presses from any child control reach the handler.
            // Ctrl+S is swallowed without saving, Escape closes the window, and Ctrl+Alt+C jumps
            // to the item search box.
            AddHandler(Keyboard.KeyDownEvent, new System.Windows.Input.KeyEventHandler(HandleKeyDownEvent));
        }

        private void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.S) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }else if ((e.Key == Key.C) && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) && ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt))
            {
                cmbItems.Focus();
                e.Handled = true;
            }
        }

        private void addbtn_Copy3_Click(object sender, RoutedEventArgs e)
        {
            addToModel();
        }
        /// <summary>
        /// Checks run in the order date, edit row, reason, item name. The first failing check shows
        /// its message, focuses the field where there is one, and returns. A null edit row returns
        /// without any message.
        /// </summary>
        private void addToModel()
        {
            // Validate date
            if (!da.SelectedDate.HasValue)
            {
                PelbeVan.cs.MessageBox1.ShowN("Please select a date", "Purchase return");
                da.Focus();
                return;
            }

            if (mdList.InventoryDtx == null) return;

            // A return reason is required before the item is even checked. Only an exact empty
            // string fails this test.
            if (mdList.InventoryDtx.Notes == "")
            {
                PelbeVan.cs.MessageBox1.ShowI("Please enter Return reason", "");
                notes.Focus();
                return;
            }

            if (string.IsNullOrEmpty(mdList.InventoryDtx.Itemname))
            {
                PelbeVan.cs.MessageBox1.ShowN("please select item");
                return;
            }

            // Add to return collection
            mdList.AddReturn(mdList.InventoryDtx.ShallowCopy());
            // Refresh redraws the grid with the new entry. The button style is reset because
            // editreturn_Click_1 switches it to UpdateButton while a row is being edited.
            DataGridTest.Items.Refresh();
            addbtn_Copy3.Style = FindResource("AddButton") as Style;
            // The list keeps the copy, and this object stays as the edit row for the next item.
            // editreturn_Click_1 and billno_TextChanged also call Dispose on it before reuse.
            mdList.InventoryDtx.Dispose();
        }
        /// <summary>
        /// Writes one return row straight to inventory from the text boxes, instead of going
        /// through the list as save does. Example: price 50 and quantity 3 store Qty -3 and
        /// TotalPrice 150, because the total is computed from the unnegated text.
        /// </summary>
        public void additem()
        {
            try
            {
                if (!string.IsNullOrEmpty(qnty.Text) && !string.IsNullOrEmpty(uidtxt.Text))
                {
                    double buyingPrice = Convert.ToDouble(ItemBuyingPriceNEW.Text);
                    double Qty = Convert.ToDouble(qnty.Text);
                    Qty *= -1;
                    double total = Convert.ToDouble(ItemBuyingPriceNEW.Text) * Convert.ToDouble(qnty.Text);

                    // Date and SDate come from da_Copy1 and DDate from da. mfg and exp are stored
                    // blank, account is 'Cash' and Ref is 'Return'.
                    string _cmd = "INSERT INTO `inventory` (`uid`, `Date`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, `Supplier`, `Qty`, `TotalPrice`, `BillNo`, `InvId`, `DDate`, `SDate`,`Tax`,`MRP`,`mfg`,`exp`,`account`,`Notes`,`Ref`) VALUES ('" + PelbeVanDb.MEs(uidtxt.Text) + "', '" + da_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "', '" + PelbeVanDb.MEs(ItemnameNEW.Text) + "', '" + buyingPrice.ToString() + "', '" + PelbeVanDb.MEs(ItemSellingPriceNEW.Text) + "',  '" + PelbeVanDb.MEs(Supp.Text) + "', '" + Qty.ToString() + "', '" + total.ToString() + "', '" + PelbeVanDb.MEs(PrchRtrnBillNo.Text) + "', '" + PelbeVanDb.MEs(invid.Text) + "', '" + da.SelectedDate.Value.ToString("yyyy-MM-dd") + "', '" + da_Copy1.SelectedDate.Value.ToString("yyyy-MM-dd") + "','" + PelbeVanDb.MEs(Tax.Text) + "','','','Cash','" + PelbeVanDb.MEs(notes.Text) + "','Return');";
                    PelbeVanDb.MySQLWork(_cmd, "Added");
                }
                else
                {
                    MessageBox1.ShowMD("Select Item and Qty");
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }
        /// <summary>
        /// Fills mdList.Data from the stored rows of mdList.InvId through loadall1.
        /// </summary>
        private void loadlist()
        {
            string _invid = mdList.InvId;
            loadall1(_invid);
            DataContext = mdList;
        }
        /// <summary>
        /// Loads an item from purchase history when Allitems is unchecked. It matches rows with uid
        /// s for the supplier in Supp, skips Disable and Return rows, and narrows to billno when
        /// that is set. Only the first matching row is used.
        /// </summary>
        public void loadall(string s)
        {
            string _sql = "";
            if (!string.IsNullOrEmpty(billno.Text))
            {
                _sql = " and BillNo = '" + PelbeVanDb.MEs(billno.Text) + "'";
            }
            if (!string.IsNullOrEmpty(s))
            {
                DataTable _dt = PelbeVanDb.MySQLSelectAda("select * from `inventory` where Ref!='Disable' and Ref!='Return' " + _sql + " and (uid = '" + PelbeVanDb.MEs(s) + "') AND `Supplier`='" + PelbeVanDb.MEs(Supp.Text) + "' ");
                // A failed query returns silently. An empty result tells the user no data was
                // found and leaves the previous edit row in place.
                if (_dt == null) { return; }
                if (_dt.Rows.Count == 0)
                {
                    MessageBox1.ShowMD("No data found");
                    return;
                }
                // A fresh edit row replaces the old one, so no value from the previous item
                // remains on it.
                mdList.InventoryDtx = new NewInventoryMd();
                mdList.InventoryDtx.BuyingPrice = ZendeRixHelper.ToDouble(_dt.Rows[0]["ItemBuyingPrice"].ToString());
                mdList.InventoryDtx.Itemname = _dt.Rows[0]["Itemname"].ToString();
                mdList.InventoryDtx.BillNo = _dt.Rows[0]["BillNo"].ToString();
                mdList.InventoryDtx.InvId = _dt.Rows[0]["InvId"].ToString();
                mdList.InventoryDtx.Qty = Convert.ToDouble(_dt.Rows[0]["Qty"].ToString());
                mdList.InventoryDtx.ItemSellingPrice = Convert.ToDouble(_dt.Rows[0]["ItemSellingPrice"].ToString());
                mdList.InventoryDtx.uid = _dt.Rows[0]["uid"].ToString();
                mdList.InventoryDtx.Tax = ZendeRixHelper.ToDouble(_dt.Rows[0]["Tax"].ToString());
                mdList.InventoryDtx.exp = _dt.Rows[0]["exp"].ToString();
                // Stock here is the quantity of that purchase row. loadalll and loadaall read
                // Stock from the stock table instead.
                mdList.InventoryDtx.Stock = _dt.Rows[0]["Qty"].ToString();
                mdList.InventoryDtx.mfg = _dt.Rows[0]["mfg"].ToString();
                mdList.InventoryDtx.mrp = ZendeRixHelper.ToDouble(_dt.Rows[0]["mrp"].ToString());
                mdList.InventoryDtx.Discount = ZendeRixHelper.ToDouble(_dt.Rows[0]["Discount"].ToString());
                // The purchased quantity read above is overwritten. A return starts at 1, and the
                // qnty box gets focus with its text selected so typing replaces it.
                mdList.InventoryDtx.Qty = 1;
                mdList.InventoryDtx.Supplier = Supp.Text;
                mdList.InventoryDtx.SupplierId = _dt.Rows[0]["SupplierId"].ToString();

                mdList.InventoryDtx.inputchange();
                qnty.Focus();
                qnty.SelectAll();
                DataContext = mdList;

            }
        }
        /// <summary>
        /// Loads an item from the items table by UID when Allitems is checked. Tax comes from VAT,
        /// prices from BuyingPrice, SellingPrice and MRP, and mfg and exp are blank because the row
        /// has no batch.
        /// </summary>
        public void loadalll(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                DataTable _dt = PelbeVanDb.MySQLSelectAda("select * from `items` where  UID = '" + PelbeVanDb.MEs(s) + "'");
                if (_dt == null) { return; }
                if (_dt.Rows.Count == 0)
                {
                    MessageBox1.ShowMD("No data found");
                    return;
                }
                mdList.InventoryDtx = new NewInventoryMd();
                mdList.InventoryDtx.BuyingPrice = ZendeRixHelper.ToDouble(_dt.Rows[0]["BuyingPrice"].ToString());
                mdList.InventoryDtx.Itemname = _dt.Rows[0]["Name"].ToString();
                if (!string.IsNullOrEmpty(_dt.Rows[0]["Qty"].ToString()))
                {
                    mdList.InventoryDtx.Qty = Convert.ToDouble(_dt.Rows[0]["Qty"].ToString());
                }
                mdList.InventoryDtx.ItemSellingPrice = Convert.ToDouble(_dt.Rows[0]["SellingPrice"].ToString());
                mdList.InventoryDtx.uid = _dt.Rows[0]["UID"].ToString();
                mdList.InventoryDtx.Tax = ZendeRixHelper.ToDouble(_dt.Rows[0]["VAT"].ToString());
                mdList.InventoryDtx.exp = "";
                mdList.InventoryDtx.mfg = "";
                mdList.InventoryDtx.mrp = ZendeRixHelper.ToDouble(_dt.Rows[0]["MRP"].ToString());
                // Stock is a separate single-value query on the stock table for the same UID.
                mdList.InventoryDtx.Stock = PelbeVanDb.MySQLString("SELECT Stock FROM stock where UID = '" + PelbeVanDb.MEs(_dt.Rows[0]["UID"].ToString()) + "'");
                mdList.InventoryDtx.Qty = 1;
                qnty.Focus();
                qnty.SelectAll();
                DataContext = mdList;
            }
        }
        /// <summary>
        /// Loads the first non-Disabled inventory row for uid with no supplier or bill filter. Tax
        /// is taken from the items table's VAT. It binds only grdItemAdd to the new edit row, and
        /// it also moves mdList.Date to that row's date.
        /// </summary>
        public void loadaall(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                DataTable _dt = PelbeVanDb.MySQLSelectAda("select * from `inventory` where Ref!='Disable' and uid = '" + PelbeVanDb.MEs(s) + "' ");
                if (_dt == null) { return; }
                if (_dt.Rows.Count == 0)
                {
                    MessageBox1.ShowMD("No data found");
                    return;
                }
                mdList.InventoryDtx = new NewInventoryMd();
                mdList.InventoryDtx.BuyingPrice = ZendeRixHelper.ToDouble(_dt.Rows[0]["ItemBuyingPrice"].ToString());
                mdList.InventoryDtx.Itemname = _dt.Rows[0]["Itemname"].ToString();
                mdList.InventoryDtx.Qty = Convert.ToDouble(_dt.Rows[0]["Qty"].ToString());
                mdList.InventoryDtx.ItemSellingPrice = Convert.ToDouble(_dt.Rows[0]["ItemSellingPrice"].ToString());
                mdList.InventoryDtx.uid = _dt.Rows[0]["uid"].ToString();
                mdList.InventoryDtx.Tax = ZendeRixHelper.ToDouble(PelbeVanDb.MySQLString("select VAT from `items` where uid = '" + PelbeVanDb.MEs(_dt.Rows[0]["uid"].ToString()) + "'"));
                mdList.InventoryDtx.exp = _dt.Rows[0]["exp"].ToString();
                mdList.InventoryDtx.mfg = _dt.Rows[0]["mfg"].ToString();
                mdList.InventoryDtx.mrp = ZendeRixHelper.ToDouble(_dt.Rows[0]["mrp"].ToString());
                mdList.InventoryDtx.itemDiscount = ZendeRixHelper.ToDouble(_dt.Rows[0]["itemDiscount"].ToString());
                mdList.InventoryDtx.Discount = ZendeRixHelper.ToDouble(_dt.Rows[0]["Discount"].ToString());
                mdList.InventoryDtx.Stock = PelbeVanDb.MySQLString("SELECT Stock FROM stock where uid = '" + PelbeVanDb.MEs(_dt.Rows[0]["uid"].ToString()) + "'");
                mdList.InventoryDtx.Qty = 1;
                // DateTime.Parse throws if the stored Date text cannot be parsed, and that
                // exception leaves this method.
                mdList.Date = DateTime.Parse(_dt.Rows[0]["Date"].ToString());
                mdList.InventoryDtx.Supplier = Supp.Text;
                mdList.InventoryDtx.SupplierId = _dt.Rows[0]["SupplierId"].ToString();
                qnty.Focus();
                qnty.SelectAll();
                grdItemAdd.DataContext = mdList.InventoryDtx;
            }
        }
        /// <summary>
        /// Rebuilds the list from every stored row of one InvId in slno order. Stored quantities
        /// are negative, so they are negated back for display; for example a stored -3 shows as 3,
        /// and save negates it again.
        /// </summary>
        public void loadall1(string s)
        {
            if (!string.IsNullOrEmpty(s))
            {
                DataTable _dt = PelbeVanDb.MySQLSelectAda("select * from `inventory` where `InvId` = '" + PelbeVanDb.MEs(s) + "'  order by slno");
                if (_dt == null) { return; }
                if (_dt.Rows.Count == 0) { return; }

                NewInventoryMd _newInventoryMd;
                foreach (DataRow _data in _dt.Rows)
                {
                    _newInventoryMd = new NewInventoryMd();
                    _newInventoryMd.BuyingPrice = ZendeRixHelper.ToDouble(_data["ItemBuyingPrice"].ToString());
                    _newInventoryMd.Itemname = _data["Itemname"].ToString();
                    _newInventoryMd.BillNo = _data["BillNo"].ToString();
                    _newInventoryMd.Qty = ZendeRixHelper.ToDouble(_data["Qty"].ToString() )* -1;
                    _newInventoryMd.ItemSellingPrice = ZendeRixHelper.ToDouble(_data["ItemSellingPrice"].ToString());
                    _newInventoryMd.uid = _data["uid"].ToString();
                    _newInventoryMd.Tax = ZendeRixHelper.ToDouble(_data["Tax"].ToString());
                    _newInventoryMd.exp = _data["exp"].ToString();
                    _newInventoryMd.mfg = _data["mfg"].ToString();
                    _newInventoryMd.mrp = ZendeRixHelper.ToDouble(_data["mrp"].ToString());
                    // These run for every row, so mdList.Date, the da picker and mdList.Supplier
                    // end with the last row's values.
                    mdList.Date = DateTime.Parse(_data["Date"].ToString());
                    da.SelectedDate = Convert.ToDateTime(_data["Date"].ToString());
                    _newInventoryMd.Supplier = _data["Supplier"].ToString();
                    mdList.Supplier = _data["Supplier"].ToString();
                    // The SupplierId of every entry comes from the first row, not from the current
                    // row.
                    _newInventoryMd.SupplierId = _dt.Rows[0]["SupplierId"].ToString();
                    mdList.SupplierId = _dt.Rows[0]["SupplierId"].ToString();
                    _newInventoryMd.Discount = ZendeRixHelper.ToDouble(_data["Discount"].ToString());
                    _newInventoryMd.Notes = _data["Notes"].ToString();
                    _newInventoryMd.inputchange();
                    qnty.Focus();
                    // The copy goes into the list. The working object is disposed, and a new one
                    // is created on the next pass.
                    mdList.Data.Add(_newInventoryMd.ShallowCopy());
                    _newInventoryMd.Dispose();
                }
            }
        }
        private void Delete(object sender, RoutedEventArgs e)
        {
            deletef();
        }
        /// <summary>
        /// After a Yes answer, deletes every inventory row whose InvId is in the invid box,
        /// directly in the database.
        /// </summary>
        private async void deletef1()
        {
            MessageBoxResult _messageBoxResult;
            _messageBoxResult = await MessageBox1.ShowMD("Are you sure you want to delete this item?", "Delete", MessageBoxButton.YesNo);
            if (_messageBoxResult == MessageBoxResult.Yes)
            {
                PelbeVanDb.MySQLWork("delete from `inventory` where InvId = '" + PelbeVanDb.MEs(invid.Text) + "'");
            }
        }
        /// <summary>
        /// Removes only the selected grid entry, and only from the in-memory list. Stored rows
        /// change when save rewrites the whole InvId.
        /// </summary>
        public async void deletef()
        {
            if (await MessageBox1.ShowMD("Are You Sure Delete the current row.\n\nProceed?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                if (DataGridTest.SelectedItem != null)
                {
                    mdList.Data.Remove(DataGridTest.SelectedItem as NewInventoryMd);
                }
            }
        }
        /// <summary>
        /// Adds one ComboBoxItem per supplier, sorted by name. Content holds the name, Tag the id
        /// and DataContext the whole DataRow. The first supplier is then selected and its id copied
        /// to cusid. Items are cleared before the null check, so a failed query leaves the box
        /// empty.
        /// </summary>
        public void loadsup()
        {
            try
            {
                DataTable _dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM `supplier` order by `Supplier` asc; ");
                Supp.Items.Clear();
                if (_dt == null) { return; }
                if (_dt.Rows.Count == 0) { return; }
                foreach (DataRow _data in _dt.Rows)
                {
                    ComboBoxItem _cmbItem = new();
                    _cmbItem.Content = _data["Supplier"].ToString();
                    _cmbItem.DataContext = _data;
                    _cmbItem.Tag = _data["Supplierid"].ToString();
                    Supp.Items.Add(_cmbItem);
                }
                Supp.SelectedIndex = 0;
                var _dataDR = ((Supp.SelectedItem as ComboBoxItem).DataContext as DataRow);
                cusid.Text = _dataDR["Supplierid"].ToString();
            }
            catch
            {
                MessageBox1.ShowMD("Error in Supplier Load");
            }
        }

        private void DataGridTest_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                deletef();
            }
        }
        /// <summary>
        /// Returns true when str has any character other than a digit or a dot, so true means
        /// reject. For example "5" gives false and "a" gives true. Several dots, as in "1.2.3",
        /// still pass.
        /// </summary>
        private static bool IsTextNumeric(string str)
        {
            Regex reg = new("[^0-9.]");
            return reg.IsMatch(str);
        }

        /// <summary>
        /// Enter in the quantity box adds the edit row, the same as the add button.
        /// </summary>
        private void qnty_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                addToModel();
            }
        }
        /// <summary>
        /// Setting Handled to true drops the typed text, so only digits and dots reach the box.
        /// </summary>
        private void NumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = IsTextNumeric(e.Text);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }


        public void LoadCmbItems(string invId = "")
        {
            DataTable? _dt = null;
            if (_dt.Rows.Count > 0)
            {
                foreach (DataRow _data in _dt.Rows)
                {
                    ComboBoxItem _cmbItem = new();
                    _cmbItem.Content = _data["uid"].ToString() + " - " + _data["Itemname"].ToString();
                    _cmbItem.DataContext = _data;
                }
            }
        }

        /// <summary>
        /// Opens the bill view for the supplier name in Supp as a window owned by the main window.
        /// An empty supplier only shows an error.
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Supp.Text == "")
                {
                    PelbeVan.cs.MessageBox1.ShowE("Select Supplier First");
                }
                else
                {
                    new Inventoryx.InvBillView1(Supp.Text)
                    {
                        Owner = PelbeVanMainHelper._main
                    }.Show();
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Builds one command string in this order: delete the old rows and the PurchaseReturn
        /// moredetails record of the InvId, insert all list rows, then insert the new moredetails
        /// record. Running it as one call keeps an edited return from ending up with both old and
        /// new rows.
        /// </summary>
        private void save()
        {
            string _sqlInsert = "INSERT INTO `inventory` (`uid`, `Date`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, `Supplier`,`SupplierId`, `Qty`, `TotalPrice`, `BillNo`, `InvId`, `DDate`, `SDate`,`Tax`,`MRP`,`mfg`,`exp`,`account`,`Notes`,`Ref`) VALUES ";
            List<string> _sqlInsertValues = new();
            var _InvId = "";

            if (mdList != null)
            {
                if (!mdList.isEditing)
                {
                    // The chained assignment stores the fresh id on the model too, so BillPrint
                    // prints the id that was just written.
                    _InvId = mdList.InvId = PelbeVanDb.MySQLString("SELECT COALESCE(MAX(InvId),1000)+1 FROM `inventory`");
                }
                else
                {
                    _InvId = mdList.InvId;
                }
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowE("sddfg");
            }
            // For a new InvId the deletes match nothing. For an edit they remove the stored rows
            // that the list is about to replace.
            string _sqlEditDelete = " DELETE FROM `inventory` WHERE `InvId` = '" + PelbeVanDb.MEs(_InvId) + "'; DELETE FROM `moredetails` WHERE `RefNo` = '" + PelbeVanDb.MEs(_InvId) + "' AND `Table` = 'inventory' AND `mode`='PurchaseReturn'; ";
            // _invetorymore is serialized to JSON with Newtonsoft's JsonConvert and escaped into
            // the MoreDetails column.
            string _sqlMore = " INSERT INTO `moredetails` (`RefNo`, `Table`, `mode`, `MoreDetails`) VALUES ('" + PelbeVanDb.MEs(_InvId) + "','inventory','PurchaseReturn','" + PelbeVanDb.MEs(JsonConvert.SerializeObject(mdList._invetorymore)) + "'); ";

            foreach (NewInventoryMd item in mdList.Data)
            {
                // Each row stores Qty negated, so an entry of 3 is written as -3, and TotalPrice
                // takes TotalPricewithTax. Date is mdList.Date and the supplier name is Supp's
                // text for every row, not each entry's own values.
                _sqlInsertValues.Add("('" + PelbeVanDb.MEs(item.uid) + "', '" + mdList.Date.ToString("yyyy-MM-dd") + "', '" + PelbeVanDb.MEs(item.Itemname) + "','" + item.BuyingPrice.ToString() + "', '" + item.ItemSellingPrice.ToString() + "','" + PelbeVanDb.MEs(Supp.Text) + "','" + PelbeVanDb.MEs(item.SupplierId) + "','" + (item.Qty * -1).ToString() + "','" + item.TotalPricewithTax.ToString() + "','" + PelbeVanDb.MEs(item.BillNo) + "', '" + PelbeVanDb.MEs(_InvId) + "','" + item.DDate + "','" + item.SDate + "', '" + item.Tax.ToString() + "','" + item.mrp.ToString() + "','" + PelbeVanDb.MEs(item.mfg) + "', '" + PelbeVanDb.MEs(item.exp) + "','" + item.account + "','" + PelbeVanDb.MEs(item.Notes) + "','Return')");
            }

            string _sql = _sqlInsertValues.Count > 0 ? _sqlInsert + string.Join(", ", _sqlInsertValues.ToArray()) + ";" : "";
            // Delete, insert and details insert go in one command string. The rows are joined with
            // ", " after the VALUES keyword, for example two lines give "VALUES (...), (...)", and
            // the row insert is left out when the list is empty.
            PelbeVanDb.MySQLWork(_sqlEditDelete + _sql + _sqlMore, "Done");

            // Runs after the write. Then the success message is shown and the window closes.
            PelbeVanItemHelper.WorkerMethodAsync();
            PelbeVan.cs.MessageBox1.ShowS("Purchase returned");
            Close();
        }
        private void cmbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void cmbItems_DropDownClosed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// The Allitems checkbox decides whether the entry's Tag uid is looked up in the items
        /// table or in purchase history. The search box shows the picked text, and the popup is
        /// closed.
        /// </summary>
        private void SelectData(string ddt)
        {
            try
            {
                if (Itemlist.SelectedItem != null)
                {
                    if (Allitems.IsChecked == true)
                    {
                        var item = Itemlist.SelectedItem as ListBoxItem;
                        cmbItems.Text = item.Content.ToString();
                        loadalll(item.Tag.ToString());
                        item.Tag = 0;
                        siOpenItemList.IsOpen = false;
                    }
                    else
                    {
                        var item = Itemlist.SelectedItem as ListBoxItem;
                        cmbItems.Text = item.Content.ToString();
                        loadall(item.Tag.ToString());
                        item.Tag = 0;
                        siOpenItemList.IsOpen = false;
                    }
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message);
            }
        }
        /// <summary>
        /// Puts the picked bill number in billno. That change runs billno_TextChanged, which clears
        /// the item search and lists the bills again.
        /// </summary>
        private void SelectBillData(string ddt)
        {
            if (billlist.SelectedItem != null)
            {
                var item = billlist.SelectedItem as ListBoxItem;
                billno.Text = item.Content.ToString();
                siOpenbilllist.IsOpen = false;
            }
        }
        /// <summary>
        /// Enter picks the highlighted entry, the same as a mouse click.
        /// </summary>
        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Itemlist.SelectedItem != null)
                {
                    SelectData(Itemlist.SelectedItem.ToString());
                }
            }
            else if (e.Key == Key.Up)
            {
                // Pressing Up on the first list entry is counted, and focus is only set again on
                // the second such press. upPressesAtTop stores that count and starts over at 0.
                if (Itemlist.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if (upPressesAtTop == 2)
                    {
                        Itemlist.Focus();
                          upPressesAtTop = 0;
                    }
                }
            }
        }

        /// <summary>
        /// This searches past purchases of the chosen supplier, within billno if set, whose item
        /// name or uid contains searchText. Return rows are left out. Each entry shows the item discount,
        /// and its Tag carries the uid that SelectData passes on.
        /// </summary>
        private void LoadInventry(string searchText)
        {
            try
            {
                if (!string.IsNullOrEmpty(cmbItems.Text))
                {
                    var dt = new DataTable();
                    string _sql = "";
                    siOpenItemList.IsOpen = false;
                    if (!string.IsNullOrEmpty(billno.Text))
                    {
                        _sql = " and  (`BillNo`= '" + PelbeVanDb.MEs(billno.Text) + "') ";
                    }
                    // DISTINCT covers name, uid and discount together, so an item bought at two
                    // discounts is listed twice.
                    dt = PelbeVanDb.MySQLSelectAda("SELECT distinct Itemname,uid,itemDiscount FROM  inventory   where `Supplier`='" + PelbeVanDb.MEs(Supp.Text) + "'" + _sql + " and Ref!='Return' AND (`Itemname` like '%" + PelbeVanDb.MEs(searchText) + "%'  or uid like '%" + PelbeVanDb.MEs(searchText) + "%') ;");

                    Itemlist.Items.Clear();
                    if (dt == null) { return; }
                    if (dt.Rows.Count <= 0) { return; }
                    foreach (DataRow _data in dt.Rows)
                    {
                        ListBoxItem _lstItem = new ListBoxItem();
                        // The entry text joins the name and discount. For example an item Pen with
                        // discount 2 shows as "Pen ,  Disc:2".
                        _lstItem.Content = _data["Itemname"].ToString() + " ,  Disc:" + _data["itemDiscount"].ToString();
                        _lstItem.ToolTip = _data["uid"].ToString();
                        _lstItem.Tag = _data["uid"].ToString();
                        Itemlist.Items.Add(_lstItem);
                    }

                    // The popup opens only when at least one entry was added. The early returns
                    // above leave it closed.
                    if (Itemlist != null && Itemlist.Items.Count > 0) siOpenItemList.IsOpen = true; else siOpenItemList.IsOpen = false;
                }
                else
                {
                    siOpenItemList.IsOpen = false;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Searches the whole items table by name, UID or code. Each entry shows the name and
        /// carries the UID in Tag for SelectData. Exceptions are swallowed by the empty catch.
        /// </summary>
        private async void LoadAlldata(string searchText)
        {
            try
            {
                if (!string.IsNullOrEmpty(cmbItems.Text))
                {
                    DataTable _dt;
                    siOpenItemList.IsOpen = false;
                    _dt = await PelbeVanDb.MySQLSelectAda("SELECT Name,UID,code FROM items where (`Name` like '%" + PelbeVanDb.MEs(searchText) + "%'  or UID like '%" + PelbeVanDb.MEs(searchText) + "%' or code like '%" + PelbeVanDb.MEs(searchText) + "%') ;", true);

                    Itemlist.Items.Clear();
                    if (_dt == null) { return; }
                    if (_dt.Rows.Count <= 0) { return; }
                    foreach (DataRow _data in _dt.Rows)
                    {
                        ListBoxItem _lstItem = new ListBoxItem();
                        _lstItem.Content = _data["Name"].ToString();
                        _lstItem.ToolTip = _data["UID"].ToString();
                        _lstItem.Tag = _data["UID"].ToString();
                        Itemlist.Items.Add(_lstItem);
                    }
                    if (Itemlist != null && Itemlist.Items.Count > 0) siOpenItemList.IsOpen = true; else siOpenItemList.IsOpen = false;
                }
                else
                {
                    siOpenItemList.IsOpen = false;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Focusing the list reopens its popup, which may have been closed by a search that found
        /// nothing.
        /// </summary>
        private void itemlist_GotFocus(object sender, RoutedEventArgs e)
        {
            siOpenItemList.IsOpen = true;
        }

        private void itemlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Itemlist.SelectedItem == null) { return; }
            SelectData(Itemlist.SelectedItem.ToString());
        }

        /// <summary>
        /// Each change to the text runs a new query. Allitems picks between the items table and the
        /// supplier's purchase history.
        /// </summary>
        private void cmbItems_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Allitems.IsChecked == true)
            {
                LoadAlldata(cmbItems.Text);
            }
            else
            {
                LoadInventry(cmbItems.Text);
            }
        }

        /// <summary>
        /// Down moves into the result list with its first entry selected. itemlist_KeyUp then
        /// handles Up presses at the top of that list.
        /// </summary>
        private void cmbItems_KeyUp(object sender, KeyEventArgs e)
        {

            if (e.Key == Key.Down)
            {
                Itemlist.Focus();
                Itemlist.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Enter moves focus to the next control in tab order, and Handled stops the key from going
        /// any further.
        /// </summary>
        private void cmbItems_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    TraversalRequest? request = new TraversalRequest(FocusNavigationDirection.Next);
                    UIElement? elemet = Keyboard.FocusedElement as UIElement;
                    if (elemet != null) { elemet.MoveFocus(request); }
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message);
            }
        }

        private void SavePrintBtn_Click(object sender, RoutedEventArgs e)
        {

        }

        public void saveandprint(string inovicetype, bool print = true)
        {
        }
        /// <summary>
        /// save runs first and closes the window, then printing uses the InvId that save stored on
        /// mdList together with the configured bill printer.
        /// </summary>
        public void BillPrint()
        {
            save();
            if (mdList != null)
            {
                mdList.Table = "PurchaseReturn";
                ZendeRix.cs.PrintBulid2.GetService().PrintPurchaseBill("PurchaseReturn", SettingsModel._PelbevanSet.BillPrinter1, "", mdList.InvId.ToString(), false, false);
                this.Close();
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Opens the payment dialog modally with the shared model. The check looks only at whether
        /// the grid has a DataContext, not at how many entries are in the list.
        /// </summary>
        private void btnPurchaseReturn_Click(object sender, RoutedEventArgs e)
        {
            if (DataGridTest.DataContext != null)
            {
                var _returnPuchase = new Inventoryx.purchaseReturnPay(mdList);
                _returnPuchase.ShowDialog();
            }else{
                MessageBox1.ShowMD("Please Add Items");
            }
        }

        private void CmbItemsSearch_Click(object sender, RoutedEventArgs e)
        {
            if (Allitems.IsChecked == true)
            {
                LoadAlldata(cmbItems.Text);
            }
            else
            {
                LoadInventry(cmbItems.Text);
            }
        }

        private void editreturn_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Moves the selected grid entry back into the edit row. It is removed from the list and
        /// the button switches to UpdateButton, so addToModel adds the changed version as a new
        /// entry.
        /// </summary>
        private void editreturn_Click_1(object sender, RoutedEventArgs e)
        {
            if (DataGridTest.SelectedItem != null)
            {
                if (mdList.InventoryDtx == null)
                    return;
                NewInventoryMd _sm = (NewInventoryMd)DataGridTest.SelectedItem;
                // The edit row is disposed first and then every field is copied from the selected
                // entry. The item name also goes into the search box.
                mdList.InventoryDtx.Dispose();
                mdList.InventoryDtx.BuyingPrice = _sm.BuyingPrice;
                mdList.InventoryDtx.Itemname = cmbItems.Text = _sm.Itemname;
                mdList.InventoryDtx.Qty = _sm.Qty;
                mdList.InventoryDtx.Ref = _sm.Ref;
                mdList.InventoryDtx.BillNo = _sm.BillNo;
                mdList.InventoryDtx.exp = _sm.exp;
                mdList.InventoryDtx.uid = _sm.uid;
                mdList.InventoryDtx.InvId = _sm.InvId;
                mdList.InventoryDtx.ItemSellingPrice = _sm.ItemSellingPrice;
                mdList.InventoryDtx.ItemId = _sm.ItemId;
                mdList.InventoryDtx.mfg = _sm.mfg;
                mdList.InventoryDtx.DDate = _sm.DDate;
                mdList.InventoryDtx.Notes = _sm.Notes;
                mdList.InventoryDtx.SupplierId = _sm.SupplierId;
                mdList.InventoryDtx.InvType = _sm.InvType;
                mdList.InventoryDtx.Tax = _sm.Tax;
                mdList.InventoryDtx.Table = _sm.Table;
                mdList.InventoryDtx.Supplier = _sm.Supplier;
                mdList.InventoryDtx.SDate = _sm.SDate;
                mdList.InventoryDtx.Discount = _sm.Discount;
                mdList.InventoryDtx.inputchange();
                mdList.Data.Remove(DataGridTest.SelectedItem as NewInventoryMd);
                addbtn_Copy3.Style = this.FindResource("UpdateButton") as Style;
                // Closes the item popup after the search box text was set above.
                siOpenItemList.IsOpen = false;
                DataContext = mdList;

            }else{
                MessageBox1.ShowI("Please select row","Edit purchase");
            }
        }

        /// <summary>
        /// Keeps cusid in step with the supplier chosen in the drop-down.
        /// </summary>
        private void Supp_DropDownClosed(object sender, EventArgs e)
        {
            if (Supp.SelectedItem != null)
            {
                var dt = ((Supp.SelectedItem as ComboBoxItem).DataContext as DataRow);
                cusid.Text = dt["Supplierid"].ToString();
            }
        }

        /// <summary>
        /// A new bill number makes the loaded item and the item search stale. Both are cleared
        /// before the bill list is queried.
        /// </summary>
        private void billno_TextChanged(object sender, TextChangedEventArgs e)
        {
            mdList.InventoryDtx.Dispose();
            cmbItems.Text = "";
            LoadBillInventry(billno.Text);
        }
        private void LoadBillInventry(string bill)
        {
            if (!string.IsNullOrEmpty(billno.Text))
            {
                var dt = new DataTable();
                siOpenbilllist.IsOpen = false;
                // GROUP BY BillNo gives one entry per bill. Only the supplier's non-Return rows
                // whose bill number contains the typed text are matched.
                dt = PelbeVanDb.MySQLSelectAda("SELECT BillNo FROM  inventory where `Supplier`='" + PelbeVanDb.MEs(Supp.Text) + "' and Ref!='Return' AND (`BillNo` like '%" + PelbeVanDb.MEs(bill) + "%') group by BillNo;");

                billlist.Items.Clear();
                if (dt == null) { return; }
                if (dt.Rows.Count <= 0) { return; }
                foreach (DataRow _data in dt.Rows)
                {
                    ListBoxItem _lstItem = new ListBoxItem();
                    _lstItem.Content = _data["BillNo"].ToString();
                    _lstItem.Tag = _data["BillNo"].ToString();
                    billlist.Items.Add(_lstItem);
                }

                siOpenbilllist.IsOpen = true;
            }
            else
            {
                siOpenbilllist.IsOpen = false;
            }
        }

        private void billlist_GotFocus(object sender, RoutedEventArgs e)
        {
            siOpenbilllist.IsOpen = true;
        }

        /// <summary>
        /// Down selects the first bill, like the Down key in the item search.
        /// </summary>
        private void billlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                billlist.Focus();
                billlist.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A click picks the bill through SelectBillData.
        /// </summary>
        private void billlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (billlist.SelectedItem == null) { return; }
            SelectBillData(billlist.SelectedItem.ToString());
        }
    }
}
