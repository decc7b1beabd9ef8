using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM;

namespace ZendeRix.Models.SalesModel;

/// <summary>Per-bill state the invoice helper reads and sets while a bill is made, saved and printed.</summary>
public partial class InvoiceMainDatas
{
    private string _customerSearch = "";

    public InvoiceMainDatas() { }

    /// <summary>A bill for the given screen (trading, restaurant POS, job card ...).</summary>
    public InvoiceMainDatas(SalesWindowType windowType) { _windowType = windowType; }

    /// <summary>The screen the bill is made on.</summary>
    public SalesWindowType _windowType { get; set; } = SalesWindowType.Trading;

    /// <summary>The job-card type row chosen for a new job card ("" to match by type).</summary>
    public string selectedJobId { get; set; } = "";
    /// <summary>Print a KOT / the master KOT with this bill (the toggles on the bill).</summary>
    public bool printKOT { get; set; }
    public bool printMasterKOT { get; set; }
    /// <summary>Print one barcode label per unit of every line after the save.</summary>
    public bool printBarcode { get; set; }
    /// <summary>E-mail the bill to the customer after the save.</summary>
    public bool sentEmail { get; set; }
    /// <summary>A converted order is removed from `orders` when the bill is saved.</summary>
    public bool deleteConvert { get; set; }
    /// <summary>The balance of a credit bill.</summary>
    public double balancetxt { get; set; }
    /// <summary>The returned value of a sales return (stored as the bill's return column).</summary>
    public double tblreturn { get; set; }
    /// <summary>The price list of the bill: "W" wholesale (Sprice2), "O" other (Sprice1), "" the selling price.</summary>
    public string MultiP { get; set; } = "";
    /// <summary>What an inter-branch sale sends to the central database.</summary>
    public InvCentralSyncSummary invCentralSyncSummary { get; set; } = new();
    /// <summary>The results of an item-name search made from the bill's line.</summary>
    public InvoiceItemSearchVM ItemSearchVM { get; set; } = new();
    /// <summary>The text typed in the customer search box.</summary>
    public string CustomerSearch
    {
        get => _customerSearch;
        set { if (_customerSearch == value) return; _customerSearch = value ?? ""; OnPropertyChanged(nameof(CustomerSearch)); }
    }

    /// <summary>The bill printer is a remote (network) printer, and its id there.</summary>
    public bool IsActivePrinterRemote => SettingsModel._PelbevanSet.BillPrinterIsRemote1;
    public int ActivePrinterRemoteId => SettingsModel._PelbevanSet.BillPrinterRemoteId1;

    public void RefreshKotToggles() => PelbeVanInvoiceHelper.RefreshKotToggles(this);
}
