/*
 * Disabled items report page that, while loaded, shows a report export control in the main
 * window's right header. It loads no data of its own.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Wpf.Ui.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock
{
    public partial class DisabledItemsReport : Page
    {
        private UC_ReportExport? _exportControl;

        public DisabledItemsReport()
        {
            InitializeComponent();
            Loaded += DisabledItemsReport_Loaded;
            Unloaded += DisabledItemsReport_Unloaded;
        }

        private void DisabledItemsReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void DisabledItemsReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            // A new export control is created on every load. It is typed as DisabledItemsReport
            // and gets this page's DataContext both as its own DataContext and, through a "."
            // binding with that object as Source, as its Data.
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.DisabledItemsReport,
                DataContext = this.DataContext // ← link to current VM
            };
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new Binding(".")
            {
                Source = this.DataContext
            });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            // Only the control this page created is removed, so header content set by another page
            // is kept.
            if (MainStatic.mainVM.RightHeaderContent == _exportControl)
            {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
