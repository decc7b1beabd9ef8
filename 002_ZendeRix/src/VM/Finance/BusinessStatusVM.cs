using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>The business status (MIS) screen over one period's MainBussinessModel (main).</summary>
    public partial class BusinessStatusVM : ObservableObject
    {
        public MainBussinessModel main { get; set; } = new MainBussinessModel();

        /// <summary>Loads the module named by the parameter (Sales, Purchases, Receipts, Payments, Expenses) into main, as the MIS screen does.</summary>
        public ZendeRix.Models.IAsyncCommand SelectStatusCommand => new ZendeRix.Models.RelayCommandAsync(tag => PelbeVanFinanceHelper2.SelectedStatusAsync(tag as string ?? "Sales", main));
    }
}
