/*
 * Builds one report export for each kind of view model, from dead stock and stock audits through
 * production, purchases, stock transfers, purchase returns and goods receipt notes. Every builder
 * follows the same path: it sets a display name and a header info line, takes the column list from
 * GetDefaultColumns for the report type, and turns the model rows into report rows with
 * ReportRowMapper.MapModelsToRows. It then builds footer totals, mostly rounded to the runtime
 * currency's decimal places, and hands everything to RunReportExportSingle. ProductionReport
 * differs: it maps each production item on its own, can add indented ingredient rows through
 * BuildIndentedDetailRow, and ends each group with a summary row.
 */
using ClosedXML.Excel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Exports idle stock rows with the active filters in the header. VM.Rows is copied to a
        /// list before mapping, and the footer shows the item count, the idle quantity rounded to
        /// two places and the tied-up value rounded to currency decimals.
        /// </summary>
        private static void DeadStockReport(ZendeRix.VM.Stock.DeadStockVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
            {
            string displayName = "Dead Stock Report";
            // A null filter value interpolates as an empty string, so the header still shows its
            // label with nothing after it.
            string additionalInfo = $"Threshold: {VM.DaysThreshold} days | Status: {VM.SelectedIdleStatus} | Category: {VM.SelectedCategory}";
            // The same default column list drives which values the mapper turns into cells, so a
            // column missing here is missing from every exported row.
            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.Rows.ToList(), columns);

            // Read once and reused for the money totals. Math.Round sends midpoints to the even
            // digit by default, so with 2 decimals 0.125 becomes 0.12. ToString without a format
            // uses the current culture's decimal separator.
            int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Dead SKUs", VM.DeadItemCount.ToString(), false),
                new ReportFooterNode("Total Idle Stock", Math.Round(VM.TotalStockQty, 2).ToString(), false),
                new ReportFooterNode("Tied-Up Capital", Math.Round(VM.TotalTiedUpValue, decimals).ToString(), false)
            };

            // Shared export step: the extension selects the output format and the report type is
            // passed along with the rows and footer.
            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
            }

        /// <summary>
        /// Exports stock audits with period, status and location in the header. The cost column and
        /// the net value footer both depend on VM.ShowCost, so hiding cost removes it from the rows
        /// and from the totals together.
        /// </summary>
        private static void StockAuditReport(ZendeRix.VM.Stock.StockAuditReportVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Stock Audit Report";
            // When no location is selected, LocationFilter is null and the header reads "All
            // locations".
            string additionalInfo = $"{VM.PeriodText} | Status: {VM.StatusFilter} | Location: {VM.LocationFilter?.name ?? "All locations"}";
            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            if (!VM.ShowCost)
            {
                // The netValue column is removed before mapping, so the rows never contain a cost
                // cell when cost is hidden.
                columns = columns.Where(c => c.Value != "netValue").ToList();
            }

            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.Rows.ToList(), columns);

            int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            // Gain and loss are quantities, so they are rounded to three places rather than to
            // currency decimals.
            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Audits", VM.TotalAudits.ToString(), false),
                new ReportFooterNode("Posted", VM.PostedAudits.ToString(), false),
                new ReportFooterNode("Qty gained (posted)", Math.Round(VM.TotalGain, 3).ToString(), false),
                new ReportFooterNode("Qty lost (posted)", Math.Round(VM.TotalLoss, 3).ToString(), false)
            };
            // Added last, so when present the net value is the final footer entry.
            if (VM.ShowCost)
                footerNodes.Add(new ReportFooterNode("Net value (posted)", Math.Round(VM.TotalNetValue, decimals).ToString(), false));

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Maps ProMainList as it is and leaves the header info empty; the only footer entry is the
        /// row count.
        /// </summary>
        private static void PreProductionReport(ZendeRix.Models.PProduction.ProductionVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Pre-Production Report";
            string additionalInfo = "";
            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.ProMainList, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
        {
            new ReportFooterNode("Count", VM.ProMainList.Count().ToString(), false),
        };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        private static void PreProductionDetails(ZendeRix.Models.PProduction.ProductionMain VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Pre-Production Details";
            // Header joins the production id and product name with separators.
            string additionalInfo = VM.PrdId + " | " + VM.prodname + " |";
            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            // Rows come from the nested prePrd collection, and the footer total comes from totalBp
            // on the same production object, rounded to currency decimals.
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.ProductMore.production.prePrd, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Cost", Math.Round(VM.ProductMore.production.totalBp, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
            };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Unlike the other builders, this one assembles rows item by item so that ingredient rows
        /// can sit under their production and a summary row can close each group.
        /// </summary>
        private static void ProductionReport(ZendeRix.VM.Stock.ProductionReportVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            // Any exception while building or exporting is caught and shown in an error box;
            // nothing is rethrown, so the caller sees a normal return.
            try
            {
                string displayName = "Production Report";
                // Dates are written as yyyy-MM-dd inside single quotes, for example '2024-01-31'
                // to '2024-02-29'.
                string additionalInfo = $"'{VM.DateFrom:yyyy-MM-dd}' to '{VM.DateTo:yyyy-MM-dd}'";

                int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                // Ingredient rows are shown when the "Ingredients" column is visible. Saved
                // settings from GetSettings are used first, else GetCurrentSettings for this
                // report type. If those settings have no Columns or no such column, the default
                // column's DefaultVisibility decides; if that is missing too, the result is false.
                // A saved IsVisible of false wins even when the default is visible.
                bool addIngredientRows =
            (GetSettings() ?? GetCurrentSettings(selectedReportType)).Columns?
                .FirstOrDefault(c => c.Value == "Ingredients")?.IsVisible
            ?? GetDefaultColumns(selectedReportType).FirstOrDefault(c => c.Value == "Ingredients")?.DefaultVisibility
            ?? false;

                // The Ingredients column is dropped from the cell columns because ingredients are
                // written as separate child rows, not as a cell.
                List<ReportDataNode> columns =
                    GetDefaultColumns(selectedReportType)
                        .Where(c => c.Value != "Ingredients")
                        .ToList();

                List<ReportDataNode> reportData = new();

                // A null group collection yields an empty loop and null groups are skipped, so
                // empty input still exports with only the footer.
                foreach (VM.Stock.ProductionGroupedMd group in VM.GroupByProductionList?
                             .Where(g => g != null) ?? new System.Collections.ObjectModel.ObservableCollection<VM.Stock.ProductionGroupedMd>())
                {
                    // A null GroupedProduction counts as empty; that group still gets its summary
                    // row below.
                    foreach (VM.Stock.ProductionSearchMain productionItem in group.GroupedProduction ?? new List<VM.Stock.ProductionSearchMain>())
                    {
                        if (productionItem == null) continue;

                        // Each item is mapped on its own so that its ingredient rows can follow it
                        // directly in reportData.
                        reportData.AddRange(
                            ReportRowMapper.MapModelsToRows(
                                new[] { productionItem },
                                columns));

                        // With the flag on, each ingredient becomes one indented row whose text
                        // sits under ProductionName, or under the fallback column chosen by
                        // BuildIndentedDetailRow.
                        if (addIngredientRows && productionItem.IngredientItems != null
                            && productionItem.IngredientItems.Any())
                        {
                            foreach (var ingredient in productionItem.IngredientItems)
                            {
                                reportData.Add(
                                    BuildIndentedDetailRow(
                                        columns,
                                        "ProductionName",
                                        ingredient.IngrediantSerialized));
                            }
                        }
                    }

                    // The summary row comes after the group's items, so it closes the group.
                    // Quantity uses "#,##0.##", so 1234.5 prints as "1,234.5" and 2 as "2".
                    // Expense and cost are rounded to currency decimals.
                    reportData.Add(new ReportDataNode
                    {
                        Title = $"{group.ProductionId} / {group.DateRange}   |   Count: {group.TotalCount}   |   Qty: {group.TotalQuantity.ToString("#,##0.##")}   |   Expense: {Math.Round(group.TotalExpense, decimals)}   |   Cost: {Math.Round(group.TotalCost, decimals)}",
                        IsGroup = true,
                        IsSummary = true,
                        IsChild = false
                    });
                }

                // Footer totals come from the report-level VM values, not from summing the rows
                // built above.
                List<ReportFooterNode> footerNodes = new()
                {
                    new ReportFooterNode("Total Qty", VM.ReportTotalQuantity.ToString("#,##0.##"), false),
                    new ReportFooterNode("Total Additional Cost", Math.Round(VM.ReportTotalExpense, decimals).ToString(), false),
                    new ReportFooterNode("Total Production Cost", Math.Round(VM.ReportTotalCost, decimals).ToString(), false)
                };

                RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, and the user confirms it with OK.
                MessageBox2.GetService().ShowE(ex.Message, "Error", MessageBox2.Key.OK);
            }
        }

        /// <summary>Build one indented child detail row aligned to the relevant column.</summary>
        private static ReportDataNode BuildIndentedDetailRow(
    List<ReportDataNode> columnPaths,
    string preferredTextKey,
    string text,
    bool repeatInAllColumns = false)
        {
            // Picks the column that receives the text: the preferred key if present, else
            // "AccountName", else the second column, else the first, else empty. With columns Date
            // and Qty and neither named key, "Qty" is chosen; with only Date, Skip(1) is empty and
            // "Date" is chosen; an empty list gives "", which matches no column.
            string textKey =
                columnPaths.Any(c => c.Value == preferredTextKey)
                    ? preferredTextKey
                    : columnPaths.Any(c => c.Value == "AccountName")
                        ? "AccountName"
                        : columnPaths.Skip(1).FirstOrDefault()?.Value
                          ?? columnPaths.FirstOrDefault()?.Value
                          ?? string.Empty;

            // Builds one cell per column in the same order, copying OrderNo, Title, Width and
            // IsNumeric, so the child row lines up with the main rows. Only the chosen column gets
            // the text unless repeatInAllColumns is true; the other cells get empty strings.
            List<ReportDataNode> childNodes = columnPaths.Select(col => new ReportDataNode(
            col.OrderNo,
            col.Title,
            repeatInAllColumns || col.Value == textKey ? text : "",
            col.Width,
            col.IsNumeric,
            true)
            {
                Key = col.Value
            }).ToList();

            // The wrapper carries no title of its own; its cells are in Children and IsChild marks
            // it as a child row.
            return new ReportDataNode
            {
                Children = childNodes,
                IsChild = true
            };
        }

        /// <summary>
        /// Header dates come from the search filter in dd/MM/yyyy form. The footer holds the row
        /// count and seven money totals, each rounded to currency decimals.
        /// </summary>
        private static void PurchaseReport(PurchaseReportVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Purchase Report";
            string additionalInfo =
                VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy")
                + " to "
                + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.InventoryReport, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
         {
             new ReportFooterNode("Count", VM.InventoryReport.Count().ToString(), false),
             new ReportFooterNode("Taxable", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Tax Amount", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Roundoff", Math.Round(VM.TotalRoundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Discount", Math.Round(VM.TotalDisc, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Additional", Math.Round(VM.TotalAddOn, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Shipment", Math.Round(VM.TotalFreight, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Grand Total ", Math.Round(VM.GrandTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
         };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Header names the supplier, invoice id and bill number. Taxable and tax totals come from
        /// VM, while roundoff, discount, additional, shipment and total come from invMore.
        /// </summary>
        private static void PurchaseDetailedReport(InventoryVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Detailed Purchase Report";
            string additionalInfo = $"Supplier : {VM.SupplierX.Supplier} | Inv# : {VM.invMore.InvId} | Bill# {VM.invMore.BillNo}";

            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.Data, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
         {
             new ReportFooterNode("Count", VM.Data.Count().ToString(), false),
             new ReportFooterNode("Total Taxable", Math.Round(VM.TotalTaxable, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Tax Amount", Math.Round(VM.TotalTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Roundoff", Math.Round(VM.invMore.Roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Discount", Math.Round(VM.invMore.Discound, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Additional", Math.Round(VM.invMore.Additional, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Shipment", Math.Round(VM.invMore.Shipment, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Grand Total ", Math.Round(VM.invMore.Total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
         };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Header shows the date range in dd/MM/yyyy; the footer only counts the rows in VM.Data.
        /// </summary>
        private static void PurchaseByItemReport(InventoryListbyItems VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Purchase By Item Report";
            string additionalInfo = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.Data, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
         {
             new ReportFooterNode("Count", VM.Data.Count().ToString(), false)
         };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Exports stock transfer rows with the date range in the header and seven totals in the
        /// footer.
        /// </summary>
        private static void StockTransferReport(ZendeRix.VM.Stock.StockTransferReportVM VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Stock Transfer Report";
            string additionalInfo = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            // Rows are sorted by transferid ascending before mapping; OrderBy is stable, so rows
            // with the same transferid keep their original order. The count below reads the
            // unsorted list, which has the same number of items.
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.WholeResult.OrderBy(x => x.transferid), columns);

            // The quantity total is rounded to currency decimals like the money totals.
            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
         {
             new ReportFooterNode("Count", VM.WholeResult.Count().ToString(), false),
             new ReportFooterNode("Total Quantity", Math.Round(VM.TotalQuantity, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Cost", Math.Round(VM.TotalCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total MRP", Math.Round(VM.TotalMRP, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Price", Math.Round(VM.TotalPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
         };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Uses Datef and Datet for the header range and invList for both the rows and the count.
        /// </summary>
        private static void PurchaseReturnReport(InventoryVMList VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Purchase Return Report";
            string additionalInfo = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.invList, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
         {
             new ReportFooterNode("Count", VM.invList.Count().ToString(), false),
             new ReportFooterNode("Taxable", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Tax Amount", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Roundoff", Math.Round(VM.TotalRoundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Total Discount", Math.Round(VM.TotalDisc, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Additional", Math.Round(VM.TotalAddOn, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Shipment", Math.Round(VM.TotalFreight, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
             new ReportFooterNode("Grand Total ", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
         };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

        /// <summary>
        /// Header dates come from the search filter; the footer only counts the rows in
        /// invetorylists.
        /// </summary>
        private static void GoodsReceiptNote(ZendeRix.Models.InvetoryModel.InventoryListModel VM, ZendeRix.Constants.ReportOutputExtension extension, ZendeRix.Constants.PelbeVanReports selectedReportType)
        {
            string displayName = "Goods Receipt Note";
            string additionalInfo =
                VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy")
                + " to "
                + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> reportData = ReportRowMapper.MapModelsToRows(VM.invetorylists, columns);

            List<ReportFooterNode> footerNodes = new List<ReportFooterNode>
         {
             new ReportFooterNode("Count", VM.invetorylists.Count().ToString(), false)
         };

            RunReportExportSingle(extension, selectedReportType, displayName, additionalInfo, reportData, footerNodes);
        }

    }
}
