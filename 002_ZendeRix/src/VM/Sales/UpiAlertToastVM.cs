using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Helper;

namespace ZendeRix.VM.Sales;

/// <summary>
/// One UPI bank-alert toast: the credited amount and the open bills it may pay. The work behind
/// its buttons is injected by <see cref="UpiSmsNotifierVM"/>.
/// </summary>
public partial class UpiAlertToastVM : ObservableObject
{
    public UpiAlertToastVM(int receiptId, UpiCredit credit)
    {
        ReceiptId = receiptId;
        Credit = credit;
        ReceivedAt = DateTime.Now;
        Matches.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasMatches));
            OnPropertyChanged(nameof(MatchPrompt));
        };
    }

    /// <summary>Id of the stored receipt row; -1 when it could not be stored.</summary>
    public int ReceiptId { get; }
    public UpiCredit Credit { get; }

    /// <summary>Local time the toast was made; the toast auto-dismisses a while after it.</summary>
    public DateTime ReceivedAt { get; }

    /// <summary>Open bills whose amount equals the credit, UPI-awaiting bills first.</summary>
    public ObservableCollection<UpiBillMatchVM> Matches { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAct))]
    private bool _busy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = "";

    public bool HasError => Error.Length > 0;
    public bool CanAct => !Busy;
    public bool HasMatches => Matches.Count > 0;

    /// <summary>"UPI · 14:32" header line.</summary>
    public string Header => $"UPI · {ReceivedAt:HH:mm}";

    public string AmountText => Credit.Amount.ToString("N2");

    /// <summary>The payer's UPI id and the bank reference, when the alert carried them.</summary>
    public string Detail => string.Join(" · ", new[] { Credit.PayerVpa, string.IsNullOrEmpty(Credit.Rrn) ? "" : "Ref " + Credit.Rrn }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    public string MatchPrompt => Matches.Count switch
    {
        0 => "No open bill of this amount.",
        1 => "Confirm the payment for this bill:",
        var n => $"{n} open bills of this amount — pick one:"
    };

    internal Func<UpiAlertToastVM, UpiBillMatchVM, Task>? ConfirmAction;
    internal Func<UpiAlertToastVM, Task>? IgnoreAction;
    internal Action<UpiAlertToastVM>? DismissAction;

    /// <summary>Called by a bill match's confirm button.</summary>
    internal Task ConfirmAsync(UpiBillMatchVM match) => ConfirmAction?.Invoke(this, match) ?? Task.CompletedTask;

    [RelayCommand]
    private Task Ignore() => IgnoreAction?.Invoke(this) ?? Task.CompletedTask;

    [RelayCommand]
    private void Dismiss() => DismissAction?.Invoke(this);
}
