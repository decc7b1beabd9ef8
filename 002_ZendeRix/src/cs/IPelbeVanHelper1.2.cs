/*
 * Declares general platform helpers: entity add and invoice preview windows, file save, open and
 * directory dialogs, writing bytes or text to files, clipboard, monitors, printers, the customer
 * display, and PDF printing. Account add, service status and file writing come in both synchronous
 * and asynchronous forms, so a caller can choose either style.
 */
using System.Collections.ObjectModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs;

public interface IPelbeVanHelper1
{
    Task<bool> CheckEODOpened(bool stayOpened);
    /// <summary>
    /// Only ID, billmode and table are required; the defaults allow editing, disabling and
    /// splitting, leave the read-only, converted and trash flags off, and pass a null connection
    /// string.
    /// </summary>
    void OpenInvPreview(string ID, string billmode,string table, bool editPower = true, bool disablePower = true, bool splitPower = true, bool IsConverted = false, bool fromTrash = false,bool readOnlyPreview = false, string previewConnectionString = null);
    void Alert1();
    void Alert2();
    void Alert3();
    void OpenCustomerAdd(string custId = "", string prefill = "");
    void OpenAccountAdd(string custId = "", string defaultGroupId = "", string defaultSubGroupId = "");
    Task OpenAccountAddAsync(string custId = "", string defaultGroupId = "", string defaultSubGroupId = "");
    void OpenStaffAdd(string custId = "");
    Task CheckNewRegistration();
    Task StartWhatsAppLocalServer();
    Task OpenWebload(EcomWebLoads ecom);
    void AddComplaintStatus();
    void CloseNewComplaintWindow();
    void OpenComplaintStatusHistory(vmCustomerComplaints complaint);
    /// <summary>
    /// The default filter shows the description|pattern form that callers pass; the chosen path
    /// comes back as a string.
    /// </summary>
    Task<string> OpenSaveFileDialog(string filter = "All files (*.*)|*.*", string fileName = "");
    /// <summary>
    /// Returns the full path and the bare file name together as a tuple.
    /// </summary>
    Task<(string path, string fileName)> OpenOpenFileDialog(string filter = "All files (*.*)|*.*");
    void SaveToExcelFile(List<ExcelModel> excelList, string subHead, string excelCalc="");
    /// <summary>
    /// Both overloads report success as a bool, while ToFile below returns no result.
    /// </summary>
    Task<bool> ToFileAsync(string FileName, byte[] data);
    Task<bool> ToFileAsync(string FileName, string data);
    Task ToFile(string FileName, string data);
    void OpenFile(string filePath);
    void CopyToClipboard(string text);
    bool CheckServiceStatus();    
    Task<bool> CheckServiceStatusAsync();
    ObservableCollection<string> GetActiveMonitors();
    void OpenCustomerDisplay();
    void ResetCustomerDisplayData(InvoiceMainDatas invoiceMain);
    ObservableCollection<string> GetPrintersList();
    void WindowGoBack();
    
    Task LoginResponseFile(string data,string sincaorupdater="");
    /// <summary>
    /// Takes the same inputs as LoginResponseFile but hands back a string result.
    /// </summary>
    Task<string> LoginResponseFileX(string data, string sincaorupdater = "");


    string SystemID(int version, OperatingSystemPlatform _os);
    Task<string> OpenDirectoryDialog(string initialDirectory = "");
    void PrintPdf(byte[] pdfBytes, string printerName);
    (float Width, float Height) GetPrinterPageSizeInPoints(string printerName);
    Task GenerateSalarySlipPdfsAsync(PayRollMoredetails md, string outputFolder);

    void OpenPrinterConfigWindow();
}
