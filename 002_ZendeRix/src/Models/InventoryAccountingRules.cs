using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The four ledger accounts an inventory write-off posts to (Damage / Shortage /
    /// Excess gain, plus the account for an abnormal loss such as Theft / Fire /
    /// Flood / Accident), stored as account ids.
    /// </summary>
    public partial class InventoryAccountingRules : ObservableObject
    {
        /// <summary>Returns a field-wise copy with its event handlers detached.</summary>
        public InventoryAccountingRules ShallowCopy()
        {
            // MemberwiseClone also copies event handler fields, so without the detach the copy
            // would raise changes to the original's listeners.
            var c = (InventoryAccountingRules)MemberwiseClone();
            ZendeRix.cs.CloneEventHelper.DetachEvents(c);
            return c;
        }

        // Defaults are empty: each install assigns its own ledgers in Settings.
        [ObservableProperty] private string _shortageAcc = "";
        /// <summary>
        /// An empty value means no ledger is assigned yet.
        /// </summary>
        [ObservableProperty] private string _damageAcc = "";
        [ObservableProperty] private string _excessGainAcc = "";
        [ObservableProperty] private string _abnormalLossAcc = "";
    }

    /// <summary>
    /// Reason codes for a physical stock loss. An empty code is a routine loss; the
    /// loss types [Theft], [Fire], [Flood], [Accident] are abnormal losses and post to
    /// [InventoryAccountingRules.AbnormalLossAcc].
    /// </summary>
    public static class StockLossType
    {
        public const string Routine  = "";
        public const string Theft    = "Theft";
        public const string Fire     = "Fire";
        public const string Flood    = "Flood";
        public const string Accident = "Accident";

        /// <summary>True for the loss types that post to [InventoryAccountingRules.AbnormalLossAcc]
        /// instead of the routine shortage/damage ledger.</summary>
        public static bool IsAbnormal(string lossType) =>
            lossType == Theft || lossType == Fire || lossType == Flood || lossType == Accident;

        /// <summary>Ordered (Code, Display) pairs for combo boxes.</summary>
        public static readonly IReadOnlyList<(string Code, string Display)> All =
        [
            (Routine,  "Damage / expiry"),
            (Theft,    "Theft (abnormal loss)"),
            (Fire,     "Fire (abnormal loss)"),
            (Flood,    "Flood (abnormal loss)"),
            (Accident, "Accident (abnormal loss)"),
        ];
    }
}
