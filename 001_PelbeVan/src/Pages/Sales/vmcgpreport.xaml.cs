using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.Pages.Sales
{
    public partial class vmCGPReport : Page
    {
        private UC_ReportExport _exportControl;

        public vmCGPReport()
        {
            InitializeComponent();

            this.Loaded += (s, e) => SetBreadcrumbExport();
            this.Unloaded += (s, e) => ClearBreadcrumbExport();
        }

        /// <summary>
        /// Builds the export toolbar and puts it into the header shared by all pages. If
        /// DataContext is not CGPReportVM, the header is left as it was.
        /// </summary>
        private void SetBreadcrumbExport()
        {
            if (DataContext is CGPReportVM vm)
            {
                _exportControl = new UC_ReportExport
                {
                    ReportType = PelbeVanReports.CustomerGroupPriceReport,
                    DataContext = vm,
                    Data = vm
                };

                // Add CGPR Column Settings to menu
                _exportControl.ExtraMenuCommand = new RelayCommand(_ =>
                {
                    // Ensure the popup anchors to this toolbar so it opens near the gear shortcut.
                    ColumnSettingsPopup.PlacementTarget = _exportControl;
                    vm.IsColumnSettingsOpen = true;
                });

                // The header is shared, so Unloaded has to clear it or it would linger on the next
                // page.
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _exportControl;
            }
        }

        /// <summary>
        /// Clears the shared header only while it still holds this page's export toolbar.
        /// </summary>
        private void ClearBreadcrumbExport()
        {
            if (PelbeVan.cs.MainStatic.mainVM.RightHeaderContent == _exportControl)
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
            _exportControl = null;
        }

    }
}
