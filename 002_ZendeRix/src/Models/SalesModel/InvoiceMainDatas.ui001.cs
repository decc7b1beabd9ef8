using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.Models.SalesModel;

/// <summary>Line reordering, dialog cancel commands and the template import switch of the 001 sales controls.</summary>
public partial class InvoiceMainDatas
{
    /// <summary>
    /// Moves a dragged line to a position of the bill; the index is clamped to the list (with 4
    /// lines 9 becomes 3). A line not on the bill is ignored.
    /// </summary>
    public void MoveDataItemToIndex(InvoiceData draggedItem, int dropIndex)
    {
        if (Data == null || draggedItem == null) return;
        int oldIndex = Data.IndexOf(draggedItem);
        if (oldIndex < 0) return;
        int newIndex = Math.Clamp(dropIndex, 0, Data.Count - 1);
        if (oldIndex == newIndex) return;
        Data.Move(oldIndex, newIndex);
    }

    /// <summary>
    /// Moves a dragged line onto the place of another line; with no target (or one not on the
    /// bill) the line goes to the end.
    /// </summary>
    public void MoveDataItem(InvoiceData draggedItem, InvoiceData targetItem)
    {
        if (Data == null || draggedItem == null) return;
        int oldIndex = Data.IndexOf(draggedItem);
        if (oldIndex < 0) return;
        int newIndex = targetItem != null ? Data.IndexOf(targetItem) : Data.Count - 1;
        if (newIndex < 0) newIndex = Data.Count - 1;
        if (oldIndex == newIndex) return;
        Data.Move(oldIndex, newIndex);
    }

    /// <summary>
    /// An edited line of a saved booking/order is not removed but cancelled: it is logged in the
    /// order's cancel list and kept on the bill marked cancelled, so the kitchen/booking sees it.
    /// </summary>
    public async Task ConvertEditLineToCancelled(InvoiceData line)
    {
        if (line == null || !Data.Contains(line) || line.CancelOrder) return;
        if (!await PelbeVanInvoiceHelper.AddToCanceledList(this, line.ShallowCopy())) return;
        line.CancelOrder = true;
        line.NUE = "delete1";
        inputchenge();
    }

    /// <summary>Cancels a card-terminal payment that is running, else closes its dialog.</summary>
    [JsonIgnore] public ICommand CancelPosPayBtn => new RelayCommand(CancelPosPayClick);

    /// <summary>Stops waiting for the UPI QR payment: the QR dialog closes.</summary>
    [JsonIgnore] public ICommand CancelUpiQrBtn => new RelayCommand(() =>
    {
        try { PelbeVanInvoiceHelper2.GetService().CloseUpiQr(); }
        catch { }
    });

    /// <summary>Item templates may be imported: the bill is a sale that can still take lines (not saving, not a return).</summary>
    [JsonIgnore] public bool CanViewImportTemplate => !IsSaving && BillMode != BillMode.Return && BillMode != BillMode.SalesReturnEdit;
}
