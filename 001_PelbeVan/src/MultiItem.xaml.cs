/*
 * Lets the user pick one row of an item's list (child, variant or batch rows) and copies that
 * row's fields into the InvoiceData passed in, then closes. The list, multiItemList, is the
 * window's DataContext and the control multi shows it. Digits typed collect in _char across key
 * presses; getEnteredNumber turns them into a number and HandleKeyDownEvent selects that 1-based
 * position. Enter or a double-click runs add; Escape or closing the dialog host closes without
 * copying.
 */
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for MultiItem.xaml
    /// </summary>
    public partial class MultiItem : Window
    {
        private ZendeRix.Models.SalesModel.MultiItemListModel multiItemList = new ZendeRix.Models.SalesModel.MultiItemListModel();
        ZendeRix.Models.SalesModel.InvoiceData _InvoiceData;
        private bool _childPopup;
        /// <summary>
        /// Digit buffer that lasts across key presses; getEnteredNumber appends to and trims it,
        /// and HandleKeyDownEvent clears it when its number runs past the list.
        /// </summary>
        string _char = "";

        public MultiItem(ZendeRix.Models.SalesModel.InvoiceData InvoiceData, bool childPopup)
        {   
            InitializeComponent();
            _InvoiceData = InvoiceData;
            _childPopup = childPopup;
            load();
            multi.Focus();
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            this.DataContext = multiItemList;
            
        }

        void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            
            int _int= 0;
            _int = getEnteredNumber(e);
            if (multiItemList!= null)
            {
                // A number past the end restarts the buffer with only the key just pressed. With
                // 12 rows, typing 1 selects row 1, then 3 makes 13, too large, so the buffer
                // becomes 3 and row 3 is selected.
                if (_int > multiItemList.multiItems.Count)
                {
                    _char = "";
                    _int = getEnteredNumber(e);
                }

                // Positions are 1-based, so 1 selects index 0; 0 or an empty buffer leaves the
                // selection alone.
                if (_int > 0 && _int <= multiItemList.multiItems.Count)
                {
                    multi.SelectedIndex = _int - 1;
                }
            }

        }
        /// <summary>
        /// Only unmodified digits count, from the top row or the keypad; other keys leave the
        /// buffer as it is, so the same number comes back again.
        /// </summary>
        public int getEnteredNumber(KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                {
                    if (e.Key >= Key.D0 && e.Key <= Key.D9)
                    {
                        _char += (e.Key - Key.D0).ToString();
                    }
                    else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                    {
                        _char += (e.Key - Key.NumPad0).ToString();
                    }
                }
            }

            // Backspace drops the last digit, so 1, 2, Backspace leaves 1; Escape closes without
            // copying anything.
            if (e.Key == Key.Back && _char.Length > 0)
            {
                _char = _char.Substring(0, _char.Length - 1);
            }
            else if (e.Key == Key.Escape)
            {
                this.Close();
            }
            int _int = (int)ZendeRixHelper.ToDouble(_char);
            if (_int == 0)
            {
                return 0;
            }
            else
            {
                // With no list or an empty one no position is valid, so 0 is returned and nothing
                // is selected.
                if (multiItemList == null || multiItemList.multiItems == null)
                    return 0;
                else if (multiItemList.multiItems.Count > 0)
                {
                    return _int;
                }
                else
                {
                    return 0;
                }

            }
        }
        public async void load()
        {
        }

        private void multi_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on key up because multi_PreviewKeyDown marks the Enter key down handled, which
            // keeps the list's own Enter handling from running first.
            if (multi.SelectedItem != null && e.Key == Key.Enter)
            {
                add();
            }
        }

        public void add()
        {
            try
            {
                if (multi.SelectedItem == null)
                {
                    cs.MessageBox1.ShowN("Select any item from list", "Multi Item Selection", 2);
                    return;
                }

                // The batch number and UID are copied for every kind of row, before the branch.
                string _UID = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).UID;
                string _IsChild = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).IsChild;
                _InvoiceData.moreDetails.Batch.BatchNo = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).Batchno;
                _InvoiceData.uid = _UID;
                
                // IsChild is compared as the string "1": a child row sets child, its qty as Bundle
                // and its ChildID. Otherwise price and variant fields are copied only when the
                // item has variants or batches.
                if (_IsChild == "1")
                {
                    _InvoiceData.child = true;
                    _InvoiceData.Bundle = ZendeRixHelper.ToDouble(((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).qty.ToString());
                    _InvoiceData.childID = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).ChildID;
                }
                else if(_InvoiceData.moreDetails.HasVarient == true || _InvoiceData.moreDetails.HasBatch == true) // parent with multiple varients
                {
                    _InvoiceData.child = false;
                    _InvoiceData.price = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).Price;
                    _InvoiceData.moreDetails.VName = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).VName;
                    _InvoiceData.moreDetails.VCode = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).VCode;
                    _InvoiceData.moreDetails.MultiCode = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).MultiCode;
                    _InvoiceData.moreDetails.SingleCode = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).SingleCode;
                    _InvoiceData.moreDetails.InvId = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).InvId;
                    _InvoiceData.moreDetails.VIdx = ((ZendeRix.Models.SalesModel.MultiItemModel)multi.SelectedItem).VIdx;

                }
                // Set only here, so closing by Escape or the dialog host leaves it unchanged.
                _InvoiceData.UidForce = true;
                this.Close();
            }
            catch (Exception ex)
            {
                // A failure leaves the window open, with fields assigned before the failing line
                // still written.
                cs.MessageBox1.ShowE(ex.Message, "Multiple Item Add", 2);
            }
        }

        private void multi_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var originalSourceElement = e.OriginalSource as UIElement;

            if (e.Key == Key.Enter && originalSourceElement != null)
            {
                e.Handled = true; // Mark the event as handled to prevent propagation
            }
        }

        private void multi_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            add();
        }

        /// <summary>
        /// Closing the embedded dialog host closes the whole window without touching the invoice
        /// data.
        /// </summary>
        private void DialogHost_DialogClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            this.Close();
        }
    }
}
