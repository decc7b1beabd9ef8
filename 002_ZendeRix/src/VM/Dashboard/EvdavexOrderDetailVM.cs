/*
 * Backs an order detail dialog by wrapping one order and passing it to the report view model to
 * add to an invoice, with or without printing. After the save finishes, the dialog is closed
 * through a callback that the view supplies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using System;
using System.Windows.Input;

namespace ZendeRix.VM.Dashboard
{
    public class EvdavexOrderDetailVM : ObservableObject
    {
        private readonly EvdavexOrderDetailData _order;
        private readonly EvdavexReportVM _reportVm;

        public EvdavexOrderDetailVM(EvdavexOrderDetailData order, EvdavexReportVM reportVm)
        {
            _order = order;
            _reportVm = reportVm;
        }

        public EvdavexOrderDetailData Order => _order;

        /// <summary>
        /// This is set by whoever opens the dialog; if it is left null, the commands still run but
        /// the dialog stays open.
        /// </summary>
        public Action CloseDialog { get; set; }

        // 🔹 Simpan order saja
        public ICommand SaveCommand => new RelayCommandAsync(async _ =>
        {
            await _reportVm.AddOrderToInvoiceAsync(_order, false);
            CloseDialog?.Invoke();
        });

        // 🔹 Simpan order + print
        public ICommand SaveAndPrintCommand => new RelayCommandAsync(async _ =>
        {
            await _reportVm.AddOrderToInvoiceAsync(_order, true);
            CloseDialog?.Invoke();
        });

        // 🔹 Batal (tutup popup)
        public ICommand CloseCommand => new RelayCommand(_ =>
        {
            CloseDialog?.Invoke();
        });
    }
}
