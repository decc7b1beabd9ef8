/*
 * Code-behind for a discount report view that keeps one SaleDiscountReportVM in a public field. On
 * load, it fills the bill modes and binds the view model. The first button awaits
 * LoadInvoiceReport. Two buttons pass the view model, with the SalesDiscountReport identifier, to
 * PelbeVanReportsHelper.GenerateReport for Excel or print output.
 */
using PelbeVan;
using PelbeVan.cs;
using ZendeRix.Constants;
using static ZendeRix.VM.PelbeVanReportModel;
using ZendeRix.VM.Sales;
using ZendeRix.Helper;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for VmsalesDiscountReport.xaml
    /// </summary>
    public partial class VmsalesDiscountReport : UserControl
    {
        public SaleDiscountReportVM VM = new SaleDiscountReportVM();
        public VmsalesDiscountReport()
        {
            InitializeComponent();
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            await VM.LoadInvoiceReport();
        }

        private void Button_Click_165(object sender, RoutedEventArgs e)
        {

        }

        private void btn_damage_ClickexcelR(object sender, RoutedEventArgs e)
        {
            // The last argument is null for both outputs, so only the output extension differs
            // between this handler and the print one.
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.SalesDiscountReport, VM, null);
        }

        private void damagereportprint(object sender, RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.print, PelbeVanReports.SalesDiscountReport, VM, null);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            VM.LoadBillModes();
            DataContext = VM;
            // The chained assignment sets both combo boxes to index 0, after LoadBillModes and
            // DataContext, so any items they bind from the view model are already there.
            salesccc.SelectedIndex = BillModeCmb.SelectedIndex = 0;
        }

        private void dtAgeing_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

        }
    }
}
