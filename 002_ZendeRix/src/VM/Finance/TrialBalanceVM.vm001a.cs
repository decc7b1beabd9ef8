using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.VM.Finance
{
    public partial class TrialBalanceVM
    {
        /// <summary>Load the profit and loss accounts too (the trial balance load's profitLoss flag).</summary>
        [ObservableProperty] public partial bool chkPL { get; set; }
        /// <summary>True while the trial balance is loading.</summary>
        [ObservableProperty] public partial bool progressTrialBal { get; set; }
    }
}
