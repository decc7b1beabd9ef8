/*
 * When Page_Loaded runs, places a technician-report export control in the main view model's
 * right-header slot, and the unload handler empties that slot. The export control carries an extra
 * "Columns" menu entry. That entry anchors the column settings popup to the control and flips the
 * view model's IsColumnSettingsOpen flag. The page's data context is passed to the control both as
 * its DataContext and as its bound Data.
 */
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using PelbeVan.cs;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for vmTechnisionReport.xaml
    /// </summary>
    public partial class vmTechnisionReport : Page
    {
        /// <summary>
        /// Held in a field so that the menu command can use the control as the popup's placement
        /// target.
        /// </summary>
        private UC_ReportExport? _exportControl;

        public vmTechnisionReport()
        {
            InitializeComponent();
            Unloaded += TechnisionReport_Unloaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void TechnisionReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.TechnicianReport,
                DataContext = DataContext,
                ExtraMenuHeader = "Columns"
            };
            // The lambda reads the field when it runs, so the popup anchors to whichever control
            // the field holds at that moment. Each click inverts IsColumnSettingsOpen, opening and
            // closing the popup in turn when the data context is a TechnisionReportVM.
            _exportControl.ExtraMenuCommand = new ZendeRix.Models.RelayCommand(_ =>
            {
                if (ColumnSettingsPopup is not null)
                    ColumnSettingsPopup.PlacementTarget = _exportControl;

                if (DataContext is TechnisionReportVM vm)
                    vm.IsColumnSettingsOpen = !vm.IsColumnSettingsOpen;
            }, null);
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            // The slot is set to null whatever it holds at that moment.
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
