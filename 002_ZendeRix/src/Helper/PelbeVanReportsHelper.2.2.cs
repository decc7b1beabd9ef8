using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Returns null when the group defines no columns. Callers then leave the settings
        /// untouched. Matching ignores case, as the lookups elsewhere in this class do.
        /// </summary>
        internal static HashSet<string>? GetSalesProfitVisibleColumnValues(SalesProfitReportVM vm)
        {
            var visibleColumns = GetSalesProfitColumnsForGroup(vm.ProfitgpCombo);
            return visibleColumns.Count == 0
                ? null
                : new HashSet<string>(visibleColumns.Select(c => c.Value), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Forces the selected profit group's columns to show, with the group's titles, and hides
        /// every other column. It edits settings in place.
        /// </summary>
        internal static void ApplySalesProfitRuntimeColumnVisibility(
            SalesProfitReportVM vm,
            ReportExportSettings settings,
            PelbeVanReports reportType = PelbeVanReports.SalesProfitReport)
        {
            var visibleSet = GetSalesProfitVisibleColumnValues(vm);
            if (visibleSet == null)
                return;

            var groupColumns = GetSalesProfitColumnsForGroup(vm.ProfitgpCombo);
            // This throws if the group defines two columns whose Values differ only by case.
            var groupColumnByValue = groupColumns.ToDictionary(
                c => c.Value,
                c => c,
                StringComparer.OrdinalIgnoreCase);

            // With no saved column settings, start from the report's default columns.
            bool savedLabelDefaultsEmpty = settings.Columns == null || !settings.Columns.Any();
            // Defaults are loaded only when nothing is saved. A saved list, even a partial one, is
            // kept and then patched by the loops below.
            if (savedLabelDefaultsEmpty)
            {
                var defaultCols = GetDefaultColumns(reportType);
                if (defaultCols != null)
                {
                    settings.Columns = defaultCols
                        .Select(c => new ReportDataNode(
                            c.OrderNo,
                            c.Title,
                            c.Value,
                            c.Width,
                            c.IsNumeric,
                            true)
                        {
                            IsVisible = c.DefaultVisibility,
                            ShowInReport = c.ShowInReport,
                            Note = c.Note
                        })
                        .ToList();
                }
            }

            // GetDefaultColumns may return null, so this guarantees a list for the group loop to
            // add to.
            settings.Columns ??= new List<ReportDataNode>();

            // Every column of the selected group must exist, be shown and carry the group's title.
            foreach (var groupCol in groupColumns)
            {
                var existing = settings.Columns.FirstOrDefault(c =>
                    string.Equals(c.Value, groupCol.Value, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    settings.Columns.Add(new ReportDataNode(
                        groupCol.OrderNo,
                        groupCol.Title,
                        groupCol.Value,
                        groupCol.Width,
                        groupCol.IsNumeric,
                        true));
                    // [^1] is the node just added.
                    settings.Columns[^1].IsVisible = true;
                    settings.Columns[^1].ShowInReport = true;
                }
                else
                {
                    existing.IsVisible = true;
                    existing.ShowInReport = true;
                    // The group title replaces any title held in the saved settings.
                    existing.Title = groupCol.Title;
                }
            }

            // Any column not in the group set must not show (saved JSON may mark it visible).
            foreach (var col in settings.Columns)
            {
                // The group loop above has already ensured every group column exists. This pass
                // hides everything else and also fixes later columns whose Value duplicates a
                // group column, since that loop updated only the first match.
                if (!visibleSet.Contains(col.Value))
                {
                    col.IsVisible = false;
                    col.ShowInReport = false;
                    continue;
                }

                if (groupColumnByValue.TryGetValue(col.Value, out var groupDef))
                {
                    col.ShowInReport = true;
                    col.Title = groupDef.Title;
                    // Such a duplicate is re-shown only when its group definition is visible by
                    // default. The first match was already forced visible above.
                    if (!col.IsVisible && groupDef.DefaultVisibility)
                        col.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Hides every export column that is not among the columns visible in the Sales By Item view.
        /// </summary>
        internal static void ApplySalesByItemRuntimeColumnVisibility(
            SalesByItemVM vm,
            ReportExportSettings settings,
            PelbeVanReports reportType = PelbeVanReports.SalesByItemReport)
        {
            var visibleSet = GetSalesByItemVisibleColumnValues(vm);
            if (visibleSet == null)
                return;

            // With no saved column settings, start from the report defaults so the filter has columns to act on.
            if (settings.Columns == null || !settings.Columns.Any())
            {
                var defaultCols = GetDefaultColumns(reportType);
                if (defaultCols != null)
                {
                    settings.Columns = defaultCols
                        .Select(c => new ReportDataNode(
                            c.OrderNo,
                            c.Title,
                            c.Value,
                            c.Width,
                            c.IsNumeric,
                            true)
                        {
                            IsVisible = c.DefaultVisibility,
                            ShowInReport = c.ShowInReport,
                            Note = c.Note
                        })
                        .ToList();
                }
            }

            // Still null when nothing is saved and the report has no default columns, so there is
            // nothing to filter.
            if (settings.Columns == null)
                return;

            foreach (var col in settings.Columns)
            {
                // Only IsVisible is cleared here. ShowInReport is left as saved and no column is
                // forced visible, unlike the profit report.
                if (!visibleSet.Contains(col.Value))
                    col.IsVisible = false;
            }
        }

        private static void SalesByItemReport(SalesByItemVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales By Item Report";
            // In a custom format, "/" is the current culture's date separator, so the range text
            // depends on culture.
            string ReportTimestamp = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var reportColumns = GetDefaultColumns(selectedReportType);
            // Rows are mapped with the default columns. Which of them show is decided later
            // through the settings.
            var rowList = ReportRowMapper.MapModelsToRows(VM.SalesByItemMainList, reportColumns!);

            // Amounts are rounded to the currency's decimals. TotalQty is printed as it stands.
            var footerNode = new List<ReportFooterNode>()
            {
                new("Total Qty", VM.TotalQty.ToString(), false),
                new("Total MRP", Math.Round(VM.TotalMrp, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new("Total Selling Price", Math.Round(VM.TotalSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new("Grand Selling Amount", Math.Round(VM.Grandtotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
            };

            // Use the settings set for this export, else the saved settings of this report type.
            var settings = _currentSettings ?? GetCurrentSettings(selectedReportType);

            // Hide the columns that are not visible in the view.
            ApplySalesByItemRuntimeColumnVisibility(VM, settings, selectedReportType);

            // Sales By Item report uses a single overall total, not nested by-group footers.
            RunReportExportSingle(extension, selectedReportType, ReportName, ReportTimestamp, rowList, footerNode, settings);
        }

        private static void SalesOrderItemsReport(SalesOrderItemReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales Order Item Report";
            string ReportTimestamp = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var reportColumns = GetDefaultColumns(selectedReportType);
            var rowList = ReportRowMapper.MapModelsToRows(VM.OrderItemList!, reportColumns!);

            // No footer and no settings are passed for this report.
            RunReportExportSingle(extension, selectedReportType, ReportName, ReportTimestamp, rowList, null, null);
        }

        /// <summary>
        /// Builds the profit export for the chosen group. The rows are rounded to the currency's
        /// decimals, with Net Profit shown as a percentage and a footer nested by price, tax and
        /// profit.
        /// </summary>
        private static void SalesProfitReport(SalesProfitReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string ReportName = "Sales Profit Report";
            string ReportTimestamp = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            List<ReportDataNode> rowList = new List<ReportDataNode>();
            // The row rounding uses this value. The footer reads the same preference directly.
            int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            List<ReportFooterNode> footerNode;
            ReportExportSettings settings;
            // The group name must match exactly, including case. With no match, rowList stays
            // empty and the export still runs with the footer.
            if (VM.ProfitgpCombo == "Invoice Group")
            {
                // These lists decide which fields are mapped into rows. Visibility and titles come
                // from GetSalesProfitColumnsForGroup in the visibility pass.
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Sales Date", "SalesDate", 5, false, true),
                    new(2, "Invoice No", "InvoiceNo", 5, false, true),
                    new(3, "Quantity", "Quantity", 5, true, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Item Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Item ID", "ItemId", 5, false, true),
                    new(2, "Item Name", "ItemName", 10, false, true),
                    new(3, "Measurement", "Measurement", 5, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Day Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Sales Date", "SalesDate", 5, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Customer Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Customer", "Customer", 10, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }
            else if (VM.ProfitgpCombo == "Department Group")
            {
                var reportColumns = new List<ReportDataNode>()
                {
                    new(1, "Department", "Category", 10, false, true),
                    new(4, "Buying Cost", "BuyingCost", 5, true, true),
                    new(5, "Measurement", "Measurement", 5, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 5, true, true),
                    new(7, "Selling Total", "SellingTotal", 5, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 5, true, true),
                    new(9, "Profit", "Profit", 5, true, true),
                    new(10, "Net Profit %", "NetProfit", 5, true, true),
                };
                rowList = ReportRowMapper.MapModelsToRows(RoundSalesProfitForExport(VM.FilterSalesProfitList, decimals), reportColumns);
            }

            // The suffix is added after mapping because it works on the mapped string values. The
            // footer adds its own "%" separately.
            AppendPercentSuffixToColumn(rowList, "NetProfit");

            footerNode = new List<ReportFooterNode>()
            {
                new ReportFooterNode
                {
                    Title = "Total Buying Price",
                    Children = new List<ReportFooterNode>
                    {
                        new("Cost", Math.Round(VM.SumBuyingCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                        new("Incl. Tax", Math.Round(VM.totalBuyWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                    }
                },
                new ReportFooterNode
                {
                    Title = "Total Selling Price",
                    Children = new List<ReportFooterNode>
                    {
                        new("Excl. Tax", Math.Round(VM.SumSellingTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                        new("Incl. Tax", Math.Round(VM.Tselprice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                    }
                },
                new ReportFooterNode
                {
                    Title = "Profit",
                    Children = new List<ReportFooterNode>
                    {
                        new("Total Profit Amount", Math.Round(VM.SumProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                        new("Net Profit %", Math.Round(VM.totProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString() + "%", true),
                        new("Gross Profit %", Math.Round(VM.totGrossProfit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString() + "%", true),
                    }
                },
            };

            // Serializing and deserializing gives an independent copy, so the footer flags and the
            // column visibility pass below change only this export's settings, not the object
            // GetCurrentSettings returned. The fallback covers a null result, which the
            // deserializer returns for the JSON "null".
            settings = JsonConvert.DeserializeObject<ReportExportSettings>(
                JsonConvert.SerializeObject(GetCurrentSettings(selectedReportType))) ?? new ReportExportSettings();

            // These flags apply to this export only, because settings is the copy made above.
            settings.PrintIncludeReportFooter = true;
            settings.IncludeTableHeaderOnAllPages = true;

            ApplySalesProfitRuntimeColumnVisibility(VM, settings, selectedReportType);

            RunReportExportSingle(extension, selectedReportType, ReportName, ReportTimestamp, rowList, footerNode, settings);
        }

        private static void AppendPercentSuffixToColumn(List<ReportDataNode> rows, string columnKey)
        {
            // Null rows or an empty key make this a no-op. Rows without children are skipped.
            if (rows == null || string.IsNullOrEmpty(columnKey))
                return;

            foreach (var r in rows)
            {
                if (r.Children == null)
                    continue;
                foreach (var c in r.Children)
                {
                    if (!string.Equals(c.Key, columnKey, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Empty cells get no "%". Values already ending in "%" are skipped, so calling
                    // this twice does not give "%%".
                    if (string.IsNullOrEmpty(c.Value) || c.Value.EndsWith("%", StringComparison.Ordinal))
                        continue;
                    c.Value = c.Value + "%";
                }
            }
        }

        /// <summary>
        /// This is lazy: rounding happens while the row mapper enumerates. It builds new objects
        /// and leaves the source rows unchanged. Math.Round rounds midpoints to even by default, so
        /// 2.125 at 2 decimals gives 2.12, not 2.13. Quantity always keeps 3 decimals, whatever the
        /// currency.
        /// </summary>
        private static IEnumerable<SalesProfitSingle> RoundSalesProfitForExport(IEnumerable<SalesProfitSingle> rows, int decimals)
        {
            foreach (var x in rows)
            {
                yield return new SalesProfitSingle
                {
                    SalesDate = x.SalesDate,
                    InvoiceNo = x.InvoiceNo,
                    InvoiceType = x.InvoiceType,
                    ItemId = x.ItemId,
                    ItemName = x.ItemName,
                    Category = x.Category,
                    MainCategory = x.MainCategory,
                    SubCategory = x.SubCategory,
                    Customer = x.Customer,
                    CustomerId = x.CustomerId,
                    AgentId = x.AgentId,
                    Measurement = x.Measurement,
                    Quantity = Math.Round(x.Quantity, 3),
                    BuyingCost = Math.Round(x.BuyingCost, decimals),
                    TotalBuyingWithTax = Math.Round(x.TotalBuyingWithTax, decimals),
                    SellingTotal = Math.Round(x.SellingTotal, decimals),
                    TotalSellingWithTax = Math.Round(x.TotalSellingWithTax, decimals),
                    Profit = Math.Round(x.Profit, decimals),
                    NetProfit = Math.Round(x.NetProfit, decimals),
                    GrossProfit = Math.Round(x.GrossProfit, decimals),
                };
            }
        }
    }
}
