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
    /// <summary>Send the bill to the customer on WhatsApp after the save.</summary>
    public bool sentWhatsapp { get; set; }
    /// <summary>The running order is being deleted (its KOT prints as cancelled).</summary>
    public bool DeleteOrder { get; set; }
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
    /// <summary>The results of an item-name search made from the bill's line; its Line is the bill's entry line.</summary>
    public InvoiceItemSearchVM ItemSearchVM
    {
        get => _itemSearchVM ??= new InvoiceItemSearchVM { Line = InvoiceData };
        set { _itemSearchVM = value; if (value != null) value.Line = InvoiceData; }
    }
    private InvoiceItemSearchVM _itemSearchVM;
    /// <summary>
    /// The text typed in the customer search box. While the customer may be changed, each change
    /// lists the active customers it matches in CustomerFilterList.
    /// </summary>
    public string CustomerSearch
    {
        get => _customerSearch;
        set { if (_customerSearch == value) return; _customerSearch = value ?? ""; OnPropertyChanged(nameof(CustomerSearch)); if (AllowCustomerSearch) FilterCustomers(); }
    }

    /// <summary>
    /// The active customers matching CustomerSearch: names starting with it first, then those
    /// whose name, mobile or address holds it or whose id is it; at most 30. Empty text lists none.
    /// </summary>
    private void FilterCustomers()
    {
        var k = _customerSearch.Trim().ToLower();
        var all = AccountsModel._allAccList._ActiveCustomerList;
        var starts = all.Where(x => k.Length > 0 && (x.cosname ?? "").ToLower().StartsWith(k));
        var contains = all.Where(x => k.Length > 0 && !(x.cosname ?? "").ToLower().StartsWith(k)
            && ((x.cosname ?? "").ToLower().Contains(k) || (x.CusMob ?? "").ToLower().Contains(k)
                || (x.CusAddress ?? "").ToLower().Contains(k) || (x.cosid ?? "").ToLower() == k));
        CustomerFilterList = starts.Concat(contains).Take(30).ToList();
    }

    /// <summary>A line's flyout is open, and the row index of the selected line.</summary>
    public bool IsFlyoutOpen { get; set; }
    public int DataIndex { get; set; }
    /// <summary>The entry line goes onto the bill when AddData runs (false: it is only prepared).</summary>
    public bool itemdirect { get; set; } = true;
    /// <summary>The salesman (agent) of the bill.</summary>
    public string Agent { get; set; } = "";
    /// <summary>A held bill keeps the number it was given when it is saved.</summary>
    public bool PinExistingInvoiceNo { get; set; }
    /// <summary>The counter the bill was made on is still open, and when it was closed.</summary>
    public bool counterOpen { get; set; } = true;
    public string counterCloseTime { get; set; } = "";
    /// <summary>The bill a return refers to: its number and date.</summary>
    public string returnInvNo { get; set; } = "";
    public string returnInvDate { get; set; } = "";
    /// <summary>The customer may be changed (not on a loaded bill whose customer is fixed).</summary>
    public bool AllowCustomerSearch { get; set; } = true;
    /// <summary>The customer the bill had before it was loaded for editing.</summary>
    public string prevCustomer { get; set; } = "";
    /// <summary>The text typed in the bill's item entry box.</summary>
    public string txtxtx { get; set; } = "";
    /// <summary>The due the loaded bill already carried.</summary>
    public double LoadedDueOnInvoice { get; set; }
    /// <summary>The group coupons the bill issued.</summary>
    public System.Collections.ObjectModel.ObservableCollection<OffersModel.IssuedGroupCouponMd> IssuedGroupCoupons { get; set; } = new();

    /// <summary>The bill amount the ledger posts (totalSumRound).</summary>
    [Newtonsoft.Json.JsonIgnore] public double InvoiceSum => totalSumRound;

    /// <summary>The bill's date as text (yyyy-MM-dd); setting it moves invDate and datep to it.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public string Date
    {
        get => invDate.ToString("yyyy-MM-dd");
        set
        {
            if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return;
            invDate = d;
            datep = d.ToString("yyyy-MM-dd");
        }
    }

    /// <summary>The four trading-bill streams (Bill1 to Bill4).</summary>
    public static bool IsTradingBillStreamMode(BillMode mode)
        => mode == BillMode.Bill1 || mode == BillMode.Bill2 || mode == BillMode.Bill3 || mode == BillMode.Bill4;

    /// <summary>The bill printer is a remote (network) printer, and its id there.</summary>
    public bool IsActivePrinterRemote => SettingsModel._PelbevanSet.BillPrinterIsRemote1;
    public int ActivePrinterRemoteId => SettingsModel._PelbevanSet.BillPrinterRemoteId1;

    public void RefreshKotToggles() => PelbeVanInvoiceHelper.RefreshKotToggles(this);

    // The bill's own forms of the invoice helper's steps (the helper takes the bill first).
    public void SetSupplyType(bool forceCheck = false) => PelbeVanInvoiceHelper.SetSupplyType(this, forceCheck);
    public void ClearCustomer() => PelbeVanInvoiceHelper.ClearCustomer(this);
    public void DeleteFromInvoiceData(InvoiceData line) => PelbeVanInvoiceHelper.DeleteFromInvoiceData(this, line);
    public Task updatedisc(InvoiceData line, bool checkedPayLater = false) => PelbeVanInvoiceHelper.updatedisc(this, line, checkedPayLater);
    public Task ItemsMainToInvoiceData(bool isSales, ItemsModel.ItemsMain item) => PelbeVanInvoiceHelper.ItemsMainToInvoiceData(this, isSales, item);
    public Task<bool> InvoiceDataToList() => PelbeVanInvoiceHelper.InvoiceDataToList(this);
    public Task RefreshCustomerCardAfterSave(string customerId) => PelbeVanInvoiceHelper.RefreshCustomerCardAfterSave(this, customerId);
}
