using System;
using System.Collections.Generic;
using System.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Accounts;
using ZendeRix.VM.Payroll;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Settings;

namespace ZendeRix.Helper
{
	public partial class PelbeVanReportsHelper
	{
		private static void AgentReport(InvoiceReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Agent Report";
			// In a .NET custom format, "/" becomes the current culture's date separator, so the
			// printed separator can differ from "/". The counter reports use a literal "-".
			var SummaryDetail = "Agent Report " + VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.InvoiceReportMain, ColumnDictionary);


			// Each amount is rounded to the currency's decimal count with Math.Round's default
			// to-even rule. At 0 decimals, 2.5 becomes 2 and 3.5 becomes 4. Only Agent Commision
			// and Total Sales pass true as the third argument.
			List<ReportFooterNode> generalfooterModel = new List<ReportFooterNode>
			{
				new ReportFooterNode
				{
					Title = "Payment Modes",
					Children = new List<ReportFooterNode>
					{
						new ReportFooterNode("Cash", Math.Round(VM.TotalCashAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("UPI", Math.Round(VM.TotalUPIAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("Card", Math.Round(VM.TotalCardAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("DUE", Math.Round(VM.TotalDueAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("Used Wallet", Math.Round(VM.TotalWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("Added Wallet", Math.Round(VM.TotalAddedWalletAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
					}
				},
				
				new ReportFooterNode("Total Invoice Count", VM.InvoiceReportMain.Count().ToString(), false),

				new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Round off", Math.Round(VM.TotalRoundOff,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Advance", Math.Round(VM.TotalAdvance,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Freight", Math.Round(VM.TotalShipping,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Agent Commision", Math.Round(VM.TotalAgentCommision,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
				new ReportFooterNode("Total Sales", Math.Round(VM.TotalInoviceAmount,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
			};


			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, generalfooterModel, null);
			
		}

		private static void InvoiceItemsSummaryReport(InvoiceReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Sales Items Summary";
			var SummaryDetail = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			var ColumnDictionary = GetDefaultColumns(selectedReportType);
			var commonlyItems = ItemsModel._itemList?.ItemList;

			var allItems = VM.InvoiceReportMain
				.SelectMany(inv => inv.InvoiceItemList.Select(it =>
				{
					// The lambda writes InvoiceNo and any filled-in Category back onto the item
					// objects held by VM.InvoiceReportMain. Those objects keep the changes after
					// the report is built.
					it.InvoiceNo = inv.InvoiceNo;

					if (string.IsNullOrEmpty(it.Category))
					{
						// UID is compared as a string against ItemId. When the item list is null
						// or has no match, the category becomes "Uncategorized".
						var itemMaster = commonlyItems?.FirstOrDefault(x => x.UID.ToString() == it.ItemId);
						it.Category = itemMaster?.Category ?? "Uncategorized";
					}
					return it;
				}))
				.ToList();

			// Rows merge only when the trimmed id, name and variant index, code and name all
			// match. The same id under two names stays two rows. Tax, Supplier, Category and
			// moreDetails come from the first line in each group. Quantities 1.25 and 0.3334 sum
			// to 1.5834 and are stored as 1.583.
			List<InvoiceReportSingle.InvoiceItemSingleModel> AggregateByUidAndVariant(IEnumerable<InvoiceReportSingle.InvoiceItemSingleModel> src) =>
		 src
		   .GroupBy(it => (
			   id: (it.ItemId ?? "").Trim(),
			   name: it.ItemName ?? "",
			   vi: it.moreDetails?.VIdx ?? 0,     // variant index
			   vc: it.moreDetails?.VCode ?? "",   // variant code (for safety)
			   vn: it.moreDetails?.VName ?? ""    // variant name
		   ))
		   .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
		   {
			   ItemId = g.Key.id.ToString(),
			   ItemName = g.First().ItemName,
			   Tax = g.First().Tax,
			   Supplier = g.First().Supplier,
			   Category= g.First().Category,
			   moreDetails = g.First().moreDetails,

			   ItemQty = Math.Round(g.Sum(x => x.ItemQty), 3),
			   GTotal = Math.Round(g.Sum(x => x.GTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
		   })
		   .OrderBy(x => x.ItemName)  // order by item name, then variant name
		   .ThenBy(x => x.moreDetails?.VName ?? "")
		   .ToList();


			// Prepare rows depending on toggles
			if (!VM.allItemshow && !VM.allItemshowDept)
			{
				// Just aggregated items
				var aggregatedRows = ReportRowMapper.MapModelsToRows(AggregateByUidAndVariant(allItems), ColumnDictionary);
				// The plain aggregated summary is exported with no footer.
				RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, aggregatedRows, null, null);
				return;
			}

			// Group invoices either by Department or by InvoiceNo
			IEnumerable<IGrouping<string, InvoiceReportSingle.InvoiceItemSingleModel>> grouped =
				VM.allItemshowDept
				? allItems.GroupBy(it => string.IsNullOrWhiteSpace(it.Category) ? "Uncategorized" : it.Category).OrderBy(g => g.Key)
				: allItems.GroupBy(it => string.IsNullOrWhiteSpace(it.InvoiceNo) ? "(no invoice)" : it.InvoiceNo).OrderBy(g => g.Key);

			// Build hierarchical rows (headers + children)
			var Reportdata = new List<ReportDataNode>();
			// If both toggles are set, the department grouping is used. Group keys sort as text,
			// so "10" comes before "9".
			foreach (var g in grouped)
			{
				var items = AggregateByUidAndVariant(g);

				var groupRows = ReportRowMapper.MapModelsToRows(items, ColumnDictionary);
				// A header is added only when its group produced at least one row, so no header
				// appears without rows.
				if (groupRows.Any())
				{
					// The header copies each column's order, title, width, numeric flag and Key
					// from the first data row, with empty values. This makes the group title line
					// up with the columns of the rows under it.
					var header = new ReportDataNode
					{
						Title = g.Key,                      // Dept name OR InvoiceNo
						IsGroup = true,
						IsChild = false,
						Children = groupRows.First().Children
							.Select(c => new ReportDataNode(c.OrderNo, c.Title, "", c.Width, c.IsNumeric, true) { Key=c.Key}
										)
										
										.ToList()
					};

					Reportdata.Add(header);
					Reportdata.AddRange(groupRows);
				}
			}

			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}

		private static void CounterExpenseReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{

			var Title = "Counter Expense Report";
			// Date must have a value, or .Value throws InvalidOperationException before any rows
			// are mapped.
			var SummaryDetail = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CounterExpenceList, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}

		private static void CounterSalesReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{

			var Title = "Counter Sales Report";
			var SummaryDetail = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CounterSalesList, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}

		private static void UnclosedCounterReport(CounterReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{

			var Title = "Unclosed Counters Report";
			var SummaryDetail = VM.Date.Value.ToString("dd-MM-yyyy") + ", Agent : " + VM.Agentname;

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);

			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CounterSalesList, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}

		private static void DailySalesStatement(DailysalesStamentVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "";
			var SummaryDetail = "";
			// Month is checked before Week and Week before Year. These three headers take their
			// period from DateTime.Now, not from the VM's dates. Only the daily branch shows
			// Datefrom and DateTo.
			if (VM.Month)
			{
				Title = "Monthly Sales Statement";
				SummaryDetail = $"Statement of {DateTime.Now:MMMM yyyy};";
			}
			else if (VM.Week)
			{
				var now = DateTime.Now;
				// Subtracting Monday's value and wrapping with (7 + x) % 7 gives the days back to
				// Monday. On Sunday, 0 - 1 = -1 and (7 - 1) % 7 = 6. On Wednesday it is 2, and on
				// Monday it is 0.
				int shiftFromMon = (int)now.DayOfWeek - (int)DayOfWeek.Monday;
				int daysToMonday = (7 + shiftFromMon) % 7;

				// Start on most recent Monday (could be today)
				var firstDayOfWeek = now.AddDays(-daysToMonday).Date;
				// The range runs from Monday through the Sunday six days later.
				var lastDayOfWeek = firstDayOfWeek.AddDays(6);
				Title = "Weekly Sales Statement";
				SummaryDetail = $"Statement of {firstDayOfWeek:yyyy-MM-dd} to {lastDayOfWeek:yyyy-MM-dd}";
			}
			else if (VM.Year)
			{
				Title = "Yearly Sales Statement";
				SummaryDetail = $"Yearly Sales Statement for {DateTime.Now:yyyy}";
			}
			else
			{
				Title = "Daily Sales Statement";
				SummaryDetail = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");
			}
			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.FilterStatement, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);

		}

		
		private static void FastMoveItemReport(FastMoveItemReportVm VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Fast Move Items Report";
			var SummaryDetail = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");


			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.FastMoveitemsreportlistMain, ColumnDictionary);
			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);

		}

		private static void InvoiceCreditReport(InvoiceCreditReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Invoice Credit Report";
			// CreditModel supplies the dates, the rows and the grand total, so it must not be
			// null.
			var SummaryDetail = VM.CreditModel.FromDate.ToString("dd/MM/yyyy") + " to " + VM.CreditModel.ToDate.ToString("dd/MM/yyyy");

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.CreditModel.ivnList, ColumnDictionary);
			List<ReportFooterNode> generalfooterModel = new List<ReportFooterNode>
			{

				 new ReportFooterNode("Grand Total", Math.Round(VM.CreditModel.GrandTotal,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
			};

			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, generalfooterModel, null);

		}
		private static void InvoiceTrashReport(InvoiceTrashVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
		{
			var Title = "Invoice Trash Report";
			// FromDate and ToDate must both have values, or .Value throws
			// InvalidOperationException.
			var SummaryDetail = VM.FromDate.Value.ToString("dd/MM/yyyy") + " to " + VM.ToDate.Value.ToString("dd/MM/yyyy");

			List<ReportDataNode> ColumnDictionary = GetDefaultColumns(selectedReportType);
			List<ReportDataNode> Reportdata = ReportRowMapper.MapModelsToRows(VM.Trashlist, ColumnDictionary);


			RunReportExportSingle(extension, selectedReportType, Title, SummaryDetail, Reportdata, null, null);
		}



		/// <summary>
		/// The first set flag wins, in the order date, item, category, invoice number, split
		/// invoice. Returns null when none is set. Names in the set match column names without
		/// regard to case.
		/// </summary>
		internal static HashSet<string>? GetSalesByItemVisibleColumnValues(SalesByItemVM vm)
		{

			if (vm.GroupByDate)
			{
				return new(StringComparer.OrdinalIgnoreCase) { "Date", "ItemName", "UID", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };

			}
			if (vm.GroupByItem)
			{
				return new(StringComparer.OrdinalIgnoreCase) {  "UID", "Code","PartNo", "ItemName", "Measurement", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };

			}
			if (vm.GroupByCategory)
			{
				return new(StringComparer.OrdinalIgnoreCase)
									{
										"Category",
										"Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP"
									};
			}
			if (vm.GroupByInvoiceNo)
			{

				return new(StringComparer.OrdinalIgnoreCase) { "Date", "InvoiceNo", "CustomerName", "CusMobile", "AgentName", "Biller", "UID", "Code", "PartNo", "ItemName", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };
			}
			if (vm.SplitInvoice)
			{
				return new(StringComparer.OrdinalIgnoreCase) { "UID", "Code","PartNo", "ItemName", "Measurement", "Qty", "TotalBuyingPrice", "SellingPrice", "Discount", "TotalSellingPrice", "MRP", "TotalMRP" };
			}
			return null;
		}




	}
}
