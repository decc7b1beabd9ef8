using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.VM.Reports
{
    /// <summary>
    /// The export button of a report (001 UI/reports/UC_ReportExport): the report's data and
    /// footer as the page hands them over, sent to Excel, PDF or a printer through
    /// <see cref="PelbeVanReportsHelper.GenerateReport"/> as the chosen report type.
    /// </summary>
    public partial class ReportExportVM : ObservableObject
    {
        /// <summary>The report's view model (the type GenerateReport expects for the report type).</summary>
        [ObservableProperty] public partial object Data { get; set; }

        /// <summary>The report's footer/totals element, when the report has one.</summary>
        [ObservableProperty] public partial object Footer { get; set; }

        [ObservableProperty] public partial PelbeVanReports SelectedReportType { get; set; }

        public IAsyncCommand ExcelCommand => new RelayCommandAsync(_ => Export(ReportOutputExtension.excel));

        public IAsyncCommand PdfCommand => new RelayCommandAsync(_ => Export(ReportOutputExtension.pdf));

        public IAsyncCommand PrintCommand => new RelayCommandAsync(_ => Export(ReportOutputExtension.print));

        /// <summary>Prints the report on the named printer.</summary>
        public async void PrintWithPrinter(string printerName) => await Export(ReportOutputExtension.print, printerName);

        private async Task Export(ReportOutputExtension extension, string printerName = null)
        {
            // Nothing to export before the page has handed its data over.
            if (Data == null) return;
            try
            {
                await PelbeVanReportsHelper.GenerateReport(extension, SelectedReportType, Data, Footer, null, printerName);
            }
            catch (Exception ex)
            {
                ZendeRix.cs.MessageBox2.GetService().Debug(ex.Message, nameof(ReportExportVM));
            }
        }
    }
}
