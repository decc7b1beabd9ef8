using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PelbeVan.UI.Items;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.Items
{
    /// <summary>
    /// The item master (UC_ItemsMaster over ItemsMasterVM) in its own window: for the item being
    /// added from the purchase entry, or for a new item. The edits land on the item passed in: a
    /// save of a NewInventory item only sets its ChangeInInventory, and the purchase entry reads
    /// that item after the window closes.
    /// </summary>
    public partial class ItemsMaster : Window
    {
        public ItemsMasterVM VM { get; }

        /// <summary>The UIDs of the lines already in the purchase cart.</summary>
        public IReadOnlyList<string> ActiveCartUids { get; }

        /// <summary>A new item (the item master opened to add one, as from the LPO entry).</summary>
        public ItemsMaster() : this(null)
        {
        }

        public ItemsMaster(ItemsMain item, IEnumerable<string> activeCartUids = null)
        {
            InitializeComponent();
            ActiveCartUids = activeCartUids?.ToList() ?? new List<string>();
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            VM = new ItemsMasterVM(item);
            // The view-model works on a copy of what it is given; the caller's item is the one the
            // purchase entry reads back, so the view-model edits that one.
            if (item != null) VM.ItemTemp = item;
            // Save (on success) and Close in the item master close this window.
            VM.CloseFn = () =>
            {
                if (Dispatcher.CheckAccess()) Close();
                else Dispatcher.Invoke(Close);
            };
            itemsMaster.DataContext = VM;
            Loaded += ItemsMaster_Loaded;
        }

        /// <summary>Fills the form (categories, suppliers, codes, stock) for the item once the window shows.</summary>
        private async void ItemsMaster_Loaded(object sender, RoutedEventArgs e)
        {
            Loaded -= ItemsMaster_Loaded;
            await VM.LoadData();
        }
    }
}
