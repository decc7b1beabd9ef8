/*
 * Backs the estimate-save dialog. The save and save-and-print commands both go through
 * EstimateSave, which moves job-card bills to the estimate table, clears the payment details,
 * passes the bill to PelbeVanInvoiceHelper.printwhithsaveEstimate and then cancels the caller's
 * token source to end the dialog. Detach drops both references when the view unloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Threading;
using System.Windows.Input;

namespace ZendeRix.VM.Sales;

public partial class UC_EstimateSaveVM : ObservableObject
{
    // Invoice Data //
    private InvoiceMainDatas _InvoiceDtx;
    private CancellationTokenSource cancellationTokenSource;
    public UC_EstimateSaveVM(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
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
    public ICommand EstCheckboxBtn
    {
        get
        {
            return new RelayCommand(EstCheckboxClick);
        }
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public ICommand SaveBtn
    {
        get
        {
            return new RelayCommand(SaveClick);
        }
    }
    
    [System.Text.Json.Serialization.JsonIgnore]
    public ICommand SaveBtnPrint
    {
        get
        {
            return new RelayCommand(SaveBtnPrintClick);
        }
    }

    private void SaveBtnPrintClick(object obj)
    {
        EstimateSave(true);
    }

    private void SaveClick(object obj)
    {
        EstimateSave(false);
    }

    public void EstimateSave(bool _print)
    {
        // A job card becomes an estimate: its own number and table are kept as the
        // previous-invoice link unless a link already exists. PrevTable is read before the next
        // line overwrites Table, so the old table name is kept; after that, both the bill and the
        // job card point at "estimate".
        if (InvoiceDtx.BillMode == ZendeRix.Constants.BillMode.JobCard)
        {
            InvoiceDtx.Orderx.PrevInvno = !string.IsNullOrEmpty(InvoiceDtx.Orderx.PrevInvno) ? InvoiceDtx.Orderx.PrevInvno : InvoiceDtx.InvoiceNo;
            InvoiceDtx.Orderx.PrevTable = !string.IsNullOrEmpty(InvoiceDtx.Orderx.PrevTable) ? InvoiceDtx.Orderx.PrevTable : InvoiceDtx.Table;
            InvoiceDtx._jobCard.table = InvoiceDtx.Table = "estimate";
        }
        InvoiceDtx.invPay.Dispose();
        PelbeVanInvoiceHelper.printwhithsaveEstimate(InvoiceDtx, _print);
        // Cancelled right after the save call returns, which ends the dialog for the caller.
        cancellationTokenSource.Cancel();
    }

    private void EstCheckboxClick(object obj)
    {
        if (!InvoiceDtx.sentWhatsapp)
        {
            InvoiceDtx.sentWhatsapp = false;
        }
    }

    /// <summary>
    /// The view was unloaded: the model lets go of the bill and the dialog's token source so a
    /// closed dialog keeps neither alive.
    /// </summary>
    public void Detach()
    {
        _InvoiceDtx = null;
        cancellationTokenSource = null;
    }
}
