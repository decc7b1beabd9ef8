using System.Threading;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales;

public partial class UC_EstimateSaveVM
{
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
