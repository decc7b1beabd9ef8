/*
 * View callback that shows one order's detail alongside its report view model.
 */
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard;

public interface IEvdavexReportView
{
    void ShowOrderDetail(EvdavexOrderDetailData order, EvdavexReportVM vm);
}
