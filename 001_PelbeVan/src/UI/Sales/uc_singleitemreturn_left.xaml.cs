/*
 * Code-behind for a WPF user control that only loads its XAML layout.
 */
using PelbeVan.UI.Sales;
using ZendeRix.Models;
using System.Windows;

namespace PelbeVan.UI.Sales {
public partial class UC_SingleItemReturn_Left : System.Windows.Controls.UserControl {
        public UC_SingleItemReturn_Left()
        {
            InitializeComponent();
        }
  }
}
