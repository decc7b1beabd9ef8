using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Sales;

/// <summary>
/// The delivery position of one invoice report row (InvoiceReportSingle.Delivery): what was
/// delivered of it so far and the delivery orders raised against it, for the card's Delivery menu.
/// </summary>
public partial class InvoiceDeliveryStatus : ObservableObject
{
    private readonly InvoiceReportSingle _row;

    public InvoiceDeliveryStatus(InvoiceReportSingle row) => _row = row;

    [ObservableProperty] public partial bool IsLoading { get; set; }
    /// <summary>Null until loaded, or when the invoice is unknown to the delivery tables.</summary>
    [ObservableProperty] public partial InvoiceDeliveryInfo? Info { get; set; }

    public List<DeliveryOrder> Deliveries => Info?.Deliveries ?? new();
    public string State => Info?.State ?? "";

    partial void OnInfoChanged(InvoiceDeliveryInfo? value)
    {
        OnPropertyChanged(nameof(Deliveries));
        OnPropertyChanged(nameof(State));
    }

    /// <summary>Reads the invoice's delivered quantities and its delivery orders.</summary>
    public async Task LoadAsync()
    {
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            Info = await PelbeVanDeliveryOrders.GetInvoiceAsync(_row.InvoiceNo, _row.Table);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Opens the delivery-order sheet on this invoice to raise a new delivery.</summary>
    public ICommand CreateBtn => new RelayCommand(_ =>
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.DeliveryOrders, new DeliveryOrdersVM(_row.InvoiceNo, _row.Table)));

    /// <summary>Opens one delivery order (the DeliveryOrder or its number as parameter).</summary>
    public ICommand OpenBtn => new RelayCommand(o =>
    {
        var doNo = o is DeliveryOrder d ? d.DoNo : o?.ToString() ?? "";
        if (doNo.Length == 0) return;
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.DeliveryOrders, DeliveryOrdersVM.ForDeliveryOrder(doNo));
    });
}
