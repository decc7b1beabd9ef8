using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>The balance sheet screen: the balance sheet data set (BS) as of toDate.</summary>
    public partial class BalanceSheetVM : ObservableObject
    {
        public LargeQueryModel BS { get; set; } = new LargeQueryModel();
        [ObservableProperty] public partial DateTime toDate { get; set; } = DateTime.Today;

        public ZendeRix.Models.IAsyncCommand LoadCommand => new ZendeRix.Models.RelayCommandAsync(_ => LoadBalanceSheet());

        /// <summary>Loads BS as of toDate and has the screen read it again.</summary>
        public async Task LoadBalanceSheet()
        {
            await BS.LoadBalanceSheet(toDate);
            OnPropertyChanged(nameof(BS));
        }
    }
}
