using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventoryRacks.xaml
    /// </summary>
    public partial class UCInventoryRacks : UserControl
    {
        /// <summary>
        /// Pure view; rack display is driven entirely by the XAML and its bindings.
        /// </summary>
        public UCInventoryRacks()
        {
            InitializeComponent();
        }
    }
}
