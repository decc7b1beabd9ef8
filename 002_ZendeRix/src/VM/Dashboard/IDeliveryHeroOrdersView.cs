/*
 * View callback that shows one order's detail alongside its view model.
 */
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard;

public interface IDeliveryHeroOrdersView
{
    void ShowOrderDetail(DhOrder order, DeliveryHeroOrdersVM vm);
}
