/*
 * Turns a sales profit, sales-by-item or sales-order-item view model into report rows, a footer
 * and export settings, then hands them to RunReportExportSingle. For the profit report, the
 * grouping mode in ProfitgpCombo picks a column set. GetSalesProfitColumnsForGroup defines which
 * column keys belong to each mode, and ApplySalesProfitRuntimeColumnVisibility uses those keys to
 * show or hide columns on a JSON-cloned copy of the settings before export. Profit rows are
 * rounded to the currency precision and get a "%" suffix before export. The sales-by-item report
 * uses a similar visibility pass that only hides columns.
 */
using ClosedXML.Excel;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.DAL;
using ZendeRix.Endpoint.Contract;
using ZendeRix.Models;
using ZendeRix.Models.ExportModels.Catering;
using ZendeRix.Models.FreeInvoice;
using ZendeRix.Models.ReceiptVoucher;
using ZendeRix.Models.TableModels;
using ZendeRix.TUI;
using ZendeRix.VM.Catering.Reports;
using ZendeRix.VM.Crm;
using ZendeRix.VM.Inventory;
using ZendeRix.VM.Sales;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using static ZendeRix.VM.Sales.SalesMonthlyVM;
using static ZendeRix.VM.Sales.SalesProfitReportVM;
using ZendeRix.Endpoint;
using ZendeRix.Models.Reports;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        // ── Sales Profit: column defn per ProfitgpCombo ────────────────────────
        internal static List<ReportDataNode> GetSalesProfitColumnsForGroup(string profitGroup)
        {
            // The null coalesce turns a null mode into an empty string, so a null or unknown mode
            // falls to the default branch and gets the invoice column set instead of throwing.
            switch(profitGroup ?? string.Empty)
            {
                // The Item Group set carries a hidden "Buying Price" column (DefaultVisibility
                // false), so it starts switched off when first added to settings.
                case "Item Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Item ID", "ItemId", 8,  false, true),
                        new ReportDataNode(2, "Item Name", "ItemName", 10, false, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Quantity", "Quantity", 8,  true,  true),
                        new ReportDataNode(5, "Buying Price", "BuyingPrice", 8,  true,  true) { DefaultVisibility = false},
                        new ReportDataNode(5 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(6, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(7, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(8, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(9, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(10, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(11, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                // Day, Customer and Department groups share the same measure columns; only the
                // first column (SalesDate, Customer or Category) differs. Quantity and Buying
                // Price are absent, so the visibility pass hides them in these modes.
                case "Day Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Sales Date", "SalesDate", 11, false, true),
                        new ReportDataNode(2 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(5, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(7, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(8, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(9, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                case "Customer Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(2 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(5, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(7, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(8, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(9, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                case "Department Group":
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Department" , "Category", 10, false, true),
                        new ReportDataNode(2 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(3, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(4, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(5, "Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(7, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(8, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(9, "Gross Profit %", "GrossProfit", 8, true, true),
                    };

                // Besides "Invoice Group", this branch also serves any text the cases above don't
                // match, including an empty string.
                default: // Invoice Group
                    return new List<ReportDataNode>
                    {
                        new ReportDataNode(1, "Sales Date", "SalesDate", 11,  false, true),
                        new ReportDataNode(2, "Invoice No", "InvoiceNo", 8,  false, true),
                        new ReportDataNode(3, "Agent", "AgentName", 8,  false, true),
                        new ReportDataNode(4, "Quantity", "Quantity", 5,  true,  true),
                        new ReportDataNode(5, "Buying Price", "BuyingPrice", 8,  true,  true) { DefaultVisibility = false },
                        new ReportDataNode(5 , "Buying Cost", "BuyingCost", 8, true, true),
                        new ReportDataNode(6, "Measurement", "Measurement", 8,  false, true),
                        new ReportDataNode(7, "Total Buying Cost With Tax", "TotalBuyingWithTax", 8, true, true),
                        new ReportDataNode(8,"Selling Total", "SellingTotal", 8, true, true),
                        new ReportDataNode(9, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                        new ReportDataNode(10, "Profit", "Profit", 8, true, true),
                        new ReportDataNode(11, "Net Profit %", "NetProfit", 8, true, true),
                        new ReportDataNode(12, "Gross Profit %", "GrossProfit", 8, true, true),
                    };
            }
        }
        /// <summary>
        /// Builds the set of column keys (ReportDataNode.Value) allowed for the view model's
        /// current grouping mode; the visibility passes test each settings column against this set.
        /// </summary>
        internal static HashSet<string> GetSalesProfitVisibleColumnValues(VM.Sales.SalesProfitReportVM vm)
        {
            List<ReportDataNode> visible = GetSalesProfitColumnsForGroup(vm.ProfitgpCombo);

            // A null return means "no restriction", and the caller then leaves the settings
            // untouched.
            if(visible.Count == 0)
            {
                return null;
            }

            // The comparer is case-insensitive, so a stored key "netprofit" still matches
            // "NetProfit" from the group definition.
            return new HashSet<string>(
                visible.Select(c => c.Value),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Brings settings.Columns into line with the current grouping mode: it seeds columns if
        /// there are none, adds or re-enables every group column, and hides all others. settings
        /// must be non-null, because its Columns property is read without a check.
        /// </summary>
        internal static void ApplySalesProfitRuntimeColumnVisibility(
            VM.Sales.SalesProfitReportVM vm,
            ReportExportSettings settings,
            PelbeVanReports reportType = PelbeVanReports.SalesProfitReport)
        {
            // Both calls build fresh lists, so the nodes created below never alias the group
            // definitions.
            HashSet<string> visibleColumns = GetSalesProfitVisibleColumnValues(vm);
            if(visibleColumns == null)
            {
                return;
            }

            // This list drives the add/re-enable loop; visibleColumns holds the same keys for the
            // fast hide test at the end.
            List<ReportDataNode> groupColumns = GetSalesProfitColumnsForGroup(vm.ProfitgpCombo);

            // With no saved columns, the list is seeded from the report's default columns. Each
            // node is copied into a new one, so edits made here never reach the default
            // definitions.
            if(settings.Columns == null || !settings.Columns.Any())
            {
                List<ReportDataNode> defaultColumns = GetDefaultColumns(reportType);
                if(defaultColumns != null)
                {
                    // IsVisible starts from DefaultVisibility. For example, a default column
                    // flagged DefaultVisibility false starts unchecked, while ShowInReport and
                    // Note carry over.
                    settings.Columns = defaultColumns
                        .Select(c => new ReportDataNode(c.OrderNo, c.Title, c.Value, c.Width, c.IsNumeric, true)
                        {
                            IsVisible = c.DefaultVisibility,
                            ShowInReport = c.ShowInReport,
                            Note = c.Note,
                        })
                        .ToList();
                }
            }

            // Covers the case where GetDefaultColumns returned null, so the loop below can still
            // add the group columns.
            settings.Columns ??= new List<ReportDataNode>();

            // Every column of the current group must end up in settings with ShowInReport true,
            // whatever earlier mode last touched the list.
            foreach(ReportDataNode groupCol in groupColumns)
            {
                // The match is by key, case-insensitive, so at most the first settings column with
                // that key is updated.
                ReportDataNode existing = settings.Columns.FirstOrDefault(c =>
                    string.Equals(c.Value, groupCol.Value, StringComparison.OrdinalIgnoreCase));

                // A group column missing from saved settings (for example "Customer" when the
                // settings were saved in Item Group mode) is appended with its default visibility.
                if(existing == null)
                {
                    settings.Columns.Add(new ReportDataNode(
                        groupCol.OrderNo,
                        groupCol.Title,
                        groupCol.Value,
                        groupCol.Width,
                        groupCol.IsNumeric,
                        true)
                    {
                        IsVisible = groupCol.DefaultVisibility,
                        ShowInReport = true,
                    });
                }
                else
                {
                    // A column with ShowInReport false was hidden by an earlier mode switch, so
                    // its IsVisible is reset to the group default instead of staying false. A
                    // column already shown keeps the user's own visibility choice.
                    if(!existing.ShowInReport)
                    {
                        existing.IsVisible = groupCol.DefaultVisibility;
                    }

                    existing.ShowInReport = true;
                    // A blank saved title falls back to the group title, so the header never
                    // renders empty.
                    if(string.IsNullOrWhiteSpace(existing.Title))
                    {
                        existing.Title = groupCol.Title;
                    }
                }
            }

            // Final pass: any column whose key is not in the current group is both unchecked and
            // removed from the report. For example, in Customer Group mode "ItemName" and
            // "Quantity" end up with IsVisible and ShowInReport both false.
            foreach(ReportDataNode col in settings.Columns)
            {
                if(!visibleColumns.Contains(col.Value))
                {
                    col.IsVisible = false;
                    col.ShowInReport = false;
                }
            }
        }
        /// <summary>
        /// The sales-by-item version of the visibility pass. Unlike the profit version, it adds no
        /// missing columns and changes only IsVisible, so ShowInReport and user choices on allowed
        /// columns are kept.
        /// </summary>
        internal static void ApplySalesByItemRuntimeColumnVisibility(
            VM.Sales.SalesByItemVM vm,
            ReportExportSettings settings,
            PelbeVanReports reportType = PelbeVanReports.SalesByItemReport)
        {
            // A null set means no restriction applies, and the settings are left exactly as given.
            HashSet<string> visibleColumns = GetSalesByItemVisibleColumnValues(vm);
            if(visibleColumns == null)
            {
                return;
            }

            // Seeding matches the profit version: defaults are copied into new nodes, with
            // IsVisible taken from DefaultVisibility.
            if(settings.Columns == null || !settings.Columns.Any())
            {
                List<ReportDataNode> defaultColumns = GetDefaultColumns(reportType);
                if(defaultColumns != null)
                {
                    settings.Columns = defaultColumns
                        .Select(c => new ReportDataNode(c.OrderNo, c.Title, c.Value, c.Width, c.IsNumeric, true)
                        {
                            IsVisible = c.DefaultVisibility,
                            ShowInReport = c.ShowInReport,
                            Note = c.Note,
                        })
                        .ToList();
                }
            }

            // Columns can still be null here if GetDefaultColumns returned null, and then there is
            // nothing to hide.
            if(settings.Columns == null)
            {
                return;
            }

            // Columns outside the allowed set are only unchecked; a column already unchecked stays
            // that way.
            foreach(ReportDataNode col in settings.Columns)
            {
                if(!visibleColumns.Contains(col.Value))
                {
                    col.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// Builds the sales-by-item export. Rows are mapped from SalesByItemMainList using the
        /// report's default columns. The footer totals are rounded to the currency decimals, with
        /// only the grand selling amount in bold.
        /// </summary>
        private static void SalesByItemReport(VM.Sales.SalesByItemVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string headerText = "Sales By Item Report";
            // The subtitle is the date range in day/month/year form. For example, March 1 to March
            // 31 of a year gives "01/03/yyyy to 31/03/yyyy" with that year filled in.
            string header = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // Default columns.
            List<ReportDataNode> defaultColumns = GetDefaultColumns(selectedReportType);

            // Complete column list for the model (from lookup table).
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.SalesByItemMainList, defaultColumns);

            // Optional dynamic footer.
            List<ReportFooterNode> footer = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Qty", VM.TotalQty.ToString(), isBold: false),
                new ReportFooterNode("Total MRP", Math.Round(VM.TotalMrp, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isBold: false),
                new ReportFooterNode("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isBold: false),
                new ReportFooterNode("Total Selling Price", Math.Round(VM.TotalSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isBold: false),
                new ReportFooterNode("Grand Selling Amount", Math.Round(VM.Grandtotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isBold: true),
            };

            // Settings are chosen in order: _currentSettings if it is set, otherwise a JSON
            // round-trip copy of the current settings for this report, otherwise a new default
            // object. The copy path means the visibility changes below don't reach the object
            // GetCurrentSettings returned, while a non-null _currentSettings is passed on without
            // that copy.
            ReportExportSettings newSet = _currentSettings
                ?? JsonConvert.DeserializeObject<ReportExportSettings>(JsonConvert.SerializeObject(GetCurrentSettings(selectedReportType)))
                ?? new ReportExportSettings();
            // The visibility pass must run before export, so that columns not allowed for the view
            // model are already unchecked when the export reads them.
            ApplySalesByItemRuntimeColumnVisibility(VM, newSet, selectedReportType);
            RunReportExportSingle(extension, selectedReportType, headerText, header, rows, footer, newSet);
        }
        /// <summary>
        /// The sales-order-item export has no footer and no runtime column override. Rows are
        /// mapped from OrderItemList with the default columns, and null settings are passed on.
        /// </summary>
        private static void SalesOrderItemsReport(VM.Sales.SalesOrderItemReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string headerText = "Sales Order Item Report";
            string header = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // Default columns.
            List<ReportDataNode> defaultColumns = GetDefaultColumns(selectedReportType);

            // Complete column list for the model (from lookup table).
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.OrderItemList, defaultColumns);

            // Passing null footer and null settings leaves both to whatever defaults
            // RunReportExportSingle applies.
            RunReportExportSingle(extension, selectedReportType, headerText, header, rows, null, null);
        }
        /// <summary>
        /// Builds the sales profit export. The grouping mode picks which columns the rows are
        /// mapped with; the rows are rounded, get percent suffixes, a three-block nested footer is
        /// built, and a cloned settings object is adjusted before export.
        /// </summary>
        private static void SalesProfitReport(VM.Sales.SalesProfitReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string headerText = "Sales Profit Report";
            // This subtitle uses FromDate and ToDate, while the other reports in this file use
            // DateFrom and DateTo; the date format is the same.
            string header = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            // Rows mapped with the column set of the selected group mode.
            List<ReportDataNode> rows = new List<ReportDataNode>();
            // The currency decimal count is read once here and used to round every monetary field
            // of the profit rows.
            int roundDec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            // Modes are matched with case-sensitive string equality. If no branch matches,
            // including a null mode, rows stays an empty list and only the footer has data,
            // whereas GetSalesProfitColumnsForGroup would fall back to the invoice set.
            if(VM.ProfitgpCombo == "Invoice Group")
            {
                // These lists only decide which fields are mapped into cells and in what order.
                // Which columns appear is decided later by ApplySalesProfitRuntimeColumnVisibility
                // from the group definitions, which is why Buying Price is listed here without its
                // hidden default.
                List<ReportDataNode> cols_day = new()
                {
                    new ReportDataNode(1, "Sales Date", "SalesDate", 5, false,true),
                    new ReportDataNode(2, "Invoice No", "InvoiceNo", 5,  false,true),
                    new ReportDataNode(3, "Agent", "AgentName", 5,  false,true),
                    new ReportDataNode(4, "Quantity", "Quantity", 5, true, true),
                    new ReportDataNode(5, "Buying Price", "BuyingPrice", 5, true, true),
                    new ReportDataNode(5 , "Buying Cost", "BuyingCost", 5,  true, true),
                    new ReportDataNode(6,"Measurement", "Measurement", 5,  false,true),
                    new ReportDataNode(7 , "Total Buying Cost With Tax", "TotalBuyingWithTax", 5, true, true),
                    new ReportDataNode(8, "Selling Total", "SellingTotal", 5, true, true),
                    new ReportDataNode(9, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new ReportDataNode(10,"Profit", "Profit", 5, true, true),
                    new ReportDataNode(11 , "Net Profit %", "NetProfit", 5, true, true),
                    new ReportDataNode(12 , "Gross Profit %", "GrossProfit", 5, true, true),

                };
                // Each branch maps the rounded projection, not the raw list, so the cells already
                // carry values at currency precision.
                rows = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, roundDec), cols_day);
            }
            else if(VM.ProfitgpCombo == "Item Group")
            {
                List<ReportDataNode> cols = new List<ReportDataNode>
                {
                    new ReportDataNode(1, "Item ID", "ItemId", 5, false,true),
                    new ReportDataNode(2, "Item Name", "ItemName", 10, false,true),
                    new ReportDataNode(3, "Measurement", "Measurement",5,  false,true),
                    new ReportDataNode(4, "Quantity", "Quantity", 5,  true,true),
                    new ReportDataNode(5, "Buying Price", "BuyingPrice", 5, true, true),
                    new ReportDataNode(5 , "Buying Cost", "BuyingCost", 5, true,  true),
                    new ReportDataNode(6 , "Total Buying Cost With Tax", "TotalBuyingWithTax", 5, true,  true),
                    new ReportDataNode(7, "Selling Total", "SellingTotal", 5,  true, true),
                    new ReportDataNode(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new ReportDataNode(9, "Profit", "Profit", 5, true, true),
                    new ReportDataNode(10 , "Net Profit %", "NetProfit", 5, true, true),
                    new ReportDataNode(11 , "Gross Profit %", "GrossProfit", 5, true, true),
                };
                rows = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, roundDec), cols);
            }
            else if(VM.ProfitgpCombo == "Day Group")
            {
                // The Day, Customer and Department lists map no Quantity or Buying Price cells,
                // which matches those columns being absent from these modes in
                // GetSalesProfitColumnsForGroup.
                List<ReportDataNode> cols_day = new List<ReportDataNode>
                {
                    new ReportDataNode(1, "Sales Date", "SalesDate", 5, false,true),
                    new ReportDataNode(4 , "Buying Cost", "BuyingCost", 5, true, true),
                    new ReportDataNode(5, "Measurement", "Measurement",5,  false,true),
                    new ReportDataNode(6 , "Total Buying Cost With Tax", "TotalBuyingWithTax", 5, true, true),
                    new ReportDataNode(7, "Selling Total", "SellingTotal", 5, true, true),
                    new ReportDataNode(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new ReportDataNode(9, "Profit", "Profit", 5, true,  true),
                    new ReportDataNode(10 , "Net Profit %", "NetProfit", 5, true, true),
                    new ReportDataNode(11 , "Gross Profit %", "GrossProfit", 5, true, true),
            };
                rows = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, roundDec), cols_day);
            }
            else if(VM.ProfitgpCombo == "Customer Group")
            {
                // Customer mode maps the Customer field as its leading cell, with a wider width
                // than the measure columns.
                List<ReportDataNode> cols_cust = new List<ReportDataNode>
                {
                        new ReportDataNode(1, "Customer", "Customer", 10, false, true),
                        new ReportDataNode(4 , "Buying Cost", "BuyingCost", 5, true, true),
                        new ReportDataNode(5, "Measurement", "Measurement", 5,  false, true),
                        new ReportDataNode(6 , "Total Buying Cost With Tax", "TotalBuyingWithTax", 5, true, true),
                        new ReportDataNode(7, "Selling Total", "SellingTotal", 5, true, true),
                        new ReportDataNode(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                        new ReportDataNode(9, "Profit", "Profit", 5, true,  true),
                        new ReportDataNode(10 , "Net Profit %", "NetProfit", 5, true, true),
                        new ReportDataNode(11 , "Gross Profit %", "GrossProfit", 5, true, true),

                };
                rows = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, roundDec), cols_cust);
            }
            else if(VM.ProfitgpCombo == "Department Group")
            {
                // Department mode shows the title "Department" but maps the Category field.
                List<ReportDataNode> cols_dep = new List<ReportDataNode>
                {
                    new ReportDataNode(1, "Department" , "Category", 10, false, true),
                    new ReportDataNode(4 , "Buying Cost", "BuyingCost", 5, true, true),
                    new ReportDataNode(5, "Measurement", "Measurement", 5,  false, true),
                    new ReportDataNode(6 , "Total Buying Cost With Tax", "TotalBuyingWithTax", 5, true, true),
                    new ReportDataNode(7, "Selling Total", "SellingTotal", 5,  true, true),
                    new ReportDataNode(8, "Total Selling With Tax", "TotalSellingWithTax", 5,  true, true),
                    new ReportDataNode(9, "Profit", "Profit", 5,  true, true),
                    new ReportDataNode(10 , "Net Profit %", "NetProfit", 5,  true, true),
                    new ReportDataNode(11 , "Gross Profit %", "GrossProfit", 5,  true, true),
                };
                // Department mode feeds the same rounded list; only the column set differs from
                // the other branches.
                rows = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, roundDec), cols_dep);
            }

            // Append percentage symbol to Net Profit % and Gross Profit % so
            // every export format (Print/Excel/PDF) shows the value with "%".
            AppendPercentSuffixToColumn(rows, "NetProfit");
            // Both percent columns are suffixed after mapping, because the suffix turns the value
            // into text and rounding must already be done.
            AppendPercentSuffixToColumn(rows, "GrossProfit");

            // Dynamic footer.
            List<ReportFooterNode> footer = new List<ReportFooterNode>
            {
                new ReportFooterNode {
                    // Each footer block is a parent title with child label/value pairs. The values
                    // are rounded with Math.Round's default mode (ties to even), and the two
                    // percentages get "%" appended, so a totProfit of 12.3456 with 2 decimals
                    // shows as "12.35%".
                    Title = "Total Buying Price",
                    Children = new List<ReportFooterNode> {
                        new ReportFooterNode("Cost",Math.Round(VM.SumBuyingCost,  PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),false),
                        new ReportFooterNode("Incl. Tax",Math.Round(VM.totalBuyWithTax,  PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),false)
                    }
                },
                new ReportFooterNode {
                    Title = "Total Selling Price",
                    Children = new List<ReportFooterNode> {
                        new ReportFooterNode("Excl. Tax",Math.Round(VM.SumSellingTotal,  PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),false),
                        new ReportFooterNode("Incl. Tax",Math.Round(VM.Tselprice,  PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),false)
                    }
                },
                new ReportFooterNode
                {
                    Title = "Profit",
                    Children = new List<ReportFooterNode>
                    {
                        new ReportFooterNode("Total Profit Amount", Math.Round(VM.SumProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), isBold: true),
                        new ReportFooterNode("Net Profit %", Math.Round(VM.totProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()+"%", isBold: true),
                        new ReportFooterNode("Gross Profit %", Math.Round(VM.totGrossProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()+"%", isBold: true)
                    }
                }
            };

            // Clone the active user settings so we can override column visibility at runtime
            // without touching the persisted settings file
            ReportExportSettings newSet = JsonConvert.DeserializeObject<ReportExportSettings>(JsonConvert.SerializeObject(GetCurrentSettings(selectedReportType)))
                ?? new ReportExportSettings();
            // Always render the report footer block.
            newSet.PrintIncludeReportFooter = true;
            // Repeat the column headers on every page.
            newSet.IncludeTableHeaderOnAllPages = true;
            // The visibility pass runs on the clone after the footer flags are forced, so the
            // export gets one complete settings object.
            ApplySalesProfitRuntimeColumnVisibility(VM, newSet, selectedReportType);
            // Rows, footer and adjusted settings go to the single-report exporter together; the
            // footer is shown because PrintIncludeReportFooter was forced on.
            RunReportExportSingle(extension, selectedReportType, headerText, header, rows, footer, newSet);
        }

        /// <summary>
        /// Appends a literal percentage symbol to any cell whose bound field key
        /// matches <paramref name="columnKey"/>. Used so values like 42.18 are
        /// rendered as "42.18%" consistently across Print, Excel, and PDF.
        /// The suffix is appended once per cell (guarded against double adding).
        /// </summary>
        private static void AppendPercentSuffixToColumn(List<ReportDataNode> rows, string columnKey)
        {
            // A null row list or an empty key is a no-op rather than an error.
            if(rows == null || string.IsNullOrEmpty(columnKey))
            {
                return;
            }

            // Rows are two levels deep: each top-level node is a row, and its Children are the
            // cells.
            foreach(ReportDataNode rowGroup in rows)
            {
                // A row without cells, such as a group or spacer node, is skipped.
                if(rowGroup.Children == null)
                {
                    continue;
                }

                foreach(ReportDataNode cell in rowGroup.Children)
                {
                    // The key is matched case-insensitively. Empty values stay empty instead of
                    // becoming a lone "%", and a value that already ends in "%" is left as is, so
                    // a second call changes nothing.
                    if(string.Equals(cell.Key, columnKey, StringComparison.OrdinalIgnoreCase)
                       && !string.IsNullOrEmpty(cell.Value)
                       && !cell.Value.EndsWith("%", StringComparison.Ordinal))
                    {
                        // For example, a NetProfit cell holding "18.5" becomes "18.5%".
                        cell.Value = cell.Value + "%";
                    }
                }
            }
        }

        /// <summary>
        /// Projects a sequence of <see cref="SalesProfitSingle"/> rows so that
        /// every monetary measure is rounded to the currency decimal precision
        /// (quantity to three decimals) before row mapping / export, instead
        /// of leaking long tail decimals (e.g. 58616.66799999998) into the output.
        /// </summary>
        private static IEnumerable<SalesProfitSingle> RoundSalesProfitForExport(
            IEnumerable<SalesProfitSingle> rows, int decimals)
        {
            // The method is a lazy iterator: nothing is rounded until the mapper enumerates the
            // result, so an error from a null input only appears at that point.
            foreach(SalesProfitSingle r in rows)
            {
                // Each row is copied into a new object, so the view model's FilterSalesProfitList
                // keeps its unrounded values for on-screen totals. Text and identifier fields are
                // copied unchanged. Quantity is rounded to three places (1.23456 becomes 1.235),
                // and money fields and both percentages to the given decimals (1234.5678 at 2
                // becomes 1234.57). Fields not listed keep their defaults in the copy.
                yield return new SalesProfitSingle
                {
                    SalesDate = r.SalesDate,
                    InvoiceNo = r.InvoiceNo,
                    InvoiceType = r.InvoiceType,
                    ItemId = r.ItemId,
                    ItemName = r.ItemName,
                    Category = r.Category,
                    MainCategory = r.MainCategory,
                    SubCategory = r.SubCategory,
                    Customer = r.Customer,
                    CustomerId = r.CustomerId,
                    AgentId = r.AgentId,
                    AgentName = r.AgentName,
                    Measurement = r.Measurement,
                    Quantity = Math.Round(r.Quantity, 3),
                    BuyingCost = Math.Round(r.BuyingCost, decimals),
                    TotalBuyingWithTax = Math.Round(r.TotalBuyingWithTax, decimals),
                    SellingTotal = Math.Round(r.SellingTotal, decimals),
                    TotalSellingWithTax = Math.Round(r.TotalSellingWithTax, decimals),
                    Profit = Math.Round(r.Profit, decimals),
                    NetProfit = Math.Round(r.NetProfit, decimals),
                    GrossProfit = Math.Round(r.GrossProfit, decimals)
                };
            }
        }

    }
}
