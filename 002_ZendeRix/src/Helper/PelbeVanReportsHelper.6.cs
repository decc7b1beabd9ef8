/*
 * Turns HR, payroll, accounting and business-summary view models into tabular report exports. Each
 * method follows the same path: it builds a heading and a date-range footer text, gets a column
 * layout, turns the view model's list into rows with ReportRowMapper.MapModelsToRows, builds
 * optional footer totals, and hands everything to RunReportExportSingle. Most reports take their
 * columns from GetDefaultColumns for the selected report type. LeaveStatement and BusinessStatus
 * build their columns in code instead. LeaveStatement also passes its own copy of the export
 * settings with fixed styling.
 */
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.PartyVModel;
using ZendeRix.Models.PelbevanPref;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Hrm;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {

        /// <summary>
        /// Builds the leave statement as one row per staff member, with an earned-leave and a
        /// loss-of-pay column for each month of the financial year. It uses a column list built in
        /// code and a styled copy of the export settings rather than the default columns. It passes
        /// no footer rows.
        /// </summary>
        private static void LeaveStatement(LeaveStatementVM VM,
            ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "LEAVE STATEMENT FOR ONGOING FINANCIAL YEAR";
            string footerText = "";
            // These four fixed columns take ordinals 1 to 4, so the monthly columns start
            // numbering at 5. The third argument names the property that MapModelsToRows reads
            // from each entry of VM.LeaveStatements.
            var reportColumns = new List<ReportDataNode>
            {
                new ReportDataNode (1, "SI NO", "SlNo", 5) {IsVisible = true,  ShowInReport = true},
                new ReportDataNode (2, "NAME", "StaffName", 20) {IsVisible = true,  ShowInReport = true},
                new ReportDataNode (3, "DESIGNATION", "Designation", 15) {IsVisible = true,  ShowInReport = true},
                new ReportDataNode (4, "Total Leave", "TotalPaidLeaveAllowed", 10) {IsVisible = true,  ShowInReport = true}
            };

            // Add monthly columns for EL and LOP
            string[] monthsShort = { "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC", "JAN", "FEB", "MAR" };
            // monthsShort, elProps and lopProps are matched by index and must stay the same length
            // and order. Index 0 is April and index 11 is March, so the columns run across the
            // financial year rather than the calendar year.
            string[] elProps = { "AprEl", "MayEl", "JunEl", "JulEl", "AugEl", "SepEl", "OctEl", "NovEl", "DecEl", "JanEl", "FebEl", "MarEl" };
            string[] lopProps = { "AprLop", "MayLop", "JunLop", "JulLop", "AugLop", "SepLop", "OctLop", "NovLop", "DecLop", "JanLop", "FebLop", "MarLop" };

            // Running column ordinal that continues after the four fixed columns. It is
            // post-incremented once for every column added below.
            int colSlNo = 5;
            // Each month adds its EL column and then its LOP column, so they sit side by side. For
            // i = 0 they get ordinals 5 and 6, and for i = 11 they get 27 and 28. After the loop
            // colSlNo is 29.
            for (int i = 0; i < 12; i++)
            {
                reportColumns.Add(new ReportDataNode(colSlNo++, monthsShort[i] + " EL", elProps[i], 5) {IsVisible = true,  ShowInReport = true});
                reportColumns.Add(new ReportDataNode(colSlNo++, monthsShort[i] + " LOP", lopProps[i], 5) {IsVisible = true,  ShowInReport = true});
            }

            // The summary columns go after all 24 monthly ones. With colSlNo at 29, EL BALANCE
            // gets 29 and LOP TOTAL gets 30, for 30 columns in all.
            reportColumns.Add(new ReportDataNode(colSlNo++, "EL BALANCE", "ElBalance", 8) {IsVisible = true,  ShowInReport = true});
            reportColumns.Add(new ReportDataNode(colSlNo++, "LOP TOTAL", "LopTotal", 8) {IsVisible = true,  ShowInReport = true});

            // Rows are mapped against the column list built above, so any property name added to
            // the arrays must exist on the leave statement model.
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.LeaveStatements, reportColumns);

            // Falls back to the per-report-type settings only when GetSettings returns null.
            var settings = GetSettings() ?? GetCurrentSettings(selectedReportType);
            // The JSON round trip makes a separate ReportExportSettings object, so the changes
            // below do not alter the object the settings came from. If both lookups return null,
            // the serialized text is "null", deserialization gives null, and a new default
            // ReportExportSettings is used instead.
            var clonedSettings = JsonConvert.DeserializeObject<ReportExportSettings>(JsonConvert.SerializeObject(settings)) ?? new ReportExportSettings();
            // Replaces whatever column list the settings held with the 30 columns built here.
            clonedSettings.Columns = reportColumns;
            clonedSettings.CompactMode = true;
            clonedSettings.CustomHeaderColor = "#F0F0F0";
            clonedSettings.CustomHeaderTextColor = "#000000";
            clonedSettings.DrawVerticalBorders = true;
            clonedSettings.DisableZebraStriping = true;
            // Thirty columns are forced into landscape with compact mode, a light grey header with
            // black text, vertical borders and no row striping.
            clonedSettings.IsLandscape = true;

            // Passes null for footer rows and supplies the customised settings. The other reports
            // in this file use the shorter overloads.
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, null, clonedSettings);
        }

        /// <summary>
        /// Exports the staff list with the default columns for the report type and a single footer
        /// giving the number of entries. An empty list produces no rows and a count of "0".
        /// </summary>
        private static void EmployeeList(StaffRegisterReportVM VM,
            ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Employee List";
            string footerText = "";
            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.staffMainListMain, data);
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("No. of Employess", VM.staffMainListMain.Count().ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }

        /// <summary>
        /// Exports payroll rows with one footer total per pay component. Each total sums a field
        /// over every entry in VM.Data and rounds it to the currency's configured number of
        /// decimals.
        /// </summary>
        private static void Payroll(PayrollVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Payroll";
            // The footer text gives the payroll period as day/month/four-digit-year for both ends,
            // joined by " to ".
            string footerText = VM.dateFrom.ToString("dd/MM/yyyy") + " to " + VM.dateTo.ToString("dd/MM/yyyy");
            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.Data, data);
            // Each Math.Round call uses the default midpoint rule, which rounds halves to the even
            // digit. For example, with CurrencyDecimal = 2, NetSal values 1000.456 and 2000.1 sum
            // to 3000.556 and appear as "3000.56". The conveyance, dearness, travel, special and
            // house rent totals sum whatever ConvertCtcItemNo returns for each entry with the
            // given item test. With no entries every total is "0".
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("No. of Employess", VM.Data.Count().ToString(), true),
                new ReportFooterNode("No. of Days", Math.Round(VM.Data.Sum(item => item.NumDays), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Loss of pays", Math.Round(VM.Data.Sum(item => item.LOP), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Salary Eligible Days", Math.Round(VM.Data.Sum(item => item.PresentDays), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Basic Salary", Math.Round(VM.Data.Sum(item => item.BS), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Conveyance", Math.Round(VM.Data.Sum(item => ConvertCtcItemNo(item, IsConveyanceItem)), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Dearness Allowance", Math.Round(VM.Data.Sum(item => ConvertCtcItemNo(item, IsDearnessAllowanceItem)), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Travel Allowance", Math.Round(VM.Data.Sum(item => ConvertCtcItemNo(item, IsTravelAllowanceItem)), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Special Allowance", Math.Round(VM.Data.Sum(item => ConvertCtcItemNo(item, IsSpecialAllowanceItem)), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Incentive", Math.Round(VM.Data.Sum(item => item.INS), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("ESI", Math.Round(VM.Data.Sum(item => item.ESI), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("House Rent Allowance", Math.Round(VM.Data.Sum(item => ConvertCtcItemNo(item, IsHouseRentAllowanceItem)), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Monthly Pay", Math.Round(VM.Data.Sum(item => item.salary_staff), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Provident Fund", Math.Round(VM.Data.Sum(item => item.PF), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Professional Tax", Math.Round(VM.Data.Sum(item => item.PRO), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Advances", Math.Round(VM.Data.Sum(item => item.Deduct), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Welfare", Math.Round(VM.Data.Sum(item => item.WLF), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("TDS", Math.Round(VM.Data.Sum(item => item.TDS), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Deduction", Math.Round(VM.Data.Sum(item => item.TotalDeduct), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Net Salary", Math.Round(VM.Data.Sum(item => item.NetSal), _runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Gross Salary", Math.Round(VM.Data.Sum(item => item.GrossSal), _runtime._CurrencyList.CurrencyDecimal).ToString(), true),
            };
            // Uses the default columns and export settings for the payroll report type.
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }

        /// <summary>
        /// Exports workflow entries over the Datef to Datet range, with a footer giving the number
        /// of entries.
        /// </summary>
        private static void Workflow(StaffReportMain VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Workflow";
            string footerText = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");
            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.workflows, data);
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", VM.workflows.Count().ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }

        /// <summary>
        /// Exports the financier list. Its two footer totals are taken as already computed on the
        /// view model and are not summed or rounded here, unlike Payroll.
        /// </summary>
        private static void financierReport(financierVM VM,
                       ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Financier Report";
            string footerText = VM.FromDate.ToString("dd/MM/yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.FinancierList, data);
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("Sum Total", VM.SumTotal.ToString(), true),
                new ReportFooterNode("Sum Financeamount", VM.SumFinanceamount.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }

        /// <summary>
        /// Exports day-book entries with debit, credit and balance totals taken straight from the
        /// view model's precomputed fields.
        /// </summary>
        private static void DayReport(DayBookVM VM,
                      ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Day Report";
            string footerText = VM.FromDate.ToString("dd-MM-yyyy") + " to " + VM.ToDate.ToString("dd/MM/yyyy");

            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.DayBooklist, data);
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("Debit", VM.TotalDebit.ToString(), true ),
                new ReportFooterNode("Credit", VM.TotalCredit.ToString(), true),
                new ReportFooterNode("Balance", VM.TotalBalance.ToString(), true),
            };
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }

        /// <summary>
        /// Exports account transactions with default columns and the date range as footer text. It
        /// builds no footer rows, so it uses the overload that takes rows only.
        /// </summary>
        private static void AccountTransactionReport(AccountTransactionReportVM VM,
            ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Account Transaction Report";
            string footerText = VM.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.DateTo.ToString("dd/MM/yyyy");

            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.ResultList, data);
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows);
        }

        /// <summary>
        /// Exports the group statement with opening, debit, credit and closing totals from the view
        /// model. Here the footer text joins the two dates with a single space.
        /// </summary>
        private static void AccountGroupStatementReport(AccountGroupStatementVM VM,
                    ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Group Statement";
            string footerText = VM.Fromdate.ToString("dd/MM/yyyy") + " " + VM.Todate.ToString("dd/MM/yyyy");
            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.QueryResultView, data);

            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("Opening Balance", VM.TotalOpeningBal.ToString(), true),
                new ReportFooterNode("Debit", VM.TotalDebit.ToString(), true),
                new ReportFooterNode("Credit", VM.TotalCredit.ToString(), true),
                new ReportFooterNode("Closeing Balance", VM.TotalCloseingBal.ToString(), true),
            };

            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }

        /// <summary>
        /// Exports ageing rows with the dates from the nested Ageingm object. Its footer gives an
        /// entry count and the total amount due rounded to the currency decimals. The count row
        /// passes false for the last footer argument, while the total passes true.
        /// </summary>
        private static void AgeingReport(AgeingReportVM VM,
            ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Ageing Report";
            string footerText = VM.Ageingm.DateFrom.ToString("dd/MM/yyyy") + " to " + VM.Ageingm.DateTo.ToString("dd/MM/yyyy");
            var data = GetDefaultColumns(selectedReportType);
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.AgeingMainListMain, data);
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("Count", VM.AgeingMainListMain.Count().ToString(), false),
                new ReportFooterNode("Total Due", Math.Round(VM.TotalAmountDue, _runtime._CurrencyList.CurrencyDecimal).ToString(), true)
            };

            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);
        }
        /// <summary>
        /// Exports one section of the business status view. The column layout is chosen by
        /// comparing VM.main.Heading against fixed strings. The footer always lists all five tile
        /// totals, whichever section is shown.
        /// </summary>
        private static void BusinessStatus(BusinessStatusVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Business Status";
            // Footer text puts the section heading before the date range, separated by " | ".
            string footerText = $"{VM.main.Heading} | {VM.main.Datefrom.ToString("dd/MM/yyyy")} to {VM.main.Dateto.ToString("dd/MM/yyyy")}";

            List<ReportDataNode> data = new List<ReportDataNode>();
            // The string comparisons are exact and case-sensitive. For example, "Purchases"
            // selects the 13-column purchase layout, but "purchases", null or any other text falls
            // through to the last layout.
            if (VM.main.Heading == "Sales")
                data = new List<ReportDataNode>
            {
                new ReportDataNode (1,"Slno","Slno",5,false,true),
                new ReportDataNode (2,"InvoiceNo","InvoiceNo",10,false,true),
                new ReportDataNode (3,"InvoiceDate","InvoiceDate",10,false,true),
                new ReportDataNode (4,"Customer","Customer",10,false,true),
                new ReportDataNode (5,"WP","WP",5,false,true),
                new ReportDataNode (6,"Time","Time",5,false,true),
                new ReportDataNode (7,"Mode","Mode",5,false,true),
                new ReportDataNode (8,"Method","Method",5,false,true),
                new ReportDataNode (9,"TenderCash","TenderCash",5,false,true),
                new ReportDataNode (10,"Discount","Discount",5,false,true),
                new ReportDataNode (11,"SubTotal","SubTotal",5,false,true),
                new ReportDataNode (12,"Taxamd","Taxamd",5,false,true),
                new ReportDataNode (13,"Total","Total",5,false,true),
                new ReportDataNode (14,"AdvanceAmount","AdvanceAmount",5,false,true),
                new ReportDataNode (15,"FreightCharge","FreightCharge",5,false,true),
                new ReportDataNode (16,"TotalWithFreight","TotalWithFreight",5,false,true),
            };
            else if (VM.main.Heading == "Purchases")
                data = new List<ReportDataNode>
            {
                new ReportDataNode (1,"Slno","Slno",5,false,true),
                new ReportDataNode (2,"Uid","Uid",10,false,true),
                new ReportDataNode (3,"Date","Date",10,false,true),
                new ReportDataNode (4,"BillNo","BillNo",10,false,true),
                new ReportDataNode (5,"ItemName","ItemName",5,false,true),
                new ReportDataNode (6,"WholesalePrice","WholesalePrice",5,false,true),
                new ReportDataNode (7,"SellingPrice","SellingPrice",5,false,true),
                new ReportDataNode (8,"Mrp","Mrp",5,false,true),
                new ReportDataNode (9,"Supplier","Supplier",5,false,true),
                new ReportDataNode (10,"Qty","Qty",5,false,true),
                new ReportDataNode (11,"Tax","Tax",5,false,true),
                new ReportDataNode (12,"TotalPriceWP","TotalPriceWP",5,false,true),
                new ReportDataNode (13,"TotalPriceSP","TotalPriceSP",5,false,true),
            };
            else if (VM.main.Heading == "Receipts")
                data = new List<ReportDataNode>
            {
                new ReportDataNode (1,"Id","Id",5,false,true),
                new ReportDataNode (2,"Date","Date",10,false,true),
                new ReportDataNode (3,"ReceiptFrom","ReceiptFrom",10,false,true),
                new ReportDataNode (4,"VoucherNO","VoucherNO",10,false,true),
                new ReportDataNode (5,"AC","AC",5,false,true),
                new ReportDataNode (6,"Narration","Narration",10,false,true),
                new ReportDataNode (7,"Reference","Reference",10,false,true),
                new ReportDataNode (8,"PaymentMethod","PaymentMethod",5,false,true),
                new ReportDataNode (9,"ReceiptAccount","ReceiptAccount",10,false,true),
                new ReportDataNode (10,"Amount","Amount",5,false,true),
            };
            else if (VM.main.Heading == "Payments")
                data = new List<ReportDataNode>
            {
                new ReportDataNode (1,"Id","Id",5,false,true),
                new ReportDataNode (2,"Date","Date",10,false,true),
                new ReportDataNode (3,"PaymentTo","PaymentTo",10,false,true),
                new ReportDataNode (4,"VoucherNO","VoucherNO",10,false,true),
                new ReportDataNode (5,"AC","AC",5,false,true),
                new ReportDataNode (6,"Narration","Narration",10,false,true),
                new ReportDataNode (7,"Reference","Reference",10,false,true),
                new ReportDataNode (8,"PaymentMethod","PaymentMethod",5,false,true),
                new ReportDataNode (9,"PaymentAccount","PaymentAccount",10,false,true),
                new ReportDataNode (10,"Amount","Amount",5,false,true),
            };
            else
                data = new List<ReportDataNode>
            {
                new ReportDataNode (1,"Id","Id",5,false,true),
                new ReportDataNode (2,"ExpenceID","ExpenceID",10,false,true),
                new ReportDataNode (3,"Date","Date",10,false,true),
                new ReportDataNode (4,"PayeeName","PayeeName",10,false,true),
                new ReportDataNode (5,"Description","Description",5,false,true),
                new ReportDataNode (6,"RefNo","Reference",10,false,true),
                new ReportDataNode (7,"PaymentAccount","PaymentAccount",10,false,true),
                new ReportDataNode (8,"Amount","Amount",5,false,true),
                new ReportDataNode (9,"Tax","Tax",10,false,true),
                new ReportDataNode (10,"Total","Total",5,false,true),
            };

            // Statuslist is mapped with whichever layout was chosen. Its entries must expose the
            // property names in that layout, such as "Reference" for the last layout's RefNo
            // column.
            List<ReportDataNode> rows = ReportRowMapper.MapModelsToRows(VM.main.Statuslist, data);
            List<ReportFooterNode> footerRows = new List<ReportFooterNode>
            {
                new ReportFooterNode("Total Sales", VM.main.totalsalestile.ToString(), true),
                new ReportFooterNode("Total Purchase", VM.main.totalpurchasetile.ToString(), true),
                new ReportFooterNode("Total Receipts", VM.main.totalreceiptTile.ToString(), true),
                new ReportFooterNode("Total Payments", VM.main.totalpaymentTile.ToString(), true),
                new ReportFooterNode("Total Expenses", VM.main.totalexpanseTile.ToString(), true)
            };

            // Uses the default export settings. The columns chosen above reach the export only
            // through the mapped rows.
            RunReportExportSingle(extension, selectedReportType, heading, footerText, rows, footerRows);

        }
    }
}
