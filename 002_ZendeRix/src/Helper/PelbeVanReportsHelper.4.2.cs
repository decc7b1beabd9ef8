using ICSharpCode.SharpZipLib.Zip;
using MySqlX.XDevAPI.Relational;
using Org.BouncyCastle.Utilities.Net;
using ZendeRix.DataControll;
using ZendeRix.Models;
using ZendeRix.VM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ObjectiveC;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        /// <summary>
        /// Every report here follows the same steps: title, date filter line, default columns for
        /// the report type, rows mapped from the list through those columns, optional footer
        /// totals, then the export.
        /// </summary>
        static void JobcardReport(Models.JobCardMainReportModel VM,  Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Jobcard Report";
            // In a custom format, "/" is replaced by the current culture's date separator, so the
            // printed separator can differ from a slash.
            string filterText = $"{VM.JobCardSearch.DateFrom.ToString("dd/MM/yyyy")} to {VM.JobCardSearch.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            // Only properties that have a column in the default set end up in the rows.
            var rows = ReportRowMapper.MapModelsToRows(VM.JobCardMainResult, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.JobCardMainResult.Count()).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void TechnicianReport(VM.Services.TechnisionReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Technician Report";
            string filterText = $"{VM.SearchJobCard.DateFrom.ToString("dd/MM/yyyy")} to {VM.SearchJobCard.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.TechnisionList, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("GrandTotal", VM.GrandTotal.ToString(), true),
                new ReportFooterNode("Total Agent Commission", VM.TotalCommission.ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void BookingReport(Models.SalesModel.BookOrdersList VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Bookings List";
            string filterText =  $"{VM.BookSearch.DateFrom.ToString("dd/MM/yyyy")} to {VM.BookSearch.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.bookData, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.bookData.Count()).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void ComplaintReport(VM.Crm.ComplaintReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Complaint Report";
            string filterText =  $"{VM.Datefrom.ToString("dd/MM/yyyy")} to {VM.Dateto.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.Data, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Invoice Count", (VM.Data.Count()).ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void TicketDeskReport(VM.Crm.TicketDeskVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Ticket Desk Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.Tickets, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Tickets", VM.Tickets.Count.ToString(), false)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

        static void LeadsReport(VM.Crm.LeadsReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Leads Report";
            string filterText =  $"{VM.ReportSearch.DateFrm.ToString("dd/MM/yyyy")} to {VM.ReportSearch.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.LeadsReportView, columns);

            var footerData = new List<ReportFooterNode>();
            // GroupBy always returns a sequence, so the Status node is always added. With no leads
            // it has no children.
            var groupLeadStatus = VM.LeadsReportView.GroupBy(x => x.Status);
            if (groupLeadStatus != null)
            {
                footerData.Add(new ReportFooterNode
                {
                    Title = "Status",
                    Children = groupLeadStatus.Select(x => new ReportFooterNode(x.Key, x.Count().ToString(), false)).ToList()
                });
            }
            footerData.Add(new ReportFooterNode("Leads Total", VM.LeadsReportView.Count().ToString(), true));
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void ValuableCustomerReport(VM.Crm.CustomerReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // The title depends on CustomerMode, so the same export gives different titles for
            // each customer mode.
            string reportTitle = VM.CustomerMode + " Customers Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.CustomerList, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.CustomerList.Count()).ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void CustomerPerformanceReport(VM.Crm.CustomerPerforReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customers Performance Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.Custperflist, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.Custperflist.Count()).ToString(), false),
                new ReportFooterNode("Total Sales", VM.Finaltotal, false),
                new ReportFooterNode("Paid Amount", VM.Finalpaid, false),
                new ReportFooterNode("Total Balance", VM.Finalbal, false)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void CustomerWiseSalesReport(VM.Crm.CustWiseSellProdVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer-wise Sales Report";
            string filterText =  $"{VM.DateFrom.ToString("dd/MM/yyyy")} to {VM.DateTo.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.SellprodModelList, columns);

            // Passing null for the footer means no summary totals are printed.
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }
        static void ReferrerReport(VM.Crm.ReferrerListVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Referrer Report";
            // This list has no date filter, so the filter line is left empty.
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.ReferenceList, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }
        static void CustomerBalanceReport(VM.Crm.CustomerBalReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Balance Report";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            // The sorted list is used when it is not null, so the export follows the on-screen
            // order. Otherwise the unsorted list is used.
            var rows = ReportRowMapper.MapModelsToRows(VM.CustBalListSorted?.ToList() ?? VM.CustBalList.ToList(), columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }

        static void CustomerGroups(VM.Crm.CustomerGroupVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Groups";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.CustomerMainList2, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }

        static void CustomersList(VM.Crm.CustomerlistVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customers List";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM._result, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }

        static void LeadProfile(VM.Crm.LeadsReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Lead Profile";
            // This report uses dashes and quotes around the dates, unlike the slash format used by
            // the other reports.
            string filterText = $"'{VM.ReportSearch.DateFrm.ToString("dd-MM-yyyy")}' To '{VM.ReportSearch.DateTo.ToString("dd-MM-yyyy")}'";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.LeadsReportView, columns);
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, null);
        }
        static void CreditsReport(VM.Crm.CreditReportsVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // The credit type is part of the title, and the filter shows the single date from
            // _date.
            string reportTitle = $"{VM.CreditType} Credits Report";
            string filterText = $"'{VM._date.ToString("dd-MM-yyyy")}'";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.ShowCreditList, columns);
            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.ShowCreditList.Count()).ToString(), false),
                new ReportFooterNode("Total Credit", Math.Round(VM.TotalCredit,PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)


            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void CustomerLoyaltyReport(VM.Crm.CusLoyaltyReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Loyalty Report";
            string filterText =  $"{VM.datefrom.ToString("dd/MM/yyyy")} to {VM.dateto.ToString("dd/MM/yyyy")}";

            var columns = GetDefaultColumns(selectedReportType);

            var rows = ReportRowMapper.MapModelsToRows(VM.customerPointList, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", (VM.customerPointList.Count()).ToString(), false),
                new ReportFooterNode("Total Points", Math.Round(VM.customerPointList.Sum(x => x.TotalPoint),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true)


            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void CustomerReport(VM.Crm.CusAdvReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Customer Report";
            string filterText = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            // A null customer list is treated as empty, so the export still runs and the count
            // shows 0.
            var reportData = (VM.CustomerMainListView ?? Enumerable.Empty<CustomerModel>())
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

            var columns = GetDefaultColumns(selectedReportType);
            var rows = ReportRowMapper.MapModelsToRows(reportData, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", reportData.Count.ToString(), false)
            };

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }
        static void StaffAttendenceReport(VM.Hrm.StaffAttendenceReportVM AM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            // "MMMM" gives the full month name in the current culture, for example "March 2024".
            string horizontalFilter = AM.SearchAtt.DateFrom.ToString("MMMM yyyy");
            // Only the month numbers are compared. A range that stays within one month shows a
            // single month name, and any other range shows "from month to month".
            if (AM.SearchAtt.DateFrom.Month != AM.SearchAtt.DateTo.Month)
            {
                horizontalFilter = $"{AM.SearchAtt.DateFrom:MMMM yyyy} to {AM.SearchAtt.DateTo:MMMM yyyy}";
            }

            string reportTitle = "STAFF ATTENDANCE CHART";
            string filterText = $"Monthly Attendance for {horizontalFilter}";

            var cols = new List<ReportDataNode>();
            cols.Add(new ReportDataNode(1, "Staff Member", "StaffName", 20) { IsVisible = true, ShowInReport = true });

            // There is one column per chart header, in header order, so the day columns follow the
            // order of ChartDateHeaders.
            int dynamicId = 2;
            foreach (var hd in AM.ChartDateHeaders)
            {
                // The column key has to match the cell key built in the row loop, or the cell will
                // not line up under its day. Ids start at 2 because id 1 is the staff column. For
                // example, 05/03/2024 gives the key "Day_05_03_2024".
                cols.Add(new ReportDataNode(dynamicId, hd.DayNum, $"Day_{hd.Date:dd_MM_yyyy}", 4)
                {
                    IsVisible = true,
                    ShowInReport = true
                });
                dynamicId++;
            }

            var nodes = new List<ReportDataNode>();
            foreach (var row in AM.ChartStaffRows)
            {
                // Each staff row is one node, and its children are the cells. These nodes are
                // passed to the export as they are, without going through ReportRowMapper.
                var parent = new ReportDataNode { IsGroup = false, IsChild = false };
                var childNodes = new List<ReportDataNode>();

                // The key must match the "StaffName" key of column 1.
                childNodes.Add(new ReportDataNode(1, "Staff Member", row.StaffName, 20) { Key = "StaffName" });
                int childIndex = 2;
                foreach (var cell in row.Cells)
                {
                    string letter = cell.StatusLetter;
                    // A null, empty or "?" status is printed as "-", so every day cell shows a
                    // mark.
                    if (string.IsNullOrEmpty(letter) || letter == "?") letter = "-";

                    // The key format must stay the same as the column key above. The child index
                    // only increases and does not check against the header list, so each row's
                    // Cells should have the same dates in the same order as ChartDateHeaders.
                    childNodes.Add(new ReportDataNode(childIndex, cell.Date.ToString("dd"), letter, 4) { Key = $"Day_{cell.Date:dd_MM_yyyy}" });
                    childIndex++;
                }

                parent.Children = childNodes;
                nodes.Add(parent);
            }


            // Serializing and deserializing builds a separate settings object, so the overrides
            // below never touch the saved or default settings. If both sources are null, the JSON
            // is "null", which deserializes to null, so a fresh ReportExportSettings is used
            // instead.
            var rawBase = GetSettings() ?? GetCurrentSettings(selectedReportType);
            var export = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportExportSettings>(
                             Newtonsoft.Json.JsonConvert.SerializeObject(rawBase)) ?? new ReportExportSettings();

            // These settings replace the columns and layout whatever the user saved, so the wide
            // day grid always prints landscape and compact, with vertical borders.
            export.Columns = cols;
            export.CompactMode = true;
            export.CustomHeaderColor = "#F0F0F0";
            export.CustomHeaderTextColor = "#000000";
            export.DrawVerticalBorders = true;
            export.DisableZebraStriping = true;
            export.IsLandscape = true;

            // The custom settings are passed last so they are used in place of the default
            // columns.
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, nodes, null, export);
        }

        static void LeaveStatement(VM.Hrm.LeaveStatementVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "LEAVE STATEMENT FOR ONGOING FINANCIAL YEAR";
            string filterText = "";

            var cols = new List<ReportDataNode>();
            cols.Add(new ReportDataNode(1, "SI NO", "SlNo", 5) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(2, "NAME", "StaffName", 20) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(3, "DESIGNATION", "Designation", 15) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(4, "Total Leave", "TotalPaidLeaveAllowed", 10) { IsVisible = true, ShowInReport = true });
            // Monthly Columns
            string[] months = { "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC", "JAN", "FEB", "MAR" };
            // The month, EL and LOP arrays run April to March and must stay parallel and 12 long,
            // because the loop below indexes all three by the same i.
            string[] elProps = { "AprEl", "MayEl", "JunEl", "JulEl", "AugEl", "SepEl", "OctEl", "NovEl", "DecEl", "JanEl", "FebEl", "MarEl" };
            string[] lopProps = { "AprLop", "MayLop", "JunLop", "JulLop", "AugLop", "SepLop", "OctLop", "NovLop", "DecLop", "JanLop", "FebLop", "MarLop" };

            // Ids 1 to 4 are the fixed columns. i = 0 gives ids 5 and 6 (APR EL, APR LOP), and i =
            // 11 gives 27 and 28 (MAR EL, MAR LOP). That leaves 29 for EL BALANCE and 30 for LOP
            // TOTAL.
            int colIdx = 5;
            for (int i = 0; i < 12; i++)
            {
                cols.Add(new ReportDataNode(colIdx++, months[i] + " EL", elProps[i], 5) { IsVisible = true, ShowInReport = true });
                cols.Add(new ReportDataNode(colIdx++, months[i] + " LOP", lopProps[i], 5) { IsVisible = true, ShowInReport = true });
            }

            cols.Add(new ReportDataNode(colIdx++, "EL BALANCE", "ElBalance", 8) { IsVisible = true, ShowInReport = true });
            cols.Add(new ReportDataNode(colIdx++, "LOP TOTAL", "LopTotal", 8) { IsVisible = true, ShowInReport = true });

            var reportData = VM.LeaveStatements;
            var rows = ReportRowMapper.MapModelsToRows(reportData, cols);

            // This is the same copy-then-override step as the attendance chart, so the saved
            // settings stay unchanged.
            var rawBase = GetSettings() ?? GetCurrentSettings(selectedReportType);
            var export = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportExportSettings>(
                             Newtonsoft.Json.JsonConvert.SerializeObject(rawBase)) ?? new ReportExportSettings();

            // The columns built here replace the default column set for this report type.
            export.Columns = cols;
            export.CompactMode = true;
            export.CustomHeaderColor = "#F0F0F0";
            export.CustomHeaderTextColor = "#000000";
            export.DrawVerticalBorders = true;
            export.DisableZebraStriping = true;
            export.IsLandscape = true;

            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, null, export);
        }
        static void EmployeeList(VM.Hrm.StaffRegisterReportVM VM, Constants.ReportOutputExtension extension, Constants.PelbeVanReports selectedReportType)
        {
            string reportTitle = "Employee List";
            string filterText = "";

            var columns = GetDefaultColumns(selectedReportType);
            var rows = ReportRowMapper.MapModelsToRows(VM.staffMainListMain, columns);

            var footerData = new List<ReportFooterNode>
            {
                new ReportFooterNode("No. of Employess", (VM.staffMainListMain.Count()).ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, reportTitle, filterText, rows, footerData, null);
        }

    }
}
