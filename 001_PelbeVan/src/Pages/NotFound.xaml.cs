using System.Windows.Controls;

namespace PelbeVan.Pages
{
    /// <summary>
    /// Interaction logic for NotFound.xaml
    /// </summary>
    public partial class NotFound : Page
    {
        /// <summary>
        /// This is a plain page with no view model, and its content comes entirely from XAML.
        /// </summary>
        public NotFound()
        {
            InitializeComponent();
        }
    }
}
