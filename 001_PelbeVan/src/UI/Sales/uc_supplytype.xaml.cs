/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using ZendeRix.VM.Sales;
using System.Windows.Media.Animation;

namespace PelbeVan.UI.Sales {
public partial class UC_SupplyType : System.Windows.Controls.UserControl {
        public UC_SupplyType()
        {
            InitializeComponent();
        }
}
}
