using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UIByProdList.xaml
    /// </summary>
    public partial class UIByProdList : System.Windows.Controls.UserControl
    {
        public UIByProdList()
        {
            // Only loads the XAML layout; no handlers are attached here.
            InitializeComponent();
        }
    }
}
