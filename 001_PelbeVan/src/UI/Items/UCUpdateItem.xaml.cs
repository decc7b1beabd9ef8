/*
 * Lets the user choose, for an item being edited, between saving it as a new item and updating the
 * existing one, working on the InventoryVM in DataContext. Both buttons set tempData flags, hide
 * the panel through ShowUpdateItemWindow and then call AddData. Close only hides the panel.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using static ZendeRix.Models.InvetoryModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCUpdateItem.xaml
    /// </summary>
    public partial class UCUpdateItem : UserControl
    {
        public UCUpdateItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Before AddData, the item is detached from its UID and from its central sync id and flag,
        /// so nothing of the old record's identity remains.
        /// </summary>
        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as InventoryVM).tempData.IsNewItem = true;
            (DataContext as InventoryVM).tempData.IsUpdateItem = false;
            (DataContext as InventoryVM).tempData.ShowUpdateItemWindow = false;
            // A code that is just the UID as text belongs to the old record, so it is cleared
            // together with the UID search; for example UID 57 with code "57" is blanked, while
            // code "A-12" is kept.
            if ((DataContext as InventoryVM).tempData.Item.code == (DataContext as InventoryVM).tempData.Item.UID.ToString())
            {
                (DataContext as InventoryVM).tempData.UIDSearch = "";
                (DataContext as InventoryVM).tempData.Item.code = "";
            }
            (DataContext as InventoryVM).tempData.Item.UID = null;
            (DataContext as InventoryVM).tempData.Item.moredetails.CentralSyncId = "";
            (DataContext as InventoryVM).tempData.Item.moredetails.AddToCentralSync = false;
            (DataContext as InventoryVM).AddData();
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {

            (DataContext as InventoryVM).tempData.IsUpdateItem = true;
            (DataContext as InventoryVM).tempData.ShowUpdateItemWindow = false;
            (DataContext as InventoryVM).AddData();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {

            (DataContext as InventoryVM).tempData.ShowUpdateItemWindow = false;
        }
    }
}
