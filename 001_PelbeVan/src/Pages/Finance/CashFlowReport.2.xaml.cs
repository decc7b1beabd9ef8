/*
 * Code-behind for the cash flow report page; its load and unload handlers both set the shared
 * right header to null, so this page shows nothing there.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.ViewModel;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for CashFlowReport.xaml
    /// </summary>
    public partial class CashFlowReport : Page
    {
        public CashFlowReport()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
