/*
 * Builds a one-page A4 salary slip for a single staff member as WPF visuals, writes it to an
 * in-memory XPS package, and passes the bytes to RawPrinterHelper.PrintXpsToPdf with a target path
 * in the output folder. GeneratePdfAsync does all the work on the application dispatcher. It
 * builds the slip in this order: a header with logo, business name, address lines and title; an
 * employee block; an attendance and pay block; and an earnings/deductions table with totals. The
 * footer sits in a bottom row of the outer grid. AddGridCell draws every bordered table cell, and
 * AddEarningsDeductionsRow adds one earnings/deductions row. The decoded logo bitmap is cached in
 * static fields shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Media.Imaging;
using System.IO.Packaging;
using ZendeRix.Models;

namespace PelbeVan.cs
{
    /// <summary>
    /// Has no instance state; the only state shared between calls is the logo cache below.
    /// </summary>
    public static class SalarySlipPdfGenerator
    {
        #region Fast Asset Loading
        /// <summary>
        /// Holds the last decoded, frozen logo bitmap, reused until the file's write time changes.
        /// </summary>
        private static BitmapImage? _logoCache;
        /// <summary>
        /// UTC last-write time of the logo file when _logoCache was decoded; GetLogo compares
        /// against it to decide whether to reload.
        /// </summary>
        private static DateTime _logoCacheStamp;
        /// <summary>
        /// Returns the cached logo bitmap, decoding it again from logoPath only when nothing is
        /// cached yet or the file's UTC last-write time differs from the stored stamp.
        /// </summary>
        private static BitmapImage? GetLogo(string logoPath)
        {
            // Reading the timestamp first lets an edited or replaced logo file be picked up on the
            // next call without restarting.
            DateTime stamp = System.IO.File.GetLastWriteTimeUtc(logoPath);
            if (_logoCache == null || stamp != _logoCacheStamp)
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(logoPath, UriKind.Absolute);
                // OnLoad makes EndInit read the whole image into memory, so the bitmap no longer
                // depends on the file stream after loading.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // A frozen bitmap is read-only and can be shared across threads, which lets the
                // static cache serve later calls.
                bmp.Freeze(); // for multi-thread use
                _logoCache = bmp;
                _logoCacheStamp = stamp;
            }
            return _logoCache;
        }
        #endregion

        /// <summary>
        /// Lays out one payslip for staff, using md for month, year and working days, and names the
        /// output file from the staff name, month and year. The returned task completes when the
        /// dispatcher has run the whole build-and-export delegate.
        /// </summary>
        public static async Task GeneratePdfAsync(PayRollStaffSalaryModel staff, PayRollMoredetails md, string outputFolder)
        {
            // WPF elements must be created and laid out on the dispatcher thread, so the entire
            // build, layout and XPS write runs inside this delegate rather than on the caller's
            // thread.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var fixedDoc = new FixedDocument();
                
                // A4 Size in WPF units (1/96 inch per unit): 
                // A4: 210mm x 297mm -> 8.27 in x 11.69 in -> ~794 x 1123 units
                Size pageSize = new Size(793.92, 1122.24);
                // 793.92 × 1122.24 is 8.27 in × 11.69 in at 96 units per inch, so the paginator
                // reports an A4 page to the XPS writer.
                fixedDoc.DocumentPaginator.PageSize = pageSize;

                // The page gets the same fixed A4 size, and its white background is written into
                // the XPS output.
                var page = new FixedPage
                {
                    Width = pageSize.Width,
                    Height = pageSize.Height,
                    Background = System.Windows.Media.Brushes.White
                };

                // Main Content Container
                var mainBorder = new Border
                {
                    Width = pageSize.Width - 96,
                    Height = pageSize.Height - 96,
                    Margin = new Thickness(48),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(10)
                };

                // Row 0 is star-sized, so it takes all height the footer does not need; the Auto
                // row 1 therefore sits at the bottom of the fixed-height border.
                var outerGrid = new Grid();
                outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                // The width is the border's content width: 793.92 − 96 margin = 697.92, minus 2 ×
                // 10 padding = 677.92.
                var docPanel = new StackPanel { Width = mainBorder.Width - 20 };
                Grid.SetRow(docPanel, 0);
                outerGrid.Children.Add(docPanel);

                var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 15) };
                // Two fixed 120-unit side columns keep the centre column centred on the page,
                // whether or not a logo is placed in column 0.
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

                // Left: Logo
                string logoPath = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "print", "BusinessLogo.png");
                // The logo is optional: with no file at print/BusinessLogo.png under the current
                // directory, column 0 stays empty. Any exception while loading it is swallowed and
                // the slip is built without it.
                if (System.IO.File.Exists(logoPath))
                {
                    try
                    {
                        var img = new System.Windows.Controls.Image
                        {
                            Source = GetLogo(logoPath),
                            Width = 100,
                            Height = 100,
                            Stretch = System.Windows.Media.Stretch.Uniform,
                            Margin = new Thickness(0, 0, 15, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Left
                        };
                        Grid.SetColumn(img, 0);
                        headerGrid.Children.Add(img);
                    }
                    catch { } // Skip if corrupt
                }

                // Middle: Business Name & Address
                var headerTextPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                
                // A blank or whitespace shop name falls back to the built-in company name below.
                string shopName = SettingsModel._PelbevanSet.ShopName;
                if (string.IsNullOrWhiteSpace(shopName)) shopName = "TORLENOR INFO PVT LTD";
                
                headerTextPanel.Children.Add(new TextBlock
                {
                    Text = shopName,
                    FontSize = 22,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 60, 100))
                });
                
                // The sub-name and each of address2–address5 are added only when non-blank, so
                // unused settings leave no empty lines. address2 gets a 4-unit gap above it and
                // the others 2.
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.SubName))
                {
                    headerTextPanel.Children.Add(new TextBlock
                    {
                        Text = SettingsModel._PelbevanSet.SubName,
                        FontSize = 14,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = System.Windows.Media.Brushes.DarkGray,
                        Margin = new Thickness(0, 2, 0, 0)
                    });
                }
                


                // Add the address lines
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.address2))
                    headerTextPanel.Children.Add(new TextBlock { Text = SettingsModel._PelbevanSet.address2, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 4, 0, 0) });
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.address3))
                    headerTextPanel.Children.Add(new TextBlock { Text = SettingsModel._PelbevanSet.address3, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 2, 0, 0) });
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.address4))
                    headerTextPanel.Children.Add(new TextBlock { Text = SettingsModel._PelbevanSet.address4, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 2, 0, 0) });
                if (!string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.address5))
                    headerTextPanel.Children.Add(new TextBlock { Text = SettingsModel._PelbevanSet.address5, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 2, 0, 0) });
                    

                // The title is the last child of the centre stack, so it always appears under
                // whatever header lines were added.
                var payslipTitle = new TextBlock
                {
                    Text = "MONTHLY SALARY SLIP",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 15, 0, 0)
                };
                headerTextPanel.Children.Add(payslipTitle);

                Grid.SetColumn(headerTextPanel, 1);
                headerGrid.Children.Add(headerTextPanel);

                // This final bottom spacing of 30 replaces the 15 set when headerGrid was created.
                headerGrid.Margin = new Thickness(0, 0, 0, 30);
                docPanel.Children.Add(headerGrid);

                // --- EMPLOYEE INFO ---
                var staffDetails = PelbevanPref._hrmModel.ActiveEmployeeList.FirstOrDefault(x => x.id_staff_reg == staff.StaffId);
                
                // Auto label columns alternate with star value columns, so the labels size to
                // their text and the two value columns share the remaining width equally.
                var empGrid = new Grid();
                empGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                empGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                empGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
                empGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                empGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                empGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                empGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                // The staff row comes from staff. staffDetails is the first active employee whose
                // id_staff_reg equals staff.StaffId, and it may be null; the rows below then show
                // "-" for designation and "Monthly" for wage type.
                AddGridCell(empGrid, "EMPLOYEE ID", 0, 0, true);
                AddGridCell(empGrid, staff.EmployeeID, 0, 1, false);
                AddGridCell(empGrid, "EMPLOYEE NAME", 0, 2, true);
                AddGridCell(empGrid, staff.StaffName, 0, 3, false);
                
                // Both a null and a whitespace wage type end up as "Monthly".
                string wageType = staffDetails?.moredetails?.WageType ?? "Monthly";
                if (string.IsNullOrWhiteSpace(wageType)) wageType = "Monthly";

                AddGridCell(empGrid, "DESIGNATION", 1, 0, true);
                AddGridCell(empGrid, staffDetails?.Job ?? "-", 1, 1, false);
                AddGridCell(empGrid, "WAGE TYPE", 1, 2, true);
                AddGridCell(empGrid, wageType, 1, 3, false);
                
                AddGridCell(empGrid, "MONTH & YEAR", 2, 0, true);
                // The month-year value spans columns 1–3, so it fills the rest of the row.
                AddGridCell(empGrid, md.Month + "-" + md.Year.ToString(), 2, 1, false, colSpan: 3);

                // Add empGrid into a Border with a slightly larger spacing for separation
                var empBorder = new Border
                {
                    Margin = new Thickness(0, 0, 0, 35),
                    Child = empGrid
                };
                docPanel.Children.Add(empBorder);

                // --- ATTENDANCE INFO ---
                var attGrid = new Grid();
                // Four equal star columns hold the attendance/pay labels in row 0 and their values
                // in row 1.
                attGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                attGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                attGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                attGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                attGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                attGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                AddGridCell(attGrid, "Working Days in Month", 0, 0, true);
                AddGridCell(attGrid, "Paid Days", 0, 1, true);
                AddGridCell(attGrid, "Total Salary", 0, 2, true);
                AddGridCell(attGrid, "Monthly Pay", 0, 3, true);

                // Checks dynamic earnings first, falls back to the employee record
                double totalSal = 0;
                // When staff.EarningLines has entries, Total Salary is the sum of their
                // MonthlyAmount values. The employee record is consulted only when there are none.
                if (staff.EarningLines != null && staff.EarningLines.Count > 0)
                {
                    totalSal = staff.EarningLines.Sum(e => e.MonthlyAmount);
                }
                else
                {
                    // The base is the amount of the allowance named "Basic Salary" (compared
                    // ignoring case). Without such an allowance it is salary_staff, and without an
                    // employee record it is 0.
                    totalSal = staffDetails?.moredetails?.StaffAllowance?.FirstOrDefault(a => a.Allowence.Equals("Basic Salary", StringComparison.OrdinalIgnoreCase))?.Amount ?? (staffDetails != null ? staffDetails.salary_staff : 0);
                    // Adds every other allowance, so Basic Salary 10000 plus HRA 2000 gives 12000.
                    // With no "Basic Salary" allowance, the result is salary_staff plus all
                    // allowances.
                    totalSal += staffDetails?.moredetails?.StaffAllowance?.Where(a => !a.Allowence.Equals("Basic Salary", StringComparison.OrdinalIgnoreCase)).Sum(a => a.Amount) ?? 0;
                }
                
                // "0.##" drops trailing zeros: 30 prints as "30" and 26.5 as "26.5".
                AddGridCell(attGrid, md.NumDays.ToString("0.##"), 1, 0, false);

                // Dynamically show actual Paid Days derived from salary
                AddGridCell(attGrid, staff.SalaryDays.ToString("0.##"), 1, 1, false);

                AddGridCell(attGrid, totalSal.ToString("0.00"), 1, 2, false);

                // Monthly Pay shows staff.NetSal with "0.00", so 12000 prints as "12000.00".
                double payrollVal = staff.NetSal;
                AddGridCell(attGrid, payrollVal.ToString("0.00"), 1, 3, false);

                var attBorder = new Border
                {
                    Margin = new Thickness(0, 0, 0, 35),
                    Child = attGrid
                };
                docPanel.Children.Add(attBorder);

                // --- EARNINGS & DEDUCTIONS ---
                var salaryComponentsGrid = new Grid();
                salaryComponentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                salaryComponentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                salaryComponentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                salaryComponentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                salaryComponentsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

                // Row 0 holds the headers; the component rows start at row 1, as currentRow below
                // assumes.
                AddGridCell(salaryComponentsGrid, "EARNINGS", 0, 0, true, colSpan:1);
                AddGridCell(salaryComponentsGrid, "Amount", 0, 1, true, colSpan:1);
                AddGridCell(salaryComponentsGrid, "DEDUCTIONS", 0, 2, true, colSpan:1);
                AddGridCell(salaryComponentsGrid, "Amount", 0, 3, true, colSpan:1);

                // Dynamically generate Earnings array
                var earningsList = new List<(string Name, double Amount)>();
                // Names are upper-cased here, which the overtime name checks below rely on.
                if (staff.EarningLines != null && staff.EarningLines.Count > 0)
                {
                    foreach (var e in staff.EarningLines)
                    {
                        // A line is listed when its EarnedAmount is positive; Basic Salary is
                        // listed even at zero or below.
                        if (e.EarnedAmount > 0 || e.ComponentName.Equals("Basic Salary", StringComparison.OrdinalIgnoreCase))
                            earningsList.Add((e.ComponentName.ToUpper(), e.EarnedAmount));
                    }
                }
                else
                {
                    // Without earning lines, the slip shows exactly two fixed earnings from the
                    // staff fields, even when they are zero.
                    earningsList.Add(("BASIC", staff.BS));
                    earningsList.Add(("DA", staff.OtherAllowance));
                }

                // Overtime is appended only when staff.OTAmount is positive and no listed earning
                // name already contains OVERTIME, OT AMOUNT or MANUAL OT, so it is not shown
                // twice.
                if (staff.OTAmount > 0)
                {
                    if (!earningsList.Any(e => e.Name.Contains("OVERTIME") || e.Name.Contains("OT AMOUNT") || e.Name.Contains("MANUAL OT")))
                    {
                        double? mul = staffDetails?.moredetails?.OvertimeMultiplier;
                        // With a positive multiplier of 1.5 the label reads "OVERTIME (@ 1.5/hr)";
                        // a null or non-positive multiplier gives just "OVERTIME".
                        string otLabel = (mul != null && mul > 0) ? $"OVERTIME (@ {mul}/hr)" : "OVERTIME";
                        earningsList.Add((otLabel, staff.OTAmount));
                    }
                }

                // Dynamically generate Deductions array
                var deductionList = new List<(string Name, double Amount)>
                {
                    ("ESI", staff.ESI),
                    ("WELFARE FUND", staff.WLF),
                    ("PROFESSIONAL TAX", staff.PRO),
                    ("ADVANCE / TDS", staff.TDS + staff.Deduct),
                    ("PF", staff.PF),
                    ("INSURANCE", staff.INS)
                };

                // Extra deductions come from staff.DeductionLines when it has entries. Otherwise
                // they come from the active StaffDeduction entries of the employee record. An
                // entry is appended only when positive and when its name, ignoring case, is not
                // already in the list. After both sources, entries with amounts of zero or less
                // are filtered out.
                if (staff.DeductionLines != null && staff.DeductionLines.Count > 0)
                {
                    foreach (var d in staff.DeductionLines)
                    {
                        // The duplicate check also covers the six fixed labels, so a line named
                        // "pf" does not add a second PF row.
                        if (d.EarnedAmount > 0 && !deductionList.Any(x => x.Name.Equals(d.ComponentName, StringComparison.OrdinalIgnoreCase)))
                        {
                            deductionList.Add((d.ComponentName.ToUpper(), d.EarnedAmount));
                        }
                    }
                }
                else if (staffDetails?.moredetails?.StaffDeduction != null)
                {
                    // Only entries with IsActive set are considered; the fixed six rows are always
                    // included before zero amounts are dropped.
                    foreach (var d in staffDetails.moredetails.StaffDeduction.Where(x => x.IsActive))
                    {
                        if (d.EarnedAmount > 0 && !deductionList.Any(x => x.Name.Equals(d.Deduction, StringComparison.OrdinalIgnoreCase)))
                        {
                            deductionList.Add((d.Deduction.ToUpper(), d.EarnedAmount));
                        }
                    }
                }

                // Hide deduction rows that are zero for clean layouts
                deductionList = deductionList.Where(d => d.Amount > 0).ToList();

                // Row 0 holds the headers, so component rows start at 1. currentRow keeps counting
                // after the loop for the totals rows.
                int currentRow = 1;
                int maxRows = Math.Max(earningsList.Count, deductionList.Count);
                // With both lists empty, one blank row is still drawn so the table keeps a body
                // between header and totals.
                if (maxRows == 0) maxRows = 1;

                // Earnings and deductions are paired by index. With 3 earnings and 5 deductions
                // there are 5 rows, and rows 4–5 have blank earning cells. The gross row then
                // lands at 6 and the net row at 7.
                for (int i = 0; i < maxRows; i++)
                {
                    string eName = i < earningsList.Count ? earningsList[i].Name : "";
                    double eAmt = i < earningsList.Count ? earningsList[i].Amount : 0;

                    string dName = i < deductionList.Count ? deductionList[i].Name : "";
                    double dAmt = i < deductionList.Count ? deductionList[i].Amount : 0;

                    AddEarningsDeductionsRow(salaryComponentsGrid, currentRow++, eName, eAmt, dName, dAmt);
                }

                // Gross Salary Row
                salaryComponentsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                // Gross and total rows use header styling, which gives them the shaded background
                // from AddGridCell.
                AddGridCell(salaryComponentsGrid, "GROSS SALARY", currentRow, 0, true);

                // Gross Salary is the sum of the listed earnings, including any appended overtime.
                double earningsTotal = earningsList.Sum(e => e.Amount);
                AddGridCell(salaryComponentsGrid, earningsTotal.ToString("0.##"), currentRow, 1, true);

                AddGridCell(salaryComponentsGrid, "TOTAL DEDUCTIONS", currentRow, 2, true);
                // Total deductions sums the filtered list, so rows dropped for non-positive
                // amounts do not count.
                double deductionsTotal = deductionList.Sum(d => d.Amount);
                AddGridCell(salaryComponentsGrid, deductionsTotal.ToString("0.##"), currentRow, 3, true);
                currentRow++;

                // Net Salary Row
                salaryComponentsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
                // The label spans columns 0–2 and is right-aligned, so it ends next to the amount
                // in column 3.
                AddGridCell(salaryComponentsGrid, "NET SALARY", currentRow, 0, true, colSpan: 3, hAlign: HorizontalAlignment.Right, foreground: new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#2E7D32")), fontSize: 14, fontWeight: FontWeights.Bold);

                // "N2" adds group separators and two decimals by the current culture, e.g. 12345.6
                // as "12,345.60", prefixed with the configured currency symbol.
                AddGridCell(salaryComponentsGrid, $"{PelbevanPref._runtime._CurrencyList.Symbol} {staff.NetSal.ToString("N2")}", currentRow, 3, true, colSpan: 1, hAlign: HorizontalAlignment.Left, foreground: new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#2E7D32")), fontSize: 14, fontWeight: FontWeights.Bold);

                var salaryBorder = new Border
                {
                    Margin = new Thickness(0, 0, 0, 35),
                    Child = salaryComponentsGrid
                };
                docPanel.Children.Add(salaryBorder);

                // Footer Container
                var footerPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0) };
                
                // The two footer lines are stacked and centred in outerGrid row 1, below all table
                // content.
                var footerText = new TextBlock
                {
                    Text = "*This is a system generated payslip and does not require signature.",
                    FontSize = 10,
                    FontStyle = FontStyles.Italic,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                var creditText = new TextBlock
                {
                    Text = "Powered by PelbeVan | torlenor.com",
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 5, 0, 0)
                };

                footerPanel.Children.Add(footerText);
                footerPanel.Children.Add(creditText);
                
                // Placing the footer in the Auto row, below the star row, keeps it at the bottom
                // of the page.
                Grid.SetRow(footerPanel, 1);
                outerGrid.Children.Add(footerPanel);

                mainBorder.Child = outerGrid;
                page.Children.Add(mainBorder);

                // Measure, Arrange and UpdateLayout compute sizes and positions before the page is
                // written; without them the writer would see unlaid-out elements.
                page.Measure(pageSize);
                page.Arrange(new Rect(new System.Windows.Point(), pageSize));
                page.UpdateLayout();

                fixedDoc.Pages.Add(new PageContent { Child = page });

                byte[] xpsBytes;
                using (var ms = new MemoryStream())
                {
                    // The XPS package lives in a MemoryStream, so no temporary XPS file is created
                    // on disk.
                    using (var pkg = System.IO.Packaging.Package.Open(ms, FileMode.Create))
                    {
                        // XpsDocument looks its package up in PackageStore by URI. A fresh Guid
                        // keeps each call's URI unique, so concurrent or repeated calls do not
                        // clash.
                        var uri = new Uri($"memorystream://xps_{Guid.NewGuid():N}.xps");
                        PackageStore.AddPackage(uri, pkg);
                        using (var xpsDoc = new XpsDocument(pkg, CompressionOption.Fast, uri.ToString()))
                        {
                            var writer = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                            writer.Write(fixedDoc.DocumentPaginator);
                        }
                        // The package is unregistered after writing so PackageStore does not keep
                        // a reference to it.
                        PackageStore.RemovePackage(uri);
                    }
                    // ToArray runs after the package's using block has closed it, so the parts
                    // written on close are in the bytes.
                    xpsBytes = ms.ToArray();
                }

                // Clean output file name
                string cleanStaffName = string.Join("_", staff.StaffName.Split(System.IO.Path.GetInvalidFileNameChars()));
                // Invalid file-name characters in the staff name become underscores, so "A/B"
                // gives "A_B". If Month renders as "Mar" and Year as 2024, the name is
                // SalarySlip_A_B_Mar2024.pdf.
                string pdfFileName = $"SalarySlip_{cleanStaffName}_{md.Month}{md.Year}.pdf";
                string pdfPath = System.IO.Path.Combine(outputFolder, pdfFileName);

                // The XPS bytes, the target path and a title built from the staff name are passed
                // on here; the file at pdfPath is produced by this call.
                RawPrinterHelper.PrintXpsToPdf(xpsBytes, pdfPath, $"Salary Slip - {staff.StaffName}");
            });
        }

        /// <summary>
        /// Adds one bordered text cell at row and column of grid, spanning colSpan columns. Header
        /// cells also get a shaded background element. The optional arguments override alignment,
        /// colour, size and weight; by default, headers are SemiBold and other cells Normal.
        /// </summary>
        private static void AddGridCell(Grid grid, string text, int row, int col, bool isHeader, 
            int colSpan = 1, 
            HorizontalAlignment hAlign = HorizontalAlignment.Left, 
            System.Windows.Media.Brush? foreground = null, 
            double? fontSize = null, FontWeight? fontWeight = null)
        {
            if (isHeader)
            {
                // The shade is a separate Border kept below the cell (ZIndex 0 vs 1), with the
                // same row, column and span.
                var bg = new Border { Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#F7F7F7")) };
                Grid.SetRow(bg, row);
                Grid.SetColumn(bg, col);
                if (colSpan > 1) Grid.SetColumnSpan(bg, colSpan);
                Panel.SetZIndex(bg, 0);
                grid.Children.Add(bg);
            }

            // Only column 0 draws a left edge and only row 0 a top edge; every cell draws right
            // and bottom. Neighbours therefore share single lines: cell (0,0) gets (1,1,1,1), cell
            // (1,2) gets (0,0,1,1).
            var border = new Border
            {
                BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#CCCCCC")),
                BorderThickness = new Thickness(col == 0 ? 1 : 0, row == 0 ? 1 : 0, 1, 1),
                Padding = new Thickness(8),
                Background = System.Windows.Media.Brushes.Transparent
            };
            // The transparent bordered cell sits above any shaded background so both the shade and
            // the lines show.
            Panel.SetZIndex(border, 1);

            // Null or empty text is replaced with a single space; an explicit fontWeight wins over
            // the header/normal default.
            var textBlock = new TextBlock
            {
                Text = string.IsNullOrEmpty(text) ? " " : text,
                FontWeight = fontWeight ?? (isHeader ? FontWeights.SemiBold : FontWeights.Normal),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = hAlign,
                Foreground = foreground ?? System.Windows.Media.Brushes.Black
            };

            if (fontSize.HasValue) textBlock.FontSize = fontSize.Value;
            
            border.Child = textBlock;

            Grid.SetRow(border, row);
            Grid.SetColumn(border, col);
            if (colSpan > 1) Grid.SetColumnSpan(border, colSpan);

            grid.Children.Add(border);
        }

        /// <summary>
        /// Appends one Auto-height row to grid and fills all four of its cells. The caller must
        /// pass row equal to the next unused row index so the definition and the cells line up.
        /// </summary>
        private static void AddEarningsDeductionsRow(Grid grid, int row, string earningName, double earningVal, string deductionName, double deductionVal)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            AddGridCell(grid, earningName, row, 0, false);
            // A blank name gives a blank amount cell rather than "0", so padding rows in the
            // shorter column stay empty.
            AddGridCell(grid, string.IsNullOrEmpty(earningName) ? "" : earningVal.ToString("0.##"), row, 1, false);
            AddGridCell(grid, deductionName, row, 2, false);
            AddGridCell(grid, string.IsNullOrEmpty(deductionName) ? "" : deductionVal.ToString("0.##"), row, 3, false);
        }
    }
}
