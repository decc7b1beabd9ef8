/*
 * Keeps the main window's shared right-header slot empty while this page is shown: both its load
 * and unload handlers set MainStatic.mainVM.RightHeaderContent to null, so no export control or
 * buttons set by another page stay above it.
 */
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.UI.reports;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    public partial class AccountBalanceReport : Page
    {
        public AccountBalanceReport()
        {
            InitializeComponent();
            Loaded += AccountBalanceReport_Loaded;
            Unloaded += AccountBalanceReport_Unloaded;
        }

        private void AccountBalanceReport_Loaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }

        private void AccountBalanceReport_Unloaded(object sender, RoutedEventArgs e)
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
