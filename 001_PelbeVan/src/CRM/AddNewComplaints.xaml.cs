/*
 * Shows a complaint form bound to a shallow copy of the passed complaint view model, preloading
 * the customer and shop named by its ids. The shop search box and its result list pass keyboard
 * focus between them. Down in the box moves into the list at the first item, and Enter in the list
 * takes the highlighted shop and closes the popup.
 */
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Interaction logic for AddNewComplaints.xaml
    /// </summary>
    public partial class AddNewComplaints : UserControl
    {
        vmCustomerComplaintsMain VM;
        public AddNewComplaints(vmCustomerComplaintsMain _complaint)
        {
            InitializeComponent();
            VM= _complaint.ShallowCopy();

         
            // Each lookup runs only when its id is present; a null or empty id leaves that record
            // unloaded.
            if (!string.IsNullOrEmpty(VM.ComplaintsModel.cusid))
                VM.LoadCustomerById(VM.ComplaintsModel.cusid);
            
            if (!string.IsNullOrEmpty(VM.ComplaintsModel.ShopId))
                VM.LoadShopById(VM.ComplaintsModel.ShopId);
            DataContext = VM;
           

        }
        #region shop
        /// <summary>
        /// Counts Up presses made while the first list item is selected.
        /// </summary>
        int upPressesAtTop;
        private void shopList_KeyUp(object sender, KeyEventArgs e)
        {
            var shop = shopList.SelectedItem as ShopDetailsModel;
            if (e.Key == Key.Enter)
            {
                if (shop != null)
                {
                    VM.ShopId = shop.idx;
                    // Mirrors the chosen shop's name into the search box.
                    ShopSerachTxt.Text = shop.ShopName;
                }
                // The popup closes on Enter even when no item is selected.
                VM.ShowShopPopup = false;
            }
            if (e.Key == Key.Up && shopList.SelectedIndex == 0)
            {
                upPressesAtTop += 1;
                // The second Up at the top refocuses the list and restarts the count; other keys
                // pressed in between do not reset it.
                if (upPressesAtTop == 2)
                {
                    shopList.Focus();
                    upPressesAtTop = 0;
                }
            }
        }
        private void shopSerachTxt_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                shopList.Focus();
                shopList.SelectedIndex = 0;
            }
        }
        #endregion
    }
}
