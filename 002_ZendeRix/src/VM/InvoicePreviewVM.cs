using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM;

/// <summary>
/// The invoice preview window's view model: the invoice shown (InvoiceMain, loaded by
/// LoadInitialize from its number, table and bill mode), what the user may do with it, and the
/// callbacks through which it closes or reopens the window.
/// </summary>
public partial class InvoicePreviewVM : ObservableObject
{
    /// <summary>
    /// One-shot flag set before a preview is opened from the rental list (Mark Returned): the next
    /// preview loaded takes it (RentalReturnMode) and clears it.
    /// </summary>
    public static bool PendingRentalReturnMode { get; set; }

    /// <summary>True when this preview was opened to mark a rental returned.</summary>
    public bool RentalReturnMode { get; private set; }

    public InvoiceMainDatas InvoiceMain { get; set; } = new InvoiceMainDatas();

    /// <summary>The invoice number the preview was opened for.</summary>
    public string PreviewInvoiceNo { get; private set; } = "";

    [ObservableProperty] private BillMode _billMode = BillMode.Unknown;
    [ObservableProperty] private bool _editPower;
    [ObservableProperty] private bool _disablePower;
    [ObservableProperty] private bool _splitPower;
    [ObservableProperty] private bool _isConverted;
    /// <summary>Opened from the trash list.</summary>
    public bool fromTrash { get; set; }
    /// <summary>Shows the invoice without any action that changes it.</summary>
    [ObservableProperty] private bool _readOnlyPreview;
    /// <summary>The database the invoice is read from when not this one (null: this database).</summary>
    public string PreviewConnectionString { get; set; }

    public Action CloseFn { get; set; }
    public Action ReloadFn { get; set; }
    /// <summary>Reopens the preview for the invoice's new number and bill mode.</summary>
    public Action<string, BillMode> BillModeChangedFn { get; set; }

    public void SetPreviewInvoiceNo(string invoiceNo) => PreviewInvoiceNo = invoiceNo ?? "";

    /// <summary>Loads InvoiceMain from its InvoiceNo, BillMode and Table, once the flags are set.</summary>
    public async Task LoadInitialize()
    {
        RentalReturnMode = PendingRentalReturnMode;
        PendingRentalReturnMode = false;
        InvoiceMain.BillMode = BillMode;
        await PelbeVanInvoiceHelper.LoadInvoiceSingle(InvoiceMain, InvoiceMain.InvoiceNo, BillMode.ToString(), InvoiceMain.Table);
    }
}
