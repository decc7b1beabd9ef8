/*
 * Builds and exports payroll, workflow and finance reports, one method per report type. Each
 * method takes a filled view model, builds a heading and a date-range caption, then gets column
 * layouts, usually from GetDefaultColumns for the selected report type.
 * ReportRowMapper.MapModelsToRows turns the view model's list into rows using those layouts. An
 * optional list of footer totals follows, and RunReportExportSingle writes everything in the
 * chosen output format. The methods share no state; each one reads only its own view model and,
 * for payroll, the currency's decimal count from PelbevanPref._runtime.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.ReportHelper;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Hrm;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.Helper
{
    public partial class PelbeVanReportsHelper
    {
        #region HRM
        /// <summary>
        /// Exports payroll rows with a footer of totals for the period. Every money and day total
        /// is summed over VM.Data and rounded to the currency's decimal count. An empty VM.Data
        /// still yields a footer, with zero employees and all totals at 0.
        /// </summary>
        private static void Payroll(PayrollVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Payroll";
            // In a .NET custom format, "/" is the culture's date separator, so the caption may
            // show "-" or "." under some cultures rather than a literal slash.
            string datesran = VM.dateFrom.ToString("dd/MM/yyyy") + " to " + VM.dateTo.ToString("dd/MM/yyyy");

            // The layouts come from the selected report type and not from the view model. The rows
            // mapped next therefore take the shape defined for that type.
            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.Data, columnLayouts);

            // Several labels differ from the fields they sum: "Salary Eligible Days" sums
            // PresentDays, "Monthly Pay" sums salary_staff and "Advances" sums Deduct. Math.Round
            // uses the default to-even midpoint rule, so with two decimals a total of 10.125
            // prints as 10.12. A decimal count outside 0 to 15 makes Math.Round throw. ToString()
            // formats with the current culture.
            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("No. of Employess", VM.Data.Count().ToString(), true),
                new ReportFooterNode("No. of Days", Math.Round(VM.Data.Sum(item => item.NumDays),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Loss of pays", Math.Round(VM.Data.Sum(item => item.LOP),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Salary Eligible Days", Math.Round(VM.Data.Sum(item => item.PresentDays),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Basic Salary", Math.Round(VM.Data.Sum(item => item.BS),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Conveyance", Math.Round(VM.Data.Sum(item => SumPayComponent(item, IsConveyance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Dearness Allowance", Math.Round(VM.Data.Sum(item => SumPayComponent(item, IsDearnessAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Travel Allowance", Math.Round(VM.Data.Sum(item => SumPayComponent(item, IsTravelAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Special Allowance", Math.Round(VM.Data.Sum(item => SumPayComponent(item, IsSpecialAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Incentive", Math.Round(VM.Data.Sum(item => item.INS),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("ESI", Math.Round(VM.Data.Sum(item => item.ESI),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("House Rent Allowance", Math.Round(VM.Data.Sum(item => SumPayComponent(item, IsHouseRentAllowance)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Monthly Pay", Math.Round(VM.Data.Sum(item => item.salary_staff),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Provident Fund", Math.Round(VM.Data.Sum(item => item.PF),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Professional Tax", Math.Round(VM.Data.Sum(item => item.PRO),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Advances", Math.Round(VM.Data.Sum(item => item.Deduct),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Welfare", Math.Round(VM.Data.Sum(item => item.WLF),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("TDS", Math.Round(VM.Data.Sum(item => item.TDS),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Total Deduction", Math.Round(VM.Data.Sum(item => item.TotalDeduct),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Net Salary", Math.Round(VM.Data.Sum(item => item.NetSal),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString()),
                new ReportFooterNode("Gross Salary", Math.Round(VM.Data.Sum(item => item.GrossSal),PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString(), true),
            };
            // The footer nodes are passed in this list order.
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }

        /// <summary>
        /// Exports the workflow list for the StaffReportMain date range. Its only footer is the row
        /// count.
        /// </summary>
        private static void Workflow(StaffReportMain VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Workflow";
            string datesran = VM.Datef.ToString("dd/MM/yyyy") + " to " + VM.Datet.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            // The rows come from VM.workflows, the same sequence that is counted for the footer,
            // so the count matches the exported rows.
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.workflows, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.workflows.Count().ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }

        #endregion
        #region Finance

        /// <summary>
        /// Exports the financier list between FromDate and ToDate. Its footer uses totals already
        /// held on the view model instead of summing the rows here.
        /// </summary>
        private static void financierReport(financierVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Financier Report";
            string datesran = VM.FromDate.ToString("dd/MM/yyyy") + " to "
                    + VM.ToDate.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.FinancierList, columnLayouts);

            // SumTotal and SumFinanceamount are printed as stored, with the default ToString() and
            // no rounding. Unlike Payroll, their decimal places are not limited to the currency
            // setting.
            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Sum Total", VM.SumTotal.ToString(), true),
                new ReportFooterNode("Sum Financeamount", VM.SumFinanceamount.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }

        /// <summary>
        /// Exports day-book entries for the period with debit, credit and balance footers. All
        /// three are taken ready-made from the view model.
        /// </summary>
        private static void DayReport(DayBookVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Day Report";
            // FromDate is formatted with "dd-MM-yyyy" and ToDate with "dd/MM/yyyy". Under a
            // culture whose separator is "/", a caption reads like 01-04-2024 to 30/04/2024.
            string datesran = VM.FromDate.ToString("dd-MM-yyyy") + " to "
                    + VM.ToDate.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.DayBooklist, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Debit", VM.TotalDebit.ToString(), true),
                new ReportFooterNode("Credit", VM.TotalCredit.ToString(), true),
                new ReportFooterNode("Balance", VM.TotalBalance.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }

        /// <summary>
        /// Exports account transactions for the period. It is the only method here that passes no
        /// footer.
        /// </summary>
        private static void AccountTransactionReport(AccountTransactionReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Account Transaction Report";
            string datesran = VM.DateFrom.ToString("dd/MM/yyyy") + " to "
                    + VM.DateTo.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.ResultList, columnLayouts);

            // This call uses the overload without footer nodes, so the export carries only the
            // heading, the caption and the rows.
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements);
        }

        /// <summary>
        /// Exports the account group statement with opening, debit, credit and closing totals taken
        /// from the view model.
        /// </summary>
        private static void AccountGroupStatementReport(AccountGroupStatementVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Group Statement";
            // The two dates are joined by a single space with no " to ", so the caption reads like
            // 01/04/2024 30/04/2024.
            string datesran = VM.Fromdate.ToString("dd/MM/yyyy") + " "
                    + VM.Todate.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.QueryResultView, columnLayouts);

            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Opening Balance", VM.TotalOpeningBal.ToString(), true),
                new ReportFooterNode("Debit", VM.TotalDebit.ToString(), true),
                new ReportFooterNode("Credit", VM.TotalCredit.ToString(), true),
                new ReportFooterNode("Closeing Balance", VM.TotalCloseingBal.ToString(), true)
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }

        /// <summary>
        /// Exports the ageing list. Its dates come from the nested Ageingm object, so Ageingm must
        /// be set before the caption is built.
        /// </summary>
        private static void AgeingReport(AgeingReportVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Ageing Report";
            // This line reads VM.Ageingm directly, and a null Ageingm would throw here before any
            // rows are mapped.
            string datesran = VM.Ageingm.DateFrom.ToString("dd/MM/yyyy") + " to "
                    + VM.Ageingm.DateTo.ToString("dd/MM/yyyy");

            var columnLayouts = GetDefaultColumns(selectedReportType);
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.AgeingMainListMain, columnLayouts);

            // The count is taken from AgeingMainListMain, the same list that is mapped to rows.
            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Count", VM.AgeingMainListMain.Count().ToString(), true),
            };
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }

        /// <summary>
        /// Exports one business-status list whose columns depend on VM.main.Heading. It does not
        /// use GetDefaultColumns. The same five summary totals are always added as the footer.
        /// </summary>
        private static void BusinessStatus(BusinessStatusVM VM, ReportOutputExtension extension, PelbeVanReports selectedReportType)
        {
            string heading = "Business Status";
            // The caption starts with the heading, so a "Sales" report shows as "Sales |
            // 01/04/2024 to 30/04/2024".
            string datesran = VM.main.Heading + " | " + VM.main.Datefrom.ToString("dd/MM/yyyy") + " to "
                    + VM.main.Dateto.ToString("dd/MM/yyyy");

            // This empty list is replaced in every branch below, because the final else catches
            // any heading not matched earlier.
            var columnLayouts = new List<ReportDataNode>();

            // The string == comparison is ordinal and case-sensitive. "sales" or "Sales " would
            // not match, and such headings fall to the final else layout.
            if (VM.main.Heading == "Sales")
            {
                // Sales layout of 16 columns, numbered 1 to 16 in list order. In each entry here
                // both strings are the same name, and every entry ends with false, true.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Slno", "Slno", 5, false, true),
                    new ReportDataNode(2, "InvoiceNo", "InvoiceNo", 10, false, true),
                    new ReportDataNode(3, "InvoiceDate", "InvoiceDate", 10, false, true),
                    new ReportDataNode(4, "Customer", "Customer", 10, false, true),
                    new ReportDataNode(5, "WP", "WP", 5, false, true),
                    new ReportDataNode(6, "Time", "Time", 5, false, true),
                    new ReportDataNode(7, "Mode", "Mode", 5, false, true),
                    new ReportDataNode(8, "Method", "Method", 5, false, true),
                    new ReportDataNode(9, "TenderCash", "TenderCash", 5, false, true),
                    new ReportDataNode(10, "Discount", "Discount", 5, false, true),
                    new ReportDataNode(11, "SubTotal", "SubTotal", 5, false, true),
                    new ReportDataNode(12, "Taxamd", "Taxamd", 5, false, true),
                    new ReportDataNode(13, "Total", "Total", 5, false, true),
                    new ReportDataNode(14, "AdvanceAmount", "AdvanceAmount", 5, false, true),
                    new ReportDataNode(15, "FreightCharge", "FreightCharge", 5, false, true),
                    new ReportDataNode(16, "TotalWithFreight", "TotalWithFreight", 5, false, true),
                };
            }
            else if (VM.main.Heading == "Purchases")
            {
                // Purchases layout of 13 columns, starting with Slno and Uid and ending with the
                // two TotalPrice columns.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Slno", "Slno", 5, false, true),
                    new ReportDataNode(2, "Uid", "Uid", 10, false, true),
                    new ReportDataNode(3, "Date", "Date", 10, false, true),
                    new ReportDataNode(4, "BillNo", "BillNo", 10, false, true),
                    new ReportDataNode(5, "ItemName", "ItemName", 5, false, true),
                    new ReportDataNode(6, "WholesalePrice", "WholesalePrice", 5, false, true),
                    new ReportDataNode(7, "SellingPrice", "SellingPrice", 5, false, true),
                    new ReportDataNode(8, "Mrp", "Mrp", 5, false, true),
                    new ReportDataNode(9, "Supplier", "Supplier", 5, false, true),
                    new ReportDataNode(10, "Qty", "Qty", 5, false, true),
                    new ReportDataNode(11, "Tax", "Tax", 5, false, true),
                    new ReportDataNode(12, "TotalPriceWP", "TotalPriceWP", 5, false, true),
                    new ReportDataNode(13, "TotalPriceSP", "TotalPriceSP", 5, false, true),
                };
            }
            else if (VM.main.Heading == "Receipts")
            {
                // Receipts layout of 10 columns. It differs from the Payments layout only in
                // ReceiptFrom and ReceiptAccount at positions 3 and 9.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Id", "Id", 5, false, true),
                    new ReportDataNode(2, "Date", "Date", 10, false, true),
                    new ReportDataNode(3, "ReceiptFrom", "ReceiptFrom", 10, false, true),
                    new ReportDataNode(4, "VoucherNO", "VoucherNO", 10, false, true),
                    new ReportDataNode(5, "AC", "AC", 5, false, true),
                    new ReportDataNode(6, "Narration", "Narration", 10, false, true),
                    new ReportDataNode(7, "Reference", "Reference", 10, false, true),
                    new ReportDataNode(8, "PaymentMethod", "PaymentMethod", 5, false, true),
                    new ReportDataNode(9, "ReceiptAccount", "ReceiptAccount", 10, false, true),
                    new ReportDataNode(10, "Amount", "Amount", 5, false, true),
                };
            }
            else if (VM.main.Heading == "Payments")
            {
                // Payments layout of 10 columns, built the same way as Receipts but with PaymentTo
                // and PaymentAccount.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Id", "Id", 5, false, true),
                    new ReportDataNode(2, "Date", "Date", 10, false, true),
                    new ReportDataNode(3, "PaymentTo", "PaymentTo", 10, false, true),
                    new ReportDataNode(4, "VoucherNO", "VoucherNO", 10, false, true),
                    new ReportDataNode(5, "AC", "AC", 5, false, true),
                    new ReportDataNode(6, "Narration", "Narration", 10, false, true),
                    new ReportDataNode(7, "Reference", "Reference", 10, false, true),
                    new ReportDataNode(8, "PaymentMethod", "PaymentMethod", 5, false, true),
                    new ReportDataNode(9, "PaymentAccount", "PaymentAccount", 10, false, true),
                    new ReportDataNode(10, "Amount", "Amount", 5, false, true),
                };
            }
            else
            {
                // Used for every heading not matched above. In entry 6 the two strings differ
                // ("RefNo" and "Reference"); in all the other entries in this file they are the
                // same.
                columnLayouts = new List<ReportDataNode>()
                {
                    new ReportDataNode(1, "Id", "Id", 5, false, true),
                    new ReportDataNode(2, "ExpenceID", "ExpenceID", 10, false, true),
                    new ReportDataNode(3, "Date", "Date", 10, false, true),
                    new ReportDataNode(4, "PayeeName", "PayeeName", 10, false, true),
                    new ReportDataNode(5, "Description", "Description", 5, false, true),
                    new ReportDataNode(6, "RefNo", "Reference", 10, false, true),
                    new ReportDataNode(7, "PaymentAccount", "PaymentAccount", 10, false, true),
                    new ReportDataNode(8, "Amount", "Amount", 5, false, true),
                    new ReportDataNode(9, "Tax", "Tax", 10, false, true),
                    new ReportDataNode(10, "Total", "Total", 5, false, true),
                };
            }

            // Statuslist is mapped with whichever layout the heading chose. Its items must
            // therefore expose the members that layout names for the rows to be filled.
            var reportStatements = ReportRowMapper.MapModelsToRows(VM.main.Statuslist, columnLayouts);

            // All five totals appear whatever the heading. A Payments report still lists Total
            // Sales and Total Purchase from the tile values on VM.main.
            var footerNodes = new List<ReportFooterNode>()
            {
                new ReportFooterNode("Total Sales", VM.main.totalsalestile.ToString(), true),
                new ReportFooterNode("Total Purchase", VM.main.totalpurchasetile.ToString(), true),
                new ReportFooterNode("Total Receipts", VM.main.totalreceiptTile.ToString(), true),
                new ReportFooterNode("Total Payments", VM.main.totalpaymentTile.ToString(), true),
                new ReportFooterNode("Total Expenses", VM.main.totalexpanseTile.ToString(), true)
            };
            // The chosen layout itself is not passed on; only the rows mapped from it reach the
            // export, together with the footer.
            RunReportExportSingle(extension, selectedReportType,
                heading, datesran, reportStatements, footerNodes);
        }
    }

    #endregion
}
