using System.Linq;
using System.Windows;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// The recent purchases of one item (bill, supplier, qty, cost), opened from a line of the
    /// purchase entry; the buying cost shows only to users allowed to see it.
    /// </summary>
    public partial class PurchaseHistory : Window
    {
        public PurchaseHistory(string itemId, string itemName)
        {
            InitializeComponent();
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            // The ten latest purchases of the item, oldest first, with its last purchase cost.
            DataContext = new ItemHistoryVM(itemId ?? "", itemName ?? "", true);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
