using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for SearchBoxItem2.xaml
    /// </summary>
    public partial class SearchBoxItem2 : UserControl
    {
        public SearchBoxItem2()
        {
            // Builds the empty Grid from SearchBoxItem2.xaml; nothing else is initialized.
            InitializeComponent();
        }
    }
}
