/*
 * Page that, while it is loaded, places a report-export control in the main window's shared right
 * header and removes it again on unload. The export control gets the page's data context as its
 * data and takes its extra menu command from the view model's OpenColumnSettingsCommand, while the
 * page keeps the column-settings popup anchored to that control.
 */
using PelbeVan.cs;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Models;
using ZendeRix.VM.Common;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Threading;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for ChequeReport.xaml
    /// </summary>
    public partial class ChequeReport : Page
    {
        /// <summary>
        /// Kept so the popup can anchor to it and so unload can tell whether the header still shows
        /// it.
        /// </summary>
        private UC_ReportExport? _exportControl;

        public ChequeReport()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = ZendeRix.Constants.PelbeVanReports.ChequeReport,
                DataContext = DataContext
            };

            // Source is the DataContext object as it stands at load, not a path, so later
            // DataContext changes are not followed.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".") { Source = DataContext });
            // With no Source, this path resolves against the control's DataContext, which was set
            // to the page's DataContext above.
            _exportControl.SetBinding(UC_ReportExport.ExtraMenuCommandProperty, new Binding("OpenColumnSettingsCommand"));
            // Re-anchors whenever the header control is shown or hidden.
            _exportControl.IsVisibleChanged += (s, e) => SyncColumnSettingsPopupPlacement();

            // Keep popup anchored safely after initial template layout.
            Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(SyncColumnSettingsPopupPlacement), DispatcherPriority.Loaded);

            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void SyncColumnSettingsPopupPlacement()
        {
            if (ColumnSettingsPopup == null || _exportControl == null)
            {
                return;
            }

            ColumnSettingsPopup.PlacementTarget = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            if (ReferenceEquals(MainStatic.mainVM.RightHeaderContent, _exportControl))
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
