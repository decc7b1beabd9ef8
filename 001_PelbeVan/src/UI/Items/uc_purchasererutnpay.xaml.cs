/*
 * Payment card for a purchase return. Both save buttons call SavePurchaseReturn on the InventoryVM
 * in DataContext, passing false to save only and true to save and print. When that call returns
 * true, the card is hidden through PayCardShow and the open PurchaseReturn2 window is closed.
 */
using PelbeVan.Inventoryx;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System.Linq;
using System.Windows;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UC_PurchaseRerutnPay.xaml
    /// </summary>
    public partial class UC_PurchaseRerutnPay : System.Windows.Controls.UserControl
    {
        public UC_PurchaseRerutnPay()
        {
            InitializeComponent();
        }

        private async void btnRtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (await (DataContext as InventoryVM).SavePurchaseReturn(false))
            {
                (DataContext as InventoryVM).invMore.PayCardShow = false;
                CloseWindow();
            }
        }
        public void CloseWindow()
        {
            // Takes the first PurchaseReturn2 among the application's open windows; if none is
            // open, nothing is closed.
            PurchaseReturn2 child = Application.Current.Windows.OfType<PurchaseReturn2>().FirstOrDefault();
            if (child != null)
            {
                child.Close();
            }
        }
        private async void btnRtnSavePrint_Click(object sender, RoutedEventArgs e)
        {
            if (await (DataContext as InventoryVM).SavePurchaseReturn(true))
            {
                (DataContext as InventoryVM).invMore.PayCardShow = false;
                CloseWindow();
            }
        }
    }
}
