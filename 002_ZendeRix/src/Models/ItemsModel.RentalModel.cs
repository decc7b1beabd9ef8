using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        /// <summary>
        /// Holds rental pricing configuration for a single item.
        /// Contains a default rate plus additional slabs.
        /// </summary>
        public partial class RentalModel : INotifyPropertyChanged, IDisposable
        {
            private double _defaultRate;
            private double _taxPercent;
            private double _minimumAmount;
            private double _securityDeposit;
            private double _exceedPenaltyAmount;
            private ObservableCollection<ItemsModel.RentalSlab> _slabs;
            private bool _syncingDefault;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Period for the default rate. D/M/Y.
            /// </summary>
            [DefaultValue("D")] public string DefaultPeriod { get => _defaultPeriod; set { if (_defaultPeriod == value) return; _defaultPeriod = value; OnPropertyChanged(); } }

            /// <summary>Default (base) rate.</summary>
            [DefaultValue(0.0)] public double DefaultRate { get => _defaultRate; set { if (_defaultRate == value) return; _defaultRate = value; OnPropertyChanged(); OnPropertyChanged(nameof(DefaultRateWtax)); } }
            /// <summary>
            /// Writes the net rate derived by ReverseCalc directly to the field, then notifies both
            /// the net and gross properties. Unlike RentalSlab, there is no cached text to reset
            /// here.
            /// </summary>
            [JsonIgnore] public double DefaultRateWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_defaultRate, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_defaultRate == net) return; _defaultRate = net; OnPropertyChanged(nameof(DefaultRate)); OnPropertyChanged(); } }
            /// <summary>
            /// Refreshes the gross views of the rate and the minimum amount. ExceedPenaltyAmount
            /// has no tax-inclusive counterpart in this class.
            /// </summary>
            [DefaultValue(0.0)] public double TaxPercent { get => _taxPercent; set { if (_taxPercent == value) return; _taxPercent = value; OnPropertyChanged(); OnPropertyChanged(nameof(DefaultRateWtax)); OnPropertyChanged(nameof(MinimumAmountWtax)); } }
            [DefaultValue(0.0)] public double MinimumAmount { get => _minimumAmount; set { if (_minimumAmount == value) return; _minimumAmount = value; OnPropertyChanged(); OnPropertyChanged(nameof(MinimumAmountWtax)); } }
            [JsonIgnore] public double MinimumAmountWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_minimumAmount, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_minimumAmount == net) return; _minimumAmount = net; OnPropertyChanged(nameof(MinimumAmount)); OnPropertyChanged(); } }
            [DefaultValue(0.0)] public double SecurityDeposit { get => _securityDeposit; set { if (_securityDeposit == value) return; _securityDeposit = value; OnPropertyChanged(); } }
            [DefaultValue("Fixed")] public string ExceedPenaltyMode { get => _exceedPenaltyMode; set { if (_exceedPenaltyMode == value) return; _exceedPenaltyMode = value; OnPropertyChanged(); } }
            [DefaultValue(0.0)] public double ExceedPenaltyAmount { get => _exceedPenaltyAmount; set { if (_exceedPenaltyAmount == value) return; _exceedPenaltyAmount = value; OnPropertyChanged(); } }
            /// <summary>
            /// True when any slab is marked IsDefault. A null or empty slab list counts as having
            /// no default slab.
            /// </summary>
            private bool HasDefaultSlab() => _slabs != null && _slabs.Any(s => s.IsDefault);
            /// <summary>
            /// When a slab is marked default, none of these model-level pricing fields are written.
            /// Otherwise DefaultRate is written even when it is zero.
            /// </summary>
            public bool ShouldSerializeDefaultRate() => !HasDefaultSlab();
            public bool ShouldSerializeTaxPercent() => !HasDefaultSlab() && _taxPercent != 0.0;
            public bool ShouldSerializeMinimumAmount() => !HasDefaultSlab() && _minimumAmount != 0.0;
            public bool ShouldSerializeSecurityDeposit() => !HasDefaultSlab() && _securityDeposit != 0.0;
            /// <summary>
            /// Unlike RentalSlab, the mode is written whenever there is no default slab, even when
            /// it is "Fixed".
            /// </summary>
            public bool ShouldSerializeExceedPenaltyMode() => !HasDefaultSlab();
            public bool ShouldSerializeExceedPenaltyAmount() => !HasDefaultSlab() && _exceedPenaltyAmount != 0.0;
        }

    }

}
