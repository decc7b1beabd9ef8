/*
 * A dialog that lets the user map unlinked Swiggy cart items, with the caller's SwgCart as its
 * DataContext. On confirm, if the save box is checked, it writes each mapped item's Swiggy id into
 * the linked catalog item, saves it and reloads the catalog. It then sets DialogResult to true,
 * which is what the caller checks before it goes on.
 */
using ZendeRix.Models;
using static ZendeRix.Models.SwiggyModel;
using System;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using ZendeRix.cs;

namespace PelbeVan.Woo
{
    /// <summary>
    /// Interaction logic for SwiggyOrderVerify.xaml
    /// </summary>
    public partial class SwiggyOrderVerify : FluentWindow
    {
        public SwiggyOrderVerify()
        {
            InitializeComponent();

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaveToItemsMore();
        }
        private async void SaveToItemsMore()
        {
            // When the box is unchecked, nothing is saved but the dialog still confirms, so the
            // mapping holds for this order only.
            if (chkSaveToDb.IsChecked == true)
            {
                SwgCart cart = this.DataContext as SwgCart;
                foreach (var _items in cart.items)
                {
                    if (!String.IsNullOrEmpty( _items.SincAID))
                    {
                        var item = ItemsModel._itemList.ItemList
                            .FirstOrDefault(x => x.UID == _items.SincAID);
                        if (item != null)
                        {
                            // Storing the Swiggy item id lets later orders link this item on their
                            // own.
                            item.moredetails.ecom.Swiggy.id =  _items.item_id;
                            await item.UpdateToDB(false, true);
                        }
                    }
                }
                // The reload makes the shared item list show the saved ids.
                await  PelbeVanItemHelper.LoadItems();
            }
            // The dialog is confirmed only after the awaited saves have run.
            this.DialogResult = true;
            this.Close();


        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
