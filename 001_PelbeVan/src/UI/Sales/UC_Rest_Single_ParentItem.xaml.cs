/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
namespace PelbeVan.UI.Sales {
public partial class UC_Rest_Single_ParentItem : System.Windows.Controls.UserControl {
        public UC_Rest_Single_ParentItem()
        {
            InitializeComponent();
        }
  }
}
