/*
 * Drives the invoice reprint screen: invoice rows held in the inherited DataRePrint list are
 * filtered by the search text into DisplayData, which the view shows. Printing goes through one
 * popup with two modes, the selected invoice or every visible invoice. The _printMode field is set
 * when the popup opens, and ExecuteBulkPrintClick reads it to choose which invoices to send. The
 * popup's bill format is preselected from the invoice's stored format when that name is a
 * configured format, and otherwise from the settings default. Other commands open a preview, print
 * one bill, or reprint the invoice whose number is typed in the search box.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace ZendeRix.VM.Sales {
    public class ReprintVM : ReprintList {

        private bool _isBulkPrintPopupOpen;
        private bool _isBulkPrinting;
        /// <summary>
        /// Set only by the two popup-open handlers. The popup title and ExecuteBulkPrintClick read
        /// it to choose between the selected invoice and all of DisplayData.
        /// </summary>
        private ReprintPrintMode _printMode;

        /// <summary>
        /// The filtered view of DataRePrint that the list shows. FilterData rebuilds it in full,
        /// and bulk printing reads from it, so a bulk print follows the current search.
        /// </summary>
        public ObservableCollection<ReprintData> DisplayData { get; set; } = new ObservableCollection<ReprintData>();
        public ObservableCollection<string> AvailablePrinters { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> BillFormatList { get; set; } = new ObservableCollection<string>();

        private ReprintData? _reprintSingle;
        /// <summary>The invoice selected in the list (printed by the single-print commands).</summary>
        public ReprintData? ReprintSingle {
            get => _reprintSingle;
            set {
                if (_reprintSingle == value) return;
                _reprintSingle = value;
                OnPropertyChanged(nameof(ReprintSingle));
            }
        }

        private string _printform = string.Empty;
        public string PrintForm {
            get => _printform;
            set {
                if (_printform == value) return;
                _printform = value;
                OnPropertyChanged(nameof(PrintForm));
            }
        }

        private DateTime _date = DateTime.Now;
        public DateTime Date {
            get => _date;
            set {
                if (_date == value) return;
                _date = value;
                OnPropertyChanged(nameof(Date));
            }
        }

        private string _SearchinvoiceNo = string.Empty;
        public string SearchinvoiceNo {
            get => _SearchinvoiceNo;
            set {
                if (_SearchinvoiceNo == value) return;
                _SearchinvoiceNo = value;
                OnPropertyChanged(nameof(SearchinvoiceNo));
                // Every edit of the search text refilters the rows already loaded; reloading from
                // storage is left to SearchClick.
                FilterData();
            }
        }

        private string _bulkPrinter = "";
        public string BulkPrinter {
            get => _bulkPrinter;
            set {
                if (_bulkPrinter == value) return;
                _bulkPrinter = value;
                OnPropertyChanged(nameof(BulkPrinter));
            }
        }

        private string _bulkBillFormat = "";
        public string BulkBillFormat {
            get => _bulkBillFormat;
            set {
                if (_bulkBillFormat == value) return;
                _bulkBillFormat = value;
                OnPropertyChanged(nameof(BulkBillFormat));
            }
        }

        public bool IsBulkPrintPopupOpen {
            get => _isBulkPrintPopupOpen;
            set {
                if (_isBulkPrintPopupOpen == value) return;
                _isBulkPrintPopupOpen = value;
                OnPropertyChanged(nameof(IsBulkPrintPopupOpen));
            }
        }

        public bool IsBulkPrinting {
            get => _isBulkPrinting;
            set {
                if (_isBulkPrinting == value) return;
                _isBulkPrinting = value;
                OnPropertyChanged(nameof(IsBulkPrinting));
            }
        }

        /// <summary>
        /// Depends on _printMode, which raises no change notification, so the popup-open handlers
        /// raise notifications for this and PrintPopupActionText by hand.
        /// </summary>
        public string PrintPopupTitle =>
            _printMode == ReprintPrintMode.Selected ? "Print Selected" : "Bulk Print";

        public string PrintPopupActionText => PrintPopupTitle;

        public ReprintVM() {
            // Printers are fetched once here, and BulkPrinter starts as the settings' first bill
            // printer. BulkBillFormat starts empty, so it takes billform1 here; the popup handlers
            // overwrite it later.
            AvailablePrinters = PelbeVanHelper2.GetService().GetPrintersList();
            LoadBillFormatList();

            BulkPrinter = SettingsModel._PelbevanSet.BillPrinter1;
            if (string.IsNullOrEmpty(BulkBillFormat))
                BulkBillFormat = SettingsModel._PelbevanSet.billform1;
        }

        public void LoadFromInvoiceReport(IEnumerable<InvoiceReportSingle> invoices) {
            // Replaces the whole list. A blank table name becomes sales_items, rows from
            // sales_items_temp are marked UnClosed and all others Closed. The stored bill json
            // goes into both printer and print, which ResolveBillFormatForPrint and
            // FastReprintClick later read as a format name.
            DataRePrint.Clear();
            foreach (var item in invoices) {
                string table = string.IsNullOrEmpty(item.Table) ? "sales_items" : item.Table;
                string billJson = item.InvMoreDetails?.Orderx?.BillJson ?? "";
                var reprintData = new ReprintData {
                    InvoiceNo = item.InvoiceNo,
                    Customer = item.Customer ?? "",
                    Total = item.InoviceTotalAmount,
                    Table = table,
                    c = table == "sales_items_temp" ? "UnClosed" : "Closed",
                    printer = billJson,
                    print = billJson
                };
                DataRePrint.Add(reprintData.ShallowCopy());
            }
            // Refilters so DisplayData shows the new rows under the current search text.
            SetupFilter();
        }

        /// <summary>
        /// Merges the names from all seven form lists, drops blank names, removes case-insensitive
        /// duplicates and sorts them ignoring case. For example, "Bill A" in one list and "bill a"
        /// in another yield one entry, the first one seen.
        /// </summary>
        private void LoadBillFormatList() {
            BillFormatList.Clear();
            foreach (var name in SettingsModel._PelbevanSet.BillList1
                         .Concat(SettingsModel._PelbevanSet.BillList2)
                         .Concat(SettingsModel._PelbevanSet.BillList3)
                         .Concat(SettingsModel._PelbevanSet.BillList4)
                         .Concat(SettingsModel._PelbevanSet.EstimateList)
                         .Concat(SettingsModel._PelbevanSet.OrderFormList)
                         .Concat(SettingsModel._PelbevanSet.ReturnFormList)
                         .Select(x => x.Name)
                         .Where(n => !string.IsNullOrWhiteSpace(n))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) {
                BillFormatList.Add(name);
            }

            // Puts the default format at the top when the merged lists lack it, so the default
            // stays selectable in the popup.
            if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.billform1) &&
                !BillFormatList.Contains(SettingsModel._PelbevanSet.billform1)) {
                BillFormatList.Insert(0, SettingsModel._PelbevanSet.billform1);
            }
        }

        private void FilterData() {
            if (DataRePrint == null) return;
            // A blank search shows every row. Otherwise a row is kept when its invoice number or
            // customer contains the text, ignoring case; for example, "ab" keeps invoice
            // "INV-AB12". The result is collected into a list before DisplayData is cleared.
            var filteredList = string.IsNullOrWhiteSpace(SearchinvoiceNo)
                ? DataRePrint.ToList()
                : DataRePrint.Where(x =>
                        x.InvoiceNo.Contains(SearchinvoiceNo, StringComparison.OrdinalIgnoreCase) ||
                        x.Customer.Contains(SearchinvoiceNo, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            DisplayData.Clear();
            foreach (var item in filteredList)
                DisplayData.Add(item);
        }

        public void SetupFilter() => FilterData();

        /// <summary>
        /// Every getter builds a new command object each time it is read. JsonIgnore keeps the
        /// commands out of JSON serialization of the view model.
        /// </summary>
        [JsonIgnore()]
        public ICommand printBtn => new RelayCommand(OpenSelectedPrintPopupClick);

        [JsonIgnore()]
        public ICommand SearchBtn => new RelayCommand(SearchClick);

        [JsonIgnore()]
        public IAsyncCommand FastReprintBtn => new RelayCommandAsync(FastReprintClick);

        [JsonIgnore()]
        public ICommand BillPrintBtn => new RelayCommand(BillPrintClick);

        [JsonIgnore()]
        public ICommand InvdoubleBtn => new RelayCommand<ReprintData>(InvdoubleClick);

        [JsonIgnore()]
        public ICommand OpenBulkPrintPopupBtn => new RelayCommand(OpenBulkPrintPopupClick);

        /// <summary>
        /// Closing only hides the popup; the mode and chosen format stay until the popup is next
        /// opened.
        /// </summary>
        [JsonIgnore()]
        public ICommand CloseBulkPrintPopupBtn => new RelayCommand(_ => { IsBulkPrintPopupOpen = false; });

        [JsonIgnore()]
        public IAsyncCommand ExecuteBulkPrintBtn => new RelayCommandAsync(ExecuteBulkPrintClick);

        /// <summary>
        /// Bulk mode passes no invoice, so the format falls back to the settings default. The
        /// format list is reloaded so settings changed since construction appear.
        /// </summary>
        private void OpenBulkPrintPopupClick(object? obj) {
            if (!DisplayData.Any()) {
                MessageBox2.GetService().ShowMD("No invoices to print.");
                return;
            }
            _printMode = ReprintPrintMode.Bulk;
            LoadBillFormatList();
            BulkBillFormat = ResolveBillFormatForPrint(null);
            OnPropertyChanged(nameof(PrintPopupTitle));
            OnPropertyChanged(nameof(PrintPopupActionText));
            IsBulkPrintPopupOpen = true;
        }

        private void OpenSelectedPrintPopupClick(object? obj) {
            if (ReprintSingle == null || string.IsNullOrWhiteSpace(ReprintSingle.InvoiceNo)) {
                MessageBox2.GetService().ShowMD("Please select an invoice to print.");
                return;
            }
            _printMode = ReprintPrintMode.Selected;
            LoadBillFormatList();
            // Selected mode preselects the format stored on the chosen invoice, when that format
            // is still configured.
            BulkBillFormat = ResolveBillFormatForPrint(ReprintSingle);
            OnPropertyChanged(nameof(PrintPopupTitle));
            OnPropertyChanged(nameof(PrintPopupActionText));
            IsBulkPrintPopupOpen = true;
        }

        /// <summary>
        /// Tries printer before print. A generic order placeholder is replaced by the settings'
        /// order form. The name is returned only when it matches a BillFormatList entry ignoring
        /// case; otherwise, or when nothing is stored, the default is used. Example: stored
        /// "invoice-a4 " is trimmed and returned as "invoice-a4" when the list holds "Invoice-A4".
        /// </summary>
        private string ResolveBillFormatForPrint(ReprintData? item) {
            var defaultFormat = GetSettingsDefaultBillFormat();
            var stored = (item?.printer ?? item?.print ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(stored)) {
                if (BillFormatHelper.IsGenericOrderBillPlaceholder(stored)) {
                    stored = (SettingsModel._PelbevanSet.Orderform ?? defaultFormat).Trim();
                }
                if (IsConfiguredBillFormat(stored))
                    return stored;
            }
            return defaultFormat;
        }

        /// <summary>
        /// Returns the trimmed billform1, or an empty string when it is blank, which makes the
        /// print action ask for a format.
        /// </summary>
        private string GetSettingsDefaultBillFormat() {
            if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.billform1))
                return SettingsModel._PelbevanSet.billform1.Trim();
            return string.Empty;
        }

        private bool IsConfiguredBillFormat(string format) {
            return !string.IsNullOrWhiteSpace(format) &&
                   BillFormatList.Any(x => string.Equals(x, format.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A format and a printer are both required. In selected mode the selection is checked
        /// again because it can change while the popup is open.
        /// </summary>
        private async Task ExecuteBulkPrintClick(object? obj) {
            if (string.IsNullOrWhiteSpace(BulkBillFormat)) {
                MessageBox2.GetService().ShowMD("Please select a bill format.");
                return;
            }
            if (string.IsNullOrWhiteSpace(BulkPrinter)) {
                MessageBox2.GetService().ShowMD("Please select a printer.");
                return;
            }

            List<(string Table, string InvoiceNo)> invoices;
            if (_printMode == ReprintPrintMode.Selected) {
                if (ReprintSingle == null || string.IsNullOrWhiteSpace(ReprintSingle.InvoiceNo)) {
                    MessageBox2.GetService().ShowMD("Please select an invoice to print.");
                    return;
                }
                invoices = new List<(string Table, string InvoiceNo)> {
                    (string.IsNullOrEmpty(ReprintSingle.Table) ? "sales_items" : ReprintSingle.Table, ReprintSingle.InvoiceNo)
                };
            }
            else {
                if (!DisplayData.Any()) {
                    MessageBox2.GetService().ShowMD("No invoices to print.");
                    return;
                }
                // Takes DisplayData as it stands at print time, with a blank table name defaulting
                // to sales_items.
                invoices = DisplayData.Select(inv =>
                    (string.IsNullOrEmpty(inv.Table) ? "sales_items" : inv.Table, inv.InvoiceNo)).ToList();
            }

            // The popup closes and the busy flag is set before the await; finally clears the flag
            // whether printing succeeds or throws.
            IsBulkPrintPopupOpen = false;
            IsBulkPrinting = true;
            int total = invoices.Count;
            try {
                int printed = await PrintBulid.BulkPrintCoreBillsAsync(BulkBillFormat, BulkPrinter, invoices);
                // Zero printed counts as failure, and a count below the total reports the
                // shortfall. OutOfMemoryException is caught before the general handler because the
                // first matching catch wins.
                if (printed == 0) {
                    MessageBox2.GetService().ShowMD("Print failed. No invoices were generated.");
                }
                else if (_printMode == ReprintPrintMode.Selected) {
                    MessageBox2.GetService().ShowMD($"Printed invoice {ReprintSingle.InvoiceNo}.");
                }
                else if (printed < total) {
                    MessageBox2.GetService().ShowMD(
                        $"Printed {printed} of {total} invoice(s). Some may have been skipped due to memory limits.");
                }
                else {
                    MessageBox2.GetService().ShowMD($"Printed all {printed} invoice(s).");
                }
            }
            catch (OutOfMemoryException) {
                MessageBox2.GetService().ShowMD("Not enough memory to finish bulk print. Try printing in smaller groups, or use Save as PDF.");
            }
            catch (Exception ex) {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
            finally {
                IsBulkPrinting = false;
            }
        }

        /// <summary>
        /// When a row has no table name, its status picks one: Closed means sales_items, and
        /// anything else means sales_items_temp.
        /// </summary>
        private void InvdoubleClick(ReprintData? obj) {
            try {
                if (obj == null) return;
                string table = string.IsNullOrEmpty(obj.Table)
                    ? (obj.c == "Closed" ? "sales_items" : "sales_items_temp")
                    : obj.Table;
                PelbeVanHelper2.GetService().OpenInvPreview(obj.InvoiceNo, "", table, true, true, true, false);
            }
            catch (Exception ex) {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Prints by invoice number only; no table or format is passed to the helper.
        /// </summary>
        private void BillPrintClick(object? obj) {
            try {
                if (ReprintSingle != null)
                    PelbeVanInvoiceHelper.Billprint(ReprintSingle.InvoiceNo, true);
                else
                    MessageBox2.GetService().ShowMD("No invoice selected or Invoice No is empty.");
            }
            catch (Exception ex) {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Uses the search text as an exact, case-sensitive invoice number. When no loaded row
        /// matches, PrintForm becomes empty and the table defaults to sales_items, and the print is
        /// still attempted.
        /// </summary>
        private async Task FastReprintClick(object? obj) {
            try {
                if (!string.IsNullOrWhiteSpace(SearchinvoiceNo)) {
                    var invData = DataRePrint.FirstOrDefault(x => x.InvoiceNo == SearchinvoiceNo);
                    PrintForm = invData?.printer ?? "";
                    string table = string.IsNullOrEmpty(invData?.Table) ? "sales_items" : invData.Table;
                    await PrintBulid.PrintCoreBill(PrintForm, "", table, SearchinvoiceNo);
                }
                else
                    MessageBox2.GetService().ShowMD("No invoice selected or Invoice No is empty.");
            }
            catch (Exception ex) {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// The helper receives this view model and reloads rows for the chosen date and search
        /// text; SetupFilter then rebuilds DisplayData from them.
        /// </summary>
        private async void SearchClick(object? obj) {
            await PelbeVanInvoiceHelper.ReprintInvoiceDataLoad(this, Date, SearchinvoiceNo);
            SetupFilter();
        }
    }
}
