using System.Windows;
using ZendeRix.Models;

namespace PelbeVan.Pages.More
{
    /// <summary>
    /// Shows one Shopify order (header, customer, shipping address, totals and its line items),
    /// opened by the Shopify orders report when an order's details are loaded.
    /// </summary>
    public partial class ShopifyOrderDetailDialog : Wpf.Ui.Controls.FluentWindow
    {
        public ShopifyOrderDetailDialog(ShopifyOrder order)
        {
            InitializeComponent();
            DataContext = order;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
