/*
 * Keeps the main window's shared right-hand header empty while this report page is shown. Both
 * loading and unloading set MainStatic.mainVM.RightHeaderContent to null, so the page adds no
 * export or other header control. The two handlers are attached in the constructor after
 * InitializeComponent.
 */
using Microsoft.Win32;
using PelbeVan.ViewModel;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PelbeVan.cs;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for AccountBalanceReport.xaml
    /// </summary>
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
