using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.PProduction;
using ZendeRix.VM;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Stock;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
namespace ZendeRix.Helper
{

    public partial class PelbeVanReportsHelper
    {
        private static void ExpenseReport(ExpenceReportVm VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            // Every "dd/MM/yyyy" subtitle in this class treats "/" as the culture's date
            // separator, so the printed separator follows the current culture.
            var title = "Expense Report";
            var subTitle = VM.SearchExpence.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.SearchExpence.DateTo.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.expenceList, columnPaths);

            var footer = new List<ReportFooterNode>();
            // The Count is read from ExpReportLists, while the rows are mapped from expenceList.
            footer.Add(new ReportFooterNode("Count", VM.ExpReportLists.Count.ToString(), false));
            // Currency totals throughout are rounded to the configured CurrencyDecimal places.
            footer.Add(new ReportFooterNode("Total", Math.Round(VM.TotalExpence, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            RunReportExportSingle(
                extension,
                selectedReportType,
                reportTitle: title,
                reportSubItle: subTitle,
                
                pRows: items,
                footerList: null
            );
        }

        private static void CostCenterStatement(CostcenterStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Cost Center Statement";
            var subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.CostCentreSingleList, columnPaths);

            var footer = new List<ReportFooterNode>();
            footer.Add(new ReportFooterNode("Count", VM.CostCentreSingleList.Count.ToString(), false));
            footer.Add(new ReportFooterNode("Total Debit", Math.Round(VM.TotalDebit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            footer.Add(new ReportFooterNode("Total Credit", Math.Round(VM.TotalCredit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            footer.Add(new ReportFooterNode("Total Balance", Math.Round(VM.TotalBalance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));

            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: null
              );
        }


        private static void ChequeReport(ChequeReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Cheque Report";
            var subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.ChequeReportList, columnPaths);



            var footer = new List<ReportFooterNode>();
            footer.Add(new ReportFooterNode("Count", VM.ChequeReportList.Count.ToString(), false));
            footer.Add(new ReportFooterNode("Total Amount", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: null
              );
        }


        private static void ItemsList(ItemsVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Items List";
            string? subTitle = "";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.searchList, columnPaths);



            var footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.searchList.Count().ToString(), false) };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }

        private static void ChildList(ChildListVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Child List";
            // A null ListSummary becomes an empty subtitle.
            var subTitle = VM.ListSummary ?? string.Empty;

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.childList, columnPaths);



            var footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.childList.Count.ToString(), false) };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }



        private static void ItemSatement(ItemStatementModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Item Satement";
            // The subtitle reads NewItemMoldel.Name and SearchStatement directly, so both must be
            // set before export.
            var subTitle = $"{VM.NewItemMoldel.Name} | {VM.SearchStatement.DateFrom.ToString("dd/MM/yyyy")} to {VM.SearchStatement.DateTo.ToString("dd/MM/yyyy")}";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.StatementList, columnPaths);

            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: null
              );
        }



        private static void StockReport(StockReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Stock Report";
            string? subTitle = "";
            var columnPaths = GetDefaultColumns(selectedReportType);
            // Rows and Count both come from _result.
            var items = ReportRowMapper.MapModelsToRows(VM._result, columnPaths);
            // "Total Stock" is a parent footer node with Stock-in and Stock-out as its children.
            // Its own value is not rounded. The children are rounded to a fixed 3 places, not the
            // currency setting.
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM._result.Count().ToString(), false),
                new()
                {
                    Title = "Total Stock",
                    Value = VM.TStock.ToString(),
                    Children = new List<ReportFooterNode>()
    {
        new ReportFooterNode("Stock-in", Math.Round(VM.TiQty,3).ToString(), false),
        new ReportFooterNode("Stock-out", Math.Round(VM.TiQty,3).ToString(), false)
    }
                },
                new ReportFooterNode("Total Cost Value", Math.Round(VM.TCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Total Sales Value", Math.Round(VM.TSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)

            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }

        private static void ItemHistoryReport(ItemHistoryVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Item History";
            // The subtitle reads SelectedItem.Name, so an item must be selected before export.
            var subTitle = $"{VM.SelectedItem.Name} | {VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.historyItems, columnPaths);

            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: null
              );
        }

        private static void ReorderReport(ReorderReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Reorder Report";
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.Reorderlist, columnPaths);

            // This report passes no subtitle and no footer.
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: null,
                  
