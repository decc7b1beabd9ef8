using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales;

/// <summary>
/// An open bill a UPI credit may pay. UpiSelected is true when the bill is waiting for its UPI
/// part and matched on that part; otherwise it matched on the bill total.
/// </summary>
public partial class UpiBillMatchVM
{
    private readonly UpiAlertToastVM _toast;

    public UpiBillMatchVM(InvoiceMainDatas invoice, bool upiSelected, UpiAlertToastVM toast)
    {
        Invoice = invoice;
        UpiSelected = upiSelected;
        _toast = toast;
    }

    public InvoiceMainDatas Invoice { get; }
    public bool UpiSelected { get; }

    /// <summary>The amount that matched: the bill's UPI part or its total.</summary>
    public double Amount => UpiSelected ? (Invoice.invPay?.TUPI ?? 0) : (Invoice.invPay?.invTotal ?? 0);

    public string Label => $"{Invoice.InvoiceNo} · {Amount:N2}" + (UpiSelected ? " (UPI)" : "");

    [RelayCommand]
    private Task Confirm() => _toast.ConfirmAsync(this);
}
