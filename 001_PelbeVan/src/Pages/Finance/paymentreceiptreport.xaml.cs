/*
 * Keeps one report-export control for the page's whole lifetime and shows it in the main window's
 * right header whenever the page loads, handing it the current DataContext as its data.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelbeVan.UI.reports;
using System.Windows;
using System.Windows.Controls;
using Constants = ZendeRix.Constants;

namespace PelbeVan.Pages.Finance
{
    /// <summary>
    /// Interaction logic for PaymentReceiptReport.xaml
    /// </summary>
    public partial class PaymentReceiptReport : Page
    {
        UC_ReportExport _exportControl;

        public PaymentReceiptReport()
        {
            InitializeComponent();

            // Create once — reuse on every load
            _exportControl = new UC_ReportExport
            {
                ReportType = Constants.PelbeVanReports.PaymentReceipt
            };

            Loaded += (s, e) =>
            {
                // Data is assigned here rather than bound, so it is refreshed only on each load; a
                // DataContext set after loading is not picked up.
                _exportControl.Data = DataContext;
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _exportControl;
            };

            Unloaded += (s, e) =>
            {
                // Guard: only clear if we still own the header
                if (PelbeVan.cs.MainStatic.mainVM.RightHeaderContent == _exportControl)
                {
                    PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
                }
            };
        }
    }
}
