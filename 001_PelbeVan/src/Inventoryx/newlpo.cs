/*
 * Window for building a purchase order. It works on a copy of the given InvetoryList, or on a new
 * one, and uses that list's _invetoryitem as the entry row. AddLpo validates the entry and then
 * merges it into Data by supplier and Itemuid or appends a copy. It then refreshes listOrdersTable
 * through PelbeVanInventoryHelper.LoadLpo. The Next button toggles the save card, and both save
 * buttons pass the list to SaveLPO with a print flag and then close the window. Key handlers move
 * focus between the item name box and the suggestion popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using PelbeVan.Items;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SupplierModel;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Interaction logic for NewLPO.xaml
    /// </summary>


    public partial class NewLPO : Window
    {
        int upPressesAtTop = 0;
        private List<ItemsMain> _items = new List<ItemsMain>();
        public InvetoryList _invetorylist;
        /// <summary>
        /// A null argument gives a fresh empty list. DataContext, AddLpo and the save calls all use
        /// this same _invetorylist instance.
        /// </summary>
        public NewLPO(InvetoryList invetorylist)
        {
            InitializeComponent();
            _invetorylist = new InvetoryList();
            if (invetorylist != null)
            {
                _invetorylist = invetorylist.ShallowCopy();
            }
            this.DataContext = _invetorylist;
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Handled is set when the typed text contains a disallowed character, which stops it
            // from reaching the box. For example, "7" and "." pass, while "a" is dropped.
            e.Handled = IsTextNumeric(e.Text);
        }
        private static bool IsTextNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9.]");
            return reg.IsMatch(str);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no items at load the save card is hidden. A preloaded list keeps its UISaveCard
            // value.
            if (_invetorylist.Data.Count == 0)
            {
                _invetorylist.UISaveCard = false;
            }
            LoadToComboBox();
            LoadStaffName();
        }

        /// <summary>
        /// Selecting all of the text on focus lets new typing replace the whole value.
        /// </summary>
        private void uidx_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }

        private void itemName_GotFocus(object sender, RoutedEventArgs e)
        {

            itemName.CaretIndex = itemName.Text.Length;

        }

        private void Itemlist_GotFocus(object sender, RoutedEventArgs e)
        {
            PopupInvStockSearch.IsOpen = true;
        }

        public void selectitelmlist()
        {
            // Without a selection nothing happens and the popup stays open.
            if (itemlist.SelectedItem != null)
            {
                ItemsMain ss = itemlist.SelectedItem as ItemsMain;
                PopupInvStockSearch.IsOpen = false;
                itemName.Focus();
            }
        }

        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                selectitelmlist();
            }
            // The Up key on the first suggestion must be released twice in a row before focus goes
            // back to the item name box; upPressesAtTop counts those presses and then resets to 0.
            if (e.Key == Key.Up && itemlist.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    itemName.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        /// <summary>
        /// Turns Enter into a line break at the caret. For example, with the caret at 3 in "abcdef"
        /// the text becomes "abc" + NewLine + "def", and the caret moves to 3 plus the NewLine
        /// length.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    int caretIndex = textBox.CaretIndex;
                    textBox.Text = textBox.Text.Insert(caretIndex, Environment.NewLine);
                    textBox.CaretIndex = caretIndex + Environment.NewLine.Length;
                    // Marking the event handled stops it from routing on to other Enter handlers.
                    e.Handled = true;
                }
            }

        }

        private void itemlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            selectitelmlist();
        }

        /// <summary>
        /// On Enter this moves focus to the next control and then calls ChengeAll on the entry row.
        /// A failure in either step is shown in a message box.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    TraversalRequest tRequest = new TraversalRequest(FocusNavigationDirection.Next);
                    UIElement keyboardFocus = Keyboard.FocusedElement as UIElement;
                    if (keyboardFocus != null)
                    {
                        keyboardFocus.MoveFocus(tRequest);
                    }
                    e.Handled = true;
                    _invetorylist._invetoryitem.ChengeAll();
                }
            }
            catch (Exception w)
            {

                MessageBox1.ShowE(w.Message);
            }
        }
        public async void LoadStaffName()
        {
            try
            {
                // The await happens inside the try, so load failures are caught here even though
                // the method is async void.
                await PelbevanPref._hrmModel.LoadEmployeeList();
                StaffName.ItemsSource = PelbevanPref._hrmModel.EmployeeList;
                StaffName.Items.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        public void LoadToComboBox()
        {
            try
            {
                // The supplier list is only loaded while the combo is empty, but ItemsSource is
                // reassigned on every call.
                if (suppliercmb.Items.Count == 0)
                {
                    SupplierModel._SupplierList.LoadSupplier();
                }
                suppliercmb.ItemsSource = SupplierModel._SupplierList.Supplier;
            }
            catch (Exception e)
            {
                MessageBox1.ShowMD(e.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.Error, false);
            }
        }

        private void itemName_LostFocus(object sender, RoutedEventArgs e)
        {
            PopupInvStockSearch.IsOpen = false;
        }

        /// <summary>
        /// Down enters the suggestion list on its first item. Two Up releases there return focus
        /// (see itemlist_KeyUp).
        /// </summary>
        private void itemName_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                itemlist.Focus();
                itemlist.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The entry needs both an Itemuid and a NewItemname, and then a Supplier, each checked in
        /// that order with focus sent to the missing field.
        /// </summary>
        private void AddLpo()
        {
            try
            {
                if (!string.IsNullOrEmpty(_invetorylist._invetoryitem.Itemuid) && !string.IsNullOrEmpty(_invetorylist._invetoryitem.NewItemname))
                {

                    if (!string.IsNullOrEmpty(_invetorylist._invetoryitem.Supplier))
                    {
                        // A row counts as the same line only when both Supplier and Itemuid match.
                        // The same item from two suppliers stays as two rows.
                        InvetoryItem existitem = _invetorylist.Data.FirstOrDefault(item => item.Supplier == _invetorylist._invetoryitem.Supplier && item.Itemuid == _invetorylist._invetoryitem.Itemuid);
                        if (existitem != null)
                        {
                            // Quantities are summed; an existing Qty of 5 plus an entry Qty of 3
                            // gives 8.
                            existitem.Qty += _invetorylist._invetoryitem.Qty;
                            _invetorylist.ChengeData();
                            _invetorylist._invetoryitem.Dispose();
                        }
                        else
                        {
                            // A copy of the entry row is stored, not the entry object itself.
                            _invetorylist.AddData(_invetorylist._invetoryitem.ShallowCopy());
                        }
                        _invetorylist.Data.OrderBy(x => x.SlNo).ToList();
                        if (_invetorylist.Data.Count > 0)
                        {
                            LoadLpo();
                        }
                        // After a successful add, focus returns to uidx for the next item.
                        PopupInvStockSearch.IsOpen = false;
                        uidx.Focus();
                        addLpobtn.Style = FindResource("AddButton") as Style;
                    }
                    else
                    {
                        MessageBox1.ShowI("Please Select Supplier Name");
                        suppliercmb.Focus();
                        return;
                    }
                }
                else
                {
                    MessageBox1.ShowI("Please Select ItemName");
                    itemName.Focus();
                }
                
            }
            catch (Exception e)
            { MessageBox1.ShowE(e.Message); }
        }

        private void addLpobtn_Click(object sender, RoutedEventArgs e)
        {
            AddLpo();
        }

        private void newItemadd_Click(object sender, RoutedEventArgs e)
        {
            ItemsMaster items = new ItemsMaster();
            items.ShowDialog();
        }

        private void Nextbtn_Click(object sender, RoutedEventArgs e)
        {
            // With items present, each click flips UISaveCard and redraws the table. With no items
            // the user is prompted and focus goes to uidx.
            if (_invetorylist.Data.Count > 0)
            {
                _invetorylist.UISaveCard = !_invetorylist.UISaveCard;
                LoadLpo();
            }
            else
            {
                MessageBox1.ShowI("Please enter purchase order");
                uidx.Focus();
            }

        }
        private void LoadLpo()
        {
            // The helper receives a copy of the list, and whatever it returns becomes the table's
            // source. Items.Refresh then re-reads that source.
            listOrdersTable.ItemsSource = ZendeRix.cs.PelbeVanInventoryHelper.LoadLpo(_invetorylist.ShallowCopy());
            listOrdersTable.Items.Refresh();
        }

        private void btnInventorySettings_Click(object sender, RoutedEventArgs e)
        {

        }

        private void saveprintlpobtn_Click(object sender, RoutedEventArgs e)
        {
            // Saves with printing requested, then closes the window whatever SaveLPO did.
            PelbeVanInventoryHelper.SaveLPO(_invetorylist, true);
            Close();
        }

        private void savelpobtn_Click(object sender, RoutedEventArgs e)
        {
            // Same as above but with the print flag false.
            PelbeVanInventoryHelper.SaveLPO(_invetorylist, false);
            Close();
        }

        private void ShipmentCharge_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter in these boxes runs the same add path as the add button.
            if (e.Key == Key.Enter)
            {
                AddLpo();
            }
        }
    }
}
