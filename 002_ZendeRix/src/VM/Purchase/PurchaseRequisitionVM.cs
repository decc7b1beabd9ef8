/*
 * Declares an empty purchase requisition view model class in the purchase view model namespace.
 */
using ZendeRix.cs;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.Constants;

namespace ZendeRix.VM.Purchase
{
    class PurchaseRequisitionVM
    {
    }
}
