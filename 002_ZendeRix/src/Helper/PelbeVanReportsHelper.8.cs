/*
 * Builds exports for finance and stock reports by turning each view model into a heading, a
 * subheading, mapped data rows and optional footer totals, then passing them to
 * RunReportExportSingle. Every report method gets its column layout from GetDefaultColumns for the
 * selected report type and converts its row list with ReportRowMapper.MapModelsToRows. Money
 * totals are rounded to the runtime currency's CurrencyDecimal. The stock report adds a
 * preparation step: items are expanded into parent and stock-line rows, grouped by whichever of
 * the Variant, Location and BatchNo columns are visible. After mapping, rows that carry a variant
 * are tagged. The items list awaits purchase average cost loading, in batches, before mapping its
 * rows.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.JournalModels;
using ZendeRix.VM;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Stock;
using System.Globalization;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        #region JournalReport

        /// <summary>
        /// Numbers each journal line before mapping, then adds debit and credit totals to the
        /// footer.
        /// </summary>
        static void JournalReport(journalReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Journal Report";
            var SubHead = VM.Jmain.SearchJournal.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.Jmain.SearchJournal.DateTo.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            // A null JournalList exports as zero rows. SlNo is set on the object returned by
            // ShallowCopy rather than on the list entry itself. Index 0 becomes "1", and
            // InvariantCulture keeps the digits independent of the user's locale.
            var _dataRows = ReportRowMapper.MapModelsToRows((VM.Jmain.JournalList ?? Enumerable.Empty<JournalDatas>()).Select((line, index) =>
            {
                var copy = line.ShallowCopy();
                copy.SlNo = (index + 1).ToString(CultureInfo.InvariantCulture);
                return copy;
            }).ToList(), _rowPaths);

            // Math.Round uses banker's rounding by default, so with CurrencyDecimal 2 a total of
            // 10.125 becomes 10.12, not 10.13. ToString then formats the result in the current
            // culture.
            var _footerItems = new List<ReportFooterNode>()
        {
           new ReportFooterNode("Total Debit",   Math.Round(VM.TotalSumDebit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
           new ReportFooterNode("Total Credit",   Math.Round(VM.TotalSumCredit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString())
        };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);
            return;


        }



        #endregion

        #region Trial Balance

        /// <summary>
        /// The trial balance has no footer; its profit or loss summary is appended as a final data
        /// row instead.
        /// </summary>
        static void TrialBalance(TrialBalanceVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Trial Balance";
            var SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.trial.groupedTrialBalance, _rowPaths);
            // Added after the mapped groups so it comes last in the export. Its children pass
            // column indexes 3, 5, 6, 7 and 8 as the first argument, with defaultVisibility false
            // and isheader true. The Particular child carries an empty value, and each amount is
            // rounded to CurrencyDecimal inside the interpolated string.
            _dataRows.Add(new ReportDataNode()
            {
                Title = "Profit or Loss",
                Value = null,
                Children = new List<ReportDataNode>()
        {
        new(columnVisiblity: 3,    key: "Particular",                   value: "",defaultVisibility: false, isheader: true),
        new(5, $"Opening",                   $"{Math.Round(VM.trial.TrbalPF.opening,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", defaultVisibility: false, isheader: true),
        new (6,   $"Debit",                     $"{Math.Round(VM.trial.TrbalPF.Debit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}",  defaultVisibility: false, isheader: true),
          new (7,  $"Credit",                    $"{Math.Round(VM.trial.TrbalPF.Credit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", defaultVisibility: false, isheader: true),
            new (8,$"Balance",                   $"{    Math.Round(VM.trial.TrbalPF.balance,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", defaultVisibility: false, isheader: true),
        }
            }
             );



            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows);
            return;
        }
        #endregion

        #region Cash Flow Report

        static void CashFlowReport(CashFlowReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            // Read once and reused for all five rounded cash flow totals.
            var decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            var Heading = "Cash Flow";
            var SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.Rows, _rowPaths);
            // Count is the number of VM.Rows, and only the Closing entry is passed isEmphasized:
            // true.
            var _footerItems = new List<ReportFooterNode>()
        {
           new ReportFooterNode("Count", VM.Rows.Count.ToString()),
           new ReportFooterNode("Opening", Math.Round(VM.TotalOpening, decimals).ToString()),
           new ReportFooterNode("Money In", Math.Round(VM.TotalCashIn, decimals).ToString()),
           new ReportFooterNode("Money Out", Math.Round(VM.TotalCashOut, decimals).ToString()),
           new ReportFooterNode("Net", Math.Round(VM.TotalNetMovement, decimals).ToString()),
           new ReportFooterNode("Closing", Math.Round(VM.TotalClosing, decimals).ToString(), isEmphasized: true)
        };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }
        #endregion

        #region Expense Report
        /// <summary>
        /// Rows come from expenceList, while the Count footer is read from ExpReportLists.Count.
        /// </summary>
        static void ExpenseReport(ExpenceReportVm VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Expense Report";
            var SubHead = VM.SearchExpence.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.SearchExpence.DateTo.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.expenceList, _rowPaths);
            var _footerItems = new List<ReportFooterNode>();
            _footerItems.Add(new ReportFooterNode("Count", VM.ExpReportLists.Count.ToString()));
            _footerItems.Add(new ReportFooterNode("Total", Math.Round(VM.TotalExpence, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);


        }
        #endregion

        #region Costcentre Statement
        /// <summary>
        /// Exports cost centre lines with count and rounded debit, credit and balance totals in the
        /// footer.
        /// </summary>
        static void CostCenterStatement(CostcenterStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Cost Center Statement";
            var SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.CostCentreSingleList, _rowPaths);

            var _footerItems = new List<ReportFooterNode>();

            _footerItems.Add(new ReportFooterNode("Count", VM.CostCentreSingleList.Count.ToString()));
            _footerItems.Add(new ReportFooterNode("Total Debit", Math.Round(VM.TotalDebit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
            _footerItems.Add(new ReportFooterNode("Total Credit", Math.Round(VM.TotalCredit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));
            _footerItems.Add(new ReportFooterNode("Total Balance", Math.Round(VM.TotalBalance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));


            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);
        }
        #endregion

        #region ChequeReport
        /// <summary>
        /// Exports cheque lines with a count and a rounded total amount.
        /// </summary>
        static void ChequeReport(ChequeReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Cheque Report";
            var SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.ChequeReportList, _rowPaths);

            var _footerItems = new List<ReportFooterNode>();

            _footerItems.Add(new ReportFooterNode("Count", VM.ChequeReportList.Count.ToString()));
            _footerItems.Add(new ReportFooterNode("Total Amount", Math.Round(VM.TotalAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()));


            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);
        }

        #endregion


        #region ItemList
        /// <summary>
        /// Loads purchase average costs for the searched items before the rows are mapped, so the
        /// mapping runs only after every batch has been awaited.
        /// </summary>
        private static async Task ItemsListAsync(ItemsVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Items List";
            var SubHead = "";
            var _rowPaths = GetDefaultColumns(selectedReportType);
            // Takes a snapshot list so the batching below works over a fixed sequence.
            var exportRows = VM.searchList.ToList();
            // Batches of at most 500 are awaited one after another; for example, 1,234 items lead
            // to three calls with 500, 500 and 234 items.
            foreach (var chunk in exportRows.Chunk(500))
                await ItemsMain.LoadPurchaseAvgCostsAsync(chunk);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.searchList, _rowPaths);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Count", VM.searchList.Count().ToString()),
                };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }

        #endregion


        #region ChildList
        /// <summary>
        /// A null ListSummary gives an empty subheading instead of null.
        /// </summary>
        private static void ChildList(ChildListVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Child List";
            var SubHead = VM.ListSummary ?? string.Empty;
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.childList, _rowPaths);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Count", VM.childList.Count().ToString()),
                };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }
        #endregion


        #region ItemStatement
        /// <summary>
        /// No footer is built; the subheading joins the item name with the statement date range.
        /// </summary>
        private static void ItemSatement(ItemStatementModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Item Satement";
            var SubHead = $"{VM.NewItemMoldel.Name} | {VM.SearchStatement.DateFrom.ToString("dd/MM/yyyy")} to {VM.SearchStatement.DateTo.ToString("dd/MM/yyyy")}";
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.StatementList, _rowPaths);
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows);

        }

        #endregion

        #region Stock Report

        /// <summary>
        /// Builds stock rows whose detail level follows the visible Variant, Location and BatchNo
        /// columns. The Count footer counts VM._result entries, so the extra stock-line rows do not
        /// raise it. Stock-in and stock-out are rounded to 3 places, while Total Stock is shown
        /// unrounded.
        /// </summary>
        static void StockReport(StockReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Stock Report";
            var SubHead = "";
            var _rowPaths = GetDefaultColumns(selectedReportType);
            // Saved export settings are preferred; when GetSettings returns null, the current
            // settings for this report type are used.
            var exportSettings = GetSettings() ?? GetCurrentSettings(selectedReportType);
            var exportRows = BuildStockReportExportRows(
                VM._result,
                IsExportColumnShown(exportSettings, _rowPaths, "Variant"),
                IsExportColumnShown(exportSettings, _rowPaths, "Location"),
                IsExportColumnShown(exportSettings, _rowPaths, "BatchNo"));
            var _dataRows = ReportRowMapper.MapModelsToRows(exportRows, _rowPaths);
            // Tagging runs on the mapped nodes, because it reads the mapped Variant child values.
            MarkStockVariantExportRows(_dataRows);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Count", VM._result.Count().ToString()),
                new ReportFooterNode() { Title="Total Stock", Value= VM.TStock.ToString(), Children = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Stock-in", Math.Round(VM.TiQty, 3).ToString()),
                new ReportFooterNode("Stock-out", Math.Round(VM.TsQty, 3).ToString()),

                } },
                new ReportFooterNode("Total Cost Value", Math.Round(VM.TCost, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Sales Value", Math.Round(VM.TSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }

        /// <summary>
        /// Sets Note to "StockVariant" on each mapped row whose child keyed "Variant" has a
        /// non-blank value. Null rows, rows without children, and rows whose Variant child is
        /// missing or whitespace are left as they are.
        /// </summary>
        private static void MarkStockVariantExportRows(List<ReportDataNode> rows)
        {
            foreach (var row in rows)
            {
                if (row?.Children == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(row.Children.FirstOrDefault(c => c.Key == "Variant")?.Value))
                {
                    row.Note = "StockVariant";
                }
            }
        }

        /// <summary>
        /// Produces one row per item, or a parent row followed by stock-line rows, depending on how
        /// the item's stock lines group. All three flags default to true, which keeps every raw
        /// line separate.
        /// </summary>
        private static List<StockReportExportRow> BuildStockReportExportRows(
            IEnumerable<ItemsMain>? items,
            bool byVariant = true,
            bool byLocation = true,
            bool byBatch = true)
        {
            var exportRows = new List<StockReportExportRow>();
            // A null item sequence yields an empty list rather than throwing; null items inside it
            // are skipped.
            if (items == null)
            {
                return exportRows;
            }

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                var stockLines = item.StockLinesView;
                // An item with no stock lines still appears once, as a plain item row with no line
                // data.
                if (stockLines == null || stockLines.Count == 0)
                {
                    exportRows.Add(StockReportExportRow.FromItem(item, null, includeItemStockIn: true, isStockLine: false));
                    continue;
                }

                var lines = GroupStockExportLines(stockLines, byVariant, byLocation, byBatch);
                // True when grouping left exactly one line and that line has no variant name,
                // meaning the item has nothing to break out per variant.
                bool singleDefaultLine = lines.Count == 1 && lines[0].Variant.Length == 0;

                // A single raw line is exported as part of the item row exactly as grouped.
                if (singleDefaultLine && stockLines.Count == 1)
                {
                    exportRows.Add(StockReportExportRow.FromItem(item, lines[0], includeItemStockIn: true, isStockLine: false));
                    continue;
                }

                // Several raw lines collapsed into one default line, for example when Location and
                // BatchNo are hidden. The item's TempStockAvailable in and out values replace the
                // summed quantities. The with expression builds a changed copy of the record and
                // leaves lines[0] as it was.
                if (singleDefaultLine)
                {
                    exportRows.Add(StockReportExportRow.FromItem(
                        item,
                        lines[0] with { StockIn = item.TempStockAvailableStockIn, StockOut = item.TempStockAvailableStockOut },
                        includeItemStockIn: true,
                        isStockLine: false));
                    continue;
                }

                // Otherwise a parent row without line data comes first, followed by one stock-line
                // row per group. OrderBy is stable, so lines without a variant name come first and
                // each set keeps its grouped order. For example, variant names [A, "", B] come out
                // as ["", A, B].
                exportRows.Add(StockReportExportRow.FromItem(item, null, includeItemStockIn: true, isStockLine: false));
                foreach (var line in lines.OrderBy(l => l.Variant.Length > 0 ? 1 : 0))
                {
                    exportRows.Add(StockReportExportRow.FromItem(item, line, includeItemStockIn: false, isStockLine: true));
                }
            }

            return exportRows;
        }

        /// <summary>
        /// With all three dimensions visible, each raw line maps one-to-one, without grouping or
        /// rounding. Otherwise a hidden dimension becomes an empty string in the key, so lines that
        /// differ only in hidden dimensions merge. For example, with byLocation false, two lines
        /// for the same variant and batch holding Stock_in 5 and 3 become one line with 8 and an
        /// empty location.
        /// </summary>
        private static List<StockExportLine> GroupStockExportLines(
            List<StockAvailableModel> stockLines,
            bool byVariant,
            bool byLocation,
            bool byBatch)
        {
            if (byVariant && byLocation && byBatch)
            {
                return stockLines.Select(s => new StockExportLine(
                    StockVariantName(s),
                    s.LocationName ?? string.Empty,
                    s.Batch_id ?? string.Empty,
                    s.Stock_in,
                    s.Stock_out)).ToList();
            }

            return stockLines
                .GroupBy(s => (
                    Variant: byVariant ? s.Variant_id ?? string.Empty : string.Empty,
                    VariantName: byVariant ? StockVariantName(s) : string.Empty,
                    Location: byLocation ? s.Loc_id ?? string.Empty : string.Empty,
                    Batch: byBatch ? s.Batch_id ?? string.Empty : string.Empty))
                .Select(g => new StockExportLine(
                    g.Key.VariantName,
                    byLocation ? g.First().LocationName ?? string.Empty : string.Empty,
                    g.Key.Batch,
                    Math.Round(g.Sum(s => s.Stock_in), 6),
                    Math.Round(g.Sum(s => s.Stock_out), 6)))
                .ToList();
        }

        /// <summary>
        /// Returns the first non-empty value among VName, VCode and Variant_id, each trimmed, or an
        /// empty string. For example, VName "  " trims to empty, so a VCode of " M " gives "M".
        /// </summary>
        private static string StockVariantName(StockAvailableModel stock)
        {
            var name = (stock.VName ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(name))
            {
                name = !string.IsNullOrWhiteSpace(stock.VCode)
                    ? stock.VCode.Trim()
                    : (stock.Variant_id ?? string.Empty).Trim();
            }
            return name;
        }

        /// <summary>
        /// Visibility comes first from the saved settings column whose Value matches. If there are
        /// no settings, no columns, or no match, the default column's DefaultVisibility is used. If
        /// neither is found, the column counts as shown, which keeps that dimension in the
        /// grouping.
        /// </summary>
        private static bool IsExportColumnShown(ReportExportSettings? settings, List<ReportDataNode> defaultColumns, string value)
        {
            return settings?.Columns?.FirstOrDefault(c => c.Value == value)?.IsVisible
                ?? defaultColumns.FirstOrDefault(c => c.Value == value)?.DefaultVisibility
                ?? true;
        }

        #endregion


        #region Item History
        /// <summary>
        /// No footer is built; the subheading combines the selected item's name with the history
        /// date range.
        /// </summary>
        private static void ItemHistoryReport(ItemHistoryVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Item History";
            var SubHead = $"{VM.SelectedItem.Name} | {VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.historyItems, _rowPaths);

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows);

        }
        #endregion

        #region RORderReport
        /// <summary>
        /// Passes null as the subheading, since this report carries no date range.
        /// </summary>
        private static void ReorderReport(ReorderReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Reorder Report";
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.Reorderlist, _rowPaths);
            RunReportExportSingle(extension, selectedReportType, Heading, null, _dataRows);

        }

        #endregion


        #region StockAdjustmentReport
        /// <summary>
        /// Footer shows the adjustment line count and rounded buying and selling price totals.
        /// </summary>
        private static void StockAdjustmentReport(StockAdjustmentReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Stock Adjustment Report";
            var SubHead = VM.Datefrm.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.StockAdjustListMain, _rowPaths);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Count", VM.StockAdjustListMain.Count().ToString()),
                new ReportFooterNode("Total Buying Price", Math.Round(VM.TotalBuyingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Selling Price", Math.Round(VM.TotalSellingPrice, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }
        #endregion

        #region Expiry Report

        /// <summary>
        /// The Count footer uses VM.Itemcount rather than counting ExpiryMainListMain.
        /// </summary>
        private static void ExpiryReport(ExpiryReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Expiry Report";
            var SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.ExpiryMainListMain, _rowPaths);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Count", VM.Itemcount.ToString()),
                };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }

        #endregion


        #region Damage Report

        private static void DamageReport(DamageReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Damage Report";
            // The date range comes from the PurchaseSear search inside InventoryList, and the
            // footer has no count entry.
            var SubHead = VM.InventoryList.PurchaseSear.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.InventoryList.PurchaseSear.DateTo.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.DamageReportListMain, _rowPaths);
            var _footerItems = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Buying Price", Math.Round(VM.Total_WPDamage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total SellingPrice", Math.Round(VM.Total_SPDamage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
            };
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }

        #endregion


        #region Disabled Items Report

        private static void DisabledItemsReport(DisabledItemsReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            var Heading = "Disabled Items Report";
            // Stamped with the local date at export time rather than a search range.
            var SubHead = "Generated on " + DateTime.Now.ToString("dd/MM/yyyy");
            var _rowPaths = GetDefaultColumns(selectedReportType);
            // The list is materialised with ToList before mapping. Total Quantity is also rounded
            // to the currency's decimal places.
            var _dataRows = ReportRowMapper.MapModelsToRows(VM.DisabledItemsList.ToList(), _rowPaths);

            var _footerItems = new List<ReportFooterNode>()
                {
                new ReportFooterNode("Total Items", VM.TotalItems.ToString()),
                new ReportFooterNode("Total Quantity", Math.Round(VM.TotalQuantity, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Stock Value", Math.Round(VM.TotalStockValue, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, _dataRows, _footerItems);

        }

        #endregion




    }
}
