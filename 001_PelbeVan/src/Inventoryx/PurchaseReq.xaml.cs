/*
 * Builds a purchase requisition: each entered item is checked and appended to an InvetoryList,
 * which is also the window's DataContext, and the whole list is saved, optionally with printing.
 * Keyboard handlers chain the fields so Enter on Itemreque moves to purchase_Qty, Enter there adds
 * the row, and focus then returns to uidx for the next item. When an id is passed in, the existing
 * requisition is loaded into the same list once the window has loaded.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.Models.InvetoryModel;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Inventoryx
{

    /// <summary>
    /// Interaction logic for PurchaseReq.xaml
    /// </summary>
    public partial class PurchaseReq : Window
    {
        int upPressesAtTop = 0;
        public InvetoryList _invetorylist = new InvetoryList();
        string _id = "";
        /// <summary>
        /// An empty id means a new requisition, and Window_Loaded then skips loading.
        /// </summary>
        public PurchaseReq(string id = "")
        {
            InitializeComponent();
            _id = id;
            DataContext = _invetorylist;
        }

        /// <summary>
        /// upPressesAtTop is only ever 0 when the branch is entered, so it becomes 1 and never reaches 2; the
        /// focus move to Itemreque does not run.
        /// </summary>
        private void itemlist_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up && upPressesAtTop == 0)
            {
                upPressesAtTop = upPressesAtTop + 1;
                if (upPressesAtTop == 2)
                {
                    Itemreque.Focus();
                    upPressesAtTop = 0;
                }
            }
        }
        /// <summary>
        /// IsTextNumeric returns true when the text contains any character other than a digit or
        /// '.', so Handled is set and the input is blocked; "5" or "." gets through, and "a" is
        /// rejected.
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

        /// <summary>
        /// A row is added only when Qty is non-zero and both Itemuid and NewItemname are filled;
        /// otherwise a message is shown and nothing changes.
        /// </summary>
        public void AddData()
        {
            if (_invetorylist._invetoryitem.Qty == 0)
            {
                MessageBox1.ShowN("Please Enter Qty");
                purchase_Qty.Focus();
                return;
            }
            if (!string.IsNullOrEmpty(_invetorylist._invetoryitem.Itemuid) && !string.IsNullOrEmpty(_invetorylist._invetoryitem.NewItemname))
            {
                // The row gets the list's NextId as SlNo, and the list receives the result of
                // ShallowCopy rather than the _invetoryitem instance that stays bound for editing.
                _invetorylist._invetoryitem.SlNo = _invetorylist.NextId;
                _invetorylist.AddData(_invetorylist._invetoryitem.ShallowCopy());
            }
            else
            {
                MessageBox1.ShowN("Please enter item");
                return;
            }
            // Focus goes back to uidx only after a successful add, ready for the next item.
            uidx.Focus();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            AddData();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            uidx.Focus();
            if(!string.IsNullOrEmpty(_id))
            {
                // Loading is awaited after focus is set, so the list fills in after the window is
                // already shown.
                await ZendeRix.cs.PelbeVanInventoryHelper.LoadRequisition(_invetorylist, _id, true);
            }
        }

        private void Itemreque_KeyDown(object sender, KeyEventArgs e)
        {

        }
        /// <summary>
        /// Closes the window only after SavePurRequistion returns; if it throws, the exception
        /// message is shown and the window stays open with its rows.
        /// </summary>
        public void SaveReq(bool print)
        {
            try
            {
                // An empty list is never saved.
                if (_invetorylist.Data.Count > 0)
                {
                    _invetorylist.SavePurRequistion(print);
                    this.Close();
                }
                else
                {
                    MessageBox1.ShowI("Please enter requisition");
                    uidx.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private void save_PurchseReq_Click(object sender, RoutedEventArgs e)
        {
            SaveReq(false);
        }

        private void saveprint_PurchseReq_Click(object sender, RoutedEventArgs e)
        {
            SaveReq(true);
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            _invetorylist._invetoryitem.Dispose();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// Moving the caret to the end and then selecting all lets typing replace the whole value.
        /// </summary>
        private void uidx_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }

        private void Itemreque_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Enter here is the last step of the keyboard flow and adds the current item.
        /// </summary>
        private void purchase_Qty_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AddData();
            }
        }

        private void Itemreque_KeyDown_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                purchase_Qty.Focus();
            }
        }

        private void Itemreque_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
