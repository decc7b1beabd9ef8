using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.VM.Stock;

namespace PelbeVan.Pages.Stock
{
    /// <summary>
    /// Items Merge: the wrong item's records move to the master item and the wrong item is
    /// deleted (Item_MergeVM). After a merge the page starts over with an empty pair.
    /// </summary>
    public partial class ItemMerge : Page
    {
        public ItemMerge()
        {
            InitializeComponent();
            NewMerge();
            LoadItems();
        }

        /// <summary>Gives both pickers the loaded items, loading them first when none are loaded.</summary>
        private async void LoadItems()
        {
            if (ZendeRix.Models.ItemsModel._itemList?.ItemList == null || !ZendeRix.Models.ItemsModel._itemList.ItemList.Any())
                await PelbeVanItemHelper.LoadItems();
            cbMaster.ItemsSource = cbWrong.ItemsSource = ZendeRix.Models.ItemsModel._itemList.ItemList;
        }

        private void NewMerge() => DataContext = new Item_MergeVM { CloseFn = NewMerge };
    }
}
