/*
 * Shows a profit-and-loss statement for a chosen date range and exports it. The control creates
 * one ProfitLossVM and uses it as its binding context. The search button fills it through the view
 * model's PL loader. The print and Excel buttons pass that same view model to the report helper,
 * so an export reflects whatever the last search loaded.
 */
using LiveChartsCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using Label = System.Windows.Controls.Label;
using System.Data;
using System.Text.RegularExpressions;
using ProgressBar = System.Windows.Controls.ProgressBar;
using MessageBox = PelbeVan.cs.MessageBox1;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using Rectangle = System.Windows.Shapes.Rectangle;
using ZendeRix.Models;
using ZendeRix.Constants;
using ZendeRix.VM.Finance;
using ZendeRix.Helper;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for ProfitandLoss.xaml
    /// </summary>
    public partial class ProfitandLoss : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Created with the control and never replaced, so the bindings, the loader and both
        /// exports share this single instance.
        /// </summary>
        ProfitLossVM VM = new ProfitLossVM();
        public ProfitandLoss()
        {
            InitializeComponent();
            DataContext = VM;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void btnProfitLossSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ProfitLoss();
        }

        public async void ProfitLoss()
        {
            // The heading is set before loading starts, so it shows the requested range even when
            // the load fails; each date is written as two-digit day, two-digit month and
            // four-digit year, joined by slashes.
            VM.SubHead = "Profit or loss from " + VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");
            try
            {
                // Isloading is cleared both after the await and in the catch, so a failed load
                // does not leave the busy state switched on.
                VM.Isloading = true;
                await VM.PL.LoadProfitAndLoss(VM.fromDate, VM.toDate);
                VM.Isloading = false;
            }
            catch (Exception x)
            {
                VM.Isloading = false;
                // The method is async void, so errors from the load are caught here and shown as a
                // message rather than passed back to the caller.
                cs.MessageBox1.ShowE(x.Message, "", 2);
            }
        }

        private void btnProfitLossReportPrint_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The whole view model is passed, so the report uses its current dates, heading and
            // loaded data; the Excel button differs only in the output type.
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.ProfitAndLoss, VM, null);
        }

        private void btnExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.ProfitAndLoss, VM, null);
        }

    }
}
