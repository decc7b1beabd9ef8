/*
 * Builds the finance report exports. Each private method takes a finance view model and formats a
 * heading and a date-range subheading. It then asks for the report type's default column layout
 * and maps the view model's records into ReportDataNode rows through ReportRowMapper. Footer nodes
 * carry amounts rounded to the runtime currency's decimal places. Everything is then handed to a
 * single, two-column or four-column RunReportExport routine. The account statement is the one
 * async path: it can load entry items first, place item rows under their transactions, and append
 * total and balance rows in place of footers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
		/// <summary>
		/// Builds four independent sections: direct expense, direct income, indirect expense and
		/// indirect income. Each section is flattened from grouped accounts with SelectMany, so the
		/// group level is dropped and only the account rows of every group appear, in group order.
		/// </summary>
		private static void ProfitAndLoss(VM.Finance.ProfitLossVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Profit & Loss";
			// In a .NET custom format the "/" is replaced by the current culture's date separator,
			// so the subheading may not show slashes in every culture.
			string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");
			// Body columns
			var (directExpCols, directIncmColumns, indirectExpColumns, indirectIncmColumns) = GetDefaultFourColumns(selectedReportType);
			// Body Rows
			List<Models.ReportDataNode> DEList = ReportRowMapper.MapModelsToRows(VM.PL.PLDirectExpenseGrouped.SelectMany(x => x.AccList), directExpCols);
			// Each row list is mapped with the column set returned in the same tuple position, so
			// the order of the deconstruction above must match the order of the sections.
			List<Models.ReportDataNode> DIList = ReportRowMapper.MapModelsToRows(VM.PL.PLDirectIncomeGrouped.SelectMany(x => x.AccList), directIncmColumns);
			List<Models.ReportDataNode> IEList = ReportRowMapper.MapModelsToRows(VM.PL.PLIndirectExpenseGrouped.SelectMany(x => x.AccList), indirectExpColumns);
			List<Models.ReportDataNode> IIList = ReportRowMapper.MapModelsToRows(VM.PL.PLIndirectIncomeGrouped.SelectMany(x => x.AccList), indirectIncmColumns);
			// Footer
			var DEFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode(VM.PL.PLDirectExpenseFooterText, Math.Round(VM.PL.PLDirectExpenseFooterValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
														new Models.ReportFooterNode("", Math.Round(VM.PL.PLDirectExpenseFooterTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			// Direct sections carry two footers: one labelled with the view model's text and an
			// unlabelled one holding the section total. Math.Round uses midpoint-to-even rounding,
			// so 0.125 with two currency decimals becomes 0.12. ToString then formats with the
			// current culture.
			var DIFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode(VM.PL.PLDirectIncomeFooterText, Math.Round(VM.PL.PLDirectIncomeFooterValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
														new Models.ReportFooterNode("", Math.Round(VM.PL.PLDirectIncomeFooterTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };

			// Indirect sections mirror the direct ones, but their second footer is labelled
			// "Total".
			var IEFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode(VM.PL.PLIndirectExpenseFooterText, Math.Round(VM.PL.PLIndirectExpenseFooterValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
														new Models.ReportFooterNode("Total", Math.Round(VM.PL.PLIndirectExpenseFooterTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			var IIFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode(VM.PL.PLIndirectIncomeFooterText, Math.Round(VM.PL.PLIndirectIncomeFooterValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
														new Models.ReportFooterNode("Total", Math.Round(VM.PL.PLIndirectIncomeFooterTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			// Report Execution
			RunReportExportFourColumn(extension, selectedReportType, Heading, SubHead, DEList, DIList, IEList, IIList, DEFooters, DIFooters, IEFooters, IIFooters);
		}
		/// <summary>
		/// Produces a single-table cheque report with one row per transaction.
		/// </summary>
		private static void ChequeManagement(VM.Finance.ChequeManagementVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Cheque Report";
			string SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
			//Body, Heade and Footer
			var columns = GetDefaultColumns(selectedReportType);
			List<Models.ReportDataNode> DataRows = ReportRowMapper.MapModelsToRows(VM.Acctransactions, columns);
			// Count enumerates Acctransactions, and an empty list gives "0". Total is taken from
			// VM.Total rather than summed from the rows, so it only matches the table if the view
			// model keeps the two in step.
			var footers = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Count", VM.Acctransactions.Count().ToString(), true),
														new Models.ReportFooterNode("Total", Math.Round(VM.Total, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			// Report Execution
			RunReportExportSingle(extension, selectedReportType, Heading, SubHead, DataRows, footers);
		}
		/// <summary>
		/// Two-column report: receipts are passed as the first side and payments as the second.
		/// Each side is flattened from its groups' account lists and ends with one total footer.
		/// </summary>
		private static void PaymentReceipt(VM.Finance.PaymentReceiptVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Payment & Receipt";
			string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");
			// Body columns
			var (reciptsColumns, paymentColumns) = GetDefaultTwoColumns(selectedReportType);
			// Body Rows
			List<Models.ReportDataNode> Receipt = ReportRowMapper.MapModelsToRows(VM.PR_ReceiptGrouped.SelectMany(x => x.AccList), reciptsColumns);
			// Uses the second column set from GetDefaultTwoColumns, keeping the pairing with the
			// second argument of RunReportExportTwoColumn.
			List<Models.ReportDataNode> Payment = ReportRowMapper.MapModelsToRows(VM.PR_PaymentGrouped.SelectMany(x => x.AccList), paymentColumns);
			// Footer
			var recFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Total Receipt", Math.Round(VM.ReceiptTotal,Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			var payFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Total Payment", Math.Round(VM.PaymentTotal, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			// Report Execution
			RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, Receipt, Payment, recFooters, payFooters);
		}
		/// <summary>
		/// Balance sheet for a single date, so the subheading uses only toDate.
		/// </summary>
		private static void BalanceSheet(VM.Finance.BalanceSheetVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Balance Sheet";
			string SubHead = "As of " + VM.toDate.ToString("dd/MM/yyyy");
			// Body columns
			var (liabilitiesColumns, assetsColumns) = GetDefaultTwoColumns(selectedReportType);
			// Body Rows
			List<Models.ReportDataNode> Liabilities = ReportRowMapper.MapModelsToRows(VM.BS.BSLiabilityGrouped, liabilitiesColumns);
			// Unlike the other two-column reports, the grouped collections are mapped directly
			// without SelectMany, so each row comes from a group model rather than from individual
			// accounts.
			List<Models.ReportDataNode> Assets = ReportRowMapper.MapModelsToRows(VM.BS.BSAssetsGrouped, assetsColumns);
			// Footer
			var liaFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Total Liabilities", Math.Round(VM.BS.BSLiabilitySum, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			// This is the only two-column call here that passes localized side titles, taken from
			// the language resources.
			var assFooters = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Total Assets", Math.Round(VM.BS.BSAssetsSum, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true) };
			// Report Execution
			RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, Liabilities, Assets, liaFooters, assFooters, Properties.language.lang.Liabilities, Properties.language.lang.Assets);
		}
		/// <summary>
		/// Income and expenditure account laid out as two sides. The excess amount is written on
		/// the side with the smaller total so that both sides balance.
		/// </summary>
		private static void IncomeExpenditure(VM.Finance.IncExpVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Income & Expenditure";
			string SubHead = VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");
			// Body columns
			var (expendColumns, incmColumns) = GetDefaultTwoColumns(selectedReportType);
			// Body Rows
			List<Models.ReportDataNode> Expenditure = ReportRowMapper.MapModelsToRows(VM.IE.IE_ExpenditureGrouped.SelectMany(x => x.AccList), expendColumns);
			List<Models.ReportDataNode> Income = ReportRowMapper.MapModelsToRows(VM.IE.IE_IncomeGrouped.SelectMany(x => x.AccList), incmColumns);
			// Footer
			var expenditureFooters = new List<Models.ReportFooterNode>();
			// When income is greater, the excess footer goes under expenditure, before that side's
			// Total. If neither flag is set, each side shows only its Total.
			if (VM.IE.IncomeIsGreater)
            {
				expenditureFooters.Add(new Models.ReportFooterNode("Excess of income over expenditure", Math.Round(VM.IE.IE_ExcessValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
			}
			expenditureFooters.Add(new Models.ReportFooterNode("Total", Math.Round(VM.IE.ExpenditureTotalValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
			var incomeFooters = new List<Models.ReportFooterNode>();
			// This is the mirror case: an expenditure excess is listed on the income side, also
			// ahead of the Total footer.
			if (VM.IE.ExpenditureIsGreater)
			{
				incomeFooters.Add(new Models.ReportFooterNode("Excess of expenditure over income", Math.Round(VM.IE.IE_ExcessValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
			}
			incomeFooters.Add(new Models.ReportFooterNode("Total", Math.Round(VM.IE.IncomeTotalValue, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));
			// Report Execution
			RunReportExportTwoColumn(extension, selectedReportType, Heading, SubHead, Expenditure, Income, expenditureFooters, incomeFooters);
		}
		/// <summary>
		/// Single-table receipt list with a Count footer and a total footer. The total footer
		/// passes false as its last argument, whereas Count passes true.
		/// </summary>
		private static void ReceiptReport(VM.Finance.ReceiptReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Receipt Report";
			// The date range comes from the search criteria stored on the report model, not from
			// top-level view model dates.
			string SubHead = VM.ReceiptMainReport.RecSearch.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.ReceiptMainReport.RecSearch.DateTo.ToString("dd/MM/yyyy");
			//Body, Heade and Footer
			var columns = GetDefaultColumns(selectedReportType);
			List<Models.ReportDataNode> DataRows = ReportRowMapper.MapModelsToRows(VM.ReceiptMainReport.ReceiptList, columns);
			var footers = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Count", VM.ReceiptMainReport.ReceiptList.Count().ToString(), true),
														new Models.ReportFooterNode("Total Receipt", Math.Round(VM.ReceiptMainReport.TotalAmount, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)};
			// Report Execution
			RunReportExportSingle(extension, selectedReportType, Heading, SubHead, DataRows, footers);
		}
		/// <summary>
		/// Payment report built from the same ReceiptReportVM shape as ReceiptReport. It reads the
		/// same ReceiptMainReport fields and differs only in its heading and total label.
		/// </summary>
		private static void PaymentReport(VM.Finance.ReceiptReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Payment Report";
			string SubHead = VM.ReceiptMainReport.RecSearch.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.ReceiptMainReport.RecSearch.DateTo.ToString("dd/MM/yyyy");
			//Body, Heade and Footer
			var columns = GetDefaultColumns(selectedReportType);
			List<Models.ReportDataNode> DataRows = ReportRowMapper.MapModelsToRows(VM.ReceiptMainReport.ReceiptList, columns);
			var footers = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Count", VM.ReceiptMainReport.ReceiptList.Count().ToString(), true),
														new Models.ReportFooterNode("Total Payments", Math.Round(VM.ReceiptMainReport.TotalAmount, Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString() ,false)};
			// Report Execution
			RunReportExportSingle(extension, selectedReportType, Heading, SubHead, DataRows, footers);
		}
		/// <summary>
		/// Single-table bank reconciliation report.
		/// </summary>
		private static void BankReconcilliation(VM.Finance.ReconciliationVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Bank Reconcilliation";
			string SubHead = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");
			//Body, Heade and Footer
			var columns = GetDefaultColumns(selectedReportType);
			List<Models.ReportDataNode> DataRows = ReportRowMapper.MapModelsToRows(VM.Reconciliations, columns);
			// Total Credit is computed here by summing Credit across all reconciliations, and an
			// empty list sums to 0.
			var footers = new List<Models.ReportFooterNode> { new Models.ReportFooterNode("Count", VM.Reconciliations.Count().ToString(), true),
														new Models.ReportFooterNode("Total Credit", Math.Round(VM.Reconciliations.Sum(x => x.Credit), Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false) };
			// Report Execution
			RunReportExportSingle(extension, selectedReportType, Heading, SubHead, DataRows, footers);
		}
		/// <summary>
		/// Account statement export. It chooses columns, loads entry items if needed, builds rows,
		/// then appends two summary rows. The footer argument is null because the totals travel as
		/// rows.
		/// </summary>
		private static async System.Threading.Tasks.Task AccountStatementAsync(VM.Finance.AccStatementVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			string Heading = "Account Statement of  " + VM.SelectedAccount.Name;
			string SubHead = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
			// Detail view uses the widened item-aware layout, while summary view uses the report
			// type's default columns.
			var _rowPaths = VM.ShowDetailView ? GetAccStatementExportColumns(true) : GetDefaultColumns(selectedReportType);
			if (VM.ShowDetailView)
			{
				// The load must finish before FilteredGroupedAccStatement is read below, because
				// detail rows depend on each group's HasEntryItems and EntryItemList.
				await VM.EnsureEntryItemsForExportAsync();
			}
			var _groups = VM.FilteredGroupedAccStatement;
			List<Models.ReportDataNode> DataRows = VM.ShowDetailView
				? BuildAccStatementRowsWithDetails(_groups, _rowPaths)
				: ReportRowMapper.MapModelsToRows(_groups.Select(x => x.TopModel), _rowPaths);
			// Totals are appended first and the final balance last, both after all data rows.
			DataRows.Add(BuildAccStatementTotalRow(_rowPaths, VM));
			DataRows.Add(BuildAccStatementBalanceRow(_rowPaths, VM));
			RunReportExportSingle(extension, selectedReportType, Heading, SubHead, DataRows, null);
		}

		/// <summary>
		/// Builds a summary node whose children mirror every column in order. The "Total" label
		/// goes into the first column, in column order, whose Value is Date or AccountName. If
		/// neither exists, the fallback "Date" matches no column and no label appears.
		/// </summary>
		private static Models.ReportDataNode BuildAccStatementTotalRow(
			List<Models.ReportDataNode> columnPaths,
			VM.Finance.AccStatementVM VM)
		{
			var firstTextCol = columnPaths.FirstOrDefault(c => c.Value == "Date" || c.Value == "AccountName")?.Value ?? "Date";
			var totalRowItems = columnPaths.Select(col =>
			{
				// Debit and credit cells take the view model's preformatted totals, and every
				// other cell is left blank.
				string text = col.Value switch
				{
					var v when v == firstTextCol => "Total",
					"DebitString" => VM.TotalDebitString,
					"CreditString" => VM.TotalCreditString,
					_ => ""
				};
				// Key is set to the column's Value so each cell stays tied to its column path.
				return new Models.ReportDataNode(col.OrderNo, col.Title, text, col.Width, col.IsNumeric, true) { Key = col.Value };
			}).ToList();

			return new Models.ReportDataNode { Children = totalRowItems, IsChild = false, IsSummary = true };
		}

		/// <summary>
		/// Builds a summary node in which only the BalanceString column holds the final balance and
		/// every other cell is empty.
		/// </summary>
		private static Models.ReportDataNode BuildAccStatementBalanceRow(
			List<Models.ReportDataNode> columnPaths,
			VM.Finance.AccStatementVM VM)
		{
			var balanceItems = columnPaths.Select(col =>
			{
				string text = col.Value == "BalanceString" ? VM.FinalBalanceString : "";
				return new Models.ReportDataNode(col.OrderNo, col.Title, text, col.Width, col.IsNumeric, true) { Key = col.Value };
			}).ToList();

			return new Models.ReportDataNode { Children = balanceItems, IsChild = false, IsSummary = true };
		}

		/// <summary>
		/// Walks the groups in order, emitting each transaction row and then that transaction's
		/// item rows directly beneath it.
		/// </summary>
		private static List<Models.ReportDataNode> BuildAccStatementRowsWithDetails(
			IList<VM.Finance.AccStatementListTemp> groups,
			List<Models.ReportDataNode> columnPaths)
		{
			var result = new List<Models.ReportDataNode>();
			// Read once so every item amount uses the same currency precision.
			int decimals = Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

			foreach (var g in groups)
			{
				// Transaction row
				var txRow = ReportRowMapper.MapModelsToRows(new[] { g.TopModel }, columnPaths);
				// Mark the last transaction row in the group when item rows follow it.
				if (g.HasEntryItems && txRow.Count > 0)
				{
					// The Note tag marks the transaction row that item rows follow.
					txRow[txRow.Count - 1].Note = "AccStatementInvoiceWithItems";
				}
				result.AddRange(txRow);

				// Groups without entry items contribute only their transaction row.
				if (!g.HasEntryItems) continue;

				// Item detail rows
				foreach (var item in g.EntryItemList)
				{
					// InvariantCulture with "N" plus the currency decimals gives group separators
					// and fixed decimals, so 1234.5 with 2 decimals becomes "1,234.50". The
					// footers above use the current culture instead.
					string rate = item.EffectiveRate.ToString("N" + decimals.ToString(), CultureInfo.InvariantCulture);
					// "0.###" drops trailing zeros and keeps at most three decimals, so 2.5 gives
					// "2.5", 3 gives "3", and 1.23456 gives "1.235".
					string qty = item.ItemQty.ToString("0.###", CultureInfo.InvariantCulture);
					string total = item.GTotal.ToString("N" + decimals.ToString(), CultureInfo.InvariantCulture);
					// The item name is trimmed, a null name becomes an empty cell, and false
					// selects the "ItemTable" note.
					result.Add(BuildAccStatementItemTableRow(columnPaths, item.ItemName?.Trim() ?? "", rate, qty, total, false));
				}
			}

			return result;
		}

		/// <summary>
		/// With includeItemDetails false, the default column list itself is returned unchanged.
		/// Otherwise each column is copied with fixed widths for the named columns, and any other
		/// column keeps its width.
		/// </summary>
		private static List<Models.ReportDataNode> GetAccStatementExportColumns(bool includeItemDetails)
		{
			var defaultCols = GetDefaultColumns(Constants.PelbeVanReports.AccountStatement);
			if (!includeItemDetails) return defaultCols;
			return defaultCols
				.Select(c => new Models.ReportDataNode(c.OrderNo, c.Title, c.Value,
					c.Value switch
					{
						"Date" => 9,
						"AccountName" => 28,
						"Reference" => 6,
						"Details" => 7,
						"DebitString" or "CreditString" or "BalanceString" => 8,
						_ => c.Width
					}, c.IsNumeric, true)
				{
					// The remaining display properties are copied so the widened layout keeps each
					// column's visibility and note.
					Key = c.Key,
					DefaultVisibility = c.DefaultVisibility,
					IsVisible = c.IsVisible,
					ShowInReport = c.ShowInReport,
					Note = c.Note
				}).ToList();
		}

		/// <summary>
		/// Reuses the transaction columns to hold item fields: name under AccountName, rate under
		/// Reference, quantity under Date, and total under DebitString. Any other column is blank.
		/// The node is flagged as a child and tagged "ItemTableHeader" or "ItemTable".
		/// </summary>
		private static Models.ReportDataNode BuildAccStatementItemTableRow(
			List<Models.ReportDataNode> columnPaths,
			string itemName,
			string rate,
			string qty,
			string total,
			bool isHeader)
		{
			var items = columnPaths.Select(col =>
			{
				string text = col.Value switch
				{
					"AccountName" => itemName,
					"Reference" => rate,
					"Date" => qty,
					"DebitString" => total,
					_ => ""
				};
				return new Models.ReportDataNode(col.OrderNo, col.Title, text, col.Width, col.IsNumeric, true) { Key = col.Value };
			}).ToList();

			return new Models.ReportDataNode
			{
				Children = items,
				IsChild = true,
				Note = isHeader ? "ItemTableHeader" : "ItemTable"
			};
		}
		/// <summary>
		/// MIS report with one table of rows, called without a footer list.
		/// </summary>
		private static void MISReport(VM.Finance.vmCmiReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
		{
			// Header
			string Heading = "Management Information System (MIS) Report";
			string SubHead = VM.main.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.main.Dateto.ToString("dd/MM/yyyy");
			//Body, Heade and Footer
			var columns = GetDefaultColumns(selectedReportType);
			List<Models.ReportDataNode> DataRows = ReportRowMapper.MapModelsToRows(VM.MisDataExpList, columns);
			// Report Execution
			RunReportExportSingle(extension, selectedReportType, Heading, SubHead, DataRows);
		}
	}
}
