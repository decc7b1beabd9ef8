using System.Windows;
using ZendeRix.Constants;

namespace PelbeVan.Inventoryx
{
    /// <summary>
    /// Read-only view of a saved purchase-type bill (by its number) over InventoryBillVM, with
    /// print, Excel and edit.
    /// </summary>
    public partial class InvBillView1 : Wpf.Ui.Controls.FluentWindow
    {
        public InventoryBillVM VM { get; }

        /// <param name="invNo">The bill number; an empty number shows an empty bill.</param>
        /// <param name="mode">What kind of document the number belongs to (a purchase by default).</param>
        public InvBillView1(string invNo, PurchaseMode mode = PurchaseMode.Purchase)
        {
            InitializeComponent();
            VM = new InventoryBillVM(invNo, mode, true);
            DataContext = VM;
        }

        // The editor opens through EditBillViewCommand; this view is closed so the bill is not
        // shown twice.
        private void btnEdit_Click(object sender, RoutedEventArgs e) => Close();

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
