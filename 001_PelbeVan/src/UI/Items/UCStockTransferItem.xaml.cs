using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCStockTransferItem.xaml
    /// </summary>
    public partial class UCStockTransferItem : UserControl
    {
        /// <summary>
        /// Binds to the inherited line (StockTransSingle); Delete takes the transfer's StockTransferDeleteCommand from the enclosing DataGrid.
        /// </summary>
        public UCStockTransferItem()
        {
            InitializeComponent();
        }
    }
}
