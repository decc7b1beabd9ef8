using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCStockTransferItem.xaml
    /// </summary>
    public partial class UCStockTransferItem : UserControl
    {
        /// <summary>
        /// No code-behind logic; bindings use the inherited DataContext.
        /// </summary>
        public UCStockTransferItem()
        {
            InitializeComponent();
        }


    }
}
