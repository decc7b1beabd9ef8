/*
 * Binds the breadcrumb to the shared MainStatic.mainVM by setting it as DataContext after
 * InitializeComponent.
 */
using PelbeVan.ViewModel;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for UC_Breadcrumb.xaml
    /// </summary>
    public partial class UC_Breadcrumb : UserControl
    {
        public UC_Breadcrumb()
        {
            InitializeComponent();
            this.DataContext = MainStatic.mainVM;
        }
    }
}
