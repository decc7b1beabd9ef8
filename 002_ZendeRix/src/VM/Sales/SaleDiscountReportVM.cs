/*
 * Lists the sales bills of a date range that carry a discount, with totals, and lets the user
 * open, reprint, save as PDF or print a delivery note for any row. LoadInvoiceReport first fills
 * BillModes if empty, then runs one grouped query over sales_items joined to moredetails. It adds
 * the line discounts from SQL to the bill discount read from each invoice's JSON details, then
 * replaces DiscountReportMainList. The row actions all take the clicked SalesReportSingle and use
 * its InvoiceNo, Mode, Table and InvMoreDetails. So they only work on rows built by that loader.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.VM.PelbeVanReportModel;
using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The discounted bills of a period (DiscountReportMainList) with their totals, and the row
    /// actions of the list: open the bill (InvdoubleBtn), reprint it (ReprintBtn), save it as PDF
    /// (PdfBillBtn) and print its delivery note (PrintBtn).
    /// </summary>
    public partial class SaleDiscountReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;

        public ObservableCollection<SalesReportSingle> DiscountReportMainList { get; set; } = new();

        /// <summary>
        /// Both totals are computed on each read, so the loader raises their change notifications
        /// itself after refilling the list. TotalSum adds up InoviceTotalAmount, which the loader
        /// does not set directly.
        /// </summary>
        public double TotalDiscount => DiscountReportMainList.Sum(x => x.Discount);
        public double TotalSum => DiscountReportMainList.Sum(x => x.InoviceTotalAmount);

        /// <summary>
        /// Each read of these properties builds a new RelayCommand, typed to the row passed as the
        /// command parameter.
        /// </summary>
        [JsonIgnore] public ICommand InvdoubleBtn => new RelayCommand<SalesReportSingle>(InvdoubleClick);
        [JsonIgnore] public ICommand ReprintBtn => new RelayCommand<SalesReportSingle>(ReprintClick);
        [JsonIgnore] public ICommand PdfBillBtn => new RelayCommand<SalesReportSingle>(PdfBillClick);
        [JsonIgnore] public ICommand PrintBtn => new RelayCommand<SalesReportSingle>(PrintClick);

        /// <summary>
        /// Picks the bill form for printing. It uses the form name saved on the invoice
        /// (Orderx.BillJson) when it is non-empty. Otherwise it falls back to the billform1
        /// setting, including when the invoice has no details or no Orderx.
        /// </summary>
        private static string BillName(SalesReportSingle obj)
        {
            string name = obj.InvMoreDetails?.Orderx?.BillJson ?? "";
            return string.IsNullOrEmpty(name) ? SettingsModel._PelbevanSet.billform1 : name;
        }

        private void InvdoubleClick(SalesReportSingle obj)
        {
            if (obj == null) return;
            try
            {
                // Any exception from the preview is shown as an error message rather than passed
                // to the caller.
                PelbeVanHelper2.GetService().OpenInvPreview(obj.InvoiceNo, obj.Mode, obj.Table, true, true);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Sales discount report");
            }
        }

        private async void ReprintClick(SalesReportSingle obj)
        {
            if (obj == null) return;
            // Passes the printer saved with the invoice and the BillPrinter1 setting to
            // PrinterHelper.ResolveSavedPrinter, which chooses the printer to use.
            string printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
            await PrintBulid.PrintCoreBill(BillName(obj), printer, obj.Table, obj.InvoiceNo);
        }

        private async void PdfBillClick(SalesReportSingle obj)
        {
            if (obj == null) return;
            // Uses the same bill form as a reprint, but passes "Save as PDF" as the printer name
            // instead of a resolved printer.
            await PrintBulid.PrintCoreBill(BillName(obj), "Save as PDF", obj.Table, obj.InvoiceNo);
        }

        private async void PrintClick(SalesReportSingle obj)
        {
            if (obj == null) return;
            string printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
            // Always prints the "DeliveryNote" form, whatever bill form the invoice was saved
            // with, on the same resolved printer as a reprint.
            await PrintBulid.PrintCoreBill("DeliveryNote", printer, obj.Table, obj.InvoiceNo);
        }

        /// <summary>The bill modes a sale is saved under, "All" first (LoadBillModes).</summary>
        public ObservableCollection<string> BillModes { get; } = new();

        /// <summary>The payment methods of a bill (the `ccc` column), "All" first.</summary>
        public ObservableCollection<string> PaymentMethods { get; } = new() { "All", "Cash", "Card", "UPI", "Part", "Credit", "COD", "Wallet" };

        private string _selectedBillMode = "All";
        /// <summary>
        /// Null is stored as "All", and the query treats "All" as no bill mode filter.
        /// </summary>
        public string SelectedBillMode { get => _selectedBillMode; set => SetProperty(ref _selectedBillMode, value ?? "All"); }

        private string _selectedPayment = "All";
        /// <summary>
        /// Null becomes "All" here too; otherwise the value is compared to the ccc column.
        /// </summary>
        public string SelectedPayment { get => _selectedPayment; set => SetProperty(ref _selectedPayment, value ?? "All"); }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        /// <summary>
        /// Each read creates a new command that runs LoadInvoiceReport with no parameter.
        /// </summary>
        [JsonIgnore] public ICommand SearchBtn => new RelayCommand(async _ => await LoadInvoiceReport());

        /// <summary>Fills BillModes: "All" and the modes sales bills are saved under.</summary>
        public void LoadBillModes()
        {
            BillModes.Clear();
            BillModes.Add("All");
            foreach (var mode in new[] { BillMode.Bill1, BillMode.Bill2, BillMode.Bill3, BillMode.Bill4, BillMode.PosBill, BillMode.TabBill,
                                         BillMode.PayLater, BillMode.Online, BillMode.BookSale, BillMode.InterBranch })
                BillModes.Add(mode.ToString());
            // The old selection is reset to "All" if it is not one of the listed modes, so the
            // query never filters on a mode the picker cannot show.
            if (!BillModes.Contains(SelectedBillMode)) SelectedBillMode = "All";
        }

        /// <summary>
        /// Loads the bills of the period that carry a discount (a line discount or a bill
        /// discount), returns and disabled bills left out, narrowed to the chosen bill mode and
        /// payment method; newest first.
        /// </summary>
        public async Task LoadInvoiceReport()
        {
            // A second search started while one is running returns at once. The finally block
            // clears IsLoading even when the query fails.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                if (BillModes.Count == 0) LoadBillModes();
                // The dates are put in order, so a reversed range still works: From 10th and To
                // 3rd queries the 3rd through the 10th.
                var from = DateFrom.Date <= DateTo.Date ? DateFrom.Date : DateTo.Date;
                var to = DateFrom.Date <= DateTo.Date ? DateTo.Date : DateFrom.Date;
                var p = new Dictionary<string, object?>
                {
                    ["@from"] = from.ToString("yyyy-MM-dd"),
                    ["@to"] = to.ToString("yyyy-MM-dd"),
                    ["@mode"] = SelectedBillMode ?? "All",
                    ["@pay"] = SelectedPayment ?? "All",
                };
                // One row per invoice number and invoice type. LineDiscount adds Total × Disc /
                // 100 over the lines, so a line with Total 200 and Disc 10 gives 20. The join
                // matches details by RefNo, table 'sales_items' and mode. HAVING keeps a bill if
                // it has a line discount or a positive Orderx.TotalDiscount in its details.
                // JSON_VALID stops invalid details from being read. Disabled bills and returns are
                // excluded, and rows are sorted newest date first, then by invoice number
                // descending.
                string sql =
                    "SELECT s.`InvoiceNo`, s.`invoicetype`, MIN(s.`Date`) AS `Date`, MAX(s.`CosName`) AS `CosName`, MAX(s.`Cosid`) AS `Cosid`, " +
                    "MAX(s.`ccc`) AS `ccc`, MAX(s.`Biller`) AS `Biller`, MAX(s.`BillStatus`) AS `BillStatus`, " +
                    "COALESCE(SUM(s.`Total`),0) AS `SubTotal`, COALESCE(SUM(s.`Total` * s.`Disc` / 100),0) AS `LineDiscount`, " +
                    "COALESCE(SUM(s.`TaxAmd`),0) AS `TaxAmd`, COALESCE(SUM(s.`GTotal`),0) AS `GTotal`, COALESCE(MAX(m.`MoreDetails`),'') AS `md` " +
                    "FROM `sales_items` s LEFT JOIN `moredetails` m ON m.`RefNo` = s.`InvoiceNo` AND m.`Table` = 'sales_items' AND m.`mode` = s.`invoicetype` " +
                    "WHERE s.`Date` BETWEEN @from AND @to AND s.`BillStatus` != 'Disable' AND s.`invoicetype` != 'Return' " +
                    "AND (@mode = 'All' OR s.`invoicetype` = @mode) AND (@pay = 'All' OR s.`ccc` = @pay) " +
                    "GROUP BY s.`InvoiceNo`, s.`invoicetype` " +
                    "HAVING `LineDiscount` > 0 OR COALESCE(MAX(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.TotalDiscount' END),0) > 0 " +
                    "ORDER BY MIN(s.`Date`) DESC, s.`InvoiceNo` DESC;";

                var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r =>
                {
                    var md = r.SafeStr("md");
                    // Details that are not valid JSON give no bill discount. The row then gets an
                    // empty InvMoreDetails, so the row actions never see null details.
                    var more = md.IsValidJson() ? JsonConvert.DeserializeObject<InvMoreDetails>(md) : null;
                    double billDiscount = more?.Orderx?.TotalDiscount ?? 0;
                    double gTotal = r.SafeDouble("GTotal");
                    return new SalesReportSingle
                    {
                        InvoiceNo = r.SafeStr("InvoiceNo"),
                        InvoiceDate = r.MyGetDateTime("Date") ?? DateTime.MinValue,
                        Customer = r.SafeStr("CosName"),
                        Cusids = r.SafeStr("Cosid"),
                        CCC = r.SafeStr("ccc"),
                        PaymentMethod = r.SafeStr("ccc"),
                        Mode = r.SafeStr("invoicetype"),
                        InvoiceType = r.SafeStr("invoicetype"),
                        Table = "sales_items",
                        Biller = r.SafeStr("Biller"),
                        BillerName = r.SafeStr("Biller"),
                        BillStatus = r.SafeStr("BillStatus"),
                        SubTotal = r.SafeDouble("SubTotal"),
                        Discount = r.SafeDouble("LineDiscount") + billDiscount,
                        HasNormalDiscount = r.SafeDouble("LineDiscount") > 0,
                        Taxamd = r.SafeDouble("TaxAmd"),
                        Total = gTotal - billDiscount,
                        InvMoreDetails = more ?? new InvMoreDetails(),
                    };
                }, "", p) ?? new();

                // The list is cleared only after the query succeeds, so a failed query leaves the
                // previous results shown. Serial numbers start at 1 in query order.
                DiscountReportMainList.Clear();
                int slno = 1;
                foreach (var row in rows)
                {
                    row.Slno = slno++;
                    DiscountReportMainList.Add(row);
                }
                OnPropertyChanged(nameof(TotalDiscount));
                OnPropertyChanged(nameof(TotalSum));
                // With no matching bills the list is left empty and a notice is shown.
                if (rows.Count == 0) MessageBox2.GetService().ShowN("No records found", "Sales discount report");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Sales discount report");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
