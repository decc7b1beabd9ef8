/*
 * View callback that shows one order's detail alongside the orders view model.
 */
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard;

public interface IUberEatsOrdersView
{
    void ShowOrderDetail(UeOrder order, UberEatsOrdersVM vm);
}
