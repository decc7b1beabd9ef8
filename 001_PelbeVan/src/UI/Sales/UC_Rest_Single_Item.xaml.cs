/*
 * Code-behind that only loads this control's XAML.
 */
namespace PelbeVan.UI.Sales {
public partial class UC_Rest_Single_Item : System.Windows.Controls.UserControl {
        public UC_Rest_Single_Item()
        {
            InitializeComponent();
        }
  }
}
