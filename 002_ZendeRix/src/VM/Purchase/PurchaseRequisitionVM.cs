using ZendeRix.cs;
using ZendeRix.Models.InvetoryModel;
using static ZendeRix.Constants;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// Declares no members or behaviour.
    /// </summary>
    class PurchaseRequisitionVM
    {
    }
}
