/*
 * Drives a GST return window whose view model holds all the data. Construction binds the model,
 * initialises it and loads the optional date range. The Excel button exports the model's sheets,
 * and tab changes tell the model whether the Reconcile tab is showing.
 */
using PelbeVan.Controls;
using PelbeVan.cs;
using ZendeRix.VM.Finance;
using System;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.Finance
{
    public partial class GstFileGenerator : FluentWindow
    {
        GstFileGeneratorVM VM = new();

        public GstFileGenerator(DateTime? _fromDate = null, DateTime? _toDate = null)
        {
            // Set before InitializeComponent so bindings made while the markup loads already
            // resolve against the model.
            DataContext = VM;

            InitializeComponent(); VM.initialize();
            VM.Dateload(_fromDate, _toDate);
        }

        /// <summary>Writes the sections of the return as one workbook, a sheet per section.</summary>
        private void btnExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PelbeVanExcelHelper.ToExcelNew(VM.ExcelSheets(), VM.ExcelTitle);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private void GstTabControl_SelectionChanged(
            object sender,
            System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (gstTabControl.SelectedItem is not System.Windows.Controls.TabItem selectedTab)
                return;

            // The comparison is ordinal, so the header must match exactly, case included; any
            // other tab clears the flag.
            VM.IsReconcileTabSelected =
                string.Equals(
                    selectedTab.Header?.ToString(),
                    "Reconcile",
                    StringComparison.Ordinal);
        }
    }
}
