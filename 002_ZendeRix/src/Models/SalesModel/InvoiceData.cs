using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One line of a sales invoice: the item, quantity, unit price (without tax), discount and the
/// tax and cess rates, with the amounts worked out from them.
/// </summary>
public partial class InvoiceData : ObservableObject, IDisposable
{
    [ObservableProperty] public partial string uid { get; set; } = "";
    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial double qty { get; set; } = 1;
    [ObservableProperty] public partial double price { get; set; }
    [ObservableProperty] public partial double Tax { get; set; }
    [ObservableProperty] public partial double Cess { get; set; }
    [ObservableProperty] public partial double disc { get; set; }
    [ObservableProperty] public partial InvMoreDetails moreDetails { get; set; } = new();

    public void Dispose() { }
}

/// <summary>The `moredetails` of an invoice line.</summary>
public partial class InvMoreDetails
{
}
