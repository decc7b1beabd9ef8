using System.Windows.Controls;

namespace PelbeVan.Pages
{
    /// <summary>
    /// Interaction logic for TabSwitchBlank.xaml
    /// </summary>
    public partial class TabSwitchBlank : Page
    {
        /// <summary>
        /// This is a plain page with no view model, and its content comes entirely from XAML.
        /// </summary>
        public TabSwitchBlank()
        {
            InitializeComponent();
        }
    }
}
