using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// Which payment methods a bill offers (OrgRules.Pay for sales, OrgRules.InvPay for purchases)
    /// and the method picked first ("cash", "card", "upi", "bank", "wallet", "due" or "part").
    /// </summary>
    public partial class BillPaymentMethods : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial bool Cash { get; set; } = true;
        [ObservableProperty] public partial bool Card { get; set; } = true;
        [ObservableProperty] public partial bool UPI { get; set; } = true;
        [ObservableProperty] public partial bool Bank { get; set; } = true;
        [ObservableProperty] public partial bool Wallet { get; set; } = true;
        [ObservableProperty] public partial bool Due { get; set; } = true;
        [ObservableProperty] public partial bool Part { get; set; } = true;
        [ObservableProperty] public partial string PayDefault { get; set; } = "cash";

        public BillPaymentMethods ShallowCopy() => (BillPaymentMethods)MemberwiseClone();

        /// <summary>Offers every method again and picks cash first.</summary>
        public void Dispose()
        {
            Cash = Card = UPI = Bank = Wallet = Due = Part = true;
            PayDefault = "cash";
        }
    }
}
