/*
 * Turns one payment method code from a bill request into a button. The constructor maps the known
 * codes to display labels. Pick passes the raw code back to the owning toast's SettleWith, which
 * forwards it to that toast's SettleBill hook and does nothing while the hook is unset.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Models;

namespace ZendeRix.VM.Restaurant
{
    /// <summary>A payment button under a pending bill request.</summary>
    public partial class PwaBillMethodVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private readonly PwaEventToastVM _toast;

        /// <summary>"cash" | "card" | "upi" | "wallet" | "due"</summary>
        public string Method { get; }

        public string Label { get; }

        /// <summary>Cash is the primary choice.</summary>
        public bool IsPrimary => Method == "cash";

        public PwaBillMethodVM(string method, PwaEventToastVM toast)
        {
            Method = method;
            _toast = toast;
            // Unknown codes keep the raw code as their label, so "voucher" would show as
            // "voucher".
            Label = method switch
            {
                "cash" => "Cash",
                "card" => "Card",
                "upi" => "UPI",
                "wallet" => "Wallet",
                "due" => "Due",
                _ => method,
            };
        }

        [RelayCommand]
        private Task Pick() => _toast.SettleWith(Method);
    }
}
