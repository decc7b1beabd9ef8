using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCSupplierSearch.xaml
    /// </summary>
    public partial class UCSupplierSearch : UserControl
    {
        /// <summary>
        /// The search badge is hidden while Location.Count is 0.
        /// </summary>
        public UCSupplierSearch()
        {
            InitializeComponent();
        }
    }
}
