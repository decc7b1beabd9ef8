using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for vmServices.xaml
    /// </summary>
    public partial class vmServices : Page
    {
        /// <summary>
        /// This page only loads its XAML and has no code-behind handlers.
        /// </summary>
        public vmServices()
        {
            InitializeComponent();
        }
    }
}
