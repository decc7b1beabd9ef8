using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport
{
    // One editable charge row (fare or extra). "Own" turns this customer's
    // rate/free-hours/owner% override on; off = the global setting.
    public partial class RcChargeRow : ObservableObject
    {
        private readonly TransportChargeTypeDef _def;

        /// <summary>
        /// RateEnabled is derived from Own, so the UI has to be told to re-read it whenever Own
        /// flips.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(RateEnabled))]
        private bool _own;

        [ObservableProperty] private double _rate;
        [ObservableProperty] private double _freeHours;
        [ObservableProperty] private double _ownerSharePct;

        public RcChargeRow(TransportChargeTypeDef def, TransportChargeOverride own)
        {
            // The fields are set directly, so no change notifications or OnOwnChanged run during
            // construction.
            _def        = def;
            _own        = own != null;
            // Editor starts on the effective value — global when the
            // customer has no override of its own.
            _rate       = own?.Rate ?? def.Rate;
            _freeHours  = own?.FreeHours ?? def.FreeHours;
            _ownerSharePct = own?.OwnerSharePct ?? def.OwnerSharePct;
        }

        public string Key   => _def.Key;
        public string Name  => _def.Name;

        public string SettingsText
        {
            get
            {
                // Free hours are shown only for PerHour charges, and the owner share only when it
                // is above zero. For example, PercentOfFreight with rate 2.5 and owner 10 gives
                // "Settings: 2.5% of freight · owner 10%".
                var rate = _def.Kind == "Actual" ? "at actuals"
                         : _def.Kind == "PercentOfFreight"
                           ? $"{_def.Rate:0.##}% of freight"
                           : $"{_def.Rate:#,0.##} {ChargeKind.Label(_def.Kind).ToLowerInvariant()}";
                return "Settings: " + rate
                     + (_def.Kind == "PerHour" && _def.FreeHours > 0
                            ? $" after {_def.FreeHours:0.##} h" : "")
                     + (_def.OwnerSharePct > 0 ? $" · owner {_def.OwnerSharePct:0.##}%" : "");
            }
        }

        public bool   IsPerHour => _def.Kind == "PerHour";
        public string RateLabel => _def.Kind == "PercentOfFreight" ? "% of freight" : "Rate";
        /// <summary>
        /// An Actual charge has no rate to edit, so the rate stays locked even when Own is on.
        /// </summary>
        public bool   RateEnabled => Own && _def.Kind != "Actual";

        partial void OnOwnChanged(bool value)
        {
            // Turning off resets to the global value so toggling back on
            // starts from it instead of a stale number.
            if (!value) { Rate = _def.Rate; FreeHours = _def.FreeHours; OwnerSharePct = _def.OwnerSharePct; }
        }

        /// <summary>
        /// This copies the current editor values whether or not Own is set.
        /// </summary>
        public TransportChargeOverride ToOverride() => new()
        {
            Key = _def.Key, Rate = Rate, FreeHours = FreeHours, OwnerSharePct = OwnerSharePct,
        };
    }
}
