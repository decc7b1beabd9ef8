/*
 * Serves the shared core's requests for desktop services with WPF windows, Win32 file dialogs, the
 * local print server and files on disk. LoginResponseFile stores the licence server's answer in a
 * response file under the settings folder, one file per program name, and LoginResponseFileX reads
 * it back. The day check queries the opening table and, when the day is not open, shows the
 * day-opening dialog and queries again. Printing turns a printer name into a print queue, using
 * the default queue when there is no match. PDFs are rendered page by page into one fixed document
 * and sent as a single job.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeviceId;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.cs
{
    /// <summary>
    /// The desktop side of IPelbeVanHelper1: the windows, dialogs, files, printers and the licence
    /// response file the shared core asks for.
    /// </summary>
    public class PelbeVanDesktopHelper : IPelbeVanHelper1
    {
        #region licence response file

        /// <summary>settings/&lt;name&gt;.response: the licence server's last answer for the program or the updater.</summary>
        private static string ResponsePath(string sincaorupdater)
            => Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(),
                (string.IsNullOrWhiteSpace(sincaorupdater) ? "pelbevan" : sincaorupdater.Trim()) + ".response");

        /// <summary>
        /// The file is overwritten on each call, and null data writes an empty file. The file name
        /// comes from the trimmed name: "" gives pelbevan.response and " updater " gives
        /// updater.response.
        /// </summary>
        public async Task LoginResponseFile(string data, string sincaorupdater = "")
            => await File.WriteAllTextAsync(ResponsePath(sincaorupdater), data ?? "");

        /// <summary>The stored answer; "" when there is none (the licence check then reports the key file missing).</summary>
        public async Task<string> LoginResponseFileX(string data, string sincaorupdater = "")
        {
            string path = ResponsePath(sincaorupdater);
            // A missing file reads as "" rather than throwing.
            return File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
        }

        /// <summary>This PC's id for the licence (v1 name, v2 adds user and network card, v3 adds the OS build).</summary>
        public string SystemID(int version, OperatingSystemPlatform _os)
        {
            // The builder parts add up, so version 3 also includes the user name and wired MAC
            // address added for version 2. Any version below 2 uses the machine name only.
            var builder = new DeviceId.DeviceIdBuilder().AddMachineName();
            if (version >= 2) builder = builder.AddUserName().AddMacAddress(excludeWireless: true);
            if (version >= 3) builder = builder.AddOsVersion();
            return builder.ToString();
        }

        #endregion

        #region day, windows

        /// <summary>
        /// The day counts as open when this branch has an opening row with an empty Status whose
        /// moredetails type is 'day'. Any non-empty moredetails value counts as open.
        /// </summary>
        private static async Task<bool> DayOpenAsync()
            => !string.IsNullOrEmpty(await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','')='day';", "", false));

        /// <summary>True when the business day is open (or the rules keep no day); otherwise the day opening asks for it.</summary>
        public async Task<bool> CheckEODOpened(bool stayOpened)
        {
            // When the organisation rules keep no day closing, no query is made at all.
            if (!PelbevanPref._orgRules.OrgClosing.dayClosing) return true;
            if (await DayOpenAsync()) return true;
            // The dialog is shown only when the day is closed. The day is then checked again, so
            // closing the dialog without opening the day returns false.
            PelbeVanMainHelper.ShowDialog(new Utilities.DayOpening(Utilities.DayOpening.OpeningClosingType.day, stayOpened));
            return await DayOpenAsync();
        }

        public void OpenInvPreview(string ID, string billmode, string table, bool editPower = true, bool disablePower = true,
            bool splitPower = true, bool IsConverted = false, bool fromTrash = false, bool readOnlyPreview = false, string previewConnectionString = null)
        {
            // The mode name is matched without regard to case, and an unknown name falls back to
            // Bill1.
            var mode = Enum.TryParse(billmode, true, out BillMode m) ? m : BillMode.Bill1;
            PelbeVanMainHelper.ShowWindow(new Sales.InvoicePreview(ID, mode, table, editPower, disablePower, splitPower, IsConverted, fromTrash, readOnlyPreview, previewConnectionString));
        }

        public void Alert1() => System.Media.SystemSounds.Asterisk.Play();
        public void Alert2() => System.Media.SystemSounds.Exclamation.Play();
        public void Alert3() => System.Media.SystemSounds.Hand.Play();

        public void OpenCustomerAdd(string custId = "", string prefill = "", bool invoiceQuickAdd = false)
            => PelbeVanMainHelper.ShowDialog(new CRM.AddCustomerNew(custId ?? "", prefill ?? "", invoiceQuickAdd));

        /// <summary>
        /// Forwards to the three-argument overload with invoiceQuickAdd false.
        /// </summary>
        public void OpenCustomerAdd(string custId = "", string prefill = "") => OpenCustomerAdd(custId, prefill, false);

        public void OpenAccountAdd(string custId = "", string defaultGroupId = "", string defaultSubGroupId = "")
            => PelbeVanMainHelper.ShowDialog(new Finance.vmNewAccount(custId ?? "", null, defaultGroupId ?? "", defaultSubGroupId ?? ""));

        public Task OpenAccountAddAsync(string custId = "", string defaultGroupId = "", string defaultSubGroupId = "")
        {
            // The dialog is opened before the task is returned, so the returned task is already
            // complete.
            OpenAccountAdd(custId, defaultGroupId, defaultSubGroupId);
            return Task.CompletedTask;
        }

        public void OpenStaffAdd(string custId = "")
        {
            // An empty id opens staff registration, and any other id opens that staff member for
            // editing.
            if (string.IsNullOrEmpty(custId)) PelbeVanMainHelper.staff_Registration();
            else PelbeVanMainHelper.staff_edit(custId);
        }

        /// <summary>A new install's first login: the organisation details are asked for once.</summary>
        public Task CheckNewRegistration()
        {
            // A blank shop name marks a first login, which sends the user to the organisation
            // rules page.
            if (string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.ShopName))
                PelbeVanMainHelper.NavigateTo(PelbeVanMainHelper.MenuOf(MenuUri.OrganizationRules));
            return Task.CompletedTask;
        }

        public Task StartWhatsAppLocalServer() => WhatsappHelper.StartWhatsAppLocalServer();

        /// <summary>The online order platforms' order screens.</summary>
        public Task OpenWebload(EcomWebLoads ecom)
        {
            PelbeVanMainHelper.OpenWooOrdersTab(ecom.ToString());
            return Task.CompletedTask;
        }

        public void AddComplaintStatus() => PelbeVanMainHelper.ShowDialog(new CRM.ComplaintStatus());

        /// <summary>Closes the dialog that shows the new complaint form.</summary>
        public void CloseNewComplaintWindow()
        {
            // Windows are matched by whether their logical tree holds the complaint view-model
            // type. The matches are collected into a list before any window is closed.
            foreach (var w in Application.Current.Windows.OfType<Window>().Where(w => Holds<ViewModel.CRM.AddNewComplaints>(w)).ToList())
                w.Close();
        }

        /// <summary>
        /// Searches depth-first through the logical children, not the parent itself, and stops at
        /// the first child that is a T.
        /// </summary>
        private static bool Holds<T>(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
                if (child is T || Holds<T>(child)) return true;
            return false;
        }

        public void OpenComplaintStatusHistory(vmCustomerComplaints complaint)
            => PelbeVanMainHelper.ShowDialog(new CRM.CompaintStatusHistory(complaint));

        /// <summary>
        /// The returned task is discarded, and nothing happens while mainVM is null.
        /// </summary>
        public void WindowGoBack() => _ = MainStatic.mainVM?.OnGoBackClick();

        public void OpenPrinterConfigWindow() => PelbeVanMainHelper.ShowDialog(new Pages.Settings.PrinterConfigWindow());

        #endregion

        #region files and dialogs

        public Task<string> OpenSaveFileDialog(string filter = "All files (*.*)|*.*", string fileName = "")
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = fileName ?? "" };
            // Cancelling the dialog gives "".
            return Task.FromResult(dlg.ShowDialog() == true ? dlg.FileName : "");
        }

        public Task<(string fileName, string filePath)> OpenOpenFileDialog(string filter = "All files (*.*)|*.*")
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            // Returns the full file name and its folder, or two empty strings when cancelled.
            return Task.FromResult(dlg.ShowDialog() == true ? (dlg.FileName, Path.GetDirectoryName(dlg.FileName) ?? "") : ("", ""));
        }

        public Task<string> OpenDirectoryDialog(string initialDirectory = "")
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog();
            if (!string.IsNullOrEmpty(initialDirectory)) dlg.InitialDirectory = initialDirectory;
            return Task.FromResult(dlg.ShowDialog() == true ? dlg.FolderName : "");
        }

        /// <summary>The rows as an Excel sheet: one row per entry, one column per public property.</summary>
        public void SaveToExcelFile(List<ExcelModel> excelList, string subHead, string excelCalc = "")
        {
            var table = new System.Data.DataTable();
            // Columns are the readable, non-indexed properties of ExcelModel, named as the
            // properties. Each cell is the property value as text, with null giving "".
            var props = typeof(ExcelModel).GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
            foreach (var p in props)
                table.Columns.Add(p.Name);
            foreach (var row in excelList ?? new List<ExcelModel>())
                table.Rows.Add(props.Select(p => Convert.ToString(p.GetValue(row)) ?? "").ToArray<object>());
            PelbeVanExcelHelper.ToExcel(subHead, table, excelCalc);
        }

        public async Task<bool> ToFileAsync(string FileName, byte[] data)
        {
            // A write error is reported through the Debug message and gives false instead of
            // throwing.
            try { await File.WriteAllBytesAsync(FileName, data ?? Array.Empty<byte>()); return true; }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "ToFileAsync"); return false; }
        }

        public async Task<bool> ToFileAsync(string FileName, string data)
        {
            try { await File.WriteAllTextAsync(FileName, data ?? ""); return true; }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "ToFileAsync"); return false; }
        }

        /// <summary>
        /// Unlike ToFileAsync, a write error reaches the caller.
        /// </summary>
        public Task ToFile(string FileName, string data) => File.WriteAllTextAsync(FileName, data ?? "");

        public void OpenFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            // UseShellExecute opens the file with the program Windows associates with it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
        }

        public void CopyToClipboard(string text) => Clipboard.SetText(text ?? "");

        #endregion

        #region database service, monitors, customer display

        /// <summary>The local database service runs (a remote server counts as running).</summary>
        public bool CheckServiceStatus()
        {
            string host = SettingsModel._mySql?.MysqlTemp?.Host ?? "";
            bool local = host == "" || host == "localhost" || host == "127.0.0.1";
            return !local || SetupWizardHelper.IsLocalMySqlServiceRunning(out _);
        }

        public Task<bool> CheckServiceStatusAsync() => Task.Run(CheckServiceStatus);

        /// <summary>The screens of this PC as "1: 1920x1080" (the primary one first).</summary>
        public ObservableCollection<string> GetActiveMonitors()
        {
            var list = new ObservableCollection<string> { $"1: {SystemParameters.PrimaryScreenWidth}x{SystemParameters.PrimaryScreenHeight}" };
            // At most two entries are listed. With a 1920-wide primary screen and a 3840x1080
            // virtual screen, the second entry is "2: 1920x1080".
            if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth)
                list.Add($"2: {SystemParameters.VirtualScreenWidth - SystemParameters.PrimaryScreenWidth}x{SystemParameters.VirtualScreenHeight}");
            return list;
        }

        public void OpenCustomerDisplay()
        {
            // Only one customer display is kept. An open one is brought to the front instead of
            // opening another.
            var open = Application.Current.Windows.OfType<Sales.CustomerDisplay>().FirstOrDefault();
            if (open != null) { open.Activate(); return; }
            new Sales.CustomerDisplay().Show();
        }

        /// <summary>The customer display shows the given bill.</summary>
        public void ResetCustomerDisplayData(InvoiceMainDatas invoiceMain)
        {
            // Every open customer display gets the same bill.
            foreach (var w in Application.Current.Windows.OfType<Sales.CustomerDisplay>())
                w.DataContext = invoiceMain;
        }

        #endregion

        #region printers

        public ObservableCollection<string> GetPrintersList()
        {
            try
            {
                using var server = new LocalPrintServer();
                // Unlike KioskSlipPrinter.PrinterNames, this lists the queues GetPrintQueues
                // returns with no type filter.
                return new ObservableCollection<string>(server.GetPrintQueues().Select(q => q.FullName));
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "GetPrintersList");
                return new ObservableCollection<string>();
            }
        }

        private static PrintQueue Queue(string printerName)
        {
            var server = new LocalPrintServer();
            // An empty name, or a name that matches no queue's FullName, uses the default printer.
            return string.IsNullOrEmpty(printerName)
                ? server.DefaultPrintQueue
                : server.GetPrintQueues().FirstOrDefault(q => q.FullName == printerName) ?? server.DefaultPrintQueue;
        }

        /// <summary>The printer's default page in points (1/72 inch).</summary>
        public (float pageWidthPoints, float pageHeightPoints) GetPrinterPageSizeInPoints(string printerName)
        {
            var size = Queue(printerName).DefaultPrintTicket?.PageMediaSize;
            // Points are WPF units times 72/96. The A4 fallback of 793.7 by 1122.5 gives about
            // 595.3 by 841.9 points.
            double w = size?.Width ?? 793.7, h = size?.Height ?? 1122.5; // WPF units (1/96 inch); A4 when unknown
            return ((float)(w * 72 / 96), (float)(h * 72 / 96));
        }

        /// <summary>Prints each page of the PDF, rendered at the printer's page size.</summary>
        public void PrintPdf(byte[] pdfBytes, string printerName)
        {
            // No PDF bytes means nothing is printed and no dialog is opened.
            if (pdfBytes == null || pdfBytes.Length == 0) return;
            using var doc = new PdfiumViewer.Core.PdfDocument(new MemoryStream(pdfBytes));
            var dialog = new PrintDialog { PrintQueue = Queue(printerName) };
            var (wPt, hPt) = GetPrinterPageSizeInPoints(printerName);
            // Converts the points back to WPF units, so each page matches the printer's default
            // page.
            double width = wPt * 96 / 72, height = hPt * 96 / 72;
            var fixedDoc = new System.Windows.Documents.FixedDocument();
            for (int i = 0; i < doc.PageCount; i++)
            {
                // Renders at twice the page size at 192 dpi, double the 96 WPF units per inch. An
                // A4 page 793.7 units wide becomes 1587 pixels.
                using var img = doc.Render(i, (int)(width * 2), (int)(height * 2), 192, 192, PdfiumViewer.Enums.PdfRenderFlags.Annotations);
                var ms = new MemoryStream();
                img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var bmp = new BitmapImage();
                bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = ms; bmp.EndInit();
                var page = new System.Windows.Documents.FixedPage { Width = width, Height = height };
                // Uniform keeps the page's proportions inside the printer's page.
                page.Children.Add(new Image { Source = bmp, Width = width, Height = height, Stretch = Stretch.Uniform });
                var content = new System.Windows.Documents.PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                fixedDoc.Pages.Add(content);
            }
            // All pages go out as one print job named PelbeVan.
            dialog.PrintDocument(fixedDoc.DocumentPaginator, "PelbeVan");
        }

        /// <summary>One salary slip PDF per staff of the payroll run, into the folder.</summary>
        public async Task GenerateSalarySlipPdfsAsync(PayRollMoredetails md, string outputFolder)
        {
            // Slips are generated one after another. An exception for one staff member stops the
            // rest.
            foreach (var staff in md.payrollSlaryStaff)
                await SalarySlipPdfGenerator.GeneratePdfAsync(staff, md, outputFolder);
        }

        #endregion
    }
}
