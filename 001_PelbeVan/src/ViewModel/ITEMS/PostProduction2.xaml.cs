using System.Windows.Controls;

namespace PelbeVan.ViewModel.ITEMS
{
    /// <summary>
    /// Interaction logic for PostProduction2.xaml
    /// </summary>
    public partial class PostProduction2 : UserControl
    {
        /// <summary>
        /// Loads the layout from PostProduction2.xaml, which holds only an empty Grid.
        /// </summary>
        public PostProduction2()
        {
            InitializeComponent();
        }
    }
}
