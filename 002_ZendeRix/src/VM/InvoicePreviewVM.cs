using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.cs;
using System.Windows.Input;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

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
    /// <summary>One-shot, with PendingRentalReturnMode: run once the rental return is saved (the list reloads).</summary>
    public static Action PendingRentalReturnedFn { get; set; }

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
        var returnedFn = PendingRentalReturnedFn;
        PendingRentalReturnedFn = null;
        OnPropertyChanged(nameof(RentalReturnMode));
        InvoiceMain.BillMode = BillMode;
        await PelbeVanInvoiceHelper.LoadInvoiceSingle(InvoiceMain, InvoiceMain.InvoiceNo, BillMode.ToString(), InvoiceMain.Table);
        OnPropertyChanged(nameof(JobStatus));
        if (!RentalReturnMode) return;
        var rental = new RentalReturnVM(PreviewInvoiceNo) { OnCommitted = () => { CloseFn?.Invoke(); returnedFn?.Invoke(); } };
        await rental.LoadAsync();
        RentalReturn = rental;
    }

    /// <summary>The rental return of this invoice, set when the preview opened in RentalReturnMode.</summary>
    [ObservableProperty] private RentalReturnVM _rentalReturn;

    /// <summary>Actions that change the bill: not on a read-only (archived) or trash preview.</summary>
    public bool CanChange => !ReadOnlyPreview && !fromTrash;
    public bool CanEdit => EditPower && CanChange;
    public bool CanDisable => DisablePower && CanChange;
    public bool CanSplit => SplitPower && CanChange && InvoiceMain.Table == "sales_items";
    public bool CanReturn => CanChange && InvoiceMain.Table == "sales_items" && BillMode != BillMode.Return;
    public bool CanConvert => CanChange && !IsConverted && InvoiceMain.Table is "estimate" or "orders";

    /// <summary>The job status box: the order status, changed as the order status dialog does.</summary>
    public string JobStatus
    {
        get => InvoiceMain.Orderx?.status;
        set { if (value == null || value == InvoiceMain.Orderx.status) return; InvoiceMain.Orderx.status = value; _ = PelbeVanInvoiceHelper.changeStatus(value, InvoiceMain.InvoiceNo); }
    }

    public IAsyncCommand PrintBtn => new RelayCommandAsync(_ => PrintAsync(PrinterHelper.ResolveSavedPrinter(InvoiceMain.Orderx?.Prntr,
        InvoiceMain.Table == "estimate" ? SettingsModel._PelbevanSet.EstimatePrinter : SettingsModel._PelbevanSet.BillPrinter1)));
    public IAsyncCommand PdfBtn => new RelayCommandAsync(_ => PrintAsync("Save as PDF"));
    public ICommand CopyIrnBtn => new RelayCommand(_ => PelbeVanHelper2.GetService().CopyToClipboard(InvoiceMain.Shipmentx.Irn?.Irn ?? ""));
    public ICommand ReloadIrnBtn => new RelayCommandAsync(async _ => { await PelbeVanInvoiceHelper.UpdateEInvoiceIRN(InvoiceMain); ReloadFn?.Invoke(); }, _ => CanChange);
    public ICommand OrderEditBtn => new RelayCommand(_ => { PelbeVanInvoiceHelper2.GetService().OpenOrderDetailsEdit(this); ReloadFn?.Invoke(); }, _ => CanChange);
    public ICommand CloseBtn => new RelayCommand(_ => CloseFn?.Invoke());
    public ICommand DeliveryOrderBtn => new RelayCommand(_ => DeliveryOrderClick(), _ => CanChange && InvoiceMain.Table is "sales_items" or "sales");
    public IAsyncCommand WhatsAppBtn => new RelayCommandAsync(_ => { PelbeVanInvoiceHelper2.GetService().OpenWhatsAppSend(this); return Task.CompletedTask; });
    public IAsyncCommand ConvertBtn => new RelayCommandAsync(_ => ConvertClick(), _ => CanConvert);
    public IAsyncCommand ReturnBtn => new RelayCommandAsync(async _ => { await PelbeVanInvoiceHelper2.GetService().ReturnInvoice(this); CloseFn?.Invoke(); }, _ => CanReturn);
    public IAsyncCommand SplitBtn => new RelayCommandAsync(_ => { PelbeVanInvoiceHelper2.GetService().SplitInvoice(BillMode, InvoiceMain.InvoiceNo, InvoiceMain.Table); CloseFn?.Invoke(); return Task.CompletedTask; }, _ => CanSplit);
    public IAsyncCommand DisableBtn => new RelayCommandAsync(_ => DisableClick(), _ => CanDisable);
    /// <summary>Edit, and Change Bill Mode (the desk's Bill1-4 chips on the bill opened to edit).</summary>
    public IAsyncCommand EditBtn => new RelayCommandAsync(_ => EditClick(), _ => CanEdit);
    /// <summary>Mark Returned (RentalReturnMode): the rental return of the invoice's lines.</summary>
    public ICommand MarkReturnedBtn => new RelayCommand(_ => RentalReturn?.DoneCommand.Execute(null), _ => RentalReturnMode && CanChange);

    /// <summary>Prints the bill in its saved format (or its mode's default), as the report's Reprint/PDF do.</summary>
    private async Task PrintAsync(string printer)
    {
        var format = BillFormatHelper.ResolveForPrint(InvoiceMain.Orderx?.BillJson, InvoiceMain.Table, BillMode, SettingsModel._PelbevanSet.Orderform, SettingsModel._PelbevanSet.Estform);
        if (string.IsNullOrEmpty(format)) { InvoiceMain.SetDefaultJson(); format = InvoiceMain.BillFormat; }
        await PrintBulid.PrintCoreBill(format, printer, InvoiceMain.Table, InvoiceMain.InvoiceNo, forceInvoiceType: InvoiceMain.Table == "sales_items" ? BillMode.ToString() : null);
    }

    /// <summary>As the invoice report's Disable: the bill disabled (stock back), the preview reopened.</summary>
    private async Task DisableClick()
    {
        if (IsConverted) { MessageBox2.GetService().ShowN("Can't Disable Converted Order"); return; }
        await PelbeVanInvoiceHelper.DisableInvoice(InvoiceMain.InvoiceNo, InvoiceMain.Table, BillMode);
        ReloadFn?.Invoke();
    }

    private async Task EditClick()
    {
        if (await PelbeVanInvoiceHelper.OpenInvoiceToEdit(InvoiceMain)) CloseFn?.Invoke();
    }

    /// <summary>As the sales pipeline: an estimate becomes a sales order, an order opens on the desk as a bill.</summary>
    private async Task ConvertClick()
    {
        if (InvoiceMain.Table == "estimate")
            await PelbeVanInvoiceHelper.PipeLineCovert(InvoiceMain.InvoiceNo, "estimate", "InvoiceNoc", "orders");
        else
        {
            var bill = InvoiceStatic._CurrentInvoice;
            bill.InvoiceNo = InvoiceMain.InvoiceNo;
            bill.Table = "orders";
            bill.BillMode = BillMode;
            bill.BillFormat = SettingsModel._PelbevanSet.billform1;
            await bill.LoadInvoice("", true, false, true);
            bill.inputchenge();
            PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(bill);
        }
        CloseFn?.Invoke();
    }

    /// <summary>As the invoice report's Create Delivery Order.</summary>
    private void DeliveryOrderClick()
    {
        if (PelbevanPref._accessLimit?.sales?.deliveryOrder == false || !SettingsModel._PelbevanSet.DeliveryNote)
        {
            MessageBox2.GetService().ShowN("Enable Delivery Order in Settings ▸ General (and the Delivery Orders right) to make delivery orders.", "Delivery Order");
            return;
        }
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.DeliveryOrders, new DeliveryOrdersVM(InvoiceMain.InvoiceNo, InvoiceMain.Table));
        CloseFn?.Invoke();
    }
}
