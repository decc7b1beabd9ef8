/*
 * Dialog that displays one Flipkart shipment, bound directly to the window, with a button that
 * closes it.
 */
using System.Windows;
using ZendeRix.Models;

namespace PelbeVan.Pages.More
{
    public partial class FlipkartOrderDetailDialog : Wpf.Ui.Controls.FluentWindow
    {
        public FlipkartOrderDetailDialog(FlipkartShipment order)
        {
            InitializeComponent();
            DataContext = order; // Bind the full order object
        }

        /// <summary>
        /// Close ends the window, which is the only action here.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
