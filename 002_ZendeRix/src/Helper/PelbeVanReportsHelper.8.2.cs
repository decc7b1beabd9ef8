/*
 * Builds the export for each purchase, stock-transfer, supplier and weigh-machine report, then
 * hands it to shared runners that pick column settings and write Excel or PDF. Each report method
 * takes its view model and sets a heading and subheading. It fetches the report type's default
 * columns with GetDefaultColumns, maps its model list into rows with ReportRowMapper, builds
 * footer totals and calls RunReportExportSingle. That runner resolves settings in the order
 * custom, GetSettings, then the per-type entry from GetCurrentSettings, appends default columns
 * missing from them, and branches on the output extension. The two- and four-column runners
 * instead derive settings per section and pass rows through ReportSettingsHelper before writing.
 */
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        #region Purchase
        /// <summary>
        /// Exports one purchase invoice. The subheading names its supplier, invoice id and bill
        /// number, the rows come from VM.Data, and the footer lists the count and the invoice-level
        /// amounts from VM.invMore and the view model totals. VM.SupplierX, VM.invMore and VM.Data
        /// must be non-null, since each is dereferenced or counted without a check.
        /// </summary>
        private static void PurchaseDetailedReport(VM.Purchase.InventoryVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Detaied Purchase Report";
            string _reportSubHeading = $"Supplier : {VM.SupplierX.Supplier} | Inv# : {VM.invMore.InvId} | Bill# {VM.invMore.BillNo}";

            // The row mapper receives the default column list for this report type; saved user
            // settings are only brought in later, inside RunReportExportSingle.
            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.Data, _defaultCol);

            // Every amount is rounded to the currency's decimal places before ToString, so with
            // CurrencyDecimal 2 a total of 1234.5678 appears as 1234.57. The values become
            // culture-formatted strings here, which is why each node is marked non-numeric.
            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count",          VM.Data.Count().ToString(), isNumeric: false),
                new ReportFooterNode("Total Taxable",  Math.Round(VM.TotalTaxable, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Total Tax Amount", Math.Round(VM.TotalTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Roundoff",       Math.Round(VM.invMore.Roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Total Discount", Math.Round(VM.invMore.Discound, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Additional",     Math.Round(VM.invMore.Additional, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Shipment",       Math.Round(VM.invMore.Shipment, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
                new ReportFooterNode("Grand Total ",   Math.Round(VM.invMore.Total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isNumeric: false),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }


        /// <summary>
        /// Exports purchases by item for a date range. The footer holds only the row count, taken
        /// from VM.Data with LINQ Count(), which walks the sequence when it is not a collection and
        /// throws if VM.Data is null.
        /// </summary>
        private static void PurchaseByItemReport(Models.InventoryListbyItems VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase By Item Report";
            // The '/' in the custom format is the placeholder for the current culture's date
            // separator, so the printed separator follows the culture. Every dated subheading in
            // this file uses this same format.
            string _reportSubHeading = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.Data, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.Data.Count().ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }

        /// <summary>
        /// Exports stock transfers for a date range, with quantity and money totals in the footer.
        /// </summary>
        private static void StockTransferReport(VM.Stock.StockTransferReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Stock Transfer Report";
            string _reportSubHeading = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            // Rows are sorted by transferid before mapping, so the output lists transfers in id
            // order whatever order WholeResult holds. The footer count is taken from the unsorted
            // sequence, which has the same length.
            var _rows = ReportRowMapper.MapModelsToRows(VM.WholeResult.OrderBy(x => x.transferid), _defaultCol);

            // Total Quantity is also rounded with the currency decimal count. For example, with
            // CurrencyDecimal 2 a quantity of 2.125 becomes 2.12, because Math.Round sends exact
            // midpoints to the even digit by default.
            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.WholeResult.Count().ToString(), false ),
                new ReportFooterNode( "Total Quantity", Math.Round(VM.TotalQuantity, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Cost", Math.Round(VM.TotalCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total MRP", Math.Round(VM.TotalMRP, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
                new ReportFooterNode( "Total Price", Math.Round(VM.TotalPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }

        /// <summary>
        /// Exports purchase returns for a date range. Rows come from VM.invList, and the footer
        /// carries the view model's list totals, each rounded to the currency decimals before
        /// conversion.
        /// </summary>
        private static void PurchaseReturnReport(VM.Purchase.InventoryVMList VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase Return Report";
            string _reportSubHeading = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var rows = ReportRowMapper.MapModelsToRows(VM.invList, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count",            VM.invList.Count().ToString(), false),
                new ReportFooterNode("Taxable",          Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Tax Amount",       Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Roundoff",         Math.Round(VM.TotalRoundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Total Discount",   Math.Round(VM.TotalDisc, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Additional",       Math.Round(VM.TotalAddOn, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Shipment",         Math.Round(VM.TotalFreight, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Grand Total ",     Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes);
        }

        /// <summary>
        /// Exports goods receipt notes for the date range stored on VM.PurchaseSear, with only a
        /// row count in the footer. VM.PurchaseSear and VM.invetorylists must be non-null.
        /// </summary>
        private static void GoodsReceiptNote(InvetoryModel.InventoryListModel VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Goods Receipt Note";
            string _reportSubHeading = VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.invetorylists, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.invetorylists.Count().ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }

        /// <summary>
        /// Exports the purchase tax report in one of three layouts chosen by the grouping flags:
        /// date-grouped, item-grouped, or the plain set of columns marked ShowInReport. GroupByDate
        /// is checked first, so it wins when both flags are set. The grouped layouts pass their own
        /// column settings to the runner, while the plain layout lets the runner resolve saved
        /// settings.
        /// </summary>
        private static void PurchaseTaxReport(VM.PurchaseTaxReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase Tax Report";
            string _reportSubHeading = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            //variable to filter default columns
            if (VM.GroupByDate)
            {
                // Only default columns whose Value is in this set survive. Where keeps the order
                // of the default definitions, not the order of the set, and a key with no matching
                // default column is simply absent, so the date layout has at most these 13
                // columns.
                var visibleKeys = new HashSet<string> { "Date", "Quantity", "Discount", "TaxPercent", "Taxable", "SGST", "CGST", "IGST", "Cessamount", "TotalGST", "SubTotal", "FreightCharge", "TotalWithFreight" };
                _defaultCol = _defaultCol.Where(c => visibleKeys.Contains(c.Value)).ToList();
            }
            else if (VM.GroupByItem)
            {
                // The item layout swaps Date for ItemName, UID and HSNCODE, giving at most 15
                // columns. It uses the same matching and ordering rules as the date layout.
                var visibleKeys = new HashSet<string> { "ItemName", "UID", "HSNCODE", "Quantity", "Discount", "TaxPercent", "Taxable", "SGST", "CGST", "IGST", "Cessamount", "TotalGST", "SubTotal", "FreightCharge", "TotalWithFreight" };
                _defaultCol = _defaultCol.Where(c => visibleKeys.Contains(c.Value)).ToList();
            }
            else
            {
                // With no grouping, columns whose ShowInReport is false are dropped before
                // mapping, so the row mapper never receives them.
                _defaultCol = _defaultCol.Where(c => c.ShowInReport).ToList();
            }

            // Rows are mapped with the filtered list, so the row mapper only sees the columns the
            // chosen layout keeps.
            var rows = ReportRowMapper.MapModelsToRows(VM.PurchaseReportList, _defaultCol);

            //Some fields like TotalQty are not shown in grid so those show node cannot be fetched from grid instead has be explicitly shown
            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Qty",        VM.TotalQty.ToString(), false),
                new ReportFooterNode("Total Discount",   VM.TotalDiscount.ToString(), false),
                new ReportFooterNode("Total Taxable",    VM.TotalTaxable.ToString(), false),
            };
            // The three separate GST component totals are added only when GstWiseShow is set, and
            // they sit between Total Taxable and the overall tax line. Footer values in this
            // method use ToString with no Math.Round, so they show whatever precision the totals
            // hold.
            if (VM.GstWiseShow)
            {
                _footerNodes.AddRange(new List<ReportFooterNode>
                {
                    new ReportFooterNode("Total CGST", VM.TotalCGST.ToString(), false),
                    new ReportFooterNode("Total SGST", VM.TotalSGST.ToString(), false),
                    new ReportFooterNode("Total IGST", VM.TotalIGST.ToString(), false),
                });
            }
            // The overall tax line is labelled VAT or GST according to VatWiseShow, but it always
            // shows VM.TotalGST. These four nodes always follow the optional GST block, so the
            // footer has either seven or ten entries.
            _footerNodes.AddRange(new List<ReportFooterNode>
            {
                new ReportFooterNode(VM.VatWiseShow ? "Total VAT" : "Total Gst", VM.TotalGST.ToString(), false),
                new ReportFooterNode("SubTotal", VM.TotalSubtotal.ToString(), false),
                new ReportFooterNode("Total FreightCharge", VM.TotalFreightCharge.ToString(), false),
                new ReportFooterNode("Total WithFreightCharge", VM.TotalWithFreight.ToString(), false),
            });
            // Use unified method
            if (VM.GroupByDate || VM.GroupByItem)
            {//If either is true then only visible columns are to be shown taking details from ShowInReport property, logic above has already filtered it , here I am just making all "visible" and "to be shown" since Run Export code is taking details from ShowInReport property
                // Building the settings from the filtered columns means the runner does not fall
                // back to GetSettings or the saved per-type entry for the grouped layouts.
                var settings = new Models.ReportExportSettings();

                // Order numbers are reassigned from the position in the filtered list, 1 to n. For
                // example, a layout keeping Date, Quantity and Taxable numbers them 1, 2 and 3.
                // Every column is forced visible and shown, whatever its default visibility.
                settings.Columns = _defaultCol
                       .Select((c, index) => new ReportDataNode(
                                    orderNo: index + 1,
                                    title: c.Title,
                                    value: c.Value,
                                    width: c.Width,
                                    isNumeric: c.IsNumeric
                                )
                                {
                                    IsVisible = true,
                                    ShowInReport = true
                                })
                        .ToList();
                // The merge step in RunReportExportSingle still runs on these custom settings. As
                // a result, any default column with ShowInReport set that the grouping filter
                // removed is appended to settings.Columns again, with IsVisible taken from its
                // DefaultVisibility.
                RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes, settings);
            }
            else
                RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes);
        }

        /// <summary>
        /// Exports the supplier list with an empty subheading and a footer holding only the
        /// supplier count.
        /// </summary>
        private static void SupplierList(Models.SupplierModel.SupplierList_model VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Supplier List";
            string _reportSubHeading = "";

            var _defaultCol = GetDefaultColumns(selectedReportType);
            // A null supplier list is swapped for an empty one, so mapping and the footer count
            // work on zero rows and the footer shows 0. Count here is the List property, not the
            // LINQ extension.
            var suppList = VM.vmSupplierList ?? new List<Models.SupplierModel.Supplier_model>();
            var rows = ReportRowMapper.MapModelsToRows(suppList, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", suppList.Count.ToString(), false)
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, rows, _footerNodes);
        }

        /// <summary>
        /// Exports purchase orders in the same shape as GoodsReceiptNote: rows from
        /// VM.invetorylists, a date-range subheading from VM.PurchaseSear and a count-only footer.
        /// </summary>
        private static void PurchaseOrderReport(InvetoryModel.InventoryListModel VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Purchase Order Report";
            string _reportSubHeading = VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.invetorylists, _defaultCol);

            var _footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode( "Count", VM.invetorylists.Count().ToString(), false ),
            };

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows, _footerNodes);
        }
        #endregion


        #region More
        /// <summary>
        /// Exports the sorted PLU item list with no subheading and no footer. The footer parameter
        /// stays at its null default, and the runner passes it to the Excel or PDF writer
        /// unchanged.
        /// </summary>
        private static void ExportToWeighMachine(VM.More.ExportWeightMechineVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string _reportHeading = "Weigh Machine Export Data";
            string _reportSubHeading = "";

            var _defaultCol = GetDefaultColumns(selectedReportType);
            var _rows = ReportRowMapper.MapModelsToRows(VM.SortedPluItemList, _defaultCol);

            // Use unified method
            RunReportExportSingle(extension, selectedReportType, _reportHeading, _reportSubHeading, _rows);
        }
        #endregion


        #region Export Run Methods
        /// <summary>
        /// Unified single-column report method using predefined PelbeVanReportType.
        /// Automatically gets default columns from ReportColumnDefinitions and saved settings.
        /// </summary>
        /// <param name="extension">Output format (Excel, PDF, or Print)</param>
        /// <param name="pelbeVanReportType">The predefined report type with default column definitions</param>
        /// <param name="Heading">Report heading/title</param>
        /// <param name="SubHead">Report subtitle</param>
        /// <param name="_rows">Data rows to export</param>
        /// <param name="_footer">Footer rows to export</param>
        /// <param name="customSettings">Settings to use instead of the saved ones</param>
        private static void RunReportExportSingle(
            Constants.ReportOutputExtension extension,
            Constants.PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rows,
            List<ReportFooterNode> _footer = null,
            ReportExportSettings customSettings = null
        )
        {
            // Get saved settings or create default
            var settings = customSettings ?? GetSettings() ?? GetCurrentSettings(pelbeVanReportType);

            // Get default columns from ReportColumnDefinitions
            var defaultCols = GetDefaultColumns(pelbeVanReportType);

            // Merge any new columns into user settings
            if (defaultCols != null && defaultCols.Any() && settings.Columns != null)
            {
                // Only default columns marked ShowInReport take part in the merge, keyed by Value.
                // ToDictionary throws if two of them share a Value, and the same holds for
                // duplicate Values already in settings.Columns. GetCurrentSettings never returns
                // null, so settings is non-null whichever source supplied it.
                var visibleCols = defaultCols.Where(c => c.ShowInReport).ToDictionary(c => c.Value);
                // New columns are added straight into settings.Columns. When the settings came
                // from SettingsModel._PelbevanSet.ReportSettings, that is the same list the in-memory
                // saved settings hold, so later exports see the added columns too.
                var existingCols = settings.Columns.ToDictionary(c => c.Value);

                // Insert any new columns not already in user settings
                foreach (var col in visibleCols.Values)
                {
                    // existingCols is built once, before the loop, so columns added here are not
                    // added to it. This is harmless because the keys of visibleCols are unique, so
                    // each missing column is added exactly once.
                    if (!existingCols.ContainsKey(col.Value))
                    {
                        // A missing column is appended at the end of the list with its default
                        // OrderNo and ShowInReport true, but its visibility follows
                        // DefaultVisibility. For example, a default column with OrderNo 4 and
                        // DefaultVisibility false is stored as hidden. Columns already in the
                        // settings keep their own title, width and visibility.
                        settings.Columns.Add(new ReportDataNode(
                            orderNo: col.OrderNo,
                            title: col.Title,
                            value: col.Value,
                            width: col.Width,
                            isNumeric: col.IsNumeric
                        )
                        {
                            IsVisible = col.DefaultVisibility,
                            ShowInReport = true,
                            Note = col.Note
                        });
                    }
                }
            }

            // Only excel goes to Excel; every other extension, including print, takes the PDF
            // path. Rows and settings reach the writers as they are, without the
            // ReportSettingsHelper.ApplySettings step the two- and four-column runners use. The
            // format #,##0.00 groups thousands and shows two decimals, so 1234.5 appears as
            // 1,234.50.
            if (extension == Constants.ReportOutputExtension.excel)
            {
                ExcelHelper.SaveExcelToFile(Heading, SubHead, _rows, _footer, "Report", true, "#,##0.00", settings);
            }
            else
            {
                // A print request goes to the printer only when _currentPrinterName is set; with a
                // null or empty name it produces a regular PDF instead.
                if (extension == Constants.ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
                    PdfHelper.GeneratePDFReportForPrint(_currentPrinterName, Heading, SubHead, _rows, _footer, settings);
                else
                    PdfHelper.GeneratePDFReport(Heading, SubHead, _rows, _footer, settings);
            }
        }

        /// <summary>
        /// Unified two-column report method using predefined PelbeVanReportType.
        /// Automatically gets default columns from ReportColumnDefinitions for both left and right columns.
        /// </summary>
        private static void RunReportExportTwoColumn(
            Constants.ReportOutputExtension extension,
            Constants.PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rowsLeft,
            List<ReportDataNode> _rowsRight,
            List<ReportFooterNode> _footerLeft,
            List<ReportFooterNode> _footerRight,
            string leftSectionHeading = null,
            string rightSectionHeading = null)
        {
            // Get saved settings or create default
            var settings = GetCurrentSettings(pelbeVanReportType);

            // Get default columns from ReportColumnDefinitions
            var (defaultLeftCols, defaultRightCols) = GetDefaultTwoColumns(pelbeVanReportType);

            // Create two separate settings for left and right
            var leftSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsLeft != null && settings.ColumnsLeft.Any() ? settings.ColumnsLeft : defaultLeftCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Each side uses its saved column list only when that list has items, otherwise the
            // defaults from GetDefaultTwoColumns. Both sides copy the same heading, subheading,
            // page-number, open-after-save and margin values. This runner reads settings only
            // through GetCurrentSettings, never GetSettings or a custom object.
            var rightSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsRight != null && settings.ColumnsRight.Any() ? settings.ColumnsRight : defaultRightCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Apply settings (filter, rename, reorder columns)
            _rowsLeft = ReportSettingsHelper.ApplySettings(_rowsLeft, leftSettings);
            // The per-side settings only shape the rows through ApplySettings; the writers below
            // receive the combined settings object, not leftSettings or rightSettings.
            _rowsRight = ReportSettingsHelper.ApplySettings(_rowsRight, rightSettings);

            if (extension == Constants.ReportOutputExtension.excel)
            {
                ExcelHelper.SaveExcelToFileTwoColumns(Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings, leftSectionHeading, rightSectionHeading);
            }
            else
            {
                // As in the single-column runner, print falls back to a regular PDF when no
                // printer name is set. The optional section headings are passed through, and stay
                // null if the caller gave none.
                if (extension == Constants.ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
                    PdfHelper.GeneratePDFReportTwoColumnsForPrint(_currentPrinterName, Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings, leftSectionHeading, rightSectionHeading);
                else
                    PdfHelper.GeneratePDFReportTwoColumns(Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings, leftSectionHeading, rightSectionHeading);
            }
        }

        /// <summary>
        /// Unified four-column report method using predefined PelbeVanReportType.
        /// </summary>
        private static void RunReportExportFourColumn(
            Constants.ReportOutputExtension extension,
            Constants.PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rowsTopLeft,
            List<ReportDataNode> _rowsTopRight,
            List<ReportDataNode> _rowsBottomLeft,
            List<ReportDataNode> _rowsBottomRight,
            List<ReportFooterNode> _footerTopLeft = null,
            List<ReportFooterNode> _footerTopRight = null,
            List<ReportFooterNode> _footerBottomLeft = null,
            List<ReportFooterNode> _footerBottomRight = null)
        {
            // Get saved settings or create default
            var settings = GetCurrentSettings(pelbeVanReportType);

            // Get default columns from ReportColumnDefinitions
            var (defaultTLCols, defaultTRCols, defaultBLCols, defaultBRCols) = GetDefaultFourColumns(pelbeVanReportType);

            // Create separate settings for each quadrant
            var tlSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsTopLeft != null && settings.ColumnsTopLeft.Any() ? settings.ColumnsTopLeft : defaultTLCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Each quadrant follows the same rule as the two-column sides: it uses its saved
            // column list if that list has items, otherwise its default from
            // GetDefaultFourColumns. The shared display options are copied from the saved
            // settings.
            var trSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsTopRight != null && settings.ColumnsTopRight.Any() ? settings.ColumnsTopRight : defaultTRCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var blSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsBottomLeft != null && settings.ColumnsBottomLeft.Any() ? settings.ColumnsBottomLeft : defaultBLCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var brSettings = new ReportExportSettings()
            {
                Columns = settings.ColumnsBottomRight != null && settings.ColumnsBottomRight.Any() ? settings.ColumnsBottomRight : defaultBRCols,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Apply settings (filter, rename, reorder columns)
            _rowsTopLeft = ReportSettingsHelper.ApplySettings(_rowsTopLeft, tlSettings);
            // Each quadrant's rows are shaped by that quadrant's own settings, independently of
            // the others. The four footers default to null and are passed on unchanged.
            _rowsTopRight = ReportSettingsHelper.ApplySettings(_rowsTopRight, trSettings);
            _rowsBottomLeft = ReportSettingsHelper.ApplySettings(_rowsBottomLeft, blSettings);
            _rowsBottomRight = ReportSettingsHelper.ApplySettings(_rowsBottomRight, brSettings);

            // Only excel writes a workbook. Print with a printer name prints directly, and
            // anything else produces a PDF, all using the combined settings object.
            if (extension == Constants.ReportOutputExtension.excel)
            {
                ExcelHelper.SaveExcelToFileFourColumns(Heading, SubHead, _rowsTopLeft, _rowsTopRight, _rowsBottomLeft, _rowsBottomRight, _footerTopLeft, _footerTopRight, _footerBottomLeft, _footerBottomRight, settings);
            }
            else
            {
                if (extension == Constants.ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
                    PdfHelper.GeneratePDFReportFourColumnsForPrint(_currentPrinterName, Heading, SubHead, _rowsTopLeft, _rowsTopRight, _rowsBottomLeft, _rowsBottomRight, _footerTopLeft, _footerTopRight, _footerBottomLeft, _footerBottomRight, settings);
                else
                    PdfHelper.GeneratePDFReportFourColumns(Heading, SubHead, _rowsTopLeft, _rowsTopRight, _rowsBottomLeft, _rowsBottomRight, _footerTopLeft, _footerTopRight, _footerBottomLeft, _footerBottomRight, settings);
            }
        }

        /// <summary>
        /// Gets current settings for a specific report type, or empty settings if none are saved
        /// </summary>
        private static ReportExportSettings GetCurrentSettings(Constants.PelbeVanReports reportType)
        {
            // Returns the first saved entry whose ReportType matches, so any later entries for the
            // same type are ignored. The returned entry is the stored object, so changes to it,
            // such as columns merged by RunReportExportSingle, affect the in-memory settings. With
            // no match, a fresh empty settings object is returned and is not stored.
            return SettingsModel._PelbevanSet.ReportSettings.FirstOrDefault(x => x.ReportType == reportType) ?? new ReportExportSettings();
        }
        #endregion
    }
}
