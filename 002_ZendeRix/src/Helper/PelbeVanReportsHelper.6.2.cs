using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.BusinessStatus;
using ZendeRix.Models.JournalModels;
using ZendeRix.Properties.language;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Report;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {

        private static void ProfitAndLoss(ProfitLossVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Profit & Loss";
            // In a custom format, "/" is replaced by the current culture's date separator, so the
            // separator shown can differ between machines. Day and month are always padded to two
            // digits.
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultFourColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;
            var rw3Path = colPaths.Item3;
            var rw4Path = colPaths.Item4;

            // Each grouped list is flattened into its accounts; group headings are not exported,
            // only the account rows.
            var rw1 = ReportRowMapper.MapModelsToRows(VM.PL.PLDirectExpenseGrouped.SelectMany(x => x.AccList), rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.PL.PLDirectIncomeGrouped.SelectMany(x => x.AccList), rw2Path);
            var rw3 = ReportRowMapper.MapModelsToRows(VM.PL.PLIndirectExpenseGrouped.SelectMany(x => x.AccList), rw3Path);
            var rw4 = ReportRowMapper.MapModelsToRows(VM.PL.PLIndirectIncomeGrouped.SelectMany(x => x.AccList), rw4Path);

            // Rounding uses the currency's decimal count with Math.Round's default
            // midpoint-to-even rule, so 2.125 at two decimals becomes 2.12. ToString() then uses
            // the current culture with no group separators, unlike the item rows.
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLDirectExpenseFooterText, Math.Round(VM.PL.PLDirectExpenseFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("", Math.Round(VM.PL.PLDirectExpenseFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw2Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLDirectIncomeFooterText, Math.Round(VM.PL.PLDirectIncomeFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("", Math.Round(VM.PL.PLDirectIncomeFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw3Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLIndirectExpenseFooterText, Math.Round(VM.PL.PLIndirectExpenseFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("Total", Math.Round(VM.PL.PLIndirectExpenseFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw4Footer = new List<ReportFooterNode>() { new ReportFooterNode(VM.PL.PLIndirectIncomeFooterText, Math.Round(VM.PL.PLIndirectIncomeFooterValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
                new ReportFooterNode("Total", Math.Round(VM.PL.PLIndirectIncomeFooterTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            // The row lists and footers are passed in the same order as the four column paths:
            // direct expense, direct income, indirect expense, indirect income.
            RunReportExportFourColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw3, rw4, rw1Footer, rw2Footer, rw3Footer, rw4Footer);
        }

        private static void ChequeManagement(ChequeManagementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Cheque Report";
            string SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            // Columns and rows share the same list instance.
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.Acctransactions, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.Acctransactions.Count().ToString(), true),
                new ReportFooterNode("Total", Math.Round(VM.Total,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);
        }

        private static void PaymentReceipt(PaymentReceiptVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Payment & Receipt";
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultTwoColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.PR_ReceiptGrouped.SelectMany(x => x.AccList), rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.PR_PaymentGrouped.SelectMany(x => x.AccList), rw2Path);

            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Receipt", Math.Round(VM.ReceiptTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw2Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Payment", Math.Round(VM.PaymentTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw1Footer, rw2Footer, null, null);

        }

        private static void BalanceSheet(BalanceSheetVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Balance Sheet";
            string SubHead = "As of " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultTwoColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;

            // Unlike the other two-column reports, the grouped lists are mapped directly and not
            // flattened into accounts.
            var rw1 = ReportRowMapper.MapModelsToRows(VM.BS.BSLiabilityGrouped, rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.BS.BSAssetsGrouped, rw2Path);

            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Liabilities", Math.Round(VM.BS.BSLiabilitySum,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
            var rw2Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Assets", Math.Round(VM.BS.BSAssetsSum,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

            // Liabilities fill the first column and assets the second, with localized headings;
            // the other two-column reports pass null headings.
            RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw1Footer, rw2Footer, lang.Liabilities, lang.Assets);
        }

        private static void IncomeExpenditure(IncExpVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Income & Expenditure";
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultTwoColumns(selectedReportType);

            var rw1Path = colPaths.Item1;
            var rw2Path = colPaths.Item2;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.IE.IE_ExpenditureGrouped.SelectMany(x => x.AccList), rw1Path);
            var rw2 = ReportRowMapper.MapModelsToRows(VM.IE.IE_IncomeGrouped.SelectMany(x => x.AccList), rw2Path);

            var rw1Footer = new List<ReportFooterNode>();
            var rw2Footer = new List<ReportFooterNode>();
            // The excess goes on the expenditure side when income is larger, as the balancing
            // figure; if neither flag is set, neither side gets an excess line.
            if (VM.IE.IncomeIsGreater)
            {
                rw1Footer.Add(new ReportFooterNode("Excess of income over expenditure", Math.Round(VM.IE.IE_ExcessValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
            }
            rw1Footer.Add(new ReportFooterNode("Total", Math.Round(VM.IE.ExpenditureTotalValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));

            // The same IE_ExcessValue is used on the income side when expenditure is larger.
            if (VM.IE.ExpenditureIsGreater)
            {
                rw2Footer.Add(new ReportFooterNode("Excess of expenditure over income", Math.Round(VM.IE.IE_ExcessValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
            }
            rw2Footer.Add(new ReportFooterNode("Total", Math.Round(VM.IE.IncomeTotalValue,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));

            RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, rw1, rw2, rw1Footer, rw2Footer, null, null);

        }

        private static void ReceiptReport(ReceiptReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Receipt Report";
            string SubHead = VM.ReceiptMainReport.RecSearch.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.ReceiptMainReport.RecSearch.DateTo.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.ReceiptMainReport.ReceiptList, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.ReceiptMainReport.ReceiptList.Count().ToString(), true),
                new ReportFooterNode("Total Receipt", Math.Round(VM.ReceiptMainReport.TotalAmount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);

        }

        private static void PaymentReport(ReceiptReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Payment Report";
            string SubHead = VM.ReceiptMainReport.RecSearch.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.ReceiptMainReport.RecSearch.DateTo.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.ReceiptMainReport.ReceiptList, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.ReceiptMainReport.ReceiptList.Count().ToString(), true),
                new ReportFooterNode("Total Payments", Math.Round(VM.ReceiptMainReport.TotalAmount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);

        }

        private static void BankReconcilliation(ReconciliationVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Bank Reconcilliation";
            string SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.Reconciliations, rowPaths);
            // Total Credit is summed from the exported rows, not read from a total on the view
            // model.
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Count", VM.Reconciliations.Count().ToString(), true),
                new ReportFooterNode("Total Credit", Math.Round(VM.Reconciliations.Sum(x=>x.Credit),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);

        }

        private static async Task AccountStatementAsync(AccStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Account Statement of " + " " + VM.SelectedAccount.Name;
            string SubHead = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            // With the detail view on, item rows follow each transaction row.
            var rowPaths = VM.ShowDetailView
                ? GetAccStatementExportColumns(includeItemDetails: true)
                : GetDefaultColumns(selectedReportType);

            if (VM.ShowDetailView)
            {
                // Item lines must be loaded before FilteredGroupedAccStatement is read below, or
                // the groups would be exported without their EntryItemList contents.
                await VM.EnsureEntryItemsForExportAsync();
            }

            var accStatements = VM.FilteredGroupedAccStatement;

            // Without the detail view, only each group's top transaction row is exported.
            var rows = VM.ShowDetailView
                ? BuildAccStatementRowsWithDetails(accStatements, rowPaths)
                : ReportRowMapper.MapModelsToRows(accStatements.Select(x => x.TopModel), rowPaths);

            // These footer values come preformatted from the view model and are not rounded here.
            var rw1Footer = new List<ReportFooterNode>(){ new ReportFooterNode("Total Debit", VM.TotalDebitString, false),
                new ReportFooterNode("Total Credit", VM.TotalCreditString, false), new ReportFooterNode("Balance", VM.FinalBalanceString, false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rows, rw1Footer, null);
        }

        /// <summary>
        /// Builds export rows: one parent row per transaction, followed by one item row
        /// (item, rate, qty, total) for each of its entry items. Parents with items are
        /// marked with the note "AccStatementInvoiceWithItems".
        /// </summary>
        private static List<ReportDataNode> BuildAccStatementRowsWithDetails(
            IList<AccStatementListTemp> groups,
            List<ReportDataNode> columnPaths)
        {
            var result = new List<ReportDataNode>();
            int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

            foreach (var group in groups)
            {
                var parentNodes = ReportRowMapper.MapModelsToRows(new[] { group.TopModel }, columnPaths);
                if (group.HasEntryItems && parentNodes.Count > 0)
                {
                    // Only the last node mapped for the transaction gets the note, because the
                    // item rows are appended right after it.
                    parentNodes[parentNodes.Count - 1].Note = "AccStatementInvoiceWithItems";
                }

                result.AddRange(parentNodes);

                if (group.HasEntryItems)
                {
                    foreach (var item in group.EntryItemList)
                    {
                        // Rate and total use invariant culture with the currency's decimal count
                        // and group separators, so the output doesn't depend on the machine's
                        // culture; with dec = 2, 1234.5 becomes "1,234.50".
                        var rateStr = item.EffectiveRate.ToString("N" + dec.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        // Quantity shows at most three decimals and drops trailing zeros, so 2.500
                        // becomes "2.5" and 3 becomes "3".
                        var qtyStr = item.ItemQty.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        var totalStr = item.GTotal.ToString("N" + dec.ToString(), System.Globalization.CultureInfo.InvariantCulture);

                        // A null item name becomes an empty cell, and surrounding whitespace is
                        // trimmed.
                        result.Add(BuildAccStatementItemTableRow(columnPaths, item.ItemName?.Trim() ?? "", rateStr, qtyStr, totalStr, isHeader: false));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Columns for Account Statement export. With item details, the default columns
        /// are copied with narrower widths.
        /// </summary>
        private static List<ReportDataNode> GetAccStatementExportColumns(bool includeItemDetails)
        {
            var baseCols = GetDefaultColumns(PelbeVanReports.AccountStatement);
            if (!includeItemDetails) return baseCols;

            // New nodes are built so the default column list is not altered; only the named
            // columns are narrowed, and any other column keeps its own width.
            var result = baseCols.Select(c => new ReportDataNode(
                c.OrderNo, c.Title, c.Value,
                c.Value switch
                {
                    "Date" => 9,
                    "AccountName" => 30,
                    "Reference" => 6,
                    "Details" => 7,
                    "DebitString" or "CreditString" or "BalanceString" => 7,
                    _ => c.Width
                },
                c.IsNumeric, true)
            {
                // Key, visibility and note aren't constructor arguments, so they are copied here
                // to keep the narrowed columns behaving like the defaults.
                Key = c.Key,
                DefaultVisibility = c.DefaultVisibility,
                IsVisible = c.IsVisible,
                ShowInReport = c.ShowInReport,
                Note = c.Note
            }).ToList();

            return result;
        }

        /// <summary>
        /// Returns a child row with the same columns as columnPaths.
        /// Item → AccountName col; Rate → Reference col; Qty → Date col; Total → DebitString col.
        /// All other columns are left empty.
        /// </summary>
        private static ReportDataNode BuildAccStatementItemTableRow(
            List<ReportDataNode> columnPaths,
            string itemName,
            string rate,
            string qty,
            string total,
            bool isHeader)
        {
            // Each item row keeps every column of the parent layout, so its cells line up under
            // the transaction columns; only four columns take item values and the rest stay empty.
            var children = columnPaths.Select(col => new ReportDataNode(col.OrderNo, col.Title, col.Value switch
            {
                "AccountName" => itemName,
                "Reference" => rate,
                "Date" => qty,
                "DebitString" => total,
                _ => ""
            }, col.Width, col.IsNumeric, true)
            {
                // The child is keyed by the column's property path (Value), not by the source
                // column's Key.
                Key = col.Value
            }).ToList();

            // The wrapper row has no title or value of its own; IsChild and the note mark it as an
            // item row rather than a transaction.
            return new ReportDataNode
            {
                Children = children,
                IsChild = true,
                Note = isHeader ? "ItemTableHeader" : "ItemTable"
            };
        }

        private static void MISReport(vmCmiReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Management Information System (MIS) Report";
            string SubHead = VM.main.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.main.Dateto.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.MisDataExpList, rowPaths);

            // This report has no footer.
            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, null, null);


        }

        private static void JournalReport(journalReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Journal Report";
            string SubHead = VM.Jmain.SearchJournal.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.Jmain.SearchJournal.DateTo.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.Jmain.JournalList, rowPaths);
            var rw1Footer = new List<ReportFooterNode>() { new ReportFooterNode("Total Debit", Math.Round(VM.TotalSumDebit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
                new ReportFooterNode("Total Credit", Math.Round(VM.TotalSumCredit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, rw1Footer, null);
        }

        private static void TrialBalance(TrialBalanceVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string Heading = "Trial Balance";
            string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");

            var colPaths = GetDefaultColumns(selectedReportType);
            var rowPaths = colPaths;

            var rw1 = ReportRowMapper.MapModelsToRows(VM.trial.groupedTrialBalance, rowPaths);

            // The profit-or-loss line is built by hand and appended after the grouped rows, so it
            // is always the last row. Its amounts are rounded to currency decimals and formatted
            // with the current culture.
            ReportDataNode data = new ReportDataNode()
            {
                Title = "Profit or Loss",
                Value = null,
                Children = new List<ReportDataNode>
                 {
                     new ReportDataNode(3, "Particular", "", 10, false, true),
                     new ReportDataNode( 5, "Opening", $"{Math.Round(VM.trial.TrbalPF.opening,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true),
                     new ReportDataNode(6, "Debit", $"{Math.Round(VM.trial.TrbalPF.Debit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true),
                     new ReportDataNode( 7, "Credit", $"{Math.Round(VM.trial.TrbalPF.Credit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true),
                     new ReportDataNode( 8, "Balance", $"{Math.Round(VM.trial.TrbalPF.balance,PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}", 10, false, true)
                 }
            };

            rw1.Add(data);

            RunReportExportSingle(extension, selectedReportType, Heading, SubHead, rw1, null, null);
        }

    }
}
