/*
 * Holds a copy of a goods receipt as the view's data context and lets the user step each line's
 * quantity up or down. On save it hands the copy to the inventory helper and closes the hosting
 * window.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.Models.InvetoryModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for vmgoodsreceipt.xaml
    /// </summary>
    public partial class vmGoodsReceipt : UserControl
    {
        public vmGoodsReceipt(InvetoryList ReceiptNot)
        {
            InitializeComponent();
            // The field initializer runs first, so its empty list is replaced here by the copy of
            // the receipt passed in.
            GoodsReceipt = ReceiptNot.ShallowCopy();
        }
        InvetoryList GoodsReceipt = new InvetoryList();
        

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = GoodsReceipt;
        }
        private void btn_DecrementQty_Click(object sender, RoutedEventArgs e)
        {
            InvetoryItem DataItem = (sender as RepeatButton).DataContext as InvetoryItem;
            // A line never drops below 1: pressing minus at Qty 1 deactivates the line and keeps
            // Qty at 1, while Qty 3 becomes 2.
            if (DataItem.Qty - 1 <= 0)
            {
                DataItem.IsActiveItem = false;
                DataItem.Qty = 1;//For Pervent negative
            }
            else
            {
                DataItem.Qty--;
            }
            DataItem.ChengeAll();
        }
        private void btn_IncrementQuantity_Click(object sender, RoutedEventArgs e)
        {
            InvetoryItem DataItem = (sender as RepeatButton).DataContext as InvetoryItem;

            DataItem.Qty++;
            DataItem.ChengeAll();
        }
        private void btn_SaveGoodsReciept_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInventoryHelper.SaveGoodsReceipt(GoodsReceipt);

            Window window = Window.GetWindow(this);
            // GetWindow returns null when the control has no host window, and then nothing is
            // closed.
            if (window != null)
            {
                window.Close();
            }
        }
    }
}
