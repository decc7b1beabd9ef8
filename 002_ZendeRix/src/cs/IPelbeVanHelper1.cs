/*
 * Declares the platform-dependent operations that the shared code needs from a user interface:
 * opening windows and dialogs, showing alerts, writing and opening files, using the clipboard,
 * querying monitors and printers, printing PDFs and checking a service. Every member except
 * OpenFilesDialog is abstract, so each implementation must supply it. OpenFilesDialog is a default
 * method built on OpenOpenFileDialog.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.ObjectModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// Implemented by the desktop front end; the shared core reaches the active implementation
    /// through PelbeVanHelper2.GetService.
    /// </summary>
    public interface IPelbeVanHelper1
    {

        Task<bool> CheckEODOpened(bool stayOpened);

        void OpenInvPreview(string ID, string billmode, string table, bool editPower = true, bool disablePower = true,
            bool splitPower = true, bool IsConverted = false, bool fromTrash = false, bool readOnlyPreview = false , string previewConnectionString = null);
        void Alert1();
        void Alert2();
        void Alert3();
        void OpenCustomerAdd(string custId = "", string prefill = "", bool invoiceQuickAdd = false);
        void OpenAccountAdd(string custId = "", string defaultGroupId = "", string defaultSubGroupId = "");
        Task OpenAccountAddAsync(string custId = "", string defaultGroupId = "", string defaultSubGroupId = "");
        void OpenStaffAdd(string custId = "");
        Task CheckNewRegistration();
        Task StartWhatsAppLocalServer();
        Task OpenWebload(Constants.EcomWebLoads ecom);

        void AddComplaintStatus();

        void CloseNewComplaintWindow();
        void OpenComplaintStatusHistory(vmCustomerComplaints complaint);

        Task<string> OpenSaveFileDialog(string filter = "All files (*.*)|*.*", string fileName = "");

        /// <summary>
        /// Default interface method, so implementations inherit it unless they override it. It
        /// awaits OpenOpenFileDialog, keeps only the fileName element and drops filePath, so the
        /// array holds at most one entry. A returned "report.xlsx" gives ["report.xlsx"], while a
        /// null, empty or whitespace name gives an empty array rather than null.
        /// </summary>
        public async Task<string[]> OpenFilesDialog(string filter = "All files (*.*)|*.*")
        {
            var (fileName, filePath) = await OpenOpenFileDialog(filter);
            return string.IsNullOrWhiteSpace(fileName) ? Array.Empty<string>() : new[] { fileName };
        }
        /// <summary>
        /// Returns the chosen name and path as a tuple, and OpenFilesDialog treats a blank fileName
        /// as no selection.
        /// </summary>
        Task<(string fileName, string filePath)> OpenOpenFileDialog(string filter = "All files (*.*)|*.*");
        void SaveToExcelFile(List<ExcelModel> excelList, string subHead, string excelCalc = "");
        /// <summary>
        /// The byte-array and string overloads report success as a bool, whereas ToFile below
        /// returns no result.
        /// </summary>
        Task<bool> ToFileAsync(string FileName, byte[] data);
        Task<bool> ToFileAsync(string FileName, string data);
        Task ToFile(string FileName, string data);
        void OpenFile(string filePath);
        void CopyToClipboard(string text);
        /// <summary>
        /// The synchronous and Task-based forms of the same check are both declared, so
        /// implementations must provide each of them.
        /// </summary>
        bool CheckServiceStatus();
        Task<bool> CheckServiceStatusAsync();
        ObservableCollection<string> GetActiveMonitors();
        void OpenCustomerDisplay();

        void ResetCustomerDisplayData(Models.SalesModel.InvoiceMainDatas invoiceMain);
        ObservableCollection<string> GetPrintersList();
        void WindowGoBack();
        Task LoginResponseFile(string data, string sincaorupdater = "");
        Task<string> LoginResponseFileX(string data, string sincaorupdater = "");
        string SystemID(int version, OperatingSystemPlatform _os);
        Task<string> OpenDirectoryDialog(string initialDirectory = "");

        void PrintPdf(byte[] pdfBytes, string printerName);
        (float pageWidthPoints, float pageHeightPoints) GetPrinterPageSizeInPoints(string printerName);
        Task GenerateSalarySlipPdfsAsync(PayRollMoredetails md, string outputFolder);

        void OpenPrinterConfigWindow();

}
}
