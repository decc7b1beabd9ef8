/*
 * Code-behind for a WPF user control whose constructor just runs InitializeComponent to build its
 * layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.Sales {
public partial class UC_SalesItemsGridView : System.Windows.Controls.UserControl {
        public UC_SalesItemsGridView()
        {
            InitializeComponent();
        }
}
}
