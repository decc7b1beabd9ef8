/*
 * Lets the user build the item list of a job-card option. Typing in ItemNameTxt filters the shared
 * catalog ItemsModel._itemList into the itemlist popup. Picking an entry copies its UID, name and
 * child fields into _jcOption.JCItemOption. Add then turns that pending entry plus txtQty into a
 * row of _jcOption.Items: it replaces the row flagged by Edit, merges into a matching row, or
 * appends a new one. The window edits the OptionsList object the caller passed in, so the caller
 * sees every change, and the grid is refreshed by hand after each change.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using PelbeVan.cs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JCItemsModel = ZendeRix.Models.jobcardtyp.JobCardItem;

namespace PelbeVan.CRM.JobCard
{
    public partial class JobCardOptions : System.Windows.Window
    {

        /// <summary>
        /// The constructor replaces this with the caller's object, and the window reads and writes
        /// that shared instance.
        /// </summary>
        private OptionsList _jcOption = new OptionsList();

        public JobCardOptions(OptionsList jbctype) 
        {
            this.InitializeComponent();
            _jcOption = jbctype;
            this.DataContext = _jcOption;
        }

        private void GotFocus(object sender, RoutedEventArgs e)
        {
            itemlist.Visibility = Visibility.Visible;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Down reruns the search on the current text and moves focus into the list with the
            // first entry selected, so the user can keep choosing by keyboard.
            if (e.Key == Key.Down)
            {
                searchitem(ItemNameTxt.Text);
                itemlist.Visibility = Visibility.Visible;
                itemlist.Focus();
                itemlist.SelectedIndex = 0;
            }
        }
        private void ItemNameTxt_LostFocus(object sender, RoutedEventArgs e)
        {
            itemlist.Visibility = Visibility.Hidden;
        }

        private void ItemNameTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            searchitem(ItemNameTxt.Text);
        }
        private void itemlist_GotFocus(object sender, RoutedEventArgs e)
        {
            itemlist.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Counts Up presses made while the first list entry is selected; itemlist_KeyUp resets it
        /// after the second press.
        /// </summary>
        int upPressesAtTop = 0;
        /// <summary>
        /// Fills the popup in two groups, each sorted by name and compared case-insensitively:
        /// names starting with the text come first, then other items whose Name, NameAli or
        /// Description contains it. For "bo", "Bolt" goes in the first group and "Elbow" in the
        /// second, and the not-StartsWith clause keeps a prefix match from appearing twice. Empty
        /// text shows the whole catalog by name and leaves the popup's visibility unchanged.
        /// </summary>
        void searchitem(string item)
        {
            try
            {
                if (!String.IsNullOrEmpty(item))
                {
                    string itname = item;
                    // Matching uses the result of PelbeVanDb.MEs, not the raw typed text.
                    itname = PelbeVanDb.MEs(itname);

                    var b =
                        (from x in ItemsModel._itemList.ItemList
                         where
                             x.Name.ToLower().StartsWith(itname.ToLower())
                         orderby x.Name
                         select x).ToList();


                    var e =
                        (from x in ItemsModel._itemList.ItemList
                         where (x.Name.ToLower().Contains(itname.ToLower())
                                || x.NameAli.ToLower().Contains(itname.ToLower())
                                || x.Description.ToLower().Contains(itname.ToLower()))
                               && (!x.Name.ToLower().StartsWith(itname.ToLower()))
                         orderby x.Name
                         select x).ToList();


                    var g = b.Concat(e);

                    if (g != null)
                    {
                        itemlist.ItemsSource = g;
                    }


                    if (itemlist.Items.Count != 0)
                    {
                        itemlist.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        itemlist.Visibility = Visibility.Hidden;
                    }
                }
                else
                {
                    itemlist.ItemsSource =
                        (from x in ItemsModel._itemList.ItemList
                         orderby x.Name
                         select x).ToList();

                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a catalog entry with a null Name, NameAli or Description
                // making ToLower throw, is only written to the console, and the list is not
                // updated.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// IsTextNumeric returns true when the typed text has any character other than a digit or
        /// '.', and Handled = true then drops that input: "1.5" passes, "1a" is blocked. Repeated
        /// dots are not rejected here.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            e.Handled = IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string str)
        {
            Regex reg = new Regex("[^0-9.]");
            return reg.IsMatch(str);
        }

        private void btnItemAdd_Click(object sender, RoutedEventArgs e)
        {
            // Requires a picked item, because selctadditem and Edit are what fill UID. A catalog
            // entry whose UID was null arrives here as an empty string and is rejected too.
            if (string.IsNullOrEmpty(_jcOption.JCItemOption.UID))
            {
                MessageBox1.Alert("No items selected!", "", ZendeRix.Constants.MessageType.NO);
                ItemNameTxt.Focus();
                return;
            }

            // Zero and negative quantities are rejected before anything in Items changes.
            double qty2 = txtQty.Text.ToDouble();
            if (qty2 <= 0)
            {
                MessageBox1.Alert("Invalid Quantity!", "", ZendeRix.Constants.MessageType.NO);
                txtQty.Focus();
                return;
            }

            // Name comes from the text box at this moment, not from the picked catalog item, and
            // it is part of the key used for merging below.
            var jtemp = new JCItemsModel
            {
                Name = ItemNameTxt.Text,
                UID = _jcOption.JCItemOption.UID,
                Qty = qty2,
                childId = _jcOption.JCItemOption.childId,
                isChild = _jcOption.JCItemOption.isChild
            };

            // A row flagged by Edit is removed and replaced. Otherwise, a row with the same UID,
            // Name, childId and isChild gets this quantity added, so 2 stored plus 3 entered gives
            // 5. Otherwise a new row is added. Rows added are ShallowCopy results, not jtemp
            // itself, which is disposed below.
            if (_jcOption.Items.Where(x => x.isEditting == true).Count() > 0)
            {
                _jcOption.Items.Remove(y => y.isEditting == true);
                _jcOption.Items.Add(jtemp.ShallowCopy());
            }
            else if (_jcOption.Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name && x.childId == _jcOption.JCItemOption.childId && x.isChild == _jcOption.JCItemOption.isChild).Count() > 0)
            {
                _jcOption.Items.Where(x => x.UID == jtemp.UID && x.Name == jtemp.Name && x.childId == _jcOption.JCItemOption.childId && x.isChild == _jcOption.JCItemOption.isChild).FirstOrDefault().Qty += jtemp.Qty;
            }
            else
            {
                _jcOption.Items.Add(jtemp.ShallowCopy());
            }

            jtemp.Dispose();
            _jcOption.JCItemOption.Dispose();

            ItemNameTxt.Text = "";
            txtQty.Text = "1";
            itemlist.Visibility = Visibility.Hidden;

            // All stops at the first false, so the lambda returns true to make it visit every row
            // and clear each edit flag.
            _jcOption.Items.All(x => { x.isEditting = false; return true; });
            ViewdataTable();
        }

        void ViewdataTable()
        {
            // Rebuilds the grid's view so in-place changes, such as a merged quantity, show up.
            this.dgridItems.Items.Refresh();
        }



        /// <summary>
        /// Drops the pending entry and any edit in progress without changing rows in Items.
        /// </summary>
        private void btnItemCancel_Click(object sender, RoutedEventArgs e)
        {
            _jcOption.JCItemOption.Dispose();
            ItemNameTxt.Text = "";
            txtQty.Text = "1";
            itemlist.Visibility = Visibility.Hidden;
            _jcOption.Items.All(x => { x.isEditting = false; return true; });

        }

        /// <summary>
        /// Loads the selected row back into the form and flags a matching row with isEditting, so
        /// the next Add replaces that row instead of merging or appending.
        /// </summary>
        private void btnItemEdit_Click(object sender, RoutedEventArgs e)
        {

            if (dgridItems.SelectedItem == null)
            {
                MessageBox1.ShowN("Select an item to edit", "Delete", 2);
                return;
            }

            var selectedRow = dgridItems.SelectedItem as JCItemsModel;

            ItemNameTxt.Text = selectedRow.Name;
            txtQty.Text = selectedRow.Qty.ToString();
            _jcOption.JCItemOption = selectedRow.ShallowCopy();

            // Restores SelectedItem from the catalog entry with the same UID, ChildID and isChild;
            // if none matches, SelectedItem is not set here.
            if (ItemsModel._itemList.ItemList.Where(x => x.UID == selectedRow.UID && x.moredetails.ChildID == selectedRow.childId && x.moredetails.isChild == selectedRow.isChild).Count() > 0)
            {
                _jcOption.JCItemOption.SelectedItem = (from x in ItemsModel._itemList.ItemList where x.UID == selectedRow.UID && x.moredetails.ChildID == selectedRow.childId && x.moredetails.isChild == selectedRow.isChild select x).FirstOrDefault();
            }

            // Old flags are cleared first so that at most one row is flagged. The match uses
            // isChild, UID, Qty and childId, and only the first match is flagged.
            _jcOption.Items.All(x => { x.isEditting = false; return true; });
            if (_jcOption.Items.Where(z => z.isChild == selectedRow.isChild && z.UID == selectedRow.UID && z.Qty == selectedRow.Qty && z.childId == selectedRow.childId).Count() > 0)
            {
                _jcOption.Items.Where(z => z.isChild == selectedRow.isChild && z.UID == selectedRow.UID && z.Qty == selectedRow.Qty && z.childId == selectedRow.childId).FirstOrDefault().isEditting = true;
            }

            itemlist.Visibility = Visibility.Hidden;
            ViewdataTable();
        }

        private void btnItemDelete_Click(object sender, RoutedEventArgs e)
        {
            if (dgridItems.SelectedItem == null)
            {
                MessageBox1.ShowN("Select an item to delete", "Delete", 2);
                return;
            }

            var selectedRow = dgridItems.SelectedItem as JCItemsModel;
            // Compares by reference, so only the exact row object shown in the grid is removed.
            _jcOption.Items.Remove(x => x == selectedRow);

            ViewdataTable();
        }

        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                selctadditem();
            }

            // Up on the first entry has to be pressed twice before focus returns to the search
            // box.
            if (e.Key == Key.Up && itemlist.SelectedIndex == 0)
            {
                upPressesAtTop++;
                if (upPressesAtTop == 2)
                {
                    ItemNameTxt.Focus();
                    upPressesAtTop = 0;
                }
            }
        }

        private void itemlist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (itemlist.SelectedItem != null)
            {
                selctadditem();
            }
        }

        /// <summary>
        /// Copies the highlighted catalog entry into the pending option: its name and UID, plus
        /// ChildID and isChild from moredetails. A null UID becomes an empty string, which
        /// btnItemAdd rejects.
        /// </summary>
        public void selctadditem()
        {
            if (itemlist.SelectedItem != null)
            {
                _jcOption.JCItemOption.SelectedItem = itemlist.SelectedItem as ItemsMain;
                ItemNameTxt.Text = _jcOption.JCItemOption.SelectedItem.Name;
                _jcOption.JCItemOption.Name = _jcOption.JCItemOption.SelectedItem.Name;
                _jcOption.JCItemOption.UID = _jcOption.JCItemOption.SelectedItem.UID ?? "";
                _jcOption.JCItemOption.childId = _jcOption.JCItemOption.SelectedItem.moredetails.ChildID;
                _jcOption.JCItemOption.isChild = _jcOption.JCItemOption.SelectedItem.moredetails.isChild;
                itemlist.SelectedItem = null;
                itemlist.Visibility = Visibility.Hidden;
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            itemlist.Visibility = Visibility.Hidden;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing needs no save step, because the caller's OptionsList already holds every
            // change.
            this.Close();
        }
    }
}
