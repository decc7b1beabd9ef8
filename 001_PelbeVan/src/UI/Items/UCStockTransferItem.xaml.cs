using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCStockTransferItem.xaml
    /// </summary>
    public partial class UCStockTransferItem : UserControl
    {
        /// <summary>
        /// Binds to the inherited line; Delete resolves its command from the enclosing DataGridRow.
        /// </summary>
        public UCStockTransferItem()
        {
            InitializeComponent();
        }
    }
}
