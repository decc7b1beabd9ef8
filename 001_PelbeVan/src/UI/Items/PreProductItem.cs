using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for PreProductItem.xaml
    /// </summary>
    public partial class PreProductItem : UserControl
    {
        /// <summary>
        /// Builds the empty Grid from PreProductItem.xaml; nothing else is set up.
        /// </summary>
        public PreProductItem()
        {
            InitializeComponent();
        }
    }
}
