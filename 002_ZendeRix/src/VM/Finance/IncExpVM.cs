using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>The income and expenditure screen: the data set (IE) of fromDate..toDate.</summary>
    public partial class IncExpVM : ObservableObject
    {
        public LargeQueryModel IE { get; set; } = new LargeQueryModel();
        [ObservableProperty] public partial DateTime fromDate { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        [ObservableProperty] public partial DateTime toDate { get; set; } = DateTime.Today;

        public ZendeRix.Models.IAsyncCommand LoadCommand => new ZendeRix.Models.RelayCommandAsync(_ => LoadIncomeExpenditure());

        /// <summary>Loads IE for fromDate..toDate and has the screen read it again.</summary>
        public async Task LoadIncomeExpenditure()
        {
            await IE.LoadIncomeExpenditure(fromDate, toDate);
            OnPropertyChanged(nameof(IE));
        }
    }
}
