using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq.Expressions;
using static ZendeRix.cs.MySqlHelper;
using static ZendeRix.cs.Helper.Reportsx;
using DocumentFormat.OpenXml.Wordprocessing;
using ZendeRix.Models.Payroll.Table;
using System.Web;
using ClosedXML.Excel;
using ZendeRix.Helper;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        [JsonIgnore]
        public IAsyncCommand AgentSearchBtn
        {
            // Each get builds a new command instance. The same applies to every command property
            // below.
            get
            {
                return new RelayCommandAsync(AgentSearchClick);
            }
        }
        [JsonIgnore]
        public IAsyncCommand EstimateSearchBtn
        {
            get
            {
                return new RelayCommandAsync(EstimateSearchClick);
            }
        }

        [JsonIgnore]
        public IAsyncCommand InvoiceSeaarchBtn
        {
            get
            {
                return new RelayCommandAsync(SearchInvoiceFun);
            }
        }
        [JsonIgnore]
        public IAsyncCommand ReloadBtn
        {
            get
            {
                return new RelayCommandAsync(SearchInvoiceFun);
            }
        }
        [JsonIgnore]
        public IAsyncCommand AutoCloseBtn
        {
            get
            {
                return new RelayCommandAsync(AutoCloseClick);
            }
        }
        [JsonIgnore]
        public ICommand NextPageCommand
        {
            get
            {
                return new RelayCommand(async e =>
                {
                    LoadNextPages();
                });
            }
        }
        [JsonIgnore]
        public ICommand PreviousPageCommand
        {
            get
            {
                return new RelayCommand(async e =>
                {
                    LoadPreviousPage();
                });
            }
        }
        [JsonIgnore]
        public ICommand SelectedInvoicePageCommand
        {
            get
            {
                return new RelayCommand<ActivityPages>(async e =>
                {
                    // The count is refreshed before the page buttons are rebuilt, so the buttons
                    // match the current filter.
                    TotalInvoices = await GetTotalInvoiceCountFromDB();
                    CreateActivityPages();
                    CurrentPage = e.pageNo;
                    LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage); // show all invoices for page size 0
                    OnPropertyChanged("VisibleActivityPages");
                    VisibleActivityPages.ToList().ForEach((page) =>
                    {
                        if (page.pageNo == CurrentPage)
                        {
                            page.isSelected = true;
                        }
                        else
                        {
                            page.isSelected = false;
                        }
                    });
                });
            }
        }
        [JsonIgnore]
        public ICommand AgentSingleDoubleBtn
        {
            get
            {
                return new RelayCommand<InvoiceReportSingle>(AgentSingleDoubleClick);
            }
        }
        [JsonIgnore]
        public ICommand AgentleftBtn
        {
            get
            {
                return new RelayCommand(AgentleftClick);
            }
        }
        [JsonIgnore]
        public ICommand AgentReprintBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(AgentReprintClick); }

        }
        [JsonIgnore]
        public ICommand AgentPdfBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(AgentPdfClick); }

        }
        [JsonIgnore]
        public ICommand AgentDeliveryBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(AgentDeliveryClick); }

        }
        [JsonIgnore]
        public ICommand DisableInvBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(DisableInvClick); }

        }

        [JsonIgnore]
        public ICommand EstimateDoubleBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstimateDoubleClick); }

        }
        [JsonIgnore]
        public ICommand EstReprintBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstReprintClick); }

        }
        [JsonIgnore]
        public ICommand EstDlyNoteBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstDlyNoteClick); }
        }
        [JsonIgnore]
        public ICommand EstpdfBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstpdfClick); }
        }
        [JsonIgnore]
        public ICommand EstDlyBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstDlyClick); }
        }
        [JsonIgnore]
        public ICommand EstDlyNotePdfBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstDlyNotePdfClick); }
        }
        [JsonIgnore]
        public ICommand EstDisableBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EstDisableClick); }
        }
        [JsonIgnore]
        public ICommand InvdoubleBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(InvdoubleClick); }
        }
        [JsonIgnore]
        public ICommand InvReprintBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(InvReprintClick); }
        }
        [JsonIgnore]
        public ICommand BulkReprintBtn
        {
            get { return new RelayCommandAsync(BulkReprintClick); }
        }
        [JsonIgnore]
        public ICommand InvDlyNotBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(InvDlyNotClick); }
        }

        public ICommand CreateDeliveryOrderBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(CreateDeliveryOrderClick); }
        }
        /// <summary>True when the global "Delivery Order" setting applies to this row's Shipment 1:N (or legacy fallback) class.</summary>
        private static bool DeliveryOrderAllowed(InvoiceReportSingle obj)
        {
            // Rows whose delivery-order class is covered pass silently. Otherwise the message
            // explains whether the feature is off entirely or only not enabled for this shipment
            // class.
            if (obj.DeliveryOrderApplies) return true;
            ZendeRix.cs.MessageBox2.GetService().ShowN(
                ZendeRix.Models.SettingsModel._PelbevanSet.DeliveryNote
                    ? "Delivery orders are not enabled for " + ZendeRix.Models.DeliveryOrderTypes.Classify(obj.InvMoreDetails?.Shipmentx) + " invoices (Settings ▸ General ▸ Delivery Order ▸ Applies to)."
                    : "Enable Delivery Order in Settings ▸ General to make delivery orders.",
                "Delivery Order");
            return false;
        }

        private void CreateDeliveryOrderClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            string table = obj.Table;
            // Only sales and sales_items rows can start a delivery order. Estimates and orders are
            // refused.
            if (table != "sales_items" && table != "sales")
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Delivery orders are made from sales invoices.", "Delivery Order");
                return;
            }

            // Gate on the user's Delivery Orders right; an unset right allows access.
            if (ZendeRix.Models.PelbevanPref._accessLimit?.sales?.deliveryOrder == false)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("You do not have permission to create delivery orders.", "Delivery Order");
                return;
            }

            // Check if Delivery Order setting is enabled
            if (!ZendeRix.Models.SettingsModel._PelbevanSet.DeliveryNote)
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Enable Delivery Order in Settings ▸ General to make delivery orders.", "Delivery Order");
                return;
            }

            // Open delivery order sheet
            ZendeRix.cs.PelbeVanMainHelper2.GetService().Navigate(MenuUri.DeliveryOrders, new DeliveryOrdersVM(obj.InvoiceNo, obj.Table));
        }

        [JsonIgnore]
        public ICommand InvPdfBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(InvPdfClick); }
        }
        [JsonIgnore]
        public ICommand InvExcelBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(InvExcelClick); }
        }
        [JsonIgnore]
        public ICommand DlyPrintPdfBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(DlyPrintPdfClick); }
        }
        [JsonIgnore]
        public ICommand EwayBillBtn
        {
            get { return new RelayCommand<InvoiceReportSingle>(EwayBillClick); }

        }

        [JsonIgnore]
        public ICommand BillmodeFilter
        {
            get { return new RelayCommand<BillModeModel>(OnBillmodeFilterChanged); }
        }

        /// <summary>
        /// Ticking "All" ticks or clears every mode. Ticking any single mode clears "All".
        /// </summary>
        private async void OnBillmodeFilterChanged(BillModeModel obj)
        {
            if (obj == null) return;

            // If "All" is toggled
            if (obj.BillMode == "All")
            {
                // All is used only for its side effect. Returning true makes it visit every entry,
                // copying the "All" state onto each mode.
                BillModeList.All(x => { x.IsSelect = obj.IsSelect; return true; });
            }
            else
            {
                // If any specific mode is toggled, uncheck "All"
                BillModeList.First(x => x.BillMode == "All").IsSelect = false;
            }

            // Serialize only selected modes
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

        public string GetBillModeSqlFilter(string tableAlias = "s")
        {
            // An empty string means no bill-mode restriction. It applies only to non-agent reports
            // on sales_items.
            if (AgentReport || Table != "sales_items") return string.Empty;

            var allMode = BillModeList?.FirstOrDefault(b => b.BillMode == "All");
            if (allMode != null && allMode.IsSelect) return string.Empty;

            // Single quotes in a mode name are doubled for the SQL literal, so O'Neil becomes
            // 'O''Neil'.
            var normal = BillModeList?
                .Where(b => b.IsSelect && b.BillMode != "All" && b.BillMode != RentalBillMode)
                .Select(b => $"'{b.BillMode?.Replace("'", "''")}'")
                .ToList();

            bool rentalChecked = BillModeList?.Any(b => b.IsSelect && b.BillMode == RentalBillMode) == true;

            if (!rentalChecked)
            {
                // The placeholder keeps the IN list non-empty, since MySQL rejects an empty IN ().
                // With no mode selected, only invoicetype values equal to that placeholder pass.
                if (normal == null || !normal.Any())
                    return $" AND {tableAlias}.`invoicetype` IN ('__NONE__') ";
                return $" AND {tableAlias}.`invoicetype` IN ({string.Join(", ", normal)}) ";
            }

            // Rental is checked: include the invoice's original rows AND any sales_items lines
            // already flagged as returned (so the invoice header stays visible).
            string alias = string.IsNullOrEmpty(tableAlias) ? "`sales_items`" : tableAlias;
            // The EXISTS looks at any line of the same invoice, so one returned rental line keeps
            // the whole invoice visible. Disabled lines never count.
            string returnedExists = $"EXISTS (SELECT 1 FROM `sales_items` rr WHERE rr.`InvoiceNo` = {alias}.`InvoiceNo` AND rr.`BillStatus` != 'Disable' AND {ReturnedRentalLineSql("rr")})";

            if (normal == null || !normal.Any())
                return $" AND {returnedExists} ";

            // The parentheses keep the OR inside this filter, because callers append it after
            // other AND conditions.
            return $" AND ({tableAlias}.`invoicetype` IN ({string.Join(", ", normal)}) OR {returnedExists}) ";
        }

        // A sales_items line has been returned (marked for rental return).
        public static string ReturnedRentalLineSql(string alias) =>
            $"COALESCE({alias}.`moredetails`->>'$.porc','') = 'Rental' AND COALESCE({alias}.`moredetails`->>'$.RentalReturned','false') = 'true'";

        public bool RentalOnlySelected
        {
            get
            {
                if (BillModeList == null) return false;
                // True only when Rental is the sole selected bill mode and "All" is not selected.
                return !BillModeList.Any(b => b.IsSelect && b.BillMode != RentalBillMode && b.BillMode != "All")
                    && BillModeList.Any(b => b.IsSelect && b.BillMode == RentalBillMode)
                    && !BillModeList.Any(b => b.IsSelect && b.BillMode == "All");
            }
        }

        // Order-type filter wrapped in an EXISTS subquery or appended as a simple predicate
        // on an already joined `moredetails` alias.
        public string GetOrderTypeSqlFilter(string salesAlias = "s", string moredetailsAlias = "m", bool useExistsSubquery = false)
        {
            // An empty result means no order-type restriction. That happens when order types are
            // hidden, when no type is set, or when the type is "all" in any letter case.
            if (!ShowOrderTypes || string.IsNullOrEmpty(OrderType) || string.Equals(OrderType, "all", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string safe = OrderType.Replace("'", "''");
            // Ecommerce order types are read from Orderx.Via, and all others from
            // Orderx.orderType.
            string key = IsEcomOrderType(OrderType) ? "$.Orderx.Via" : "$.Orderx.orderType";
            bool isTableOrder = string.Equals(OrderType, "Table Order", StringComparison.OrdinalIgnoreCase);

            if (useExistsSubquery)
            {
                string refExpr = string.IsNullOrEmpty(salesAlias) ? $"`{Table}`" : salesAlias;
                // "Table Order" also matches an empty or missing order type.
                // MatchesOrderTypeFilter applies the same rule on the client side, so the two must
                // change together.
                string pred = isTableOrder
                    ? $"(COALESCE(m2.`MoreDetails`->>'{key}', '') = 'Table Order' OR COALESCE(m2.`MoreDetails`->>'{key}', '') = '')"
                    : $"COALESCE(m2.`MoreDetails`->>'{key}', '') = '{safe}'";
                // moredetails rows are matched on both RefNo and Table, so an invoice number
                // reused in another table does not match.
                return $" AND EXISTS (SELECT 1 FROM moredetails m2 WHERE {refExpr}.InvoiceNo = m2.RefNo AND m2.`Table` = '{Table}' AND {pred}) ";
            }

            string clause = isTableOrder
                ? $"(COALESCE({moredetailsAlias}.`MoreDetails`->>'{key}', '') = 'Table Order' OR COALESCE({moredetailsAlias}.`MoreDetails`->>'{key}', '') = '')"
                : $"COALESCE({moredetailsAlias}.`MoreDetails`->>'{key}', '') = '{safe}'";
            return " AND " + clause + " ";
        }

        // Client-side counterpart of the SQL filter, applied to the loaded list.
        private bool MatchesOrderTypeFilter(InvoiceReportSingle invoice)
        {
            if (!ShowOrderTypes || string.IsNullOrEmpty(OrderType) || string.Equals(OrderType, "all", StringComparison.OrdinalIgnoreCase))
                return true;

            if (IsEcomOrderType(OrderType))
                return string.Equals(invoice.InvMoreDetails?.Orderx?.Via?.Trim(), OrderType, StringComparison.OrdinalIgnoreCase);

            string key = invoice.OrderTypeKey ?? "";
            if (string.Equals(OrderType, "Table Order", StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrEmpty(key) || string.Equals(key, "Table Order", StringComparison.OrdinalIgnoreCase);

            return string.Equals(key, OrderType, StringComparison.OrdinalIgnoreCase);
        }

        private async void EwayBillClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            // Rows are grouped by HSN + GST% and dated in dd-mm-yyyy.
            // Escape the invoice number: it's embedded in an SQL string literal, so a quote in a
            // manual/alphanumeric number would otherwise break the query.
            string invEsc = (obj.InvoiceNo ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
            // Each group is one HSN, GST rate and tax kind. When IGST is zero the tax is split
            // evenly into CGST and SGST, so a TaxAmd of 18 gives Cgst 9 and Sgst 9. When IGST is
            // set, the whole 18 goes to Igst. Taxable is GTotal minus TaxAmd, so a line of 118
            // with 18 tax is 100 taxable.
            string query = $@"SELECT MAX(x.BillDate) AS BillDate, MAX(x.CosName) AS Customer, x.Hsn,
		GROUP_CONCAT(DISTINCT x.Item SEPARATOR ', ') AS Description,
		SUM(x.Qty) AS Qty, MAX(x.Qtyin) AS Unit, x.Vat AS GstPercent,
		ROUND(SUM(x.GTotal - x.TaxAmd), 2) AS Taxable,
		ROUND(SUM(IF(x.IGST > 0, 0, x.TaxAmd / 2)), 2) AS Cgst,
		ROUND(SUM(IF(x.IGST > 0, 0, x.TaxAmd / 2)), 2) AS Sgst,
		ROUND(SUM(IF(x.IGST > 0, x.TaxAmd, 0)), 2) AS Igst,
		ROUND(SUM(x.TaxAmd), 2) AS TotalGst, ROUND(SUM(x.GTotal), 2) AS GrandTotal
FROM ( SELECT s.slno, s.Item, s.Qty, s.Qtyin, s.Vat, s.IGST, s.GTotal, s.TaxAmd, s.CosName,
		DATE_FORMAT(s.`Date`, '%d-%m-%Y') AS BillDate,
		COALESCE(NULLIF(TRIM(s.Alias), ''), (SELECT TRIM(i.NameAli) FROM items i WHERE i.UID = s.ItemID LIMIT 1), '') AS Hsn
	FROM `{obj.Table}` s WHERE s.`InvoiceNo` = '{invEsc}' AND s.`BillStatus` != 'Disable' ) x
GROUP BY x.Hsn, x.Vat, (x.IGST > 0) ORDER BY MIN(x.slno);";
            ZendeRix.cs.PelbeVanInvoiceHelper2.GetService().OpenSelectPrintOption(query, obj.InvoiceNo);
            // The report closes once the print-option view has the query.
            CloseFn?.Invoke();
        }

        private async void DlyPrintPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null || !DeliveryOrderAllowed(obj)) return;

            var InvoiceNo = obj.InvoiceNo;
            await ZendeRix.cs.PrintBulid.PrintCoreBill("DeliveryNote", Printerpdf, obj.Table, InvoiceNo);
        }

        private async void InvPdfClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            var InvoiceNo = obj.InvoiceNo;

            if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
                BillName = obj.InvMoreDetails.Orderx.BillJson;

            Printer = "Save as PDF";
            await ZendeRix.cs.PrintBulid.PrintCoreBill(BillName, Printerpdf, obj.Table, InvoiceNo);
        }

        private async void InvExcelClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;
            await InvoiceExcelHelper.ExportSingleInvoice(obj);
        }

        private async void InvDlyNotClick(InvoiceReportSingle obj)
        {
            if (obj == null || !DeliveryOrderAllowed(obj)) return;

            var InvoiceNo = obj.InvoiceNo;
            // Prefer the printer saved on this invoice; fall back to the default printer.
            Printer = ZendeRix.cs.PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1);
            await ZendeRix.cs.PrintBulid.PrintCoreBill("DeliveryNote", Printer, obj.Table, InvoiceNo);
        }

        private async void InvReprintClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            var InvoiceNo = obj.InvoiceNo;

            if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
                BillName = obj.InvMoreDetails.Orderx.BillJson;

            // Prefer the printer saved on this invoice; fall back to the default printer.
            Printer = ZendeRix.cs.PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1);
            ZendeRix.cs.MessageBox2.GetService().Debug(Printer, ""); //log the printer name for debugging print issues
            await ZendeRix.cs.PrintBulid.PrintCoreBill(BillName, Printer, obj.Table, InvoiceNo);
        }

        // Bulk reprint via the standard print dialog. Uses the already-loaded current
        // page (InvoiceReportMain). When a PageSize page-limit is active with more invoices
        // than are loaded, all invoices are fetched once before queueing prints; the page
        // is restored afterwards.
        private async Task BulkReprintClick(object? obj)
        {
            try
            {
                List<InvoiceReportSingle> items;
                // The full list is fetched only when paging is on and the total is larger than
                // what is loaded. Otherwise the current view is reprinted as it is.
                if (PageSize > 0 && TotalInvoices > InvoiceReportList.Count)
                    items = await LoadAllInvoicesForBulkReprintAsync();
                else
                    items = InvoiceReportMain.ToList();

                if (!items.Any())
                {
                    cs.MessageBox2.GetService().ShowMD("No invoices to reprint.");
                    return;
                }

                cs.PelbeVanInvoiceHelper2.GetService().ShowBulkReprint(items);
            }
            catch (Exception ex)
            {
                cs.MessageBox2.GetService().ShowMD(ex.Message);
            }
        }

        private async Task<List<InvoiceReportSingle>> LoadAllInvoicesForBulkReprintAsync()
        {
            // The current page is captured before LoadInvoiceReport(0) replaces the list with
            // every invoice.
            var previousPageItems = InvoiceReportList.ToList();
            try
            {
                // A page argument of 0 loads every invoice without paging.
                await LoadInvoiceReport(0);
                return InvoiceReportMain.ToList();
            }
            finally
            {
                InvoiceReportList = new ObservableCollection<InvoiceReportSingle>(previousPageItems);
                InvalidateInvoiceReportMainCache();
                OnPropertyChanged(nameof(InvoiceReportList));
                ReloadInvoiceReportUI();
                inputChange();
                IsLoading = false;
            }
        }
        // Mode column cell one Double Click - open invoice Preview currently
        private void InvdoubleClick(InvoiceReportSingle obj)
        {
            try
            {
                if (obj == null) return;

                var mInvoiceValue = obj.InvoiceNo;
                var mOption2 = obj.Mode;
                var mtable = obj.Table;
                // Archived rows open in dispatch mode against their own connection string instead
                // of the default database.
                bool IsDispatch = IsArchivedInvoiceRow(obj);
                string previewConn = GetInvoicePreviewConnectionString(obj);

                cs.PelbeVanHelper2.GetService().OpenInvPreview(mInvoiceValue, mOption2, mtable, true, true, true, false, false, IsDispatch, previewConn);
                CloseFn?.Invoke();
            }
            catch (Exception ex)
            {
                cs.MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
            }

        }

        private async void EstDisableClick(InvoiceReportSingle obj)
        {
            // Converted orders are refused before the confirmation is shown.
            if (obj.Mode.ToLower() == "converted")
            {
                cs.MessageBox2.GetService().ShowN("Can't Disable Converted Order");
                return;
            }

            var result = await cs.MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable",
                MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    if (obj == null || string.IsNullOrEmpty(obj.InvoiceNo))
                    {
                        cs.MessageBox2.GetService().ShowN("No invoice selected");
                        return;
                    }

                    await cs.PelbeVanInvoiceHelper.DisableInvoice(obj.InvoiceNo, obj.Table);
                    // The report is reloaded so the disabled row's new status is shown.
                    await LoadInvoiceReport();
                }
                catch (Exception ex)
                {
                    await cs.MessageBox2.GetService().ShowMD(ex.Message);

                }
            }
        }

        private async void EstDlyClick(InvoiceReportSingle obj)
        {
            if (obj == null) return;

            // This output always goes to PDF, whatever printer is configured.
            string orderJsonFormat = "Save as PDF";

            // Estimates use the invoice's own format when one is stored, otherwise the estimate
            // default. Every other row is printed from the orders table with the sales order
            // format.
            if (obj.Table == "estimate")
            {
                var mJson = SettingsModel._PelbevanSet.Estform;
                if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
                    mJson = obj.InvMoreDetails.Orderx.BillJson;

                await ZendeRix.cs.PrintBulid.PrintCoreBill(mJson, orderJsonFormat, "estimate", obj.InvoiceNo);
            }
            else
            {
                // The stored BillJson and the default Orderform are both passed, and
                // BillFormatHelper decides between them.
                await ZendeRix.cs.PrintBulid.PrintCoreBill(BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails.Orderx.BillJson, SettingsModel._PelbevanSet.Orderform), orderJsonFormat, "orders", obj.InvoiceNo);
            }
        }
    }
}
