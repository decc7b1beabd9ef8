using System.Windows.Controls;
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
        }

        private void NewMerge() => DataContext = new Item_MergeVM { CloseFn = NewMerge };
    }
}
