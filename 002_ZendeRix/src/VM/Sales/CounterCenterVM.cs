using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The counter centre (menu Counter): the logged-in user's open counter — what it holds so
    /// far (opening amount, sales by payment method, returns, unpaid and cancelled bills,
    /// expenses, cash in hand: PelbeVanCounterCloseHelper.closingreportsql over the records not
    /// yet closed) — and the way to the counter's other screens (opening amount, unclosed bills,
    /// counter closing).
    /// </summary>
    public partial class CounterCenterVM : DailyCloseVM
    {
        private bool _isLoading;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public ICommand RefreshBtn => new RelayCommand(async _ => await LoadAsync());
        public ICommand OpeningBtn => new RelayCommand(_ => PelbeVanMainHelper2.GetService().Navigate(MenuUri.OpeningAmount));
        public ICommand UnclosedBillsBtn => new RelayCommand(_ => PelbeVanMainHelper2.GetService().Navigate(MenuUri.UnclosedBills));
        public ICommand CounterClosingBtn => new RelayCommand(_ => PelbeVanMainHelper2.GetService().Navigate(MenuUri.CounterClosingReport));

        public CounterCenterVM()
        {
            loginID = PelbevanPref._runtime?.LoginData?.userId ?? "";
            stafname = PelbevanPref._runtime?.LoginData?.staff_name ?? "";
            status = "";
        }

        /// <summary>Reads the open counter's figures into _CashCounterList.ClosingSummary.</summary>
        public async Task LoadAsync()
        {
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                await closingreportsql(this);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Counter");
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
