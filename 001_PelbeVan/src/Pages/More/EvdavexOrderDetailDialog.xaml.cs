/*
 * Window that shows one Evdavex order's details, either through an interactive view model or by
 * binding the order alone.
 */
using System;
using System.Windows;
using ZendeRix.Models;
using ZendeRix.VM.Dashboard;

namespace PelbeVan.Pages.More
{
    public partial class EvdavexOrderDetailDialog : Wpf.Ui.Controls.FluentWindow
    {
        public EvdavexOrderDetailDialog(EvdavexOrderDetailData order, EvdavexReportVM reportVm = null)
        {
            InitializeComponent();
            // With a report view model, the dialog binds an EvdavexOrderDetailVM that is given a
            // way to close this window; without one, the raw order is bound and no such delegate
            // exists.
            if (reportVm != null)
            {
                var vm = new EvdavexOrderDetailVM(order, reportVm);
                vm.CloseDialog = new Action(() => Close());
                DataContext = vm;
            }
            else
                DataContext = order;
        }
    }
}
