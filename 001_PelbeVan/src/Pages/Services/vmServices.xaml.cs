/*
 * Page with only generated component setup; its behaviour comes from its markup and bindings.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.ViewModel;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for vmServices.xaml
    /// </summary>
    public partial class vmServices : Page
    {
        public vmServices()
        {
            InitializeComponent();
        }
        
    }
}
