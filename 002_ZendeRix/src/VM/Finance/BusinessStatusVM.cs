using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>The business status (MIS) screen over one period's MainBussinessModel (main).</summary>
    public partial class BusinessStatusVM : ObservableObject
    {
        public MainBussinessModel main { get; set; } = new MainBussinessModel();
    }
}
