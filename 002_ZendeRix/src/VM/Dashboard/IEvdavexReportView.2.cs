/*
 * Declares one method that receives an order detail together with the report view model.
 */
using ZendeRix.Models;

namespace ZendeRix.VM.Dashboard;

public interface IEvdavexReportView
{
    void ShowOrderDetail(EvdavexOrderDetailData order, EvdavexReportVM vm);
}
