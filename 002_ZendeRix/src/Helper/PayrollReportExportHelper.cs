/*
 * Turns one payroll run into an acquittance roll and writes it as an Excel workbook or as a PDF.
 * BuildAcquittanceRowsAsync matches each staff salary record against the shared HR employee lists
 * and derives one flat row of days, earnings and deductions. It prefers stored totals and falls
 * back to earning and deduction lines matched by component name. Both exports build rows first and
 * stop with a message when there are none. They share the period title and default file name, then
 * lay out the same twenty columns: ClosedXML for Excel, SkiaSharp pages for PDF.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using ZendeRix.cs;
using ZendeRix.Models;
using SkiaSharp;

namespace ZendeRix.Helper;

/// <summary>
/// Builds and exports ACQUITTANCE ROLL for one payroll month (non-grouped format matching the format sample).
/// </summary>
public static class PayrollReportExportHelper
{
    /// <summary>One row per employee in the acquittance roll.</summary>
    public sealed class AcquittanceStaffRow
    {
        public int    SlNo               { get; set; }
        public string EmpId              { get; set; } = "";
        public string EmpName            { get; set; } = "";
        public string Doj                { get; set; } = "";
        public string Designation        { get; set; } = "";
        /// <summary>
        /// Filled from the employee's salary_staff, then the summed monthly amounts of the earning
        /// lines, then basic or gross scaled back up to a full month.
        /// </summary>
        public double MonthlyPay         { get; set; }
        /// <summary>
        /// Reference rate taken from the Basic earning line's monthly amount, or from the
        /// employee's Basic allowance, salary_staff or a pro-rated basic; it is never used in any
        /// arithmetic.
        /// </summary>
        public double PayScale           { get; set; }
        /// <summary>
        /// The same value for every row of one run, since it is computed once before the staff
        /// loop.
        /// </summary>
        public double MonthDays          { get; set; }
        public double Lop                { get; set; }
        /// <summary>
        /// Days paid for: SalaryDays when positive, otherwise MonthDays minus Lop, floored at zero.
        /// </summary>
        public double SalaryEligibleDays { get; set; }
        public double BasicSalary        { get; set; }
        public double Da                 { get; set; }
        public double CityAllowance      { get; set; }
        public double CompanyAllowance   { get; set; }
        public double GrossSalary        { get; set; }
        public double Esi                { get; set; }
        public double ProTax             { get; set; }
        public double Adv                { get; set; }
        public double TotalDeduction     { get; set; }
        public double NetSalary          { get; set; }
    }

    /// <summary>Builds the list of staff rows for the acquittance roll matching the sample format.</summary>
    public static async Task<List<AcquittanceStaffRow>> BuildAcquittanceRowsAsync(PayRollMoredetails md)
    {
        // The employee list is loaded only when it is empty, so an already populated list is
        // reused as it stands.
        if (PelbevanPref._hrmModel.EmployeeList.Count == 0)
        {
            try
            {
                // A failed load is swallowed and the list stays empty; every lookup below then
                // finds nothing and the row falls back to values on the staff salary record alone.
                await PelbevanPref._hrmModel.LoadEmployeeList();
            }
            catch { }
        }

        // A null staff collection becomes empty, so the method returns no rows and both exports
        // show their "no records" message instead of writing a file.
        var staffList = md.payrollSlaryStaff ?? new ObservableCollection<PayRollStaffSalaryModel>();
        var rows      = new List<AcquittanceStaffRow>();

        // Day count source: NumDays when positive, else the day count of StartDate's month when
        // StartDate is set, else 31. For example, StartDate in February 2024 with NumDays 0 gives
        // 29.
        double monthDays = md.NumDays > 0 ? md.NumDays : (md.StartDate != default ? DateTime.DaysInMonth(md.StartDate.Year, md.StartDate.Month) : 31);
        if (monthDays <= 0 && md.Year > 0 && !string.IsNullOrWhiteSpace(md.Month))
        {
            if (DateTime.TryParseExact(md.Month, "MMMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                monthDays = DateTime.DaysInMonth(md.Year, dt.Month);
            else if (DateTime.TryParseExact(md.Month, "MMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                monthDays = DateTime.DaysInMonth(md.Year, dt.Month);
            else
                monthDays = 31;
        }
        if (monthDays <= 0) monthDays = 31;

        // Serial numbers follow the order of the staff collection, starting at 1 and rising by one
        // for each row added.
        int sl = 1;
        foreach (var staff in staffList)
        {
            // Employee lookup runs from most to least specific: StaffId against id_staff_reg or id
            // in the active list, then in the full list, then EmployeeID against
            // moredetails.employeeid, then StaffName against FullName. The last two comparisons
            // ignore case, and the first match wins.
            var emp =
                PelbevanPref._hrmModel.ActiveEmployeeList.FirstOrDefault(x =>
                    x.id_staff_reg == staff.StaffId || x.id == staff.StaffId)
                ?? PelbevanPref._hrmModel.EmployeeList.FirstOrDefault(x =>
                    x.id_staff_reg == staff.StaffId || x.id == staff.StaffId);

            if (emp == null && !string.IsNullOrWhiteSpace(staff.EmployeeID))
                emp = PelbevanPref._hrmModel.EmployeeList.FirstOrDefault(x =>
                    string.Equals(x.moredetails?.employeeid, staff.EmployeeID, StringComparison.OrdinalIgnoreCase));

            if (emp == null && !string.IsNullOrWhiteSpace(staff.StaffName))
                emp = PelbevanPref._hrmModel.EmployeeList.FirstOrDefault(x =>
                    string.Equals(x.FullName, staff.StaffName, StringComparison.OrdinalIgnoreCase));

            // A non-blank EmployeeID on the salary record wins; otherwise the matched employee's
            // employeeid, then its id, then the record's own StaffId.
            string empId = string.IsNullOrWhiteSpace(staff.EmployeeID)
                ? emp?.moredetails?.employeeid ?? emp?.id ?? staff.StaffId
                : staff.EmployeeID;

            // A blank StaffName takes the matched employee's FullName, or an empty string when no
            // employee was found.
            string empName = string.IsNullOrWhiteSpace(staff.StaffName)
                ? emp?.FullName ?? ""
                : staff.StaffName;

            // Dates are written day first with dashes, so 5 March 2024 becomes "05-03-2024"; with
            // no matched employee the value ends up "-".
            string doj = emp?.JoinDate.ToString("dd-MM-yyyy") ?? emp?.JoinDatex ?? "-";
            if (string.IsNullOrWhiteSpace(doj)) doj = "-";

            // Designation comes only from the matched employee's Job; a missing employee or a
            // blank job shows "-".
            string designation = !string.IsNullOrWhiteSpace(emp?.Job) ? emp!.Job! : "-";

            // --- Salary days & basic salary ---
            double lop           = staff.LOP;
            // LOP is derived only when the record has none and SalaryDays is a partial month. With
            // monthDays 31 and SalaryDays 28, lop becomes 3.
            if (lop == 0 && staff.SalaryDays > 0 && staff.SalaryDays < monthDays)
                lop = Math.Round(monthDays - staff.SalaryDays, 2);

            // When SalaryDays is zero the eligible days come from the month minus LOP. With
            // monthDays 30 and LOP 4, salEligible is 26, and Math.Max keeps an oversized LOP from
            // going negative.
            double salEligible = staff.SalaryDays > 0 ? staff.SalaryDays : Math.Max(0, monthDays - lop);

            // Takes the earned amount of the first earning line whose name contains "Basic",
            // ignoring case. With no lines or no such line it falls back to the record's BS.
            double basic = staff.EarningLines?.FirstOrDefault(e =>
                e.ComponentName.Contains("Basic", StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? staff.BS;

            // With no earning lines, basic already equals BS at this point, so a zero basic
            // alongside a positive gross ends up taking GrossSal.
            if (basic == 0 && staff.GrossSal > 0 && (staff.EarningLines == null || staff.EarningLines.Count == 0))
                basic = staff.BS > 0 ? staff.BS : staff.GrossSal;

            // Monthly pay (salary_staff) may be in staff table; fall back to earning lines, derive from basic/gross, or use gross/BS
            double monthlyPay = 0;
            // First source that yields a value wins. The employee's salary_staff comes first, then
            // the sum of the earning lines' monthly amounts. Next is basic, or gross, scaled from
            // eligible days to the full month. Last is plain gross or BS.
            if (emp != null && emp.salary_staff > 0)
                monthlyPay = emp.salary_staff;
            else if (staff.EarningLines != null && staff.EarningLines.Count > 0 &&
                     staff.EarningLines.Sum(e => e.MonthlyAmount) > 0)
                monthlyPay = staff.EarningLines.Sum(e => e.MonthlyAmount);
            else if (salEligible > 0 && monthDays > 0 && (basic > 0 || staff.GrossSal > 0))
            {
                double monthBase = basic > 0 ? basic : staff.GrossSal;
                // Scales the earned amount back to a whole month. With basic 14000, salEligible 28
                // and monthDays 31, the result is 14000 / 28 * 31 = 15500.
                monthlyPay = Math.Round(monthBase / salEligible * monthDays, 2);
            }
            else
                monthlyPay = staff.GrossSal > 0 ? staff.GrossSal : staff.BS;

            // Pay Scale / Monthly rate from staff record (shown as a reference in the roll)
            double payScale = 0;
            // The same Basic match as for basic above, but this reads the line's monthly amount
            // rather than the earned amount.
            var basicLine = staff.EarningLines?.FirstOrDefault(e =>
                e.ComponentName.Contains("Basic", StringComparison.OrdinalIgnoreCase));
            if (basicLine != null && basicLine.MonthlyAmount > 0)
                payScale = basicLine.MonthlyAmount;
            else if (emp?.moredetails?.StaffAllowance != null)
            {
                // Searched only when no positive Basic line amount was found. The employee's own
                // allowance list is checked for a Basic entry, then salary_staff, then the same
                // pro-rating as monthly pay, and finally monthlyPay itself.
                var basicAllow = emp.moredetails.StaffAllowance.FirstOrDefault(a =>
                    a.Allowence.Contains("Basic", StringComparison.OrdinalIgnoreCase));
                if (basicAllow != null && basicAllow.Amount > 0)
                    payScale = basicAllow.Amount;
                else if (emp.salary_staff > 0)
                    payScale = emp.salary_staff;
                else if (salEligible > 0 && monthDays > 0 && basic > 0)
                    payScale = Math.Round(basic / salEligible * monthDays, 2);
                else
                    payScale = monthlyPay;
            }
            else if (salEligible > 0 && monthDays > 0 && basic > 0)
                payScale = Math.Round(basic / salEligible * monthDays, 2);
            else
                payScale = monthlyPay;

            // --- Earning components ---
            double da            = staff.EarningLines?.FirstOrDefault(e =>
                e.ComponentName.Contains("DA", StringComparison.OrdinalIgnoreCase) ||
                e.ComponentName.Contains("Dearness", StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? staff.OtherAllowance;

            // City and HRA lines share this column; with no match it stays 0 rather than falling
            // back to a record field.
            double city          = staff.EarningLines?.FirstOrDefault(e =>
                e.ComponentName.Contains("City", StringComparison.OrdinalIgnoreCase) ||
                e.ComponentName.Contains("HRA", StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? 0;

            double company = 0;
            // A line named Company or Special is used directly. Otherwise the column is the sum of
            // every earning line not already shown as basic, DA, city or overtime.
            var coLine = staff.EarningLines?.FirstOrDefault(e =>
                e.ComponentName.Contains("Company", StringComparison.OrdinalIgnoreCase) ||
                e.ComponentName.Contains("Special", StringComparison.OrdinalIgnoreCase));
            if (coLine != null)
                company = coLine.EarnedAmount;
            else if (staff.EarningLines != null && staff.EarningLines.Count > 0)
                company = staff.EarningLines
                    .Where(e => !e.ComponentName.Contains("Basic", StringComparison.OrdinalIgnoreCase) &&
                                !e.ComponentName.Contains("DA", StringComparison.OrdinalIgnoreCase) &&
                                !e.ComponentName.Contains("Dearness", StringComparison.OrdinalIgnoreCase) &&
                                !e.ComponentName.Contains("City", StringComparison.OrdinalIgnoreCase) &&
                                !e.ComponentName.Contains("HRA", StringComparison.OrdinalIgnoreCase) &&
                                !e.ComponentName.Split(' ', '.', '-', '_', '/').Any(w => w.Equals("OT", StringComparison.OrdinalIgnoreCase)) &&
                                !e.ComponentName.Contains("Overtime", StringComparison.OrdinalIgnoreCase))
                    .Sum(e => e.EarnedAmount);

            // A stored positive gross wins. Otherwise it is rebuilt from the columns plus
            // OTAmount: basic 15000, DA 3000, city 1500, company 500 and OT 200 give 20200.
            double gross = staff.GrossSal > 0 ? staff.GrossSal : (basic + da + city + company + staff.OTAmount);

            // --- Deduction components ---
            double esi = staff.ESI > 0 ? staff.ESI : (staff.DeductionLines?.FirstOrDefault(d =>
                d.ComponentName.Contains("ESI", StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? 0);

            // A name counts as professional tax if it contains "PRO" but not "PROVIDENT", or
            // contains "PT" or "PROFESSIONAL". So "Provident Fund" is skipped by the first test
            // and left for the Adv column.
            double pro = staff.PRO > 0 ? staff.PRO : (staff.DeductionLines?.FirstOrDefault(d =>
                (d.ComponentName.Contains("PRO", StringComparison.OrdinalIgnoreCase) &&
                 !d.ComponentName.Contains("PROVIDENT", StringComparison.OrdinalIgnoreCase)) ||
                d.ComponentName.Contains("PT", StringComparison.OrdinalIgnoreCase) ||
                d.ComponentName.Contains("PROFESSIONAL", StringComparison.OrdinalIgnoreCase))?.EarnedAmount ?? 0);

            // Four record-level deductions are added together. Only when they total zero are the
            // deduction lines summed instead, taking every line that the ESI and professional-tax
            // tests above would not claim.
            double adv = staff.TDS + staff.Deduct + staff.INS + staff.WLF;
            if (adv == 0 && staff.DeductionLines != null && staff.DeductionLines.Count > 0)
                adv = staff.DeductionLines
                    .Where(d => !d.ComponentName.Contains("ESI", StringComparison.OrdinalIgnoreCase) &&
                                !(d.ComponentName.Contains("PRO", StringComparison.OrdinalIgnoreCase) &&
                                  !d.ComponentName.Contains("PROVIDENT", StringComparison.OrdinalIgnoreCase)) &&
                                !d.ComponentName.Contains("PT", StringComparison.OrdinalIgnoreCase) &&
                                !d.ComponentName.Contains("PROFESSIONAL", StringComparison.OrdinalIgnoreCase))
                    .Sum(d => d.EarnedAmount);

            // Stored positive totals win over derived ones. Otherwise, with gross 20200 and
            // deductions 150 + 200 + 1000, net is 20200 - 1350 = 18850.
            double totalDeduct = staff.TotalDeduct > 0 ? staff.TotalDeduct : (esi + pro + adv);
            double net         = staff.NetSal      > 0 ? staff.NetSal      : (gross - totalDeduct);

            // Fields are copied straight into the row; the exporters only format and sum them and
            // do no further arithmetic.
            rows.Add(new AcquittanceStaffRow
            {
                SlNo               = sl++,
                EmpId              = empId,
                EmpName            = empName,
                Doj                = doj,
                Designation        = designation,
                MonthlyPay         = monthlyPay,
                PayScale           = payScale,
                MonthDays          = monthDays,
                Lop                = lop,
                SalaryEligibleDays = salEligible,
                BasicSalary        = basic,
                Da                 = da,
                CityAllowance      = city,
                CompanyAllowance   = company,
                GrossSalary        = gross,
                Esi                = esi,
                ProTax             = pro,
                Adv                = adv,
                TotalDeduction     = totalDeduct,
                NetSalary          = net
            });
        }

        return rows;
    }

    /// <summary>Example: <c>MARCH 2026</c> — matches the acquittance sheet title.</summary>
    public static string GetPeriodTitle(PayRollMoredetails md)
    {
        // Joins Month and a positive Year with a space and drops blank parts, so "March" and 2026
        // give "March 2026", and a Year of 0 gives just "March".
        string period = string.Join(" ", new[] { md.Month, md.Year > 0 ? md.Year.ToString() : "" }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (string.IsNullOrWhiteSpace(period))
        {
            // Used only when both Month and Year are blank. The month name comes from ToString
            // without a culture argument, so it follows the current culture.
            if (md.StartDate != default)
                period = md.StartDate.ToString("MMMM yyyy");
        }
        // Upper-cased invariantly, so "March 2026" becomes "MARCH 2026"; with nothing usable the
        // title is "PAYROLL".
        return string.IsNullOrWhiteSpace(period) ? "PAYROLL" : period.ToUpperInvariant();
    }

    /// <summary>
    /// Exports the payroll run as a non-grouped ACQUITTANCE ROLL (one row per employee) using the same format as the provided sample.
    /// </summary>
    public static async Task ExportAcquittanceRollToExcelAsync(PayRollMoredetails md, string? outputFilePath = null)
    {
        // Rows are built before any dialog opens, so an empty run never prompts for a path.
        var rows = await BuildAcquittanceRowsAsync(md);

        if (rows.Count == 0)
        {
            // Nothing is written when there are no rows; the method returns right after the
            // message.
            MessageBox2.GetService().ShowE("No employee records found in this payroll run.", "", 2);
            return;
        }

        string period   = GetPeriodTitle(md);
        string shopName = SettingsModel._PelbevanSet.ShopName;
        // A blank shop name in settings is replaced by a fixed fallback name for the header row.
        if (string.IsNullOrWhiteSpace(shopName)) shopName = "NORTHWIND TRADING CO";

        // Spaces become underscores, so the title "MARCH 2026" gives the suggested name
        // "Acquittance_Roll_MARCH_2026".
        string defName = "Acquittance_Roll_" + period.Replace(" ", "_");
        if (string.IsNullOrWhiteSpace(outputFilePath))
        {
            // The save dialog opens only when no path was passed in. A null or blank result, as
            // when the dialog is cancelled, ends the export without writing anything.
            outputFilePath = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                "Excel 2007 and later|*.xlsx", defName);

            if (string.IsNullOrWhiteSpace(outputFilePath))
                return;
        }

        // The workbook is disposed when the method ends, which is after it has been saved to the
        // stream below.
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Acquittance Roll");
        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        ws.PageSetup.PaperSize       = XLPaperSize.A4Paper;

        ws.Style.Font.FontSize = 11;

        // Company name gets its own centered row at the top
        ws.Range(1, 1, 1, 20).Merge();
        var cellCompany = ws.Cell(1, 1);
        cellCompany.SetValue(shopName);
        cellCompany.Style.Font.Bold = true;
        cellCompany.Style.Font.FontSize = 11;
        cellCompany.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cellCompany.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(1).Height = 24;

        // Title for the specific payroll month
        ws.Range(2, 1, 2, 20).Merge();
        var cellTitle = ws.Cell(2, 1);
        cellTitle.SetValue("ACQUITTANCE ROLL FOR THE MONTH OF ".ToUpperInvariant() + period);
        cellTitle.Style.Font.Bold = true;
        cellTitle.Style.Font.FontSize = 11;
        cellTitle.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cellTitle.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Row(2).Height = 20;

        // A thin spacer row separates the title from the two-row header band.
        ws.Row(3).Height = 6;

        // Column headers (Row 4 & 5)
        string[] subHeaders = {
            "SL NO", "EMP ID", "EMP NAME", "DOJ", "DESIGNATION",
            "Monthly Pay", "PAY SCALE", "No. of Days in the month", "NO. of LOP",
            "Salary Eligible Days", "BASIC SALARY", "D A",
            "CITY ALLOWANCE", "COMPANY ALLOWANCE", "GROSS SALARY"
        };

        // Each of the first fifteen headers merges rows 4 and 5 into one tall cell. This lets them
        // line up with the Deductions block, which uses row 4 for its group title and row 5 for
        // its sub-headers.
        for (int c = 0; c < subHeaders.Length; c++)
        {
            int col = c + 1;
            ws.Range(4, col, 5, col).Merge();
            var cell = ws.Cell(4, col);
            cell.SetValue(subHeaders[c]);
            StyleHeaderCell(cell);
        }

        // Deductions Block
        ws.Range(4, 16, 4, 18).Merge();
        var cellDed = ws.Cell(4, 16);
        cellDed.SetValue("Deductions");
        StyleHeaderCell(cellDed);

        var cellEsi = ws.Cell(5, 16); cellEsi.SetValue("ESI"); StyleHeaderCell(cellEsi);
        var cellPro = ws.Cell(5, 17); cellPro.SetValue("PRO. TAX"); StyleHeaderCell(cellPro);
        var cellAdv = ws.Cell(5, 18); cellAdv.SetValue("Adv"); StyleHeaderCell(cellAdv);

        ws.Range(4, 19, 5, 19).Merge();
        var cellTotDed = ws.Cell(4, 19); cellTotDed.SetValue("TOTAL DEDUCTION"); StyleHeaderCell(cellTotDed);

        ws.Range(4, 20, 5, 20).Merge();
        var cellNet = ws.Cell(4, 20); cellNet.SetValue("NET SALARY"); StyleHeaderCell(cellNet);

        ws.Row(4).Height = 24;
        ws.Row(5).Height = 24;

        // Employee Rows
        int currentRow = 6;
        foreach (var r in rows)
        {
            // SetValue returns the cell, which lets the alignment be set in the same statement.
            ws.Cell(currentRow, 1).SetValue(r.SlNo).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(currentRow, 2).SetValue(r.EmpId).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(currentRow, 3).SetValue(r.EmpName).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(currentRow, 4).SetValue(r.Doj).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(currentRow, 5).SetValue(r.Designation).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            SetNumCell(ws.Cell(currentRow, 6), r.MonthlyPay, bold: true);
            SetNumCell(ws.Cell(currentRow, 7), r.PayScale);
            // Day counts are written as plain numbers without the two-decimal money format, so 31
            // shows as 31.
            ws.Cell(currentRow, 8).SetValue(r.MonthDays).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(currentRow, 9).SetValue(r.Lop).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Cell(currentRow, 10).SetValue(r.SalaryEligibleDays).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            SetNumCell(ws.Cell(currentRow, 11), r.BasicSalary);
            SetNumCell(ws.Cell(currentRow, 12), r.Da);
            SetNumCell(ws.Cell(currentRow, 13), r.CityAllowance);
            SetNumCell(ws.Cell(currentRow, 14), r.CompanyAllowance);
            SetNumCell(ws.Cell(currentRow, 15), r.GrossSalary, bold: true);
            SetNumCell(ws.Cell(currentRow, 16), r.Esi);
            SetNumCell(ws.Cell(currentRow, 17), r.ProTax);
            SetNumCell(ws.Cell(currentRow, 18), r.Adv);
            SetNumCell(ws.Cell(currentRow, 19), r.TotalDeduction, bold: true);
            SetNumCell(ws.Cell(currentRow, 20), r.NetSalary, bold: true);

            // Each data cell gets its own thin grey outline, which forms the table grid.
            for (int col = 1; col <= 20; col++)
            {
                ws.Cell(currentRow, col).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
                ws.Cell(currentRow, col).Style.Border.OutsideBorderColor = XLColor.FromHtml("#B0B0B0");
            }

            ws.Row(currentRow).Height = 20;
            currentRow++;
        }

        // Totals Row
        int totalRow = currentRow;
        ws.Range(totalRow, 1, totalRow, 5).Merge();
        var cellTotalLabel = ws.Cell(totalRow, 1);
        cellTotalLabel.SetValue("TOTAL");
        cellTotalLabel.Style.Font.Bold = true;
        cellTotalLabel.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cellTotalLabel.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        // Each total is a plain sum of the corresponding field over all rows; columns 8 to 10, the
        // day counts, are left blank.
        SetNumCell(ws.Cell(totalRow, 6), rows.Sum(x => x.MonthlyPay), bold: true);
        SetNumCell(ws.Cell(totalRow, 7), rows.Sum(x => x.PayScale), bold: true);
        ws.Cell(totalRow, 8).SetValue("");
        ws.Cell(totalRow, 9).SetValue("");
        ws.Cell(totalRow, 10).SetValue("");
        SetNumCell(ws.Cell(totalRow, 11), rows.Sum(x => x.BasicSalary), bold: true);
        SetNumCell(ws.Cell(totalRow, 12), rows.Sum(x => x.Da), bold: true);
        SetNumCell(ws.Cell(totalRow, 13), rows.Sum(x => x.CityAllowance), bold: true);
        SetNumCell(ws.Cell(totalRow, 14), rows.Sum(x => x.CompanyAllowance), bold: true);
        SetNumCell(ws.Cell(totalRow, 15), rows.Sum(x => x.GrossSalary), bold: true);
        SetNumCell(ws.Cell(totalRow, 16), rows.Sum(x => x.Esi), bold: true);
        SetNumCell(ws.Cell(totalRow, 17), rows.Sum(x => x.ProTax), bold: true);
        SetNumCell(ws.Cell(totalRow, 18), rows.Sum(x => x.Adv), bold: true);
        SetNumCell(ws.Cell(totalRow, 19), rows.Sum(x => x.TotalDeduction), bold: true);
        SetNumCell(ws.Cell(totalRow, 20), rows.Sum(x => x.NetSalary), bold: true);

        // Styling totals
        for (int col = 1; col <= 20; col++)
        {
            var cell = ws.Cell(totalRow, col);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F5F5");
            cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Double;
            cell.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#9E9E9E");
        }
        ws.Row(totalRow).Height = 22;

        // Signatures Block
        int subRow = totalRow + 4;
        int sigRow = subRow + 1;

        // "PREPARED BY" sign block on columns B-E (2-5)
        ws.Range(subRow, 2, subRow, 5).Style.Border.TopBorder = XLBorderStyleValues.Thin;
        // Merge returns the range, which lets the label and its bold font be set in the same
        // statement.
        ws.Range(sigRow, 2, sigRow, 5).Merge().SetValue("PREPARED BY").Style.Font.Bold = true;
        ws.Range(sigRow, 2, sigRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // "VERIFIED BY" sign block on columns I/J/K/L (9-12)
        ws.Range(subRow, 9, subRow, 12).Style.Border.TopBorder = XLBorderStyleValues.Thin;
        ws.Range(sigRow, 9, sigRow, 12).Merge().SetValue("VERIFIED BY").Style.Font.Bold = true;
        ws.Range(sigRow, 9, sigRow, 12).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // "APPROVED BY" sign block on columns Q/R/S/T (17-20)
        ws.Range(subRow, 17, subRow, 20).Style.Border.TopBorder = XLBorderStyleValues.Thin;
        ws.Range(sigRow, 17, sigRow, 20).Merge().SetValue("APPROVED BY").Style.Font.Bold = true;
        ws.Range(sigRow, 17, sigRow, 20).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Column widths: fit to contents, with a minimum width per column
        for (int col = 1; col <= 20; col++)
        {
            double minW;
            switch (col)
            {
                case 1: minW = 8; break;
                case 2: minW = 14; break;
                case 3: minW = 24; break;
                case 4: minW = 14; break;
                case 5: minW = 22; break;
                case 6: minW = 16; break;
                case 7: minW = 16; break;
                case 8: minW = 14; break;
                case 9: minW = 12; break;
                case 10: minW = 14; break;
                case 11: minW = 16; break;
                case 12: minW = 14; break;
                case 13: minW = 16; break;
                case 14: minW = 18; break;
                case 15: minW = 16; break;
                case 16: minW = 14; break;
                case 17: minW = 14; break;
                case 18: minW = 14; break;
                case 19: minW = 18; break;
                case 20: minW = 18; break;
                default: minW = 14; break;
            }
            // Widths are measured only from row 6 through the totals row, so the merged titles and
            // wrapped headers in rows 1 to 5 don't widen the columns. A column whose measured
            // width is below its minimum is then raised to that minimum.
            ws.Column(col).AdjustToContents(6, totalRow);
            if (ws.Column(col).Width < minW)
                ws.Column(col).Width = minW;
        }

        // The workbook is saved to memory first. The position is reset to 0 so the save helper
        // reads the stream from its start.
        using var ms = new System.IO.MemoryStream();
        wb.SaveAs(ms);
        ms.Position = 0;
        await ExcelHelper.SaveStreamWithSafeReplace(ms, outputFilePath);
    }

    /// <summary>
    /// Shared header look: bold, shaded, centred both ways, wrapped so long titles break inside the
    /// fixed-height header rows, and outlined in grey.
    /// </summary>
    static void StyleHeaderCell(IXLCell cell)
    {
        cell.Style.Font.Bold = true;
        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#ECEFF1");
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        cell.Style.Alignment.WrapText = true;
        cell.Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin);
        cell.Style.Border.OutsideBorderColor = XLColor.FromHtml("#9E9E9E");
    }

    /// <summary>
    /// Writes a number with thousands separators and two decimals, so 15500 displays as 15,500.00,
    /// right-aligned; the bold flag only adds weight.
    /// </summary>
    static void SetNumCell(IXLCell cell, double val, bool bold = false)
    {
        cell.SetValue(val);
        cell.Style.NumberFormat.Format = "#,##0.00";
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
        if (bold)
            cell.Style.Font.Bold = true;
    }

    /// <summary>
    /// Exports the payroll run as a non-grouped ACQUITTANCE ROLL (one row per employee) directly as a PDF using SkiaSharp.
    /// </summary>
    public static async Task ExportAcquittanceRollToPdfAsync(PayRollMoredetails md, string? outputFilePath = null)
    {
        // Builds the same rows as the Excel export, so the figures in both outputs agree for one
        // run.
        var rows = await BuildAcquittanceRowsAsync(md);
        if (rows.Count == 0)
        {
            MessageBox2.GetService().ShowE("No employee records found in this payroll run.", "", 2);
            return;
        }

        string period   = GetPeriodTitle(md);
        string shopName = SettingsModel._PelbevanSet.ShopName;
        if (string.IsNullOrWhiteSpace(shopName)) shopName = "NORTHWIND TRADING CO";

        string defName = "Acquittance_Roll_" + period.Replace(" ", "_");
        if (string.IsNullOrWhiteSpace(outputFilePath))
        {
            outputFilePath = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                "PDF |*.pdf", defName);

            if (string.IsNullOrWhiteSpace(outputFilePath))
                return;
        }

        // Relative column weights, scaled to the printable width
        float[] weights   = { 18, 28, 55, 40, 55, 38, 36, 24, 20, 24, 36, 30, 30, 32, 38, 26, 28, 26, 38, 42 };
        // The twenty weights add up to 664. Each column gets its share of the 802-point printable
        // width, so the SL NO weight of 18 becomes 18 / 664 * 802 ≈ 21.7 points.
        float totalWeight = weights.Sum();
        const float tw    = 842f - 40f; // Landscape A4 width (842pt) minus margins (20pt each)

        float[] colW = weights.Select(w => (w / totalWeight) * tw).ToArray();

        using var ms  = new System.IO.MemoryStream();
        // The PDF is written into the memory stream and only copied to disk after the document is
        // closed.
        using var doc = SKDocument.CreatePdf(ms);

        // All text is 7 to 13 points so that twenty columns fit across one landscape page.
        using var fontRegular = new SKFont(PrintFonts.Default, size: 7.5f);
        using var fontBold    = new SKFont(PrintFonts.FromFamily(null, SKFontStyle.Bold), size: 7.5f);
        using var fontTitle   = new SKFont(PrintFonts.FromFamily(null, SKFontStyle.Bold), size: 13f);
        using var fontSubTitle= new SKFont(PrintFonts.FromFamily(null, SKFontStyle.Bold), size: 9.5f);
        using var fontHeader  = new SKFont(PrintFonts.FromFamily(null, SKFontStyle.Bold), size: 7.0f);
        using var fontFooter  = new SKFont(PrintFonts.Default, size: 7f);

        var paintBlack   = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        var paintHeading = new SKPaint { Color = new SKColor(30, 60, 100), IsAntialias = true };
        var paintSubHeading = new SKPaint { Color = new SKColor(40, 40, 40), IsAntialias = true };
        var paintBorder  = new SKPaint { Color = new SKColor(180, 180, 180), Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f, IsAntialias = true };
        var paintCellBg  = new SKPaint { Color = new SKColor(238, 242, 245), Style = SKPaintStyle.Fill, IsAntialias = true };
        var paintTotBg   = new SKPaint { Color = new SKColor(245, 245, 245), Style = SKPaintStyle.Fill, IsAntialias = true };
        var paintLight   = new SKPaint { Color = SKColors.Gray, IsAntialias = true };

        int staffIdx = 0;
        int pageNum  = 1;

        // Each pass draws one page. The loop continues while rows remain, and the data-row loop
        // below picks up from staffIdx, so rows continue across pages in order.
        while (staffIdx < rows.Count || (staffIdx == rows.Count && pageNum == 1))
        {
            // The page is 842 by 595 points, which is A4 in landscape. Every page repeats the
            // company name, title and column headers before its rows.
            var canvas = doc.BeginPage(842, 595);

            float y = 20f;

            // Company Name Header
            float shopW = fontTitle.MeasureText(shopName);
            // Text is centred by measuring its width and starting at half the leftover page width.
            DrawTextDirect(canvas, shopName, (842f - shopW) / 2, y + 11, fontTitle, paintHeading);
            y += 16;

            // Title
            string titleStr = $"ACQUITTANCE ROLL FOR THE MONTH OF {period}";
            float titleW = fontSubTitle.MeasureText(titleStr);
            DrawTextDirect(canvas, titleStr, (842f - titleW) / 2, y + 9, fontSubTitle, paintSubHeading);
            y += 14;

            // Table Headers
            float colH = 30f;
            // One shaded band under the whole 30-point header; each cell then draws its own border
            // on top.
            canvas.DrawRect(new SKRect(20, y, 822, y + colH), paintCellBg);

            string[] hdrs = { "SL\nNO", "EMP\nID", "EMP NAME", "DOJ", "DESIGNATION", "Monthly\nPay", "PAY\nSCALE", "Days in\nMonth", "LOP", "Eligible\nDays", "BASIC\nSALARY", "D A", "CITY\nALLOW", "COMP\nALLOW", "GROSS\nSALARY" };
            float xpos = 20;
            // The first fifteen columns have full-height headers; the labels use newlines to split
            // onto two lines in their narrow cells.
            for (int i = 0; i < 15; i++)
            {
                float w = colW[i];
                canvas.DrawRect(new SKRect(xpos, y, xpos + w, y + colH), paintBorder);
                DrawMultilineCentered(canvas, hdrs[i], xpos + w / 2, y + 4, fontHeader, paintBlack, 7);
                xpos += w;
            }

            // Grouped header for Deductions
            float xDedStart = xpos;
            float dedW = colW[15] + colW[16] + colW[17];
            // The Deductions group title takes the top 15 points across columns 15 to 17 of colW.
            // Its three sub-headers fill the lower 15 points, matching the two-row header of the
            // Excel sheet.
            canvas.DrawRect(new SKRect(xDedStart, y, xDedStart + dedW, y + 15), paintBorder);
            float dedGrp = fontHeader.MeasureText("Deductions");
            DrawTextDirect(canvas, "Deductions", xDedStart + (dedW - dedGrp) / 2, y + 11, fontHeader, paintBlack);
            
            float xSubHdr = xDedStart;
            string[] subDedHdrs = { "ESI", "PRO.\nTAX", "Adv" };
            for (int i = 0; i < 3; i++)
            {
                float w = colW[15 + i];
                canvas.DrawRect(new SKRect(xSubHdr, y + 15, xSubHdr + w, y + colH), paintBorder);
                DrawMultilineCentered(canvas, subDedHdrs[i], xSubHdr + w / 2, y + 15 + 3, fontHeader, paintBlack, 6.5f);
                xSubHdr += w;
            }
            // xpos skips over the deductions block as a whole, since the sub-header loop advanced
            // its own cursor instead.
            xpos += dedW;

            // Total Deduction & Net Salary
            float wTot = colW[18];
            canvas.DrawRect(new SKRect(xpos, y, xpos + wTot, y + colH), paintBorder);
            DrawMultilineCentered(canvas, "TOTAL\nDEDUCT", xpos + wTot / 2, y + 4, fontHeader, paintBlack, 7);
            xpos += wTot;

            float wNet = colW[19];
            canvas.DrawRect(new SKRect(xpos, y, xpos + wNet, y + colH), paintBorder);
            DrawMultilineCentered(canvas, "NET\nSALARY", xpos + wNet / 2, y + 4, fontHeader, paintBlack, 7);
            xpos += wNet;

            // After the titles and header, y is 20 + 16 + 14 + 30 = 80 on every page, where the
            // first data row starts.
            y += colH;

            // Data Rows
            for (; staffIdx < rows.Count; staffIdx++)
            {
                // The last row must also leave room for the 57.5-point totals and signature block,
                // which prevents the totals from landing on a page with no rows above them.
                bool isLast = (staffIdx == rows.Count - 1);
                float rowH = 14.5f;
                float signBlockH = isLast ? 57.5f : 0f;
                float footerH = 18f;
                
                // A row is drawn only if it and the footer stay above y 575. Starting at 80, that
                // allows 32 ordinary rows per page, but the last row only fits as one of the first
                // 28; otherwise it breaks and starts a new page.
                if (y + rowH + signBlockH + footerH > 575f) // fits inside A4 actual bottom margins
                    break;

                // Column order and widths must stay in step with hdrs and colW, since the x cursor
                // advances by colW[i] after each cell.
                var r = rows[staffIdx];
                float cx = 20f;

                DrawCell(canvas, r.SlNo.ToString(), cx, y, colW[0], rowH, fontRegular, paintBlack, 1, paintBorder, 2); cx += colW[0];
                DrawCell(canvas, r.EmpId, cx, y, colW[1], rowH, fontRegular, paintBlack, 1, paintBorder, 2); cx += colW[1];
                // Names are cut to 16 characters and designations to 18 because the cells don't
                // clip text.
                DrawCell(canvas, TruncateText(r.EmpName, 16), cx, y, colW[2], rowH, fontBold, paintBlack, 0, paintBorder, 3); cx += colW[2];
                DrawCell(canvas, r.Doj, cx, y, colW[3], rowH, fontRegular, paintBlack, 1, paintBorder, 2); cx += colW[3];
                DrawCell(canvas, TruncateText(r.Designation, 18), cx, y, colW[4], rowH, fontRegular, paintBlack, 0, paintBorder, 3); cx += colW[4];
                DrawCell(canvas, r.MonthlyPay.ToString("N2"), cx, y, colW[5], rowH, fontBold, paintBlack, 2, paintBorder, 2); cx += colW[5];
                DrawCell(canvas, r.PayScale.ToString("N2"), cx, y, colW[6], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[6];
                // Day counts use "0.##", so 31 prints as "31" and 27.5 as "27.5"; money uses N2 in
                // the current culture.
                DrawCell(canvas, r.MonthDays.ToString("0.##"), cx, y, colW[7], rowH, fontRegular, paintBlack, 1, paintBorder, 2); cx += colW[7];
                DrawCell(canvas, r.Lop.ToString("0.##"), cx, y, colW[8], rowH, fontRegular, paintBlack, 1, paintBorder, 2); cx += colW[8];
                DrawCell(canvas, r.SalaryEligibleDays.ToString("0.##"), cx, y, colW[9], rowH, fontRegular, paintBlack, 1, paintBorder, 2); cx += colW[9];
                DrawCell(canvas, r.BasicSalary.ToString("N2"), cx, y, colW[10], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[10];
                DrawCell(canvas, r.Da.ToString("N2"), cx, y, colW[11], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[11];
                DrawCell(canvas, r.CityAllowance.ToString("N2"), cx, y, colW[12], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[12];
                DrawCell(canvas, r.CompanyAllowance.ToString("N2"), cx, y, colW[13], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[13];
                DrawCell(canvas, r.GrossSalary.ToString("N2"), cx, y, colW[14], rowH, fontBold, paintBlack, 2, paintBorder, 2); cx += colW[14];

                DrawCell(canvas, r.Esi.ToString("N2"), cx, y, colW[15], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[15];
                DrawCell(canvas, r.ProTax.ToString("N2"), cx, y, colW[16], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[16];
                DrawCell(canvas, r.Adv.ToString("N2"), cx, y, colW[17], rowH, fontRegular, paintBlack, 2, paintBorder, 2); cx += colW[17];

                DrawCell(canvas, r.TotalDeduction.ToString("N2"), cx, y, colW[18], rowH, fontBold, paintBlack, 2, paintBorder, 2); cx += colW[18];
                DrawCell(canvas, r.NetSalary.ToString("N2"), cx, y, colW[19], rowH, fontBold, paintBlack, 2, paintBorder, 2); cx += colW[19];

                y += rowH;
            }

            // Totals Strip (rendered on the final page where all rows are printed)
            if (staffIdx >= rows.Count)
            {
                // Draw Total Row
                float totLineH = 15.5f;
                // Reached only once staffIdx has passed the last row. The totals and signatures
                // therefore appear once, on the final page.
                canvas.DrawRect(new SKRect(20, y, 822, y + totLineH), paintTotBg);

                // TOTAL label spans the first five columns
                canvas.DrawRect(new SKRect(20, y, 20 + colW.Take(5).Sum(), y + totLineH), paintBorder);
                float sw = fontBold.MeasureText("TOTAL");
                DrawTextDirect(canvas, "TOTAL", 20 + (colW.Take(5).Sum() - sw) / 2, y + 11, fontBold, paintBlack);

                // Totals start after the first five columns, which the TOTAL label spans.
                float xp = 20 + colW.Take(5).Sum();
                DrawCell(canvas, rows.Sum(x => x.MonthlyPay).ToString("N2"), xp, y, colW[5], totLineH, fontBold, paintBlack, 2, paintBorder, 2); xp += colW[5];
                DrawCell(canvas, rows.Sum(x => x.PayScale).ToString("N2"), xp, y, colW[6], totLineH, fontBold, paintBlack, 2, paintBorder, 2); xp += colW[6];
                // The three day-count cells draw only their borders, since DrawCell returns before
                // drawing empty text.
                DrawCell(canvas, "", xp, y, colW[7], totLineH, fontBold, paintBlack, 1, paintBorder, 2); xp += colW[7];
                DrawCell(canvas, "", xp, y, colW[8], totLineH, fontBold, paintBlack, 1, paintBorder, 2); xp += colW[8];
                DrawCell(canvas, "", xp, y, colW[9], totLineH, fontBold, paintBlack, 1, paintBorder, 2); xp += colW[9];

                // The order of these sums must match columns 10 to 19, because the loop pairs
                // sums[i] with colW[10 + i].
                double[] sums = { rows.Sum(x => x.BasicSalary), rows.Sum(x => x.Da), rows.Sum(x => x.CityAllowance), rows.Sum(x => x.CompanyAllowance), rows.Sum(x => x.GrossSalary), rows.Sum(x => x.Esi), rows.Sum(x => x.ProTax), rows.Sum(x => x.Adv), rows.Sum(x => x.TotalDeduction), rows.Sum(x => x.NetSalary) };
                for (int i = 0; i < sums.Length; i++)
                {
                    float wv = colW[10 + i];
                    DrawCell(canvas, sums[i].ToString("N2"), xp, y, wv, totLineH, fontBold, paintBlack, 2, paintBorder, 2);
                    xp += wv;
                }

                // The gap of 24 points leaves room to sign above the signature lines.
                y += totLineH + 24f;

                // Signature Block cleanly fitting margins
                float sigY = Math.Min(y, 540f); // Force within printable height bounds

                // PREPARED BY block at the left
                float drawW = 150f;
                // Three 150-point lines: the left one from x 60 to 210, the middle one centred on
                // 421, half the page width (346 to 496), and the right one ending at 782 (632 to
                // 782).
                float drawX = 60f;
                canvas.DrawLine(drawX, sigY, drawX + drawW, sigY, paintBorder);
                float s1W = fontBold.MeasureText("PREPARED BY");
                DrawTextDirect(canvas, "PREPARED BY", drawX + (drawW - s1W) / 2, sigY + 12f, fontBold, paintBlack);

                // VERIFIED BY block centred on the page
                float dr2X = 421f - drawW / 2;
                canvas.DrawLine(dr2X, sigY, dr2X + drawW, sigY, paintBorder);
                float s2W = fontBold.MeasureText("VERIFIED BY");
                DrawTextDirect(canvas, "VERIFIED BY", dr2X + (drawW - s2W) / 2, sigY + 12f, fontBold, paintBlack);

                // APPROVED BY block at the right
                float dr3X = 782f - drawW;
                canvas.DrawLine(dr3X, sigY, dr3X + drawW, sigY, paintBorder);
                float s3W = fontBold.MeasureText("APPROVED BY");
                DrawTextDirect(canvas, "APPROVED BY", dr3X + (drawW - s3W) / 2, sigY + 12f, fontBold, paintBlack);
            }

            // Page number at bottom corner
            string pageStr = $"Page {pageNum}";
            float pageStrW = fontFooter.MeasureText(pageStr);
            // The page number is right-aligned to the right margin at x 822, on a baseline of 587
            // below the 575 row limit.
            DrawTextDirect(canvas, pageStr, 822 - pageStrW, 587, fontFooter, paintLight);

            // Footer branding
            DrawTextDirect(canvas, "Powered by PelbeVan", 20, 587, fontFooter, paintLight);

            // The page is flushed and ended before pageNum increases, so the next pass starts a
            // new page.
            canvas.Flush();
            doc.EndPage();
            pageNum++;
        }

        // The document must be closed before the stream is read, or the PDF bytes would be
        // incomplete.
        doc.Close();
        // The whole PDF is copied from memory in one write and then opened with the system's
        // default handler.
        await PelbeVanHelper2.GetService().ToFileAsync(outputFilePath, ms.ToArray());
        PelbeVanHelper2.GetService().OpenFile(outputFilePath);
    }

    // Helpers for drawing SkiaSharp cells
    static void DrawCell(SKCanvas canvas, string text, float x, float y, float w, float h, SKFont font, SKPaint paint, int align, SKPaint borderPaint, float padding = 2f)
    {
        // The border is drawn even for empty text, which is how the blank day-count totals still
        // show a grid.
        canvas.DrawRect(new SKRect(x, y, x + w, y + h), borderPaint);
        if (string.IsNullOrEmpty(text)) return;

        float sw = font.MeasureText(text);
        // The baseline is placed a little below the row's middle. For a 14.5-point row and
        // 7.5-point font it sits at y + 7.25 + 3 = y + 10.25.
        float ty = y + h / 2 + (font.Size / 2.5f);
        float tx;
        // Alignment codes: 1 centres, 2 right-aligns inside the padding, and any other value
        // left-aligns after the padding.
        if (align == 1) // Center
            tx = x + (w - sw) / 2;
        else if (align == 2) // Right
            tx = x + w - sw - padding;
        else // Left (Padding)
            tx = x + padding;

        DrawTextDirect(canvas, text, tx, ty, font, paint);
    }

    /// <summary>Draws text through a display text blob built by the print document builder.</summary>
    static void DrawTextDirect(SKCanvas canvas, string text, float x, float y, SKFont font, SKPaint paint)
    {
        if (string.IsNullOrEmpty(text)) return;
        // A new text blob is built for each call and disposed right after it is drawn.
        using var blob = PrintDocumentBuilder.CreateTextBlobForDisplay(text, font, paint);
        canvas.DrawText(blob, x, y, paint);
    }

    static void DrawMultilineCentered(SKCanvas canvas, string multiline, float centerX, float topY, SKFont font, SKPaint paint, float fontSize)
    {
        var lines = multiline.Split('\n');
        // Line spacing comes from the fontSize argument rather than the font, while widths come
        // from the font. With fontSize 7, two lines have baselines at topY + 7 and topY + 16.5.
        float lh = fontSize + 2.5f;
        for (int i = 0; i < lines.Length; i++)
        {
            float sw = font.MeasureText(lines[i]);
            float lx = centerX - sw / 2f;
            float ly = topY + (i * lh) + fontSize;
            DrawTextDirect(canvas, lines[i], lx, ly, font, paint);
        }
    }

    /// <summary>
    /// maxChars must be at least 2, since the cut keeps maxChars - 2 characters. A 20-character
    /// name with maxChars 16 becomes its first 14 characters plus "..", 16 in all.
    /// </summary>
    static string TruncateText(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
            return text;
        return text.Substring(0, maxChars - 2) + "..";
    }
}
