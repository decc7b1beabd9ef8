using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;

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

        /// <summary>
        /// Delegates Enter handling to PelbeVan.cs.PelbeVanHelper1.NextTab; this control adds no key logic of
        /// its own.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
