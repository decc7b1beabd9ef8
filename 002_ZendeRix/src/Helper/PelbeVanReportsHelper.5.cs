using System.Windows;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.AgentModel;
using ZendeRix.Models.Commission;
using ZendeRix.Models.CommonClasses;
using ZendeRix.Models.CommonClasses.Stats;
using ZendeRix.Models.CommonClasses.TicketDesk;
using ZendeRix.Models.CustomerVIewModel;
using ZendeRix.Models.ProductModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.vmGyms;
using ZendeRix.vmGyms.Members.Profile;
using ZendeRix.vmGyms.Plan;
using ZendeRix.VM.Crm;
using ZendeRix.VM.ExpenseTrack;
using ZendeRix.VM.Hrm;
using ZendeRix.VM.HrManagement;
using ZendeRix.VM.HrManagement.Estimate;
using ZendeRix.VM.HrManagement.Profile.ExpenseClaim;
using ZendeRix.VM.HrManagement.Profile.Salary;
using ZendeRix.VM.Inventory;
using ZendeRix.VM.Ledgers;
using ZendeRix.VM.Ledgers.Daybook;
using ZendeRix.VM.Production.Factory;
using ZendeRix.VM.Production.Label;
using ZendeRix.VM.ProductionLabel.Report;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace ZendeRix.Helper;

public partial class PelbeVanReportsHelper
{
	private static void JobcardReport(JobCardMainReportModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Jobcard Report";
		string dateRange = $"{VM.JobCardSearch.DateFrom:dd/MM/yyyy} to {VM.JobCardSearch.DateTo:dd/MM/yyyy}";

		// Effective Job Details visibility: the saved (or current) setting if the "JobDetails" pseudo-column is
		// present; otherwise the report default.
		bool showDetails = (GetSettings() ?? GetCurrentSettings(selectedReportType)).Columns?.FirstOrDefault(c => c.Value == "JobDetails")?.IsVisible
			?? (GetDefaultColumns(selectedReportType).FirstOrDefault(c => c.Value == "JobDetails")?.DefaultVisibility ?? false);

		// Job Details is rendered as its own indented sub-row, so it's excluded from the
		// per-row column pool here.
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType)
			.Where(c => c.Value != "JobDetails")
			.ToList();

		// Interleave each job with its Job Details sub-row in ONE list. IsBlockStart marks
		// the job row as the start of its block.
		var dataNodes = new List<ReportDataNode>();
		foreach (var job in VM.JobCardMainResult)
		{
			// Mapping one job at a time keeps its rows next to its own detail row in dataNodes,
			// instead of all jobs first and all details after.
			var jobRows = ReportRowMapper.MapModelsToRows(new[] { job }, reportColumns);
			// Every mapped row of the job is flagged as a block start. The detail row added below
			// is not, so it stays grouped with the job above it.
			foreach (var row in jobRows) row.IsBlockStart = true;
			dataNodes.AddRange(jobRows);

			if (showDetails)
			{
				// The details text is only built when Job Details is visible.
				string details = BuildJobDetailsText(job);
				// A job with no usable field text gets no detail row rather than an empty indented
				// line.
				if (details.Length > 0)
					dataNodes.Add(BuildIndentedDetailRow(reportColumns, "jobNo", details, true));
			}
		}

