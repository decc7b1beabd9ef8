/*
 * Builds the sales, counter, credit and trash report exports, plus two lookups that supply column
 * layouts. Each report method follows the same path. It formats a title and a date subtitle, takes
 * the columns from GetDefaultColumns for the selected report type, and turns the view-model rows
 * into report rows with ReportRowMapper.MapModelsToRows. It can then add footer summary nodes
 * before passing everything to RunReportExportSingle. The items summary report differs: it
 * flattens and aggregates invoice lines first, and can interleave group header rows with the data
 * rows. The two internal helpers return column sets for sales-by-item grouping and sales-profit
 * grouping.
 */
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZendeRix.Constants;
using static ZendeRix.cs.ZendeRixHelper;
using static ZendeRix.Models.SalesModel;
using static ZendeRix.VM.Sales.DailysalesStamentVM;
using static ZendeRix.VM.Sales.InvoiceReportSingle;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Exports one row per entry in VM.InvoiceReportMain, with a footer of payment-mode and
        /// invoice totals. Every money figure is rounded to CurrencyDecimal places before ToString.
        /// For example, with 2 decimals, 1234.567 is shown as "1234.57".
        /// </summary>
        private static void AgentReport(InvoiceReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Agent Report";
            // Dates are written day first (dd/MM/yyyy). The same format is used by most methods
            // below.
            string subTitle = "Agent Report " + VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, columns);

            // The footer is one parent node, "Payment Modes", with six children (Cash, UPI, Card,
            // DUE, Used Wallet, Added Wallet), followed by ten flat nodes. Total Invoice Count is
            // the number of invoices, not of item lines, and is not rounded. Only Agent Commision
            // and Total Sales pass true as a third argument.
            var summary = new List<ReportFooterNode>
                    {
                        new ReportFooterNode()
                        {
                            Title="Payment Modes",
                            Children=new List<ReportFooterNode>
                            {
                                new ReportFooterNode("Cash",Math.Round(VM.TotalCashAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("UPI",Math.Round(VM.TotalUPIAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Card",Math.Round(VM.TotalCardAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("DUE",Math.Round(VM.TotalDueAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Used Wallet",Math.Round(VM.TotalWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Added Wallet",Math.Round(VM.TotalAddedWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),

                            }
                        },
                                new ReportFooterNode("Total Invoice Count", VM.InvoiceReportMain.Count().ToString()),
                                new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                                new ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                                new ReportFooterNode("Total Sales", Math.Round(VM.TotalInoviceAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
                    };

            // The row list and footer go to the same export call that every report method in this
            // class ends with. The extension and report type are passed through unchanged.
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main, summary);
        }
        /// <summary>
        /// Flattens the item lines of all invoices, fills in missing categories, then aggregates
        /// lines by item and variant. The allItemshow and allItemshowDept flags decide whether the
        /// result is one flat list or groups with header rows.
        /// </summary>
        private static void InvoiceItemsSummaryReport(InvoiceReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Sales Items Summary";
            string subTitle = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // 1) Columns & source items
            var columns = GetDefaultColumns(selectedReportType);
            // _itemList or its ItemList may be missing. The ?. chain then yields null, and the
            // category lookup below falls through to the fallback label instead of throwing.
            var itemList = Models.ItemsModel._itemList?.ItemList;

            // The Select assigns InvoiceNo and, when it is empty, Category on each item object it
            // returns. ToList runs that lambda exactly once here, rather than again each time
            // temDetails is enumerated by the grouping below.
            var temDetails = VM.InvoiceReportMain
                .SelectMany(inv => inv.InvoiceItemList.Select(it =>
                {
                    // The parent invoice number is copied onto the line so the per-invoice
                    // grouping further down can key on it.
                    it.InvoiceNo = inv.InvoiceNo; // attach invoice context
                    if (string.IsNullOrEmpty(it.Category))
                    {
                        // The match is a text comparison of UID's string form against ItemId. An
                        // ItemId with extra spaces or leading zeros finds no item.
                        var found = itemList?.FirstOrDefault(x => x.UID.ToString() == it.ItemId);
                        // A line gets "Uncategorized" when no catalogue item matches or the
                        // catalogue list is null.
                        it.Category = found?.Category ?? "Uncategorized"; // optional fallback
                    }
                    return it;
                }))
                .ToList();

            // Groups lines on a key of the item id (through ConvertToInt), the name, and the
            // variant index, code and name. Nulls become "" or 0, so lines without variant details
            // share one group. In each group ItemQty is summed and rounded to 3 places, and GTotal
            // is summed and rounded to currency decimals. Name, tax, supplier, category and
            // details come from the group's first line. Example: two lines of the same item with
            // quantities 1.5 and 2.25 give one row with ItemQty 3.75. The output is sorted by item
            // name, then variant name.
            List<InvoiceItemSingleModel> AggregateByUidAndVariant(IEnumerable<InvoiceItemSingleModel> src)
            {
                return src
                    .GroupBy(it => new gp<int, string, int, string, string>(
                        ZendeRixHelper.ConvertToInt(it.ItemId),
                        it.ItemName ?? "",
                        it.moreDetails?.VIdx ?? 0,
                        it.moreDetails?.VCode ?? "",
                        it.moreDetails?.VName ?? ""))
                    .Select(g => new InvoiceItemSingleModel
                    {
                        ItemId = g.Key.ItemId.ToString(),
                        ItemName = g.First().ItemName,
                        Tax = g.First().Tax,
                        Supplier = g.First().Supplier,
                        Category = g.First().Category,
                        moreDetails = g.First().moreDetails,
                        ItemQty = Math.Round(g.Sum(x => x.ItemQty), 3),
                        GTotal = Math.Round(g.Sum(x => x.GTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                    })
                    .OrderBy(x => x.ItemName)
                    .ThenBy(x => x.moreDetails?.VName ?? "") // Variant name
                    .ToList();
            }

            // 4) Grouping logic
            if (!VM.allItemshow && !VM.allItemshowDept)
            {
                // When neither flag is set, all lines from all invoices are aggregated into one
                // flat list. That list is exported with no footer, and the method returns before
                // any grouping.
                var rowsAll = ReportRowMapper.MapModelsToRows(AggregateByUidAndVariant(temDetails), columns);
                RunReportExportSingle(extension, selectedReportType, reportName, subTitle, rowsAll);
                return;
            }

            // allItemshowDept is tested first, so when both flags are true the lines are grouped
            // by category, not by invoice. Blank keys get a fixed label, so those lines still form
            // a group.
            var grouped = VM.allItemshowDept
                ? temDetails.GroupBy(it => string.IsNullOrWhiteSpace(it.Category) ? "Uncategorized" : it.Category)
                : temDetails.GroupBy(it => string.IsNullOrWhiteSpace(it.InvoiceNo) ? "(no invoice)" : it.InvoiceNo);

            // Groups with headers
            var headers = new List<ReportDataNode>();
            // Groups are ordered by key text, and each group is aggregated on its own. The same
            // item sold on two invoices therefore appears once under each invoice, not summed
            // across them.
            foreach (var loopItem in grouped.OrderBy(g => g.Key))
            {
                // Build child rows per group
                var childRows = ReportRowMapper.MapModelsToRows(
                    AggregateByUidAndVariant(loopItem),
                    columns
                );

                // Skip empty groups
                if (!childRows.Any()) continue;

                // The header row copies the order, title, width, numeric flag and key of each
                // column from the first data row, with an empty value. This gives the header the
                // same column layout as the rows under it. childRows.First() cannot throw here,
                // because empty groups were skipped just above.
                var groupNode = new ReportDataNode
                {
                    Title = loopItem.Key,
                    IsGroup = true,
                    IsChild = false,
                    Children = childRows.First().Children.Select(c => new ReportDataNode(c.OrderNo, c.Title, "", c.Width, c.IsNumeric, true) { Key = c.Key }).ToList()
        };

                // The header is added before its rows. The flat list then carries the groups in
                // key order, each header followed directly by its aggregated items.
                headers.Add(groupNode);
                headers.AddRange(childRows);
            }

            // The grouped list is exported without a footer.
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, headers);
        }

        /// <summary>
        /// Exports VM.CounterExpenceList with no footer. VM.Date must have a value, since .Value
        /// throws InvalidOperationException when it is null. The subtitle uses dd-MM-yyyy with
        /// dashes and appends the agent name.
        /// </summary>
        private static void CounterExpenseReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Counter Expense Report";
            string subTitle = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.CounterExpenceList, columns);
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main);
        }
        /// <summary>
        /// Exports VM.CounterSalesList with the same nullable-date requirement and subtitle form as
        /// the expense report.
        /// </summary>
        private static void CounterSalesReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Counter Sales Report";
            string subTitle = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.CounterSalesList, columns);
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main);
        }
        /// <summary>
        /// Also maps VM.CounterSalesList. It differs from CounterSalesReport only in its title and
        /// in the report type used to look up columns.
        /// </summary>
        private static void UnclosedCounterReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Unclosed Counters Report";
            string subTitle = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.CounterSalesList, columns);
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main);
        }

        /// <summary>
        /// Only the title and subtitle depend on the period flags, which are tested in the order
        /// Month, Week, Year. The first true one wins. The Month, Week and Year subtitles are built
        /// from DateTime.Now, not from VM.Datefrom or VM.DateTo. The rows always come from
        /// VM.FilterStatement.
        /// </summary>
        private static void DailySalesStatement(DailysalesStamentVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "";
            string subTitle = "";

            if (VM.Month)
            {
                reportName = "Monthly Sales Statement";
                subTitle = $"Statement of {DateTime.Now:MMMM yyyy};";
            }
            else if (VM.Week)
            {
                DateTime now = DateTime.Now;

                // Current week: Monday to Sunday
                int daysSinceMonday = ((int)now.DayOfWeek + 6) % 7;
                // DayOfWeek numbers Sunday as 0, so adding 6 and taking modulo 7 counts days back
                // to Monday. For Wednesday (3), (3+6)%7 = 2 days back. For Sunday (0), it is 6
                // days back to the previous Monday. .Date drops the time, so the range starts at
                // midnight.
                DateTime mondayStart = now.AddDays(-1 * daysSinceMonday).Date;
                // Sunday is six days after that Monday, so the stated week always covers seven
                // days.
                DateTime sundayEnd = mondayStart.AddDays(6);

                reportName = "Weekly Sales Statement";
                // This subtitle uses year-first dates (yyyy-MM-dd), unlike the day-first format of
                // the other branches.
                subTitle = $"Statement of {mondayStart:yyyy-MM-dd} to {sundayEnd:yyyy-MM-dd}";
            }
            else if (VM.Year)
            {
                reportName = "Yearly Sales Statement";
                subTitle = $"Yearly Sales Statement for {DateTime.Now:yyyy}";
            }
            else
            {
                reportName = "Daily Sales Statement";
                // Only the daily case takes its range from the view model's own dates.
                subTitle = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
            }

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.FilterStatement, columns);
            // Rows come from VM.FilterStatement whichever period flag chose the title.
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main);
        }

        /// <summary>
        /// Maps VM.FastMoveitemsreportlistMain to rows and exports them without a footer. The
        /// subtitle comes from VM.FromDate and VM.ToDate.
        /// </summary>
        private static void FastMoveItemReport(FastMoveItemReportVm VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Fast Move Items Report";
            string subTitle = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.FastMoveitemsreportlistMain, columns);
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main);
        }

        /// <summary>
        /// The dates and rows both come from VM.CreditModel. The footer is a single Grand Total
        /// rounded to currency decimals, passed with true as its third argument.
        /// </summary>
        private static void InvoiceCreditReport(InvoiceCreditReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Invoice Credit Report";
            string subTitle = VM.CreditModel.FromDate.ToString("dd/MM/yyyy") + " to " + VM.CreditModel.ToDate.ToString("dd/MM/yyyy");

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.CreditModel.ivnList, columns);

            var summary = new List<ReportFooterNode>
                    {
                                new ReportFooterNode("Grand Total", Math.Round(VM.CreditModel.GrandTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
                    };

            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main, summary);
        }
        /// <summary>
        /// Both VM.FromDate and VM.ToDate must have values, since .Value throws
        /// InvalidOperationException on null. Trashlist is exported without a footer.
        /// </summary>
        private static void InvoiceTrashReport(InvoiceTrashVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string reportName = "Invoice Trash Report";
            string subTitle = VM.FromDate.Value.ToString("dd/MM/yyyy") + " to " + VM.ToDate.Value.ToString("dd/MM/yyyy");

            // Pull settings
            var columns = GetDefaultColumns(selectedReportType);

            // Transform on demand
            var main = ReportRowMapper.MapModelsToRows(VM.Trashlist, columns);
            RunReportExportSingle(extension, selectedReportType, reportName, subTitle, main);
        }


        /// <summary>
        /// Returns the column keys to show for the first grouping flag that is set, checked in the
        /// order GroupByDate, GroupByItem, GroupByCategory, GroupByInvoiceNo, SplitInvoice. Each
        /// set ignores case, so "qty" matches "Qty". A new set is built on every call. The
        /// GroupByItem and SplitInvoice sets hold the same eleven keys.
        /// </summary>
        internal static HashSet<string>? GetSalesByItemVisibleColumnValues(SalesByItemVM vm)
        {
            if (vm.GroupByDate)
                return new(StringComparer.OrdinalIgnoreCase) { "Date", "ItemName", "UID", "Qty", "TotalBuyingPrice", "TotalSellingPrice", "Discount", "MRP", "TotalMRP" };

            if (vm.GroupByItem)
                return new(StringComparer.OrdinalIgnoreCase) { "UID", "Code", "PartNo", "ItemName", "Measurement", "Qty", "TotalBuyingPrice", "TotalSellingPrice", "Discount", "MRP", "TotalMRP" };

            if (vm.GroupByCategory)
                return new(StringComparer.OrdinalIgnoreCase) { "Category", "Qty", "TotalBuyingPrice", "TotalSellingPrice", "Discount", "MRP", "TotalMRP" };

            if (vm.GroupByInvoiceNo)
                return new(StringComparer.OrdinalIgnoreCase) { "Date", "InvoiceNo", "CustomerName", "AgentName", "UID", "Code", "PartNo", "ItemName", "Qty", "TotalBuyingPrice", "TotalSellingPrice", "Discount", "MRP", "TotalMRP" };

            if (vm.SplitInvoice)
                return new(StringComparer.OrdinalIgnoreCase) { "UID", "Code", "PartNo", "ItemName", "Measurement", "Qty", "TotalBuyingPrice", "TotalSellingPrice", "Discount", "MRP", "TotalMRP" };

            // Null is the result only when none of the five flags is set.
            return null; // show all columns
        }

        /// <summary>
        /// Picks a column layout by exact, case-sensitive group name, so "item group" gets the
        /// default layout. A null name is treated as an empty string, and it also gets the default.
        /// Every branch returns a list, so this never returns null.
        /// </summary>
        internal static List<ReportDataNode>? GetSalesProfitColumnsForGroup(string profitGroup)
        {
            // The default layout is the only one with Invoice No and Quantity columns, ten in all.
            // The Item Group layout has nine columns and the other three layouts have eight.
            // Department Group titles its first column "Department" but passes "Category" as the
            // third argument.
            return (profitGroup ?? string.Empty) switch
            {
                "Item Group" => new List<ReportDataNode>
                {
                    new(1, "Item ID", "ItemId", 8, false, true),
                    new(2, "Item Name", "ItemName", 10, false, true),
                    new(3, "Measurement", "Measurement", 8, false, true),
                    new(4, "Buying Cost", "BuyingCost", 8, true, true),
                    new(5, "Total Buying With Tax", "TotalBuyingWithTax", 8, true, true),
                    new(6, "Selling Total", "SellingTotal", 8, true, true),
                    new(7, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                    new(8, "Profit", "Profit", 8, true, true),
                    new(9, "Net Profit %", "NetProfit", 8, true, true),
                },
                "Day Group" => new List<ReportDataNode>
                {
                    new(1, "Sales Date", "SalesDate", 11, false, true),
                    new(2, "Buying Cost", "BuyingCost", 8, true, true),
                    new(3, "Measurement", "Measurement", 8, false, true),
                    new(4, "Total Buying With Tax", "TotalBuyingWithTax", 8, true, true),
                    new(5, "Selling Total", "SellingTotal", 8, true, true),
                    new(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                    new(7, "Profit", "Profit", 8, true, true),
                    new(8, "Net Profit %", "NetProfit", 8, true, true),
                },
                "Customer Group" => new List<ReportDataNode>
                {
                    new(1, "Customer", "Customer", 10, false, true),
                    new(2, "Buying Cost", "BuyingCost", 8, true, true),
                    new(3, "Measurement", "Measurement", 8, false, true),
                    new(4, "Total Buying With Tax", "TotalBuyingWithTax", 8, true, true),
                    new(5, "Selling Total", "SellingTotal", 8, true, true),
                    new(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                    new(7, "Profit", "Profit", 8, true, true),
                    new(8, "Net Profit %", "NetProfit", 8, true, true),
                },
                "Department Group" => new List<ReportDataNode>
                {
                    new(1, "Department", "Category", 10, false, true),
                    new(2, "Buying Cost", "BuyingCost", 8, true, true),
                    new(3, "Measurement", "Measurement", 8, false, true),
                    new(4, "Total Buying With Tax", "TotalBuyingWithTax", 8, true, true),
                    new(5, "Selling Total", "SellingTotal", 8, true, true),
                    new(6, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                    new(7, "Profit", "Profit", 8, true, true),
                    new(8, "Net Profit %", "NetProfit", 8, true, true),
                },
                _ => new List<ReportDataNode>
                {
                    new(1, "Sales Date", "SalesDate", 11, false, true),
                    new(2, "Invoice No", "InvoiceNo", 8, false, true),
                    new(3, "Quantity", "Quantity", 5, true, true),
                    new(4, "Buying Cost", "BuyingCost", 8, true, true),
                    new(5, "Measurement", "Measurement", 8, false, true),
                    new(6, "Total Buying With Tax", "TotalBuyingWithTax", 8, true, true),
                    new(7, "Selling Total", "SellingTotal", 8, true, true),
                    new(8, "Total Selling With Tax", "TotalSellingWithTax", 8, true, true),
                    new(9, "Profit", "Profit", 8, true, true),
                    new(10, "Net Profit %", "NetProfit", 8, true, true),
                },
            };
        }
    }
}
