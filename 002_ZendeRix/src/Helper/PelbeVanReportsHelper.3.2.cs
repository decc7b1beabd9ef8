using ZendeRix.VM.PelbeVanReportModel;
using System;
using System.Collections.Generic;
using System.Linq;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Services;

namespace ZendeRix.Helper
{
	public partial class PelbeVanReportsHelper
	{
		/// <summary>
		/// Builds the column layout from the first set mode flag, checked in the order All,
		/// Invoice, Item, Hsn, Date. If no flag is set, the list stays empty and the mapper gets no
		/// columns.
		/// </summary>
		private static void SalesTaxReport(SalesTaxReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sales Tax Report";
			// In a custom date format, "/" is replaced by the current culture's date separator.
			// Under a culture that uses "." the range prints as 01.04.2024, for example.
			string reportDateRange = VM.searchmodel.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.searchmodel.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = new List<ReportDataNode>();
			if (VM.searchmodel.AllBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(1,  "Date",                 "Date",          5, false, true),
					new ReportDataNode(2,  "InvoiceNo",            "InvoiceNo",     5, false, true),
					new ReportDataNode(3,  "Item",                 "Item",          10, false, true),
					new ReportDataNode(4,  "Hsn Code",             "HSNCode",       10, false, true),
					new ReportDataNode(5,  "Unit of Measurement",  "Unit",          5, false, true),
					new ReportDataNode(6,  "Quantity",             "Qty",           5, false, true),
					new ReportDataNode(7,  "Unit Rate",            "UnitRate",      5, false, true),
					new ReportDataNode(8,  "Cess",                 "Cess",          5, false, true),
					new ReportDataNode(9,  "Discount",             "Discount",      5, false, true),
					new ReportDataNode(10, "PlaceofSupply",        "PlaceofSupply", 10, false, true),
					new ReportDataNode(11, "Customer",             "Customer",      10, false, true),
					new ReportDataNode(12, VM.TaxRegistrationNumberLabel,      "GstNo",         10, false, true),
					new ReportDataNode(13, VM.searchmodel.VatCheck ? "VAT %" : "GST",               "Gst",           5, false, true),
					new ReportDataNode(14, "TaxableValue",         "TaxableValue",  5, true,  true)
				};
				// VAT mode shows one tax column in place of the IGST/CGST/SGST split. Its key is
				// still TotalGST, so the same row field fills the tax amount in both modes.
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",              "TotalGST",      5, false, true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",             "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",             "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",             "SGST",          5, true,  true));
				}
				// The title and the key both switch here. In VAT mode this column reads TotalTax,
				// and the settings block below looks that key up.
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "TOTAL TAX" : "TotalGST",        VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST",  5, true,  true));
				columns.Add(new ReportDataNode(19, "SubTotal",         "SubTotal",      5, true,  true));
				columns.Add(new ReportDataNode(20,  "FreightCharge",   "FreightCharge", 5, true,  true));
				columns.Add(new ReportDataNode(21, "GrandTotal",       "GrandTotal",    5, true,  true));
			}
			else if (VM.searchmodel.InvoiceBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(1,  "Date",                "Date",          5, false, true),
					new ReportDataNode(2,  "InvoiceNo",           "InvoiceNo",     5, false, true),
					new ReportDataNode(6,  "Quantity",            "Qty",           5, false, true),
					new ReportDataNode(8,  "Cess",                "Cess",          5, false, true),
					new ReportDataNode(4,  "Hsn Code",            "HSNCode",       10, false, true),
					new ReportDataNode(9,  "Discount",            "Discount",      5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",       "PlaceofSupply", 10, false, true),
					new ReportDataNode(11, "Customer",            "Customer",      10, false, true),
					new ReportDataNode(12, VM.TaxRegistrationNumberLabel,     "GstNo",         10, false, true),
					new ReportDataNode(14, "TaxableValue",        "TaxableValue",  5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",             "TotalGST",      5, true,  true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",            "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",            "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",            "SGST",          5, true,  true));
				}
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(19, "SubTotal",        "SubTotal",      5, true,  true));
				columns.Add(new ReportDataNode(20,  "FreightCharge",   "FreightCharge", 5, true,  true));
				columns.Add(new ReportDataNode(21, "GrandTotal",      "GrandTotal",    5, true,  true));
			}
			else if (VM.searchmodel.ItemBool)
			{

				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(3,  "Item",               "Item",          10, false, true),
					new ReportDataNode(4,  "Hsn Code",           "HSNCode",       10, false, true),
					new ReportDataNode(5,  "Unit of Measurement","Unit",          5, false, true),
					new ReportDataNode(6,  "Quantity",           "Qty",           5, false, true),
					new ReportDataNode(8,  "Cess",               "Cess",          5, true,  true),
					new ReportDataNode(9,  "Discount",           "Discount",      5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",      "PlaceofSupply", 10, false, true),
					new ReportDataNode(11, "Customer",           "Customer",      10, false, true),
					new ReportDataNode(12, VM.searchmodel.VatCheck ? "VAT %" : "GST",           "Gst",           5, false, true),
					new ReportDataNode(13, "TaxableValue",       "TaxableValue",  5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(14, "VAT",            "TotalGST",      5, false, true));
				}
				else
				{
					columns.Add(new ReportDataNode(14, "IGST",           "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(15, "CGST",           "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "SGST",           "SGST",          5, true,  true));
				}
				columns.Add(new ReportDataNode(17, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(18, "SubTotal",       "SubTotal",      5, true,  true));
				columns.Add(new ReportDataNode(20, "GrandTotal",     "GrandTotal",    5, true,  true));
			}
			else if (VM.searchmodel.HsnBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(4,  "Hsn Code",            "HSNCode",       10, false, true),
					new ReportDataNode(5,  "Unit of Measurement", "Unit",         5, false, true),
					new ReportDataNode(6,  "Quantity",            "Qty",          5, false, true),
					new ReportDataNode(8,  "Cess",                "Cess",         5, true,  true),
					new ReportDataNode(9,  "Discount",            "Discount",     5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",       "PlaceofSupply",10, false, true),
					new ReportDataNode(11, "Customer",            "Customer",     10, false, true),
					new ReportDataNode(13, VM.searchmodel.VatCheck ? "VAT %" : "GST",            "Gst",           5, true,  true),
					new ReportDataNode(14, "TaxableValue",        "TaxableValue", 5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",             "TotalGST",     5, false, true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",            "IGST",         5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",            "CGST",         5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",            "SGST",         5, true,  true));
				}
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(19, "SubTotal",        "SubTotal",     5, false, true));
				columns.Add(new ReportDataNode(21, "GrandTotal",     "GrandTotal",    5, false, true));
			}
			else if (VM.searchmodel.DateBool)
			{
				columns = new List<ReportDataNode>()
				{
					new ReportDataNode(1,  "Date",                "Date",          5, false, true),
					new ReportDataNode(6,  "Quantity",            "Qty",           5, false, true),
					new ReportDataNode(8,  "Cess",                "Cess",          5, true,  true),
					new ReportDataNode(9,  "Discount",            "Discount",      5, true,  true),
					new ReportDataNode(10,  "PlaceofSupply",       "PlaceofSupply", 10, false, true),
					new ReportDataNode(14, "TaxableValue",        "TaxableValue",  5, true,  true)
				};
				if (VM.searchmodel.VatCheck)
				{
					columns.Add(new ReportDataNode(15, "VAT",             "TotalGST",      5, true,  true));
				}
				else
				{
					columns.Add(new ReportDataNode(15, "IGST",            "IGST",          5, true,  true));
					columns.Add(new ReportDataNode(16, "CGST",            "CGST",          5, true,  true));
					columns.Add(new ReportDataNode(17, "SGST",            "SGST",          5, true,  true));
				}
				columns.Add(new ReportDataNode(18, VM.searchmodel.VatCheck ? "Total Tax" : "TotalGST", VM.searchmodel.VatCheck ? "TotalTax" : "TotalGST", 5, true, true));
				columns.Add(new ReportDataNode(19, "SubTotal",        "SubTotal",      5, true,  true));
			}


			// Rows are produced from the layout just chosen, so the column set and order follow
			// the mode flag. The exporter settings applied later are a separate object.
			var mainData = ReportRowMapper.MapModelsToRows(VM.SalesTaxReportMainList, columns);

			var footerNodes = new List<ReportFooterNode>();
			// Every footer amount is rounded to the currency's decimal count. With 2 decimals,
			// 12.3456 becomes "12.35". Midpoints go to the even digit by default, and the text
			// comes from the current culture's ToString.
			footerNodes.Add(new ReportFooterNode("Taxable", Math.Round(VM.TaxableValue, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			if(VM.searchmodel.VatCheck)
			{
				footerNodes.Add(new ReportFooterNode("VAT", Math.Round(VM.TotalGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
				footerNodes.Add(new ReportFooterNode("Total CESS", Math.Round(VM.TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
				footerNodes.Add(new ReportFooterNode("Total Tax", Math.Round(VM.TotalSumTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			}
			else
			{
				// In GST mode the total GST footer carries its IGST/SGST/CGST parts as children,
				// not as separate top-level lines.
				footerNodes.Add(new ReportFooterNode()
				{
					Title = "Total GST",
					Value = Math.Round(VM.TotalGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),
					Children = new List<ReportFooterNode>()
					{
						new ReportFooterNode("IGST", Math.Round(VM.TotalIGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("SGST", Math.Round(VM.TotalSGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
						new ReportFooterNode("CGST", Math.Round(VM.TotalCGST, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false)
					}
				});
				footerNodes.Add(new ReportFooterNode("Total CESS", Math.Round(VM.TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			}
			footerNodes.Add(new ReportFooterNode("Subtotal", Math.Round(VM.SubTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			footerNodes.Add(new ReportFooterNode("Freight Charge", Math.Round(VM.SumFreightCharge, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false));
			footerNodes.Add(new ReportFooterNode("Grand Total", Math.Round(VM.GrandTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true));

			// A settings object already held in _currentSettings takes precedence over loading one
			// for this report type. It is changed in place below, so the edits stay on that object
			// for later runs.
			var settingsToUse = _currentSettings ?? GetCurrentSettings(selectedReportType);
			if (settingsToUse != null)
			{
				// A null column list is replaced so the TotalTax lookup and Add below can run.
				if (settingsToUse.Columns == null)
				{
					settingsToUse.Columns = new List<ReportDataNode>();
				}

				// The column is found by key, not by id, so repeated runs add it only once.
				var totalTaxCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "TotalTax");
				if (totalTaxCol == null)
				{
					// This is only reached when the settings have no TotalTax column. In GST mode
					// nothing below changes the column it adds.
					totalTaxCol = new ReportDataNode(18, "Total Tax", "TotalTax", 5, false, true);
					settingsToUse.Columns.Add(totalTaxCol);
				}

				// Titles are rewritten in both branches so that settings reused across runs do not
				// keep the other mode's "VAT" or "GST %" wording.
				if (VM.searchmodel.VatCheck)
				{
					totalTaxCol.IsVisible = true;
					totalTaxCol.Title = "Total Tax";

					var gstCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "Gst");
					if (gstCol != null)
					{
						gstCol.Title = "VAT %";
					}

					var totalGSTCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "TotalGST");
					if (totalGSTCol != null)
					{
						totalGSTCol.Title = "VAT";
					}
				}
				else
				{
					var gstCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "Gst");
					if (gstCol != null)
					{
						gstCol.Title = "GST %";
					}

					var totalGSTCol = settingsToUse.Columns.FirstOrDefault(c => c.Value == "TotalGST");
					if (totalGSTCol != null)
					{
						totalGSTCol.Title = "TotalGST";
					}
				}
			}

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, settingsToUse);
		}

		private static void CustomerGroupPriceReport(CGPReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			// A null model ends the call without exporting anything.
			if (VM == null)
			{
				return;
			}
			string reportTitle = "Customer Group Price Report";
			string reportDateRange = VM.Datefrom.ToString("dd/MM/yyyy") + " to " + VM.Dateto.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.CustomerGroupList, columns);

			// These totals are not rounded, so they print with however many decimals the values
			// hold.
			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Total Qty", VM.TotalQty.ToString(), false),
				new ReportFooterNode("Total Rate", VM.TotalRate.ToString(), false),
				new ReportFooterNode("Total LR", VM.TotalLR.ToString(), false),
				new ReportFooterNode("Total Freight", VM.TotalFreight.ToString(), false),
				new ReportFooterNode("Total Sales", VM.GrandTotal.ToString(), true)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}

		private static void SalesDiscountReport(SaleDiscountReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sale Discount Report";
			string reportDateRange = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.DiscountReportMainList, columns);

			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Invoice Count", VM.DiscountReportMainList.Count().ToString(), false),
				new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
				new ReportFooterNode("Total Sales", Math.Round(VM.TotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}

		private static void SalesReturnReport(InvoiceReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sales Return Report";
			string reportDateRange = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);

			// Each returned invoice becomes one row per item. An invoice without items still gets
			// one row holding only its header fields and totals.
			var mainDataList = new List<SalesReturnReportVM.SingleReturn>();
			foreach (InvoiceReportSingle single in VM.InvoiceReportMain)
			{
				if (single.InvoiceItemList != null && single.InvoiceItemList.Any())
				{
					foreach (InvoiceReportSingle.InvoiceItemSingleModel item in single.InvoiceItemList)
					{
						var singleReturn = new SalesReturnReportVM.SingleReturn()
						{
							Invoiceno = single.InvoiceNo,
							Date = single.InvoiceDate.ToString("dd-MM-yyyy"),
							CustomerName = single.Customer,
							Uid = item.ItemId,
							Item = item.ItemName,
							Valueofgoods = (Math.Round(item.GTotal - (item.GTotal * item.Tax / (100.0 + item.Tax)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal)).ToString(),
							Qty = item.ItemQty.ToString(),
							Tax = item.Tax.ToString(),
							Taxamd = Math.Round(item.GTotal * item.Tax / (100.0 + item.Tax), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(),
							Total = Math.Round(item.GTotal, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()
						};
						mainDataList.Add(singleReturn);
					}
				}
				else
				{
					var singleReturn = new SalesReturnReportVM.SingleReturn()
					{
						Invoiceno = single.InvoiceNo,
						Date = single.InvoiceDate.ToString("dd-MM-yyyy"),
						CustomerName = single.Customer,
						Taxamd = single.Taxamd.ToString(),
						Total = single.Total.ToString()
					};
					mainDataList.Add(singleReturn);
				}
			}

			var mainData = ReportRowMapper.MapModelsToRows(mainDataList, columns);

			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Total Return Count", VM.InvoiceReportMain.Count().ToString(), false),
				new ReportFooterNode("Total Taxable", Math.Round(VM.SubTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Tax", Math.Round(VM.TotalTaxAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Discount", Math.Round(VM.TotalDiscount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), false),
				new ReportFooterNode("Total Return", Math.Round(VM.ReturnTotalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}

		/// <summary>
		/// This overload exports the return list as it is, with no footer and no settings.
		/// </summary>
		private static void SalesReturnReport(SalesReturnReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Sales Return Report";
			string reportDateRange = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.ReturnList, columns);

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, null, null);
		}

		private static void CancelItemReport(CancelItemReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "Cancelled Items Report";
			// FromDate and ToDate can be null. A null date becomes an empty string here, so the
			// range can read just " to ".
			string reportDateRange = VM.FromDate?.ToString("dd/MM/yyyy") + " to " + VM.ToDate?.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);

			// Cancelled items from all invoices are flattened in invoice order. The second Select
			// numbers them 1, 2, 3… across the whole list, so numbering does not restart per
			// invoice.
			var srNoItemData = VM.SearchReportMain
				.SelectMany(invoice => invoice.Orderx.CancelItems.Select(item => new
				{
					Uid = item.uid,
					ItemName = item.name,
					item.DisplaySalesCount,
					item.DisplayCancelledQty,
					item.DisplayCurrentQty,
					item.time,
					item.DisplayUser,
					invoice.Table,
					BillMode = invoice.BillMode.ToString(),
					item.price,
					item.tx
				}))
				.Select((item, index) => new
				{
					SrNo = index + 1,
					item.Uid,
					item.ItemName,
					item.DisplaySalesCount,
					item.DisplayCancelledQty,
					item.DisplayCurrentQty,
					item.time,
					item.DisplayUser,
					item.Table,
					item.BillMode,
					item.price,
					item.tx
				})
				.ToList();

			var mainData = ReportRowMapper.MapModelsToRows(srNoItemData, columns);

			var footerNodes = new List<ReportFooterNode>()
			{
				new ReportFooterNode("Total Cancelled Qty", srNoItemData.Sum(x => x.DisplayCancelledQty).ToString("0.###"), false)
			};

			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, footerNodes, null);
		}

		private static void SubscriptionReport(SubscriptionReportVM VM, Constants.ReportOutputExtension extension,
			Constants.PelbeVanReports selectedReportType)
		{
			string reportTitle = "SUBSCRIPTION REPORT";
			string reportDateRange = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

			List<ReportDataNode> columns = GetDefaultColumns(selectedReportType);
			var mainData = ReportRowMapper.MapModelsToRows(VM.SubscriptionList, columns);

			// Subscriptions are exported with no footer and no settings.
			RunReportExportSingle(extension, selectedReportType, reportTitle, reportDateRange, mainData, null, null);
		}
	}
}
