/*
 * Shows a report-export control in the main window's right header while the page is loaded, fed
 * from the page's DataContext, and on unload empties that header and asks the profit-and-loss view
 * model's dataset to release its detail collections.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeVan.UI.reports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Constants = ZendeRix.Constants;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for ProfitandLoss.xaml
    /// </summary>
    public partial class ProfitandLoss : Page
    {
        public ProfitandLoss()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // A new export control is built on every load, so each visit to the page puts a fresh
            // instance in the header.
            var btnExportProfitLoss = new UC_ReportExport
            {
                ReportType = Constants.PelbeVanReports.ProfitAndLoss,
                DataContext = DataContext
            };

            // Path "." binds Data to the DataContext object itself, so the export control gets the
            // same view model the page displays.
            btnExportProfitLoss.SetBinding(UC_ReportExport.DataProperty,
             new Binding(".") { Source = DataContext });

            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = btnExportProfitLoss;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;

            // Release the detail collections held by the dataset.
            if (DataContext is ZendeRix.VM.Finance.ProfitLossVM vm)
                vm.PL.ReleaseDetailData();
        }
    }
}
