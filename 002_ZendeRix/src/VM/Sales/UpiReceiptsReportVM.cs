using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The UPI credits read from the bank's SMS (UpiReceiptStore, table `upi_sms_receipt`) in a
    /// period, with what became of each: new, confirmed against an invoice, or ignored
    /// (001 Pages/Sales/UpiReceiptsReport).
    /// </summary>
    public partial class UpiReceiptsReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>"" for every status, else new / confirmed / ignored.</summary>
        [ObservableProperty] public partial string StatusFilter { get; set; } = "";
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public ObservableCollection<UpiReceiptRow> Receipts { get; } = new();

        public double TotalAmount => Receipts.Sum(x => x.Amount);
        public double ConfirmedAmount => Receipts.Where(x => x.Status == "confirmed").Sum(x => x.Amount);

        public ICommand SearchBtn => new ZendeRix.Models.RelayCommand(async _ => await LoadData());

        /// <summary>Reads the credits received DateFrom..DateTo (whole days), newest first.</summary>
        public async Task LoadData()
        {
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                const string sql =
                    "SELECT `id`, `rrn`, `amount`, `payer_vpa`, `device`, `status`, `invoice_no`, `user`, `created_at` " +
                    "FROM `upi_sms_receipt` WHERE DATE(`created_at`) BETWEEN @from AND @to " +
                    "AND (@status = '' OR `status` = @status) ORDER BY `created_at` DESC";
                var pars = new Dictionary<string, object?>
                {
                    ["@from"] = DateFrom.Date,
                    ["@to"] = DateTo.Date,
                    ["@status"] = StatusFilter ?? "",
                };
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
                }, "", _ => { }, pars);
                Receipts.Clear();
                foreach (var row in rows) Receipts.Add(row);
                OnPropertyChanged(nameof(TotalAmount));
                OnPropertyChanged(nameof(ConfirmedAmount));
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>One UPI credit read from an SMS.</summary>
        public class UpiReceiptRow
        {
            public int Id { get; set; }
            public string Rrn { get; set; } = "";
            public double Amount { get; set; }
            public string PayerVpa { get; set; } = "";
            public string Device { get; set; } = "";
            public string Status { get; set; } = "";
            public string InvoiceNo { get; set; } = "";
            public string User { get; set; } = "";
            public DateTime ReceivedAt { get; set; }
        }
    }
}
