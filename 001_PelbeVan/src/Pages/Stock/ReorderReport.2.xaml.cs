/*
 * Code-behind for a WPF page that, while it is loaded, puts a report export control into the
 * shared header slot on the main view model and empties that slot again on unload. The export
 * control gets the page's DataContext both as its own DataContext and through a binding to its
 * Data property.
 */
using PelbeVan.ViewModel;
using ZendeRix.Models;
using ZendeRix.VM.Reports;
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    /// <summary>
    /// Interaction logic for ReorderReport.xaml
    /// </summary>
    public partial class ReorderReport : Page
    {
        public ReorderReport()
        {
            InitializeComponent();
            // Loaded can fire again after navigating back, and each time a new export control is
            // built to replace the previous one.
            Loaded += ReorderReport_Loaded;
            Unloaded += ReorderReport_Unloaded;
        }

        private void ReorderReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void ReorderReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        UI.reports.UC_ReportExport _exportControl;
        private void SetBreadcrumbExport()
        {
            _exportControl = new UI.reports.UC_ReportExport
            {
                ReportType = ZendeRix.Constants.PelbeVanReports.ReorderlevelReport,
                DataContext = DataContext
            };

            // Binding "." with a fixed Source binds to that object itself, so Data follows the
            // DataContext captured here and not any later replacement of the page's DataContext.
            _exportControl.SetBinding(UI.reports.UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
