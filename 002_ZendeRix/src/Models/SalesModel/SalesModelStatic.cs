using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>Sales state the screens share: the open orders list and the invoice being handed on.</summary>
public static class SalesModelStatic
{
    /// <summary>The running (unclosed) orders shown on the order list.</summary>
    public static CurrentOrdersList _curOrders = new();
    /// <summary>The booked orders listed on the booking list screen.</summary>
    public static BookOrdersList _BookOrder = new();

    /// <summary>The invoice number and mode one screen leaves for the next to open.</summary>
    public static string _tempInvNo = "";
    public static BillMode _tempInvMode = BillMode.Bill1;

    /// <summary>Raised when the kitchen display should reload its orders.</summary>
    public static Action KdsRefreshEvent;
}
