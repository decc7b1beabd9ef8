using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The trial balance of fromDate..toDate, with or without the opening balances (chkOpen): the
    /// data set (trial) whose groupedTrialBalance and totals (TrbalPF) the screen, the MIS money
    /// module and the export read.
    /// </summary>
    public partial class TrialBalanceVM : ObservableObject
    {
        public LargeQueryModel trial { get; set; } = new LargeQueryModel();
        [ObservableProperty] public partial DateTime fromDate { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        [ObservableProperty] public partial DateTime toDate { get; set; } = DateTime.Today;
        /// <summary>Include the opening balances (the trial balance load's opening flag).</summary>
        [ObservableProperty] public partial bool chkOpen { get; set; } = true;

        /// <summary>Load the profit and loss accounts too (the trial balance load's profitLoss flag).</summary>
        [ObservableProperty] public partial bool chkPL { get; set; }
        /// <summary>True while the trial balance is loading.</summary>
        [ObservableProperty] public partial bool progressTrialBal { get; set; }
    }
}
