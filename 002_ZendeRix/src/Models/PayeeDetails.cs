using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>The party a voucher is paid to or received from, as shown on the voucher: name, mobile, address, tax number and balance.</summary>
    public partial class PayeeDetails : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string PayeeName { get; set; } = "";
        [ObservableProperty] public partial string mobile { get; set; } = "";
        [ObservableProperty] public partial string Description { get; set; } = "";
        [ObservableProperty] public partial string tax { get; set; } = "";
        /// <summary>The party's account balance; IsBalLoading is true while it is being read.</summary>
        [ObservableProperty] public partial double accbalance { get; set; }
        [ObservableProperty] public partial bool IsBalLoading { get; set; }

        public void Dispose()
        {
            PayeeName = ""; mobile = ""; Description = ""; tax = ""; accbalance = 0; IsBalLoading = false;
        }
    }
}
