/*
 * Creates its own SaleDiscountReportVM and puts an export toolbar bound to it into the shared main
 * header while loaded. On unload it removes the toolbar only if the header still holds it. A
 * double-click on the grid passes the selected row to the view-model's command.
 */
using PelbeVan.UI.reports;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.Pages.Sales
{
    public partial class VmsalesDiscountReport : Page
    {
        private UC_ReportExport? _exportControl;

        public VmsalesDiscountReport()
        {
            // The view-model is created and its bill modes loaded before InitializeComponent, so
            // the XAML bindings find a ready DataContext when the page is built.
            var vm = new SaleDiscountReportVM();
            vm.LoadBillModes();
            DataContext = vm;
            InitializeComponent();

            this.Loaded += (s, e) => SetBreadcrumbExport();
            this.Unloaded += (s, e) => ClearBreadcrumbExport();
        }
        /// <summary>
        /// Builds a fresh toolbar on every Loaded, but only when the DataContext is still a
        /// SaleDiscountReportVM.
        /// </summary>
        private void SetBreadcrumbExport()
        {
            if (DataContext is SaleDiscountReportVM vm)
            {
                _exportControl = new UC_ReportExport
                {
                    ReportType = PelbeVanReports.SalesDiscountReport,
                    DataContext = vm,
                    Data = vm
                };

                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _exportControl;
            }
        }

        /// <summary>A double click opens the bill (the VM's InvdoubleBtn).</summary>
        private void dgDiscount_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click with no selected row does nothing.
            if (DataContext is SaleDiscountReportVM vm && dgDiscount.SelectedItem != null)
                vm.InvdoubleBtn.Execute(dgDiscount.SelectedItem);
        }

        private void ClearBreadcrumbExport()
        {
            // Another page may already have replaced the header content; this check leaves its
            // toolbar in place.
            if (PelbeVan.cs.MainStatic.mainVM.RightHeaderContent == _exportControl)
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
            _exportControl = null;
        }

    }
}
