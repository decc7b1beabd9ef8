using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for vmPackageList.xaml
    /// </summary>
    public partial class vmPackageList : Page
    {
        /// <summary>
        /// This page only loads its XAML and has no code-behind handlers.
        /// </summary>
        public vmPackageList()
        {
            InitializeComponent();
        }
    }
}
