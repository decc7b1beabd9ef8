using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One receipt / payment / contra voucher on the voucher report: who it is from/to and through
    /// which account (PaymentTo / PaymentAccount hold the column captions for the voucher type),
    /// its number, date, narration and amount.
    /// </summary>
    public partial class ReceiptReportModel : ObservableObject
    {
        [ObservableProperty] public partial int Id { get; set; }
        /// <summary>Receipt, Payment or Contra.</summary>
        [ObservableProperty] public partial string Type { get; set; } = "";
        [ObservableProperty] public partial string PaymentTo { get; set; } = "";
        [ObservableProperty] public partial string PaymentAccount { get; set; } = "";
        [ObservableProperty] public partial string ReceiptFrom { get; set; } = "";
        [ObservableProperty] public partial string ReceiptAccount { get; set; } = "";
        [ObservableProperty] public partial string journalRef { get; set; } = "";
        [ObservableProperty] public partial string AgentName { get; set; } = "";
        [ObservableProperty] public partial string VoucherNumber { get; set; } = "";
        [ObservableProperty] public partial DateTime DateR { get; set; }
        [ObservableProperty] public partial string Narraction { get; set; } = "";
        [ObservableProperty] public partial int ReceiptId { get; set; }
        [ObservableProperty] public partial string Reference { get; set; } = "";
        [ObservableProperty] public partial string PaymentMethod { get; set; } = "";
        [ObservableProperty] public partial double Amount { get; set; }
        [ObservableProperty] public partial string LastEditedUser { get; set; } = "";

        /// <summary>The payment method as shown (the stored method).</summary>
        public string PaymentMethodDisplay => PaymentMethod ?? "";

        public ReceiptReportModel shallowcopy() => (ReceiptReportModel)MemberwiseClone();
    }
}
