using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;
using static ZendeRix.VM.Sales.UpiReceiptsReportVM;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The UPI credits for a receipt voucher (001 Finance/UpiHistoryWindow, FinanceVoucherVM's UPI
    /// history): the credits read from the bank's SMS (`upi_sms_receipt`, UpiReceiptStore) that
    /// are still new or already confirmed against this voucher, those of the voucher's amount
    /// first. Confirm links the picked credit to the voucher number; Ignore sets it aside.
    /// </summary>
    public partial class UpiHistoryVM : ObservableObject
    {
        public string EntryNo { get; }
        public double ReceiptAmount { get; }

        [ObservableProperty] public partial UpiReceiptRow? SelectedReceipt { get; set; }
        [ObservableProperty] public partial bool IsLoading { get; set; }
        public ObservableCollection<UpiReceiptRow> Receipts { get; } = new();

        public Action? CloseAction { get; set; }

        public UpiHistoryVM(string entryNo, double receiptAmount = 0)
        {
            EntryNo = entryNo ?? "";
            ReceiptAmount = receiptAmount;
            _ = LoadData();
        }

        public async Task LoadData()
        {
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                const string sql =
                    "SELECT `id`, `rrn`, `amount`, `payer_vpa`, `device`, `status`, `invoice_no`, `user`, `created_at` " +
                    "FROM `upi_sms_receipt` WHERE `status` = 'new' OR (`status` = 'confirmed' AND `invoice_no` = @no) " +
                    "ORDER BY (`amount` = @amt) DESC, `created_at` DESC LIMIT 200";
                // The table is made by UpiReceiptStore on the first SMS; until then there is nothing to list.
                var rows = await PelbeVanDb.MySQLStreamAsync(sql, r => new UpiReceiptRow
                {
                    Id = r.GetInt32("id"),
                    Rrn = PelbeVanDb.SafeStr(r, "rrn"),
                    Amount = r.GetDouble("amount"),
                    PayerVpa = PelbeVanDb.SafeStr(r, "payer_vpa"),
                    Device = PelbeVanDb.SafeStr(r, "device"),
                    Status = PelbeVanDb.SafeStr(r, "status"),
                    InvoiceNo = PelbeVanDb.SafeStr(r, "invoice_no"),
                    User = PelbeVanDb.SafeStr(r, "user"),
                    ReceivedAt = r.GetDateTime("created_at"),
                }, "", _ => { }, new Dictionary<string, object?> { ["@no"] = EntryNo, ["@amt"] = ReceiptAmount });
                Receipts.Clear();
                foreach (var row in rows) Receipts.Add(row);
            }
            finally
            {
                IsLoading = false;
            }
        }

        public ICommand ConfirmBtn => new Models.RelayCommand(async _ => await SetStatus("confirmed"));
        public ICommand IgnoreBtn => new Models.RelayCommand(async _ => await SetStatus("ignored"));
        public ICommand RefreshBtn => new Models.RelayCommand(async _ => await LoadData());
        public ICommand CloseBtn => new Models.RelayCommand(_ => CloseAction?.Invoke());

        private async Task SetStatus(string status)
        {
            if (SelectedReceipt == null || string.IsNullOrEmpty(EntryNo)) return;
            await UpiReceiptStore.SetStatusAsync(SelectedReceipt.Id, status, status == "confirmed" ? EntryNo : "", PelbevanPref._runtime.LoginData.userId);
            await LoadData();
        }
    }
}
