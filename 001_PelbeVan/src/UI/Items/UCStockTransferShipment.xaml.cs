/*
 * A user control for a stock transfer shipment; its only logic passes key presses from its fields
 * to a shared next-tab helper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;


namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCStockTransferShipment.xaml
    /// </summary>
    public partial class UCStockTransferShipment : UserControl
    {
        public UCStockTransferShipment()
        {
            InitializeComponent();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
