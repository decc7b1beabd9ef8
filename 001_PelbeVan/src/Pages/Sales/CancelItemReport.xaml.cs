/*
 * Shows the export control for the cancelled-item report in the main view model's right-header
 * slot while the page is loaded and removes it on unload. Both the export control's DataContext
 * and its bound Data come from the page's data context, which is taken when the page loads.
 */
using PelbeVan.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZendeRix;
using ZendeRix.Constants;
using PelbeVan.UI.reports;
using PelbeVan.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for CancelItemReport.xaml
    /// </summary>
    public partial class CancelItemReport : Page
    {
        private StackPanel? _breadcrumbHeaderActions;

        public CancelItemReport()
        {
            InitializeComponent();
            Loaded += CancelItemReport_Loaded;
            Unloaded += CancelItemReport_Unloaded;
        }

        private void CancelItemReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbHeaderActions();
        }

        private void CancelItemReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbHeaderActions();
        }

        private void SetBreadcrumbHeaderActions()
        {
            var exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.CancelItemReport,
                DataContext = DataContext
            };
            // The binding source is the data context object at load time, not a live link to the
            // page's DataContext.
            exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });

            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(exportControl);

            _breadcrumbHeaderActions = sp;
            // MainStatic.mainVM is used here without a null check, unlike in the clear method.
            MainStatic.mainVM.RightHeaderContent = sp;
        }

        private void ClearBreadcrumbHeaderActions()
        {
            if (MainStatic.mainVM == null) return;

            // The header is only cleared while it still holds this page's panel, so content
            // another page has already set there survives.
            if (_breadcrumbHeaderActions != null &&
                MainStatic.mainVM.RightHeaderContent == _breadcrumbHeaderActions)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }

            _breadcrumbHeaderActions = null;
        }
    }
}