                  pRows: items,
                  footerList: null
              );
        }


        private static void StockAdjustmentReport(StockAdjustmentReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Stock Adjustment Report";
            var subTitle = VM.Datefrm.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.StockAdjustListMain, columnPaths);

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.StockAdjustListMain.Count().ToString(), false),
                 new ReportFooterNode("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                      new ReportFooterNode("Total Selling Price", Math.Round(VM.TotalSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
            };
            RunReportExportSingle(
                  extension,
            selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }

        private static void ExpiryReport(ExpiryReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Expiry Report";
            var subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.ExpiryMainListMain, columnPaths);

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.Itemcount.ToString(), false),
            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }
        private static void DamageReport(DamageReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Damage Report";
            // The date range comes from InventoryList.PurchaseSear, not from a field on this VM.
            var subTitle = VM.InventoryList.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.InventoryList.PurchaseSear.DateTo.ToString("dd/MM/yyyy");
            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.DamageReportListMain, columnPaths);

            // This report's footer has no Count, only the two price totals.
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Buying Price", Math.Round(VM.Total_WPDamage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                      new ReportFooterNode("Total SellingPrice", Math.Round(VM.Total_SPDamage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)


            };
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }


        private static void DisabledItemsReport(DisabledItemsReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Disabled Items Report";
            // The subtitle uses the local clock at export time, not a search range.
            var subTitle = "Generated on " + DateTime.Now.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            // The list is copied with ToList before mapping.
            var items = ReportRowMapper.MapModelsToRows(VM.DisabledItemsList.ToList(), columnPaths);
            int CurentCurrencyPositionecimal = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Items", VM.TotalItems.ToString(), false),
                new ReportFooterNode("Total Quantity", Math.Round(VM.TotalQuantity, CurentCurrencyPositionecimal).ToString(), false),
                new ReportFooterNode("Total Stock Value", Math.Round(VM.TotalStockValue, CurentCurrencyPositionecimal).ToString(), false)
            };

            RunReportExportSingle(
                extension,
                selectedReportType,
                reportTitle: title,
                reportSubItle: subTitle,
                pRows: items,
                footerList: footer
                );
        }

        private static void DeadStockReport(DeadStockVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Dead Stock Report";
            // The subtitle shows the filter values as stored. A null status or category prints as
            // an empty segment.
            var subTitle = $"Threshold: {VM.DaysThreshold} days | Status: {VM.SelectedIdleStatus} | Category: {VM.SelectedCategory}";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.Rows.ToList(), columnPaths);
            int CurentCurrencyPositionecimal = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Dead SKUs", VM.DeadItemCount.ToString(), false),
                new ReportFooterNode("Total Idle Stock", Math.Round(VM.TotalStockQty, 2).ToString(), false),
                new ReportFooterNode("Tied-Up Capital", Math.Round(VM.TotalTiedUpValue, CurentCurrencyPositionecimal).ToString(), false)
            };

            RunReportExportSingle(
                extension,
                selectedReportType,
                reportTitle: title,
                reportSubItle: subTitle,
                pRows: items,
                footerList: footer
                );
        }

        private static void PreProductionReport(ProductionVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Pre-Production Report";
            var subTitle = "";

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.ProMainList, columnPaths);

            var footer = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count",VM.ProMainList.Count().ToString(), false),
            };

            RunReportExportSingle(
                extension,
                selectedReportType,
                reportTitle: title,
                reportSubItle: subTitle,
                pRows: items,
                footerList: footer
                );
        }

        private static void PreProductionDetails(ProductionMain VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Pre-Production Details";
            var subTitle = VM.PrdId + " | " + VM.prodname + " |";

            var columnPaths = GetDefaultColumns(selectedReportType);
            // Rows come from the nested ProductMore.production.prePrd list, so ProductMore and
            // production must both be set.
            var items = ReportRowMapper.MapModelsToRows(VM.ProductMore.production.prePrd, columnPaths);
            var footer = new List<ReportFooterNode>()
            {
                  new ReportFooterNode("Total Cost", Math.Round(VM.ProductMore.production.totalBp,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),

            };
            RunReportExportSingle(
                extension,
                selectedReportType,
                reportTitle: title,
                reportSubItle: subTitle,



                pRows: items,
                footerList: footer
                );
        }


        private static void ProductionReport(ProductionReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            try
            {
                var reportTitle = "Production Report";
                // Unlike the other reports, this range uses "yyyy-MM-dd" in single quotes. "-" is
                // a literal here, so it does not vary by culture.
                var reportSubTitle = $"'{VM.DateFrom:yyyy-MM-dd}' to '{VM.DateTo:yyyy-MM-dd}'";
                var currencyDecimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                // Ingredient rows are shown only if the "Ingredients" column is visible. Saved
                // settings are read first, and GetCurrentSettings is called only when GetSettings
                // returns null. If there is no column list, or it has no "Ingredients" entry, the
                // default column's DefaultVisibility decides. If that is missing too, the result
                // is false.
                var includeIngredients = (GetSettings() ?? GetCurrentSettings(selectedReportType)).Columns?
                    .FirstOrDefault(c => c.Value == "Ingredients")?.IsVisible
                    ?? GetDefaultColumns(selectedReportType).FirstOrDefault(c => c.Value == "Ingredients")?.DefaultVisibility
                    ?? false;

                // "Ingredients" is dropped from the column set, so it never shows as a column of
                // its own. Ingredients are written as indented rows below their production.
                // Product rows and detail rows both use this same list, so their cells line up
                // column for column.
                var groupedColumnPaths = GetDefaultColumns(selectedReportType)
                    .Where(c => c.Value != "Ingredients")
                    .ToList();

                var items = new List<ReportDataNode>();

                // A null group collection gives no rows, only the footer. Null groups and null
                // productions are skipped rather than failing.
                foreach (var group in VM.GroupByProductionList?.Where(g => g != null) ?? new ObservableCollection<ProductionGroupedMd>())
                {
                    foreach (var production in group.GroupedProduction ?? new List<ProductionSearchMain>())
                    {
                        if (production == null)
                            continue;

                        // Each production is mapped on its own, not the whole group at once, so
                        // its ingredient rows can follow it directly. Mapping the group in one
                        // call would push every ingredient below every production.
                        items.AddRange(ReportRowMapper.MapModelsToRows(
                            new[] { production },
                            groupedColumnPaths));

                        // Nothing is written when the column is hidden or the ingredient list is
                        // null or empty.
                        if (includeIngredients && production.IngredientItems?.Any() == true)
                        {
                            foreach (var ingredient in production.IngredientItems)
                            {
                                // Each ingredient gives one detail row. Its serialized text goes
                                // into the ProductionName cell when that column is present.
                                items.Add(BuildIndentedDetailRow(
                                    groupedColumnPaths,
                                    "ProductionName",
                                    ingredient.IngrediantSerialized));
                            }
                        }
                    }

                    // The group summary row is added after the group's productions and
                    // ingredients, so it closes the group rather than heading it. Qty uses
                    // "#,##0.##", so 1234.5 prints as "1,234.5" with the current culture's
                    // separators. Math.Round rounds midpoints to even by default, so at 2 places
                    // an exact 0.125 becomes 0.12, not 0.13.
                    items.Add(new ReportDataNode
                    {
                        Title = $"{group.ProductionId} / {group.DateRange}" +
                                $"   |   Count: {group.TotalCount}" +
                                $"   |   Qty: {group.TotalQuantity:#,##0.##}" +
                                $"   |   Expense: {Math.Round(group.TotalExpense, currencyDecimals)}" +
                                $"   |   Cost: {Math.Round(group.TotalCost, currencyDecimals)}",
                        IsGroup = true,
                        IsSummary = true,
                        IsChild = false
                    });
                }

                // Footer totals are read from the VM, not summed from the group rows above.
                var footer = new List<ReportFooterNode>
                {
                    new ReportFooterNode("Total Qty", VM.ReportTotalQuantity.ToString("#,##0.##"), false),
                    new ReportFooterNode("Total Additional Cost", Math.Round(VM.ReportTotalExpense, currencyDecimals).ToString(), false),
                    new ReportFooterNode("Total Production Cost", Math.Round(VM.ReportTotalCost, currencyDecimals).ToString(), false)
                };

                RunReportExportSingle(
                    extension,
                    selectedReportType,
                    reportTitle: reportTitle,
                    reportSubItle: reportSubTitle,
                    pRows: items,
                    footerList: footer,
                    pageFormat: null

                );
            }
            catch (Exception ex)
            {
                // Any exception while building or exporting is shown as a message instead of being
                // raised. In that case no report is produced.
                MessageBox2.GetService().ShowE(ex.Message, "Error", 2);
            }
        }

        /// <summary>
        /// Builds a child row with one cell per column. Only one cell carries the text; the rest
        /// are empty so the row keeps the full column layout.
        /// </summary>
        private static ReportDataNode BuildIndentedDetailRow(List<ReportDataNode> columnPaths, string preferredTextKey, string text)
        {
            // The text goes in the preferred column, else "AccountName", else the second column,
            // else the first. With columns [SlNo, Date, Qty] and neither key present, it lands in
            // "Date". With no columns the key is empty and the row has no cells.
            var textKey = columnPaths.Any(c => c.Value == preferredTextKey)
                ? preferredTextKey
                : columnPaths.Any(c => c.Value == "AccountName")
                    ? "AccountName"
                    : columnPaths.Skip(1).FirstOrDefault()?.Value ?? columnPaths.FirstOrDefault()?.Value ?? string.Empty;

            // Each cell gets Key set to its column's Value, matching the key used to place the
            // text.
            var childColumns = columnPaths
                .Select(col => new ReportDataNode(col.OrderNo, col.Title, col.Value == textKey ? text : "", col.Width, col.IsNumeric, true)
                {
                    Key = col.Value
                })
                .ToList();

            return new ReportDataNode
            {
                Children = childColumns,
                IsChild = true
            };
        }


        private static void PurchaseReport(PurchaseReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var title = "Purchase Report";
            var subTitle = VM.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.PurchaseSear.DateTo.ToString("dd/MM/yyyy");

            var columnPaths = GetDefaultColumns(selectedReportType);
            var items = ReportRowMapper.MapModelsToRows(VM.InventoryReport, columnPaths);

            // Every amount in this footer is rounded to the configured currency decimals. Count
            // uses the number of rows in InventoryReport.
            var footer = new List<ReportFooterNode>()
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
            RunReportExportSingle(
                  extension,
                  selectedReportType,
                  reportTitle: title,
                  reportSubItle: subTitle,
                  
                  pRows: items,
                  footerList: footer
              );
        }
    }
}
