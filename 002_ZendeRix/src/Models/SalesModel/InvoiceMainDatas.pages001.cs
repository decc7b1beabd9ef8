using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models.SalesModel;

/// <summary>The trade page's payment defaults and the sales-return page set-up (001 Pages/Sales).</summary>
public partial class InvoiceMainDatas
{
    /// <summary>
    /// Raised when the trade payment controls are ready for this bill; the trade page (MW_Trading)
    /// then selects and focuses the default payment method.
    /// </summary>
    public event EventHandler? TradePaymentUiReady;

    /// <summary>
    /// A new bill on a trade page whose payment grid is pinned open shows the default payment
    /// method as soon as the page opens; a bill being edited keeps its loaded method.
    /// </summary>
    [JsonIgnore]
    public bool ShouldDefaultPaymentOnOpen => !editing && UI.PinPaymentGrid;

    /// <summary>The payment methods switched on in the organisation rules (Cash, Card, UPI ...).</summary>
    [JsonIgnore]
    public BillPaymentMethods PayMethods => PelbevanPref._orgRules.Pay;

    /// <summary>
    /// Selects the default payment method (cash) on the bill. With <paramref name="onlyIfChangeable"/>
    /// a bill whose method may not be changed any more (already paid through a channel) keeps it.
    /// </summary>
    public void SelectDefaultPaymentMethod(bool onlyIfChangeable)
    {
        if (onlyIfChangeable && !invPay.CanChangePayMethod)
            return;
        invPay.SetDefaultPaymentTMethod();
    }

    /// <summary>
    /// Puts the bill in the sales-return window's form: the return window type, a return bill mode
    /// (an edited return stays SalesReturnEdit) and the window's save buttons. Safe to run again.
    /// </summary>
    public void PrepareSalesReturnWindow()
    {
        if (_windowType != SalesWindowType.SalesReturn && _windowType != SalesWindowType.SalesReturnNoRef)
            _windowType = SalesWindowType.SalesReturn;
        if (BillMode != BillMode.Return && BillMode != BillMode.SalesReturnEdit)
            BillMode = PelbeVanInvoiceHelper.FindBillModeFromWindowType(_windowType);
        PelbeVanInvoiceHelper.Loadmod(this);
    }
}
