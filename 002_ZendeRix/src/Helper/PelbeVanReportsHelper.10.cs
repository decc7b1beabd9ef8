/*
 * Turns report view models into tables and sends them to Excel, to a named printer or to a PDF
 * file. Each report method takes its columns from GetDefaultColumns, maps its model list to
 * ReportDataNode rows through ReportRowMapper, builds footer totals and then calls
 * RunReportExportSingle. That exporter adds the branch label to the subheading and picks settings
 * from the caller, then GetSettings, then the stored entry for the report type. It then adds back
 * missing default columns and chooses the output. The two- and four-panel exporters give each
 * panel its own column set, taking the report type's defaults when none is saved.
 * GetShopHeaderColumns supplies numbered, header-only shop fields.
 */
using PdfSharp.Pdf;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.QrCodeModel;
using ZendeRix.Models.SupplierModel;
using ZendeRix.VM;
using ZendeRix.VM.More;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZendeRix.Models.SubscriptionModels;
using ZendeRix.Constants;
using ZendeRix.VM.LorryTripManager;
using Microsoft.VisualBasic;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Builds the purchase tax export: column choice depends on the grouping flags, footers
        /// depend on the GST and VAT flags, and grouped output carries its own column settings.
        /// </summary>
        private static void PurchaseTaxReport(PurchaseTaxReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Purchase Tax Report";
            // The subheading shows both ends of the date range in day/month/year form, for example
            // "05/03/2024 to 31/03/2024".
            string SubHead = $"{VM.DateFrom:dd/MM/yyyy} to {VM.DateTo:dd/MM/yyyy}";

            // Get columns based on report type
            var columns = GetDefaultColumns(selectedReportType);

            // --- Apply Grouping Filtering Logic instead of settings override ---
            if (VM.GroupByDate)
            {
                // Filtering matches each column's Value against these keys, not its Title, so a
                // key spelled differently from the Value in GetDefaultColumns drops that column
                // silently.
                var visibleKeys = new HashSet<string>
                {
                    "Date", "Quantity", "Discount", "TaxPercent", "Taxable",
                    "SGST", "CGST", "IGST", "Cessamount", "TotalGST",
                    "SubTotal", "FreightCharge", "TotalWithFreight"
                };
                // Where keeps the order from GetDefaultColumns, so the order of keys in the set
                // has no effect on the output order.
                columns = columns.Where(c => visibleKeys.Contains(c.Value)).ToList();
            }
            else if (VM.GroupByItem)
            {
                // GroupByItem is only checked when GroupByDate is false, so with both flags set
                // the date grouping wins. Item grouping adds ItemName, UID and HSNCODE and drops
                // Date.
                var visibleKeys = new HashSet<string>
                {
                    "ItemName", "UID", "HSNCODE", "Quantity", "Discount",
                    "TaxPercent", "Taxable", "SGST", "CGST", "IGST", "Cessamount",
                    "TotalGST", "SubTotal", "FreightCharge", "TotalWithFreight"
                };
                columns = columns.Where(c => visibleKeys.Contains(c.Value)).ToList();
            }
            else
            {
                // With no grouping, the per-column ShowInReport flag from the defaults decides
                // which columns are kept.
                columns = columns.Where(c => c.ShowInReport).ToList();
            }

            // Rows are built against the filtered list, so a column removed above has no cell in
            // any row.
            var _rows = ReportRowMapper.MapModelsToRows(VM.PurchaseReportList, columns);

            // Build footer nodes directly
            var _footer = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Qty",      VM.TotalQty.ToString(),         false),
                new ReportFooterNode("Total Discount",  VM.TotalDiscount.ToString(),    false),
                new ReportFooterNode("Total Taxable",   VM.TotalTaxable.ToString(),     false),
            };

            if (VM.GstWiseShow)
            {
                // The split CGST, SGST and IGST totals appear only when GstWiseShow is set.
                // Without it, the footer goes straight from Total Taxable to the combined tax
                // total.
                _footer.AddRange(new[]
                {
                    new ReportFooterNode("Total CGST", VM.TotalCGST.ToString(), false),
                    new ReportFooterNode("Total SGST", VM.TotalSGST.ToString(), false),
                    new ReportFooterNode("Total IGST", VM.TotalIGST.ToString(), false),
                });
            }

            // Only the label changes with VatWiseShow. Both labels print the same TotalGST value.
            // The ToString calls use no format string, so the current culture's default number
            // formatting applies.
            _footer.AddRange(new[]
            {
                new ReportFooterNode(VM.VatWiseShow ? "Total VAT" : "Total Gst", VM.TotalGST.ToString(), false),
                new ReportFooterNode("SubTotal",               VM.TotalSubtotal.ToString(),     false),
                new ReportFooterNode("Total FreightCharge",    VM.TotalFreightCharge.ToString(), false),
                new ReportFooterNode("Total WithFreightCharge",VM.TotalWithFreight.ToString(),   false),
            });

            // Custom settings from grouping
            if (VM.GroupByDate || VM.GroupByItem)
            {
                // The grouped column list is renumbered from 1 in its filtered order and forced
                // visible. This keeps the grouping layout from being overridden by stored
                // settings, because RunReportExportSingle uses customSettings before any other
                // source.
                var customSettings = new ReportExportSettings();
                customSettings.Columns = columns.Select((c, index) => new ReportDataNode(index + 1, c.Title, c.Value, c.Width, c.IsNumeric, true) { IsVisible = true, ShowInReport = true }).ToList();
                // The early return keeps the grouped export from running a second time with
                // default settings below.
                RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _rows, _footer, customSettings);
                return;
            }

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _rows, _footer);
        }

        /// <summary>
        /// Exports the supplier list with a single count footer and an empty subheading. The
        /// subheading can still gain the branch label in RunReportExportSingle.
        /// </summary>
        private static void SupplierList(SupplierList_model VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Supplier List";
            string SubHead = "";

            // Get columns based on report type
            var columns = GetDefaultColumns(selectedReportType);
            // A null list is replaced with an empty one, so the mapper gets a list and the footer
            // shows "0" rather than throwing.
            var supplierList = VM.vmSupplierList ?? new List<Supplier_model>();

            var _rows = ReportRowMapper.MapModelsToRows(supplierList, columns);

            var _footer = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count",  supplierList.Count.ToString(), false)
            };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _rows, _footer);
        }

        private static void PurchaseOrderReport(InventoryListModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Purchase Order Report";
            // The date range comes from the nested PurchaseSear search object, not from the view
            // model itself.
            string SubHead = $"{VM.PurchaseSear.DateFrom:dd/MM/yyyy} to {VM.PurchaseSear.DateTo:dd/MM/yyyy}";

            // Get columns based on report type
            var columns = GetDefaultColumns(selectedReportType);

            // Unlike SupplierList, invetorylists is used without a null check, for both the rows
            // and the count.
            var _rows = ReportRowMapper.MapModelsToRows(VM.invetorylists, columns);

            var _footer = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count",  VM.invetorylists.Count().ToString(), false)
            };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _rows, _footer);
        }

        /// <summary>
        /// Exports the sorted PLU item list with no footer, so RunReportExportSingle gets its
        /// default null footer.
        /// </summary>
        private static void ExportToWeighMachine(ExportWeightMechineVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Weigh Machine Export Data";
            string SubHead = "";

            // Get columns based on report type
            var columns = GetDefaultColumns(selectedReportType);

            var _rows = ReportRowMapper.MapModelsToRows(VM.SortedPluItemList, columns);

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _rows);
        }

       

        /// <summary>
        /// Exports whatever the transport report last produced as a DataTable. Columns come from
        /// the table itself instead of GetDefaultColumns, so the output follows the table's shape.
        /// </summary>
        private static void TransportReport(ITransportReportExport vm, ReportOutputExtension extension, PelbeVanReports type)
        {
            var result = vm.ExportResult;
            // A null result or a table with no rows stops the export after a message, so no empty
            // file or print job is created.
            if (result == null || result.Table.Rows.Count == 0)
            {
                MessageBox2.GetService().ShowN(
                    "Run the report first: there is nothing to export.", "",
                    2);
                return;
            }

            // Build columns from the actual table (headings + alignment), then
            // map each row through ReportDataNode.GetRowValue by index.
            var cols = new List<ReportDataNode>();
            // Each DataTable column becomes a node whose Value is "C" plus its index, for example
            // "C0", "C1". TransportExportRow is built from ItemArray in the same index order.
            for (int i = 0; i < result.Table.Columns.Count; i++)
            {
                // A column counts as numeric when its name is in result.Numeric. Numeric columns
                // get width 8 and others width 12.
                bool isNum = result.Numeric.Contains(result.Table.Columns[i].ColumnName);
                cols.Add(new ReportDataNode(i + 1, result.Table.Columns[i].ColumnName,
                                            "C" + i, isNum ? 8 : 12, isNum, true)
                { IsVisible = true, ShowInReport = true });
            }

            var rows = ReportRowMapper.MapModelsToRows(
                result.Table.Rows.Cast<System.Data.DataRow>()
                    .Select(r => new TransportExportRow(r.ItemArray)).ToList(), cols);

            // These settings are passed as customSettings, so they take precedence in
            // RunReportExportSingle. More than seven columns switches to landscape, so nine
            // columns prints landscape and seven prints portrait.
            var settings = new ReportExportSettings
            {
                Columns = cols,
                ReportType = type,
                IsLandscape = cols.Count > 7,
                IncludeGeneratedOnTime = true
            };

            // A blank or whitespace Note gives a null footer. Otherwise the note becomes one
            // footer node with a null value.
            var footer = string.IsNullOrWhiteSpace(result.Note)
                ? null
                : new List<ReportFooterNode> { new ReportFooterNode(result.Note, null, false) };

            // Heading and subheading come from the view model, and the subheading still gets the
            // branch label added in RunReportExportSingle.
            RunReportExportSingle(extension, type, vm.ExportHeading, vm.ExportSubHead,
                                  rows, footer, settings);
        }


        //---------------------------------------------------------------
        //  Core single-list exporter
        //---------------------------------------------------------------
        private static void RunReportExportSingle(
            ReportOutputExtension extension,
            PelbeVanReports pelbeVanReportType,
            string Heading,
            string SubHead,
            List<ReportDataNode> _rows,
            List<ReportFooterNode> _footer = null,
            ReportExportSettings customSettings = null)
        {
            // Branch scope: stamp the active branch under the report's own
            // subheading so an exported/printed report carries which branch
            // it belongs to. No-op when the branch label is empty.
            string branchStamp = cs.PelbeVanBranchScope.ReportLabel;
            // For example, a subheading "A to B" with label "North" becomes "A to B · North", and
            // an empty subheading becomes just "North".
            if (branchStamp.Length > 0)
                SubHead = string.IsNullOrWhiteSpace(SubHead)
                    ? branchStamp
                    : SubHead + " · " + branchStamp;

            // Settings precedence: the caller's customSettings, then GetSettings() if it returns
            // non-null, then the stored entry for this report type, then a fresh default from
            // GetCurrentSettings.
            var settings = customSettings ?? GetSettings() ?? GetCurrentSettings(pelbeVanReportType);

            // Ensure all default columns for this report type are present in settings.Columns
            // This avoids losing report specific columns if they were missing in user's settings
            var defaultColumns = GetDefaultColumns(pelbeVanReportType);
            // The merge is skipped when the report type has no defaults or when the resolved
            // settings have a null column list.
            if (defaultColumns != null && defaultColumns.Any() && settings.Columns != null)
            {
                // Only defaults with ShowInReport are candidates. ToDictionary throws if two
                // default columns share a Value, and likewise if two columns in settings.Columns
                // do.
                var defaultVisibleDict = defaultColumns.Where(c => c.ShowInReport).ToDictionary(c => c.Value, c => c);
                var settingsDict = settings.Columns.ToDictionary(c => c.Value, c => c);

                foreach (var kvp in defaultVisibleDict)
                {
                    // This also runs for customSettings. A default column that the purchase tax
                    // grouping filtered out is appended here, with its visibility taken from
                    // DefaultVisibility.
                    if (!settingsDict.ContainsKey(kvp.Key))
                    {
                        // This adds to settings.Columns in place. When the settings came from
                        // GetCurrentSettings, that is the stored entry in
                        // SettingsModel._PelbevanSet.ReportSettings, so the added column stays in
                        // that list for later exports. A restored column takes its
                        // DefaultVisibility, so it can come back hidden.
                        settings.Columns.Add(new ReportDataNode(kvp.Value.OrderNo, kvp.Value.Title, kvp.Value.Value, kvp.Value.Width, kvp.Value.IsNumeric, true) { IsVisible = kvp.Value.DefaultVisibility, ShowInReport = true, Note = kvp.Value.Note, IsHeaderOnly = kvp.Value.IsHeaderOnly });
                    }
                }
            }

           

            // The Excel export always uses the sheet name "Report" and the number format
            // "#,##0.00", so 1234.5 shows as 1,234.50.
            if (extension == ReportOutputExtension.Excel)
            {
                ExcelHelper.SaveExcelToFile(Heading, SubHead, _rows, _footer, "Report", true, "#,##0.00", settings);
            }
            else if (extension == ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
            {
                // Printing needs both the print extension and a stored printer name. A print
                // request with no printer name falls through to the PDF branch below.
                PdfHelper.GeneratePDFReportForPrint(_currentPrinterName, Heading, SubHead, _rows, _footer, settings);
            }
            else
            {
                // Every extension other than Excel ends here, as does print without a printer.
                PdfHelper.GeneratePDFReport(Heading, SubHead, _rows, _footer, settings);
            }
        }

        //---------------------------------------------------------------
        //  Two-column helper
        //---------------------------------------------------------------
        // leftSectionHeading / rightSectionHeading: optional per-panel labels
        private static void RunReportExportTwoColumn(ReportOutputExtension extension, PelbeVanReports pelbeVanReportType, string Heading, string SubHead,
            List<ReportDataNode> _rowsLeft, List<ReportDataNode> _rowsRight,
            List<ReportFooterNode> _footerLeft, List<ReportFooterNode> _footerRight,
            string leftSectionHeading = null, string rightSectionHeading = null)
        {
            // The two-panel path reads only the stored per-type settings. It does not use
            // GetSettings, a customSettings argument or the branch label added in the single
            // exporter.
            var settings = GetCurrentSettings(pelbeVanReportType);

            // Fall back to the report-type's built-in panel defaults
            // (GetDefaultTwoColumns) when no panel columns are saved.
            var (defaultLeft, defaultRight) = GetDefaultTwoColumns(pelbeVanReportType);

            // Each panel gets its own settings object. The shared heading, page-number,
            // open-after-save and margin options are copied from the stored settings, and only the
            // columns differ per panel.
            var leftSettings = new ReportExportSettings
            {
                Columns = (settings.ColumnsLeft != null && settings.ColumnsLeft.Any()) ? settings.ColumnsLeft : defaultLeft,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var rightSettings = new ReportExportSettings
            {
                Columns = (settings.ColumnsRight != null && settings.ColumnsRight.Any()) ? settings.ColumnsRight : defaultRight,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Rows are passed through ApplySettings with the panel settings, while the exporters
            // below still receive the full stored settings object.
            _rowsLeft = ReportSettingsHelper.ApplySettings(_rowsLeft, leftSettings);
            _rowsRight = ReportSettingsHelper.ApplySettings(_rowsRight, rightSettings);

            // Output selection works the same way as in RunReportExportSingle: Excel, then print
            // with a named printer, otherwise PDF. The optional section headings are passed
            // through unchanged.
            if (extension == ReportOutputExtension.Excel)
            {
                ExcelHelper.SaveExcelToFileTwoColumns(Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings,
                    leftSectionHeading, rightSectionHeading);
            }
            else if (extension == ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
            {
                PdfHelper.GeneratePDFReportTwoColumnsForPrint(_currentPrinterName, Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings,
                    leftSectionHeading, rightSectionHeading);
            }
            else
            {
                PdfHelper.GeneratePDFReportTwoColumns(Heading, SubHead, _rowsLeft, _rowsRight, _footerLeft, _footerRight, settings,
                    leftSectionHeading, rightSectionHeading);
            }
        }

        //---------------------------------------------------------------
        //  Four-column helper
        //---------------------------------------------------------------
        private static void RunReportExportFourColumn(ReportOutputExtension extension, PelbeVanReports pelbeVanReportType, string Heading, string SubHead,
            List<ReportDataNode> _rowsTopLeft, List<ReportDataNode> _rowsTopRight,
            List<ReportDataNode> _rowsBottomLeft, List<ReportDataNode> _rowsBottomRight,
            List<ReportFooterNode> _footerTopLeft = null, List<ReportFooterNode> _footerTopRight = null,
            List<ReportFooterNode> _footerBottomLeft = null, List<ReportFooterNode> _footerBottomRight = null)
        {
            // Same pattern as the two-panel exporter across four quadrants. Footers are optional
            // and default to null for any quadrant the caller leaves out.
            var settings = GetCurrentSettings(pelbeVanReportType);

            // Per-report-type defaults, not the global ones — see RunReportExportTwoColumn.
            var (defaultTopLeft, defaultTopRight, defaultBottomLeft, defaultBottomRight) = GetDefaultFourColumns(pelbeVanReportType);

            var topLeftSettings = new ReportExportSettings
            {
                Columns = (settings.ColumnsTopLeft != null && settings.ColumnsTopLeft.Any()) ? settings.ColumnsTopLeft : defaultTopLeft,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var topRightSettings = new ReportExportSettings
            {
                Columns = (settings.ColumnsTopRight != null && settings.ColumnsTopRight.Any()) ? settings.ColumnsTopRight : defaultTopRight,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var bottomLeftSettings = new ReportExportSettings
            {
                Columns = (settings.ColumnsBottomLeft != null && settings.ColumnsBottomLeft.Any()) ? settings.ColumnsBottomLeft : defaultBottomLeft,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            var bottomRightSettings = new ReportExportSettings
            {
                Columns = (settings.ColumnsBottomRight != null && settings.ColumnsBottomRight.Any()) ? settings.ColumnsBottomRight : defaultBottomRight,
                CustomHeading = settings.CustomHeading,
                CustomSubheading = settings.CustomSubheading,
                IncludePageNumbers = settings.IncludePageNumbers,
                OpenFileAfterSave = settings.OpenFileAfterSave,
                PdfMargin = settings.PdfMargin
            };

            // Each quadrant's rows are filtered with that quadrant's own settings before export.
            // The exporters receive the full stored settings.
            _rowsTopLeft = ReportSettingsHelper.ApplySettings(_rowsTopLeft, topLeftSettings);
            _rowsTopRight = ReportSettingsHelper.ApplySettings(_rowsTopRight, topRightSettings);
            _rowsBottomLeft = ReportSettingsHelper.ApplySettings(_rowsBottomLeft, bottomLeftSettings);
            _rowsBottomRight = ReportSettingsHelper.ApplySettings(_rowsBottomRight, bottomRightSettings);

            // Output routing matches the single and two-panel exporters, including the PDF
            // fallback when print has no printer name.
            if (extension == ReportOutputExtension.Excel)
            {
                ExcelHelper.SaveExcelToFileFourColumns(Heading, SubHead,
                    _rowsTopLeft, _rowsTopRight,
                    _rowsBottomLeft, _rowsBottomRight,
                    _footerTopLeft, _footerTopRight,
                    _footerBottomLeft, _footerBottomRight, settings);
            }
            else if (extension == ReportOutputExtension.print && !string.IsNullOrEmpty(_currentPrinterName))
            {
                PdfHelper.GeneratePDFReportFourColumnsForPrint(_currentPrinterName, Heading, SubHead,
                    _rowsTopLeft, _rowsTopRight,
                    _rowsBottomLeft, _rowsBottomRight,
                    _footerTopLeft, _footerTopRight,
                    _footerBottomLeft, _footerBottomRight, settings);
            }
            else
            {
                PdfHelper.GeneratePDFReportFourColumns(Heading, SubHead,
                    _rowsTopLeft, _rowsTopRight,
                    _rowsBottomLeft, _rowsBottomRight,
                    _footerTopLeft, _footerTopRight,
                    _footerBottomLeft, _footerBottomRight, settings);
            }
        }

        private static ReportExportSettings GetCurrentSettings(PelbeVanReports reportType)
        {
            // Returns the first stored entry whose ReportType matches. When there is none, a new
            // default is returned without being added to the stored list, so changes to it do not
            // last.
            return SettingsModel._PelbevanSet.ReportSettings.FirstOrDefault(x => x.ReportType == reportType) ?? new ReportExportSettings();
        }

        /// <summary>
        /// The shop header block (ShopInfo.*) as ReportDataNode fields, ready to
        /// append to a report's column list.
        ///
        /// These are header-only (IsHeaderOnly=true) fields, numbered from
        /// startOrder in the order listed.
        /// </summary>
        internal static List<ReportDataNode> GetShopHeaderColumns(int startOrder = 100)
        {
            // The local Field function captures order and increments it on each call. With the
            // default startOrder of 100, Logo gets 100 and Email, the fourteenth field, gets 113.
            int order = startOrder;
            // Every shop field uses width 10 and is non-numeric. The visible argument is passed as
            // the constructor's last argument.
            ReportDataNode Field(string title, string value, bool visible)
                => new ReportDataNode(order++, title, value, 10, false, visible)
                {
                    IsHeaderOnly = true
                };

            // Logo, Shop Name, Address, Address 2 and Address 3 are created with true. The other
            // nine fields are created with false.
            return new List<ReportDataNode>
            {
                Field("Logo",         "ShopInfo.Logo",          true),
                Field("Shop Name",    "ShopInfo.ShopName",      true),
                Field("Trade Name",   "ShopInfo.TradeName",     false),
                Field("Address",      "ShopInfo.SubName",       true),
                Field("Address 2",    "ShopInfo.address2",      true),
                Field("Address 3",    "ShopInfo.address3",      true),
                Field("Address 4",    "ShopInfo.address4",      false),
                Field("Address 5",    "ShopInfo.address5",      false),
                Field("Post",         "ShopInfo.Post",          false),
                Field("TIN",          "ShopInfo.TIN",           false),
                Field("CR No",        "ShopInfo.CrNo",          false),
                Field("WhatsApp",     "ShopInfo.WhatsAppNumber",false),
                Field("Mobile",       "ShopInfo.Mobile",        false),
                Field("Email",        "ShopInfo.Email",         false)
            };
        }
    }
}
