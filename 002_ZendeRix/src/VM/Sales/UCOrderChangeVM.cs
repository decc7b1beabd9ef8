using System.Threading;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The kitchen status of one open order (Placed, Making, Ready, Finished: the statuses the
    /// restaurant screens read from Orderx.status). Picking one writes it to the order
    /// (PelbeVanInvoiceHelper.changeStatus) and closes the dialog; Print KOT prints the order's
    /// kitchen ticket again.
    /// </summary>
    public partial class UCOrderChangeVM : ObservableObject
    {
        public static readonly string[] Statuses = { "Placed", "Making", "Ready", "Finished" };

        private readonly CancellationTokenSource? _cts;

        public CurOrders Order { get; }

        public string InvoiceNo => Order.InvoiceNo;

        [ObservableProperty]
        private string _status = "";

        [ObservableProperty]
        private bool _isBusy;

        /// <summary>Closes the hosting dialog (set by the view).</summary>
        public Action? CloseFn { get; set; }

        public UCOrderChangeVM(CurOrders singleOrder, CancellationTokenSource? cancellationTokenSource)
        {
            Order = singleOrder ?? new CurOrders();
            _cts = cancellationTokenSource;
            Status = Order.moredetails?.Orderx?.status ?? "";
        }

        public ICommand ChangeStatusBtn => new RelayCommand<string>(async s => await ChangeStatusAsync(s));
        public ICommand PrintKotBtn => new RelayCommand(async _ => await PrintKotAsync());
        public ICommand CloseBtn => new RelayCommand(_ => Close());

        /// <summary>Writes <paramref name="status"/> to the order and closes.</summary>
        public async Task ChangeStatusAsync(string? status)
        {
            if (string.IsNullOrWhiteSpace(status) || string.IsNullOrEmpty(InvoiceNo) || IsBusy) return;
            IsBusy = true;
            try
            {
                await PelbeVanInvoiceHelper.changeStatus(status, InvoiceNo);
                if (Order.moredetails?.Orderx != null) Order.moredetails.Orderx.status = status;
                Status = status;
                SalesModelStatic.KdsRefreshEvent?.Invoke();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Order status");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task PrintKotAsync()
        {
            if (string.IsNullOrEmpty(InvoiceNo)) return;
            await PrintBulid2.GetService().PrintCoreKot("Order", SettingsModel._PelbevanSet.BillPrinter1, "orders", InvoiceNo, false, null, "");
        }

        private void Close()
        {
            try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
            CloseFn?.Invoke();
        }
    }
}
