/*
 * Backs a split-bill payment dialog whose two commands save the bill through
 * PelbeVanInvoiceHelper.PaySaveInvoice, with or without printing, in the bill's current BillMode.
 * Once the save has been awaited, each command cancels the CancellationTokenSource handed in by
 * the caller, which tells the caller the dialog is done.
 */
using ZendeRix;
using ZendeRix.cs;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models;
using ZendeRix.Constants;
using System.Threading;

namespace ZendeRix.VM.Sales;

public partial class UCSplitBillPaymentVM : ObservableObject
{
    // Invoice Data //
    private InvoiceMainDatas _InvoiceDtx;
    private CancellationTokenSource cancellationTokenSource;
    public UCSplitBillPaymentVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
    {
        InvoiceDtx = _InvoiceDtx;
        cancellationTokenSource = _cancellationTokenSource;
    }
    public InvoiceMainDatas InvoiceDtx
    {
        get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); }
        set
        {
            if (_InvoiceDtx == value) return;
            _InvoiceDtx = value;
            OnPropertyChanged(nameof(InvoiceDtx));
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public ZendeRix.Models.IAsyncCommand BookPaySaveBtn
    {
        get
        {
            return new RelayCommandAsync(BookPaySaveClick);
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public ZendeRix.Models.IAsyncCommand BookPrintSaveBtn
    {
        get
        {
            return new RelayCommandAsync(BookPrintSaveClick);
        }
    }
    private async Task BookPrintSaveClick(object obj)
    {
        await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceDtx, true, InvoiceDtx.BillMode);
        // Cancel runs after the save is awaited, whatever the save did; the source belongs to the
        // caller.
        cancellationTokenSource.Cancel();
    }

    private async Task BookPaySaveClick(object obj)
    {
        await PelbeVanInvoiceHelper.PaySaveInvoice(InvoiceDtx, false, InvoiceDtx.BillMode);
        cancellationTokenSource.Cancel();
    }

}
