using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.VM.PelbeVanReportModel;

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

        public double TotalDiscount => DiscountReportMainList.Sum(x => x.Discount);
        public double TotalSum => DiscountReportMainList.Sum(x => x.InoviceTotalAmount);

        [JsonIgnore] public ICommand InvdoubleBtn => new RelayCommand<SalesReportSingle>(InvdoubleClick);
        [JsonIgnore] public ICommand ReprintBtn => new RelayCommand<SalesReportSingle>(ReprintClick);
        [JsonIgnore] public ICommand PdfBillBtn => new RelayCommand<SalesReportSingle>(PdfBillClick);
        [JsonIgnore] public ICommand PrintBtn => new RelayCommand<SalesReportSingle>(PrintClick);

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
            string printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
            await PrintBulid.PrintCoreBill(BillName(obj), printer, obj.Table, obj.InvoiceNo);
        }

        private async void PdfBillClick(SalesReportSingle obj)
        {
            if (obj == null) return;
            await PrintBulid.PrintCoreBill(BillName(obj), "Save as PDF", obj.Table, obj.InvoiceNo);
        }

        private async void PrintClick(SalesReportSingle obj)
        {
            if (obj == null) return;
            string printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
            await PrintBulid.PrintCoreBill("DeliveryNote", printer, obj.Table, obj.InvoiceNo);
        }
    }
}
