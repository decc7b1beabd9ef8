/*
 * While the page is loaded, it puts an export control for the reorder report into the main
 * window's right header slot, tied to the page's current DataContext. When the page unloads, it
 * empties that slot again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PelbeVan.ViewModel;
using PelbeVan.UI.reports;
using Wpf.Ui.Controls;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using Button = Wpf.Ui.Controls.Button;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using ZendeRix.VM.Stock;
using ZendeRix.cs;
using System.ComponentModel.Design;
using ZendeRix.Constants;

namespace PelbeVan.Pages.Stock
{
    /// <summary>
    /// Interaction logic for ReorderReport.xaml
    /// </summary>
    public partial class ReorderReport : System.Windows.Controls.Page
    {
        private UC_ReportExport _exportControl;

        public ReorderReport()
        {
            InitializeComponent();
            this.Loaded += ReorderReport_Loaded;
            this.Unloaded += ReorderReport_Unloaded;
        }

        private void ReorderReport_Loaded(object sender, RoutedEventArgs e)
        {
            SetBreadcrumbExport();
        }

        private void ReorderReport_Unloaded(object sender, RoutedEventArgs e)
        {
            ClearBreadcrumbExport();
        }

        private void SetBreadcrumbExport()
        {
            _exportControl = new UC_ReportExport
            {
                ReportType = PelbeVanReports.ReorderReport,
                DataContext = this.DataContext
            };
            // Because Source is set to the DataContext object itself, Data holds whatever that
            // object was when the page loaded. A later change to the page's DataContext does not
            // reach the control until the next load builds a new one.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".")
            {
                Source = this.DataContext
            });
            // Each load builds a fresh control and replaces whatever the shared header slot held.
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport()
        {
            // The slot is set to null whatever it currently shows.
            MainStatic.mainVM.RightHeaderContent = null;
        }
    }
}
