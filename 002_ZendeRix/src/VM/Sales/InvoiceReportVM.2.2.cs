/*
 * Backs the invoice, estimate and sales-order report screens: bindable lists and view flags, one
 * command per row action, and builders for SQL filter fragments. Row commands take the clicked
 * InvoiceReportSingle, choose a bill format and printer (the document's own Orderx values, or
 * settings defaults otherwise) and hand off to PrintBulid.PrintCoreBill or a preview or helper
 * service. Bill-mode filtering flows from the BillModeList checkboxes through
 * OnBillmodeFilterChanged into BillmodeSerialized and GetBillModeSqlFilter. Order-type filtering
 * reads OrderType and ShowOrderTypes both in SQL and in memory. Disable and search actions reload
 * the first page with LoadInvoiceReport(0), and bulk reprint can load every page and then restore
 * the one shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using Telegram.Bot;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.VM.Reports;
using ZendeRix.VM.Inventory;
using ZendeRix.VM.Hrm;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Account;
using ZendeRix.VM.Categories;
using CenterM = ZendeRix.Constants.CenterM;
using CommunityToolkit.Mvvm.Messaging;
using ZendeRix.Messages;
using ZendeRix.Models.AgentModel;
using ZendeRix.Models.ProductionModel;
using static ZendeRix.Models.InvoiceReportModel;
using ZendeRix.Models.HrmModel;
using ZendeRix.VM.Sales;
using WooCommerceNET.WooCommerce.v2;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Created empty on first read, so bindings never see null; the setter raises no change
        /// notification, so swapping the collection after binding does not refresh the view.
        /// </summary>
        public ObservableCollection<StaffLoginModel> LoginList
        {
            get { return _loginList = _loginList ?? new(); }
            set { _loginList = value; }
        }

        /// <summary>
        /// PrintView and ExcelView notify only on a real change, so setting the same value again
        /// does not re-trigger bound visibility.
        /// </summary>
        public bool PrintView
        {
            get { return _printView; }
            set
            {
                if (_printView != value)
                {
                    _printView = value;
                    OnPropertyChanged(nameof(PrintView));
                }
            }
        }

        public bool ExcelView
        {
            get { return _ExcelView; }
            set
            {
                if (_ExcelView != value)
                {
                    _ExcelView = value;
                    OnPropertyChanged(nameof(ExcelView));
                }
            }
        }

        /// <summary>
        /// The comparison is by reference: assigning the same list instance after editing its
        /// contents raises no notification.
        /// </summary>
        public IList<ReferenceModel> ReferenceList
        {
            get { return _referenceList; }
            set
            {
                if (_referenceList == value) return;
                _referenceList = value;
                OnPropertyChanged(nameof(ReferenceList));
            }
        }

        public IList<StaffDb> AgentList
        {
            get { return _agentList; }
            set
            {
                if (_agentList == value) return;
                _agentList = value;
                OnPropertyChanged(nameof(AgentList));
            }
        }
        /// <summary>
        /// Each command property builds a new RelayCommand on every read, and the bound row is
        /// passed as the parameter; JsonIgnore keeps the commands out of Newtonsoft serialization
        /// of the view model.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICommand AgentDeliveryBtn => new RelayCommand<InvoiceReportSingle>(AgentDeliveryClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand DisableInvBtn => new RelayCommand<InvoiceReportSingle>(DisableInvClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstimateDoubleBtn => new RelayCommand<InvoiceReportSingle>(EstimateDoubleClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstReprintBtn => new RelayCommand<InvoiceReportSingle>(EstReprintClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstDlyNoteBtn => new RelayCommand<InvoiceReportSingle>(EstDlyNoteClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstpdfBtn => new RelayCommand<InvoiceReportSingle>(EstpdfClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstDlyBtn => new RelayCommand<InvoiceReportSingle>(EstDlyClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstDlyNotePdfBtn => new RelayCommand<InvoiceReportSingle>(EstDlyNotePdfClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EstDisableBtn => new RelayCommand<InvoiceReportSingle>(EstDisableClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand InvdoubleBtn => new RelayCommand<InvoiceReportSingle>(InvdoubleClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand InvReprintBtn => new RelayCommand<InvoiceReportSingle>(InvReprintClick);
        /// <summary>
        /// The only async command in this group, and it takes no row: it works on the whole current
        /// result set.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICommand BulkReprintBtn => new RelayCommandAsync(BulkReprintClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand InvDlyNotBtn => new RelayCommand<InvoiceReportSingle>(InvDlyNotClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand InvPdfBtn => new RelayCommand<InvoiceReportSingle>(InvPdfClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand DlyPrintPdfBtn => new RelayCommand<InvoiceReportSingle>(DlyPrintPdfClick);
        [Newtonsoft.Json.JsonIgnore]
        public ICommand EwayBillBtn => new RelayCommand<InvoiceReportSingle>(EwayBillClick);
        /// <summary>
        /// Receives the BillModeModel whose checkbox was just toggled, with IsSelect already
        /// holding the new state.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public ICommand BillmodeFilter => new RelayCommand<BillModeModel>(OnBillmodeFilterChanged);
        /// <summary>
        /// Toggling "All" copies its state to every entry; toggling any other entry clears "All".
        /// The summary then reads, for example, "All", "Cash, Credit" for two picks, or "None" when
        /// nothing is ticked.
        /// </summary>
        private async void OnBillmodeFilterChanged(BillModeModel obj)
        {
            if (obj == null) return;
            if (obj.BillMode == "All")
            {
                // All is used here only to visit every item: the lambda sets IsSelect and returns
                // true, so enumeration never stops early.
                BillModeList.All(x => { x.IsSelect = obj.IsSelect; return true; });
            }
            else
            {
                // Expects the list to hold an "All" entry; First throws InvalidOperationException
                // if it does not.
                BillModeList.First(x => x.BillMode == "All").IsSelect = false;
            }
            if (BillModeList.Any(x => x.IsSelect && x.BillMode == "All"))
            {
                BillmodeSerialized = "All";
            }
            else if (BillModeList.Any(x => x.IsSelect))
            {
                BillmodeSerialized = string.Join(", ", BillModeList.Where(x => x.IsSelect).Select(x => x.BillMode));
            }
            else
            {
                BillmodeSerialized = "None";
            }
        }

        /// <summary>
        /// Doubles backslashes before doubling single quotes so the value fits inside a
        /// single-quoted MySQL literal, e.g. O'Neil\A becomes O''Neil\\A; null stays null.
        /// </summary>
        private static string EscapeSql(string value) => value?.Replace("\\", "\\\\").Replace("'", "''");

        /// <summary>
        /// Returns a SQL clause to filter by the selected bill modes (invoice type).
        /// If "All" is selected, returns empty string (no filter). tableAlias defaults to "s".
        /// Example: GetBillModeSqlFilter() => " AND s.`invoicetype` IN ('Cash') "
        /// </summary>
        public string GetBillModeSqlFilter(string tableAlias = "s")
        {
            // Agent reports and any table other than sales_items get no bill-mode restriction at
            // all.
            if (AgentReport) return string.Empty;
            if (Table != "sales_items") return string.Empty;
            // A null BillModeList gives false here, so execution falls through to the
            // empty-selection branch below.
            var allSelected = BillModeList?.FirstOrDefault(b => b.BillMode == "All")?.IsSelect == true;
            if (allSelected) return string.Empty;
            var selectedModes = BillModeList?.Where(b => b.IsSelect && b.BillMode != "All")
                .Select(b => "'" + EscapeSql(b.BillMode) + "'")
                .ToList();
            // An empty selection emits an IN list with one placeholder literal rather than an
            // empty string, so ticking nothing narrows the results instead of removing the filter.
            if (selectedModes == null || !selectedModes.Any())
                return " AND " + tableAlias + ".`invoicetype` IN ('__NONE__') ";
            // Example: Cash and Credit ticked with the default alias gives " AND s.`invoicetype`
            // IN ('Cash', 'Credit') ".
            return $" AND {tableAlias}.`invoicetype` IN ({string.Join(", ", selectedModes)}) ";
        }

        /// <summary>
        /// SQL fragment for POS estimate / sales-order pages. Uses the <c>moredetails</c> JSON on the
        /// document (<c>$.Orderx.orderType</c>).
        /// An empty order type means Table Order.
        /// When <paramref name="useExistsSubquery"/> is true, subquery refers to <c>`Table`.InvoiceNo</c>
        /// (used with archive UNION queries). Otherwise references <c>moredetailsAlias.`MoreDetails`</c>.
        /// </summary>
        public string GetOrderTypeSqlFilter(string salesAlias = "s", string moredetailsAlias = "m", bool useExistsSubquery = false)
        {
            // No filter when order types are hidden, none is chosen, or the choice is "all" in any
            // letter case.
            if (!ShowOrderTypes || string.IsNullOrEmpty(OrderType) || string.Equals(OrderType, "all", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            var esc = OrderType.Replace("'", "''");
            // Table Order also matches documents with no orderType, because COALESCE turns a
            // missing JSON path into '' and the predicate accepts '' as well.
            var isTable = string.Equals(OrderType, "Table Order", StringComparison.OrdinalIgnoreCase);

            if (useExistsSubquery)
            {
                // With an empty alias the backticked table name is used, e.g. Table "orders" gives
                // `orders`.InvoiceNo, for UNION queries where the outer rows have no alias.
                var invRef = !string.IsNullOrEmpty(salesAlias) ? salesAlias : "`" + Table + "`";
                string subPred = isTable
                    ? "(COALESCE(m2.`MoreDetails`->>'$.Orderx.orderType', '') = 'Table Order' OR COALESCE(m2.`MoreDetails`->>'$.Orderx.orderType', '') = '')"
                    : $"COALESCE(m2.`MoreDetails`->>'$.Orderx.orderType', '') = '{esc}'";
                // The subquery ties moredetails to the document through RefNo and also requires
                // m2.`Table` to equal Table, so a RefNo shared by documents in different tables is
                // not matched.
                return $" AND EXISTS (SELECT 1 FROM moredetails m2 WHERE {invRef}.InvoiceNo = m2.RefNo AND m2.`Table` = '{Table}' AND {subPred}) ";
            }

            // This form expects the caller's query to have already joined moredetails under
            // moredetailsAlias.
            string pred = isTable
                ? $"(COALESCE({moredetailsAlias}.`MoreDetails`->>'$.Orderx.orderType', '') = 'Table Order' OR COALESCE({moredetailsAlias}.`MoreDetails`->>'$.Orderx.orderType', '') = '')"
                : $"COALESCE({moredetailsAlias}.`MoreDetails`->>'$.Orderx.orderType', '') = '{esc}'";

            return $" AND {pred} ";
        }

        /// <summary>
        /// The in-memory twin of GetOrderTypeSqlFilter, with the same rules: no filter passes all,
        /// Table Order also accepts an empty or null key, and other types compare
        /// case-insensitively.
        /// </summary>
        private bool MatchesOrderTypeFilter(InvoiceReportSingle invoice)
        {
            if (!ShowOrderTypes || string.IsNullOrEmpty(OrderType) || string.Equals(OrderType, "all", StringComparison.OrdinalIgnoreCase))
                return true;
            var ot = invoice.OrderTypeKey ?? "";
            if (string.Equals(OrderType, "Table Order", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(ot) || string.Equals(ot, "Table Order", StringComparison.OrdinalIgnoreCase);
            return string.Equals(ot, OrderType, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Builds one summary row per HSN alias and IGST rate for a single document, skipping
        /// disabled lines. Taxable value is GTotal minus TaxAmd. When a group's IGST sum is zero,
        /// the tax is split evenly: TaxAmd 18 gives CGST 9 and SGST 9, otherwise both are 0. The
        /// query goes to the print option service, and the window is closed.
        /// </summary>
        private async void EwayBillClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string sql = $@"SELECT x.* FROM ( SELECT DATE_FORMAT(date,'%d/%m/%Y') AS Date, s.Alias as 'HSN CODE', SUM(s.Qty) as 'Quantity', s.Qtyin as 'Unit of Measurement', SUM(s.Disc) as 'Discount', GSTIN as 'GST No',
		s.Vat AS 'GST%', ROUND(SUM(GTotal - TaxAmd), 2) AS 'TaxableValue', ROUND(SUM((GTotal - TaxAmd)*(IGST/100)), 2) AS 'IGST', IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, 2), 0) AS 'CGST',
		IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, 2), 0) AS 'SGST', ROUND(SUM(TaxAmd), 2) AS 'TotalGST', ROUND(SUM(GTotal),2) AS 'SubTotal', Coalesce(s.moredetails->>'$.Shipmentx.ShipmentCharge',0) as 'FreightCharge',
		ROUND(SUM(GTotal) + Coalesce(s.moredetails->>'$.Shipmentx.roundoff',0), 2)  AS 'GrandTotal' FROM `{obj.Table}` s
LEFT OUTER JOIN items ON ItemID = uid LEFT OUTER JOIN customer ON s.Cosid = customer.id where `InvoiceNo` = '{EscapeSql(obj.InvoiceNo)}' and `BillStatus` != 'Disable' GROUP BY Alias, IGST) x;";
            PelbeVanInvoiceHelper2.GetService().OpenSelectPrintOption(sql, obj.InvoiceNo);
            CloseFn?.Invoke();
        }
        /// <summary>
        /// Always prints the fixed DeliveryNote format to Printerpdf, whatever printer the document
        /// saved.
        /// </summary>
        private async void DlyPrintPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string invoiceno = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill("DeliveryNote", Printerpdf, obj.Table, invoiceno);
        }
        /// <summary>
        /// A BillJson stored on the document replaces BillName on the view model itself, so the
        /// override stays in place for later prints that have no BillJson of their own.
        /// </summary>
        private async void InvPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string invoiceno = obj.InvoiceNo;
            if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
            {
                BillName = obj.InvMoreDetails.Orderx.BillJson;
            }
            Printer = "Save as PDF";
            await PrintBulid.PrintCoreBill(BillName, Printerpdf, obj.Table, invoiceno);
        }
        private async void InvDlyNotClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string invoiceno = obj.InvoiceNo;
            // The printer comes from PrinterHelper.ResolveSavedPrinter, given the printer saved on
            // the document (read null-safely) and BillPrinter1 from settings.
            Printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
            await PrintBulid.PrintCoreBill("DeliveryNote", Printer, obj.Table, invoiceno);
        }
        private async void InvReprintClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string invoiceno = obj.InvoiceNo;
            if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
            {
                BillName = obj.InvMoreDetails.Orderx.BillJson;
            }
            Printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
            // Shows the resolved printer name through the debug message service before printing.
            MessageBox2.GetService().Debug(Printer, "");
            await PrintBulid.PrintCoreBill(BillName, Printer, obj.Table, invoiceno);
        }
        /// <summary>
        /// With paging on and more invoices than the current page holds, every invoice is loaded
        /// first; otherwise InvoiceReportMain is used as it stands. An empty result only shows a
        /// message, and any exception is shown rather than thrown.
        /// </summary>
        private async Task BulkReprintClick(object obj)
        {
            try
            {
                List<InvoiceReportSingle> invoices;
                // Example: PageSize 50, TotalInvoices 230 and 50 rows on screen means 230 > 50, so
                // the full load runs.
                if (PageSize > 0 && TotalInvoices > InvoiceReportList.Count)
                {
                    invoices = await LoadAllInvoicesForBulkReprintAsync();
                }
                else
                {
                    invoices = InvoiceReportMain.ToList();
                }

                if (!invoices.Any())
                {
                    MessageBox2.GetService().ShowMD("No invoices to reprint.");
                    return;
                }

                PelbeVanInvoiceHelper2.GetService().ShowBulkReprint(invoices);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// Snapshots the visible page, reloads through LoadInvoiceReport(0) and captures
        /// InvoiceReportMain. The finally block then puts the old page back, even if the load
        /// throws.
        /// </summary>
        private async Task<List<InvoiceReportSingle>> LoadAllInvoicesForBulkReprintAsync()
        {
            var previousPageItems = InvoiceReportList.ToList();
            try
            {
                await LoadInvoiceReport(0);
                // ToList runs before the finally block, so the returned list holds the fully
                // loaded rows, not the restored page.
                return InvoiceReportMain.ToList();
            }
            finally
            {
                InvoiceReportList = new ObservableCollection<InvoiceReportSingle>(previousPageItems);
                // Invalidated after the swap so the InvoiceReportMain cache is rebuilt from the
                // restored page; the notify, UI reload and input recalculation follow, and
                // IsLoading is cleared last.
                InvalidateInvoiceReportMainCache();
                OnPropertyChanged(nameof(InvoiceReportList));
                ReloadInvoiceReportUI();
                inputChange();
                IsLoading = false;
            }
        }
        /// <summary>
        /// Opens the preview with the row's archive flag and archive connection string so archived
        /// invoices can be read, then closes the window.
        /// </summary>
        private void InvdoubleClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;
                var invoiceno = obj.InvoiceNo;
                var inv_type = obj.Mode;
                var table = obj.Table;
                var archived = IsArchivedInvoiceRow(obj);
                var archiveConnection = GetInvoicePreviewConnectionString(obj);
                PelbeVanHelper2.GetService().OpenInvPreview(invoiceno, inv_type, table, true, true, true, false, false, archived, archiveConnection);
                CloseFn?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }

        }
        /// <summary>
        /// Mode is compared in lower case, so "Converted" in any letter case blocks disabling
        /// before the confirmation prompt.
        /// </summary>
        private async void EstDisableClick(InvoiceReportSingle obj)
        {
            if (obj?.Mode?.ToLower() == "converted")
            {
                MessageBox2.GetService().ShowN("Can't Disable Converted Order");
                return;
            }
            // Only a Yes answer goes on to disable the document with BillMode.Unknown and reload
            // the first page.
            if (await MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    if (obj == null || string.IsNullOrEmpty(obj.InvoiceNo))
                    {
                        MessageBox2.GetService().ShowN("No invoice selected");
                        return;
                    }
                    await PelbeVanInvoiceHelper.DisableInvoice(obj.InvoiceNo, obj.Table, BillMode.Unknown);
                    await LoadInvoiceReport(0);
                }
                catch (Exception ex)
                {
                    await MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
        }
        /// <summary>
        /// Always prints to PDF. Estimates use the document's BillJson or, failing that, the
        /// Estform setting; orders take the format from
        /// BillFormatHelper.EffectiveSalesOrderBillJson with the Orderform setting.
        /// </summary>
        private async void EstDlyClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string printername = "Save as PDF";
            if (obj.Table == "estimate")
            {
                string billname1 = SettingsModel._PelbevanSet.Estform;
                if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
                {
                    billname1 = obj.InvMoreDetails.Orderx.BillJson;
                }
                await PrintBulid.PrintCoreBill(billname1, printername, "estimate", obj.InvoiceNo);
            }
            else
            {
                var billname1 = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails.Orderx.BillJson, SettingsModel._PelbevanSet.Orderform);
                await PrintBulid.PrintCoreBill(billname1, printername, "orders", obj.InvoiceNo);
            }
        }
        /// <summary>
        /// Does the same as EstDlyClick: same format choice, PDF printer and table mapping.
        /// </summary>
        private async void EstpdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string printername = "Save as PDF";
            if (obj.Table == "estimate")
            {
                string billname1 = SettingsModel._PelbevanSet.Estform;
                if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
                {
                    billname1 = obj.InvMoreDetails.Orderx.BillJson;
                }
                await PrintBulid.PrintCoreBill(billname1, printername, "estimate", obj.InvoiceNo);
            }
            else
            {
                var billname1 = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails.Orderx.BillJson, SettingsModel._PelbevanSet.Orderform);
                await PrintBulid.PrintCoreBill(billname1, printername, "orders", obj.InvoiceNo);
            }
        }
        /// <summary>
        /// Both delivery-note commands share one routine and differ only in whether the PDF printer
        /// is forced.
        /// </summary>
        private async void EstDlyNoteClick(InvoiceReportSingle obj)
        {
            await PrintEstimateDeliveryNoteAsync(obj, usePdfPrinter: false);
        }
        private async void EstDlyNotePdfClick(InvoiceReportSingle obj)
        {
            await PrintEstimateDeliveryNoteAsync(obj, usePdfPrinter: true);
        }
        /// <summary>
        /// Checks the user's delivery-note access right first and then the settings switch,
        /// stopping with a message at either. The default printer follows the table:
        /// EstimatePrinter for estimates, BillPrinter1 for anything else. A false result from
        /// PrintCoreBill is shown as an error.
        /// </summary>
        private async Task PrintEstimateDeliveryNoteAsync(InvoiceReportSingle obj, bool usePdfPrinter)
        {
            try
            {
                if (obj == null) return;
                if (!PelbevanPref._accessLimit.sales.deliveryNote)
                {
                    MessageBox2.GetService().ShowN("You do not have permission to print delivery notes.");
                    return;
                }
                if (!SettingsModel._PelbevanSet.DeliveryNote)
                {
                    MessageBox2.GetService().ShowN("Enable Delivery Note in General Settings to print delivery orders.");
                    return;
                }
                string defaultPrinter = obj.Table == "estimate"
                    ? SettingsModel._PelbevanSet.EstimatePrinter
                    : SettingsModel._PelbevanSet.BillPrinter1;
                string printer = usePdfPrinter ? "Save as PDF" : PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, defaultPrinter);
                if (!await PrintBulid.PrintCoreBill("DeliveryNote", printer, obj.Table, obj.InvoiceNo))
                {
                    MessageBox2.GetService().ShowE("Failed to print delivery note. Check that DeliveryNote.json exists in the print folder.", "Delivery Order");
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Delivery Order");
            }
        }
        /// <summary>
        /// Uses the same format choice as the PDF variants but prints to the resolved saved
        /// printer: EstimatePrinter is the default passed for estimates and BillPrinter1 for
        /// orders.
        /// </summary>
        private async void EstReprintClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;
                string billname;
                string printer;
                string invoiceno;
                if (obj.Table == "estimate")
                {
                    billname = SettingsModel._PelbevanSet.Estform;
                    if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
                    {
                        billname = obj.InvMoreDetails.Orderx.BillJson;
                    }
                    printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.EstimatePrinter);
                    invoiceno = obj.InvoiceNo;
                    await PrintBulid.PrintCoreBill(billname, printer, "estimate", invoiceno);
                }
                else
                {
                    billname = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails.Orderx.BillJson, SettingsModel._PelbevanSet.Orderform);
                    var printer1 = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
                    await PrintBulid.PrintCoreBill(billname, printer1, "orders", obj.InvoiceNo);
                }
            }
            catch (Exception ex)
            {

                MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }
        }
        /// <summary>
        /// Looks up the stored invoicetype of the document to open the right preview; any table
        /// other than estimate is read as orders.
        /// </summary>
        private async void EstimateDoubleClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;
                string type = "";
                string pinvoice = "orders";
                if (obj.Table == "estimate")
                {
                    type = await PelbeVanDb.MySQLStringAsync("SELECT `invoicetype` FROM estimate WHERE `InvoiceNo`='" + EscapeSql(obj.InvoiceNo) + "'; ");
                    // An empty query result falls back to the generic type name for that table.
                    if (type == "") { type = "Estimate"; }
                    pinvoice = "estimate";
                }
                else
                {
                    type = await PelbeVanDb.MySQLStringAsync("SELECT `invoicetype` FROM orders WHERE `InvoiceNo`='" + EscapeSql(obj.InvoiceNo) + "'; ");
                    if (type == "") { type = "SalesOrder"; }
                    pinvoice = "orders";
                }
                // A converted document opens the preview with the isEst flag set.
                var isEst = obj.Mode.ToLower() == "converted" ? true : false;
                PelbeVanHelper2.GetService().OpenInvPreview(obj.InvoiceNo, type, pinvoice, true, true, true, isEst, false);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }

        }

        /// <summary>
        /// Turns the row's Mode text into a BillMode for DisableInvoice, then reloads the first
        /// page; errors are shown, not thrown.
        /// </summary>
        private async void DisableInvClick(InvoiceReportSingle obj)
        {
            BillMode billmode = BillMode.Unknown;
            Enum.TryParse(obj.Mode, out billmode);
            try
            {
                await PelbeVanInvoiceHelper.DisableInvoice(obj.InvoiceNo, obj.Table, billmode);
                await LoadInvoiceReport(0);
            }
            catch (Exception ex)
            {
                await MessageBox2.GetService().ShowMD(ex.Message);
            }
        }
        /// <summary>
        /// Agent actions always target sales_items: the delivery note goes to BillPrinter1, while
        /// the PDF and reprint actions below use the general form setting.
        /// </summary>
        private async void AgentDeliveryClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string inv = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill("DeliveryNote", SettingsModel._PelbevanSet.BillPrinter1, "sales_items", inv);
        }
        private async void AgentPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string inv = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, "Save as PDF", "sales_items", inv);
        }
        private async void AgentReprintClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            string inv = obj.InvoiceNo;
            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", inv);
        }
        /// <summary>
        /// Works from the current InvoiceSelected rather than the command parameter, loading that
        /// invoice's detail list.
        /// </summary>
        private void AgentleftClick(object obj)
        {
            if (InvoiceSelected == null) return;
            LoadRightSideList(InvoiceSelected.InvoiceNo);
        }
        /// <summary>
        /// Opens the preview with an empty table name, unlike the other preview calls, which pass
        /// the row's table.
        /// </summary>
        private void AgentSingleDoubleClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            var invoiceno = obj.InvoiceNo;
            var inv_type = obj.Mode;
            PelbeVanHelper2.GetService().OpenInvPreview(invoiceno, inv_type, "");
        }
        /// <summary>
        /// Runs the automatic closing step, then confirms with the current short time in the
        /// message.
        /// </summary>
        private async Task AutoCloseClick(object obj)
        {
            await PelbeVanInvoiceHelper.ClosingAutoMysql();
            MessageBox2.GetService().ShowS("Data sales_items Ok." + DateTime.Now.ToShortTimeString());
        }
        /// <summary>
        /// Order sums are recomputed only when the report is not reading archived sources; the
        /// input recalculations always run after the reload.
        /// </summary>
        private async Task EstimateSearchClick(object obj)
        {
            await LoadInvoiceReport(0);
            if (!UseArchivedInvoiceSources)
                await PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
            inputChange();
            InputChangeCalculation();
        }
        /// <summary>
        /// Unlike the estimate search, always recomputes sums after the reload.
        /// </summary>
        private async Task AgentSearchClick(object obj)
        {
            await LoadInvoiceReport(0);
            await PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
            inputChange();
            InputChangeCalculation();
        }
        /// <summary>
        /// Rebuilds the mode choices as "All", then the type-specific mode, then "Converted"; an
        /// unknown reportType gives only "All" and "Converted", and the selected mode resets to
        /// "All".
        /// </summary>
        public void LoadModes(string reportType)
        {
            ModeList.Clear();
            ModeList.Add("All");
            if (reportType == "Estimate")
                ModeList.Add("Estimate");
            else if (reportType == "SalesOrder")
                ModeList.Add("SalesOrder");
            ModeList.Add("Converted");
            BillModes = "All";
        }
    }
}
