using PelbeVan;
using ZendeRix;
using static ZendeRix.Models.ItemsModel;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_Rest_Child.xaml
    /// </summary>

    public partial class UC_Rest_Child : UserControl
    {

        /// <summary>
        /// Display-only control; all behaviour comes from its XAML and bindings.
        /// </summary>
        public UC_Rest_Child()
        {
            InitializeComponent();
        }
    } // End Class
}
