/*
 * View callback that shows one order's detail together with its view model.
 */
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard;

public interface IPelneNexOrdersView
{
    void ShowOrderDetail(JalrarixOrder order, PelneNexOrdersVM vm);
}
