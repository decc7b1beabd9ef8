namespace ZendeRix.Models
{
    /// <summary>Online payment settings of the organisation (OrgRules.onlinePay).</summary>
    public class PaymentMethods : IDisposable
    {
        public PaymentMethods ShallowCopy() => (PaymentMethods)MemberwiseClone();

        public void Dispose() { }
    }
}