		// The count is of jobs, not of dataNodes, so detail sub-rows never inflate it.
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.JobCardMainResult.Count().ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}

	// Job Details = the job card's form fields as "Head: value" entries, joined with " | ".
	// File uploads / lock patterns are skipped: they're files or coordinates, useless as report text.
	private static string BuildJobDetailsText(JobCardMain job)
	{
		var lines = new List<string>();
		// A null JobCardMd or Data yields no fields, so the method returns "" and the caller adds
		// no detail row.
		foreach (var field in job.JobCardMd?.Data ?? new System.Collections.ObjectModel.ObservableCollection<JobCardField>())
		{
			if (field.UiType is "File Upload" or "Lock Pattern") continue;
			// Collapses line breaks so every entry fits the single joined line. "\r\n" is replaced
			// first so a CRLF becomes one space, not two: "Left\r\nside" gives "Left side".
			string value = (field.val ?? "").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
			// Fields whose value is blank after trimming are dropped, even if they have a heading,
			// so no "Head:" appears without a value.
			if (value.Length == 0) continue;
			string head = (field.Head ?? "").Trim();
			// With no heading the bare value is added. Two fields give e.g. "Model: X1   |
			// Fault: no power" after the join.
			lines.Add(head.Length > 0 ? $"{head}: {value}" : value);
		}
		// All details on a single line inside the one indented cell.
		return string.Join("   |   ", lines);
	}

	private static void NextServiceReport(JobCardMainReportModel VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Next Service Report";
		string dateRange = $"{VM.JobCardSearch.DateFrom:dd/MM/yyyy} to {VM.JobCardSearch.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(
			VM.JobCardMainResult,
			reportColumns
		);

		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.JobCardMainResult.Count().ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void TechnicianReport(TechnisionReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Technician Report";
		string dateRange = $"{VM.SearchJobCard.DateFrom:dd/MM/yyyy} to {VM.SearchJobCard.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(
			VM.TechnisionList,
			reportColumns
		);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("GrandTotal", VM.GrandTotal.ToString(), true),
			new ReportFooterNode("Total Agent Commission", VM.TotalCommission.ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void BookingReport(BookOrdersList VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Bookings List";
		string dateRange = $"{VM.BookSearch.DateFrom:dd/MM/yyyy} to {VM.BookSearch.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.bookData, reportColumns);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.bookData.Count().ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void ComplaintReport(ComplaintReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Complaint Report";
		string dateRange = $"{VM.Datefrom:dd/MM/yyyy} to {VM.Dateto:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.Data, reportColumns);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Invoice Count", VM.Data.Count().ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void TicketDeskReport(TicketDeskVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Ticket Desk Report";
		string dateRange = $"{VM.DateFrom:dd/MM/yyyy} to {VM.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.Tickets, reportColumns);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Total Tickets", VM.Tickets.Count.ToString(), false),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void LeadsReport(LeadsReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Leads Report";
		string dateRange = $"{VM.ReportSearch.DateFrm:dd/MM/yyyy} to {VM.ReportSearch.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.LeadsReportView, reportColumns);

		var footer = new List<ReportFooterNode>();
		// Hierarchcal footer nodes
		var groups = VM.LeadsReportView.GroupBy(x => x.Status);

		if (groups != null)
		{
			// One child per distinct Status, in order of first appearance in LeadsReportView. With
			// no leads the "Status" node is still added with no children.
			footer.Add(new ReportFooterNode
			{
				Title = "Status",
				Children = groups.Select(x =>
					new ReportFooterNode(
						x.Key,
						x.Count().ToString(),
						false
					)).ToList()
			});
		}
		// Footer - getting the final total footer node
		footer.Add(new ReportFooterNode("Leads Total", VM.LeadsReportView.Count().ToString(), true));

		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void ValuableCustomerReport(CustomerReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		// The title is prefixed with CustomerMode.
		string reportTitle = VM.CustomerMode + " Customers Report";
		string dateRange = $"{VM.DateFrom:dd/MM/yyyy} to {VM.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.CustomerList, reportColumns);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.CustomerList.Count().ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void CustomerPerformanceReport(CustomerPerforReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customers Performance Report";
		string dateRange = $"{VM.DateFrom:dd/MM/yyyy} to {VM.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.Custperflist, reportColumns);

		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.Custperflist.Count().ToString(),false),
			new ReportFooterNode("Total Sales", VM.Finaltotal,false),
			new ReportFooterNode("Paid Amount", VM.Finalpaid,false),
			new ReportFooterNode("Total Balance", VM.Finalbal,false),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void CustomerWiseSalesReport(CustWiseSellProdVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customer-wise Sales Report";
		string dateRange = $"{VM.DateFrom:dd/MM/yyyy} to {VM.DateTo:dd/MM/yyyy}";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.SellprodModelList, reportColumns);
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes);
	}
	private static void ReferrerReport(ReferrerListVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Referrer Report";
		string dateRange = "";

		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.ReferenceList, reportColumns);
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes);
	}
	private static void CustomerBalanceReport(CustomerBalReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customer Balance Report";
		string dateRange = "";
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);
		// get the current sorted list as exported
		var dataToBePrinted = VM.CustBalListSorted?.ToList() ?? VM.CustBalList.ToList();

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(dataToBePrinted, reportColumns);
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes);
	}
	private static void CustomerGroups(CustomerGroupVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customer Groups";
		string dateRange = "";
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.CustomerMainList2, reportColumns);
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes);
	}
	private static void CustomersList(CustomerlistVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customers List";
		string dateRange = "";
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM._result, reportColumns);
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes);
	}
	private static void LeadProfile(LeadsReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Lead Profile";
		// This report quotes its dates and uses dashes, e.g. "'01-03-2024' To '31-03-2024'",
		// unlike the "dd/MM/yyyy to dd/MM/yyyy" form elsewhere.
		string dateRange = $"'{VM.ReportSearch.DateFrm.ToString("dd-MM-yyyy")}' To '{VM.ReportSearch.DateTo.ToString("dd-MM-yyyy")}'";
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.LeadsReportView, reportColumns);
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes);
	}
	private static void CreditsReport(CreditReportsVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		// The title is prefixed with CreditType, e.g. CreditType "Supplier" gives "Supplier
		// Credits Report".
		string reportTitle = VM.CreditType + " Credits Report";
		// A single quoted date, not a range.
		string dateRange = $"'{VM._date.ToString("dd-MM-yyyy")}'";
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.ShowCreditList, reportColumns);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.ShowCreditList.Count().ToString(), false),
			new ReportFooterNode("Total Credit", Math.Round(VM.TotalCredit, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void CustomerLoyaltyReport(CusLoyaltyReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customer Loyalty Report";
		string dateRange = $"{VM.datefrom:dd/MM/yyyy} to {VM.dateto:dd/MM/yyyy}";
		List<ReportDataNode> reportColumns = GetDefaultColumns(selectedReportType);

		// Convert the rows of data to be printed into a list of ReportDataNode
		var dataNodes = ReportRowMapper.MapModelsToRows(VM.customerPointList, reportColumns);
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", VM.customerPointList.Count().ToString(), false),
			new ReportFooterNode("Total Points", Math.Round(VM.customerPointList.Sum(x => x.TotalPoint), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void CustomerReport(CusAdvReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = "Customer Report";
		string dateRange = $"{VM.Datef:dd/MM/yyyy} to {VM.Datet:dd/MM/yyyy}";

		// Project the live view's customers into the report view model locally so callers don't need it.
		List<vmCustomerReportModel> selectedCustomers = (VM.CustomerMainListView ?? Enumerable.Empty<CustomerModel>())
			.Select(c => new vmCustomerReportModel
			{
				id = c.id,
				Date = c.openingDate,
				Name = c.Name,
				Mobile = c.MobNo,
				Location = c.address,
				City = c.place,
				Agent = c.moredetails?.refer ?? string.Empty
			}).ToList();

		// Convert the rows of data to be printed into a list of ReportDataNode
		var reportColumns = GetDefaultColumns(selectedReportType);
		var dataNodes = ReportRowMapper.MapModelsToRows(selectedCustomers, reportColumns);
		// The count comes from the projected list, so it is 0 when CustomerMainListView is null.
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Count", selectedCustomers.Count.ToString(), false),
		};
		RunReportExportSingle(extension, selectedReportType, reportTitle, dateRange, dataNodes, footer);
	}
	private static void StaffAttendenceReport(StaffAttendenceReportVM AM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
	{
		string reportTitle = $"{AM.SearchAtt.DateFrom:MMMM yyyy}";
		// The title becomes a range only when the months differ, e.g. "March 2024 to April 2024".
		// Otherwise it is the single month, e.g. "March 2024".
		if (AM.SearchAtt.DateFrom.Month != AM.SearchAtt.DateTo.Month)
			reportTitle = $"{AM.SearchAtt.DateFrom:MMMM yyyy} to {AM.SearchAtt.DateTo:MMMM yyyy}";

		string sheetName = "STAFF ATTENDANCE CHART";
		string headerTitle = $"Monthly Attendance for {reportTitle}";

		// Excel: the attendance chart is written straight from the live model by the
		// dedicated chart exporter.
		if (extension == ReportOutputExtension.Excel)
		{
			// Branch-scoped header title (falls back to unchanged when unscoped).
			string chartScope = PelbeVanBranchScope.ReportLabel;
			// With a scope label the title reads e.g. "Monthly Attendance for March 2024 · "
			// followed by the label.
			string chartTitle = chartScope.Length > 0 ? $"{headerTitle} · {chartScope}" : headerTitle;
			ExcelHelper.SaveAttendanceChartToFile(AM, sheetName, chartTitle, GetSettings() ?? GetCurrentSettings(selectedReportType));
			// Returning here keeps the Excel path from building the PDF columns and settings
			// below.
			return;
		}


		// ──────────────────────────────────────────────────────────────
		// PDF: short, squeezed columns, one grid block per member
		// ──────────────────────────────────────────────────────────────
		// 1) Columns: Member name, then one narrow (5px) column per day,
		//    then the compact summary columns.
		var reportColumns = new List<ReportDataNode>();
		// Column 1 is the 24-wide member name. Its key "StaffName" matches the Key of each row's
		// first cell.
		reportColumns.Add(new ReportDataNode(1, "Staff Member", "StaffName", 24, false, true)
		{
			IsVisible = true,
			ShowInReport = true
		});

		// Numbering continues across day and summary columns. With 30 date headers, days take
		// columns 2–31 and the seven summary columns take 32–38.
		int col = 2;
		foreach (var day in AM.ChartDateHeaders)
		{
			// The key "Day_dd_MM_yyyy" must match the Key set on each day cell below so cells line
			// up with their day heading.
			reportColumns.Add(new ReportDataNode(col, day.DayNum, $"Day_{day.Date:dd_MM_yyyy}", 5, false, true)
			{
				IsVisible = true,
				ShowInReport = true
			});
			col++;
		}

		// Summary columns (P / A / L / HD / OT / Late / Rate%).
		var summaryColumns = new (string Title, string Key, int Width)[]
		{
			("P", "TotalP", 5),
			("A", "TotalA", 5),
			("L", "TotalL", 5),
			("HD", "TotalHD", 6),
			("OT(m)", "TotalOT", 10),
			("Late(m)", "TotalLate", 11),
			("Rate%", "TotalRate", 10),
		};
		foreach (var (title, key, width) in summaryColumns)
		{
			reportColumns.Add(new ReportDataNode(col, title, key, width, false, true)
			{
				IsVisible = true,
				ShowInReport = true
			});
			col++;
		}

		var dataNodes = new List<ReportDataNode>();

		foreach (var staffRow in AM.ChartStaffRows)
		{
			var staffNode = new ReportDataNode
			{
				IsGroup = false,
				IsChild = false
			};

			var childNodes = new List<ReportDataNode>();

			// Column 1 — the staff member name.
			childNodes.Add(new ReportDataNode(1, "Staff Member", staffRow.StaffName, 24, false, true)
			{
				Key = "StaffName"
			});

			// Day cells — keep the attendance letter format (P, A, L, HD, WH) over day columns.
			int cellCol = 2;
			// cellCol restarts at 2 to mirror col above. Cells are expected in the same order and
			// count as ChartDateHeaders, so each day cell and every summary cell land on the
			// column numbered the same in reportColumns.
			foreach (var cell in staffRow.Cells)
			{
				// "WFH" is shortened to "WH" to match the legend and the 5-wide column. A cell
				// without a code shows "-".
				string cellText = cell.HasCode ? (cell.Code == "WFH" ? "WH" : cell.Code) : "-";

				var dayNode = new ReportDataNode(cellCol, cell.Date.ToString("dd"), cell.HasCode ? cellText : "-", 5, false, true)
				{
					Key = $"Day_{cell.Date:dd_MM_yyyy}",
					CenterText = true
				};
				// Set each cell's resolved display colours on the node itself.
				if (cell.HasCode)
				{
					dayNode.BackColor = cell.CodeColor;
					// Coded cells get white text on the code's own colour.
					dayNode.TextColor = "#FFFFFF";
				}
				else
				{
					// Unmarked cells keep the default background with grey text.
					dayNode.TextColor = "#9E9E9E";
				}
				childNodes.Add(dayNode);
				cellCol++;
			}

			// Summary cells: the totals and displays, each with its own text colour.
			var summaryCells = new[]
			{
				(Text: staffRow.PresentTotal.ToString(), Color: (string)"#16A34A"),      // P
				(Text: staffRow.AbsentTotal.ToString(), Color: (string)"#EF4444"),       // A
				(Text: staffRow.LeaveTotal.ToString(), Color: (string)"#0EA5E9"),        // L
				(Text: staffRow.HalfDayTotal.ToString(), Color: (string)"#F59E0B"),      // HD
				(Text: staffRow.OtDisplay, Color: (string?)null),                        // OT(m)
				(Text: staffRow.LateDisplay, Color: (string?)null),                      // Late(m)
				(Text: staffRow.RateDisplay, Color: staffRow.RateColor),                 // Rate%
			};

			// summaryCells and summaryColumns are paired by index. Reordering one array without
			// the other puts totals under the wrong heading.
			for (int i = 0; i < summaryCells.Length; i++)
			{
				childNodes.Add(new ReportDataNode(cellCol, summaryColumns[i].Title, summaryCells[i].Text, summaryColumns[i].Width, false, true)
				{
					Key = summaryColumns[i].Key,
					CenterText = true,
					TextColor = summaryCells[i].Color
				});
				cellCol++;
			}

			// The staff node holds no values itself. Its children are the name, day and summary
			// cells of one row.
			staffNode.Children = childNodes;
			dataNodes.Add(staffNode);
		}

		// 3) Footer: the legend line, then the totals.
		var footer = new List<ReportFooterNode>
		{
			new ReportFooterNode("Legend", "P Present · A Absent · L Paid Leave · HD Half Day · WH Work From Home · H Holiday · WO Week Off · - Not marked", false)
		};

		// Total Staff and Team Average follow the legend in the footer list.
		footer.Add(new ReportFooterNode("Total Staff", AM.ChartTotalStaff.ToString(), false));
		footer.Add(new ReportFooterNode("Team Average", AM.ChartTeamAverage, false));

		// 5) Export settings: landscape, compact spacing, light header, vertical borders
		//    and no zebra striping.
		ReportExportSettings chartSettings = JsonConvert.DeserializeObject<ReportExportSettings>(
			JsonConvert.SerializeObject(GetSettings() ?? GetCurrentSettings(selectedReportType))) ?? new ReportExportSettings();
		// The JSON round trip above builds a separate settings object, so these overrides don't
		// write back into the object returned by GetSettings or GetCurrentSettings. A null result
		// falls back to default settings.
		chartSettings.Columns = reportColumns;
		chartSettings.CompactMode = true;
		chartSettings.CustomHeaderColor = "#F0F0F0";
		chartSettings.CustomHeaderTextColor = "#000000";
		chartSettings.DrawVerticalBorders = true;
		chartSettings.DisableZebraStriping = true;
		chartSettings.IsLandscape = true;

		// The sheet name is passed in the title slot and the "Monthly Attendance for …" text in
		// the date-range slot.
		RunReportExportSingle(extension, selectedReportType, sheetName, headerTitle, dataNodes, footer, chartSettings);
	}
}
