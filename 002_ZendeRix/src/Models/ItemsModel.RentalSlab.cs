/*
 * Describes one rental pricing band: a period code, a unit range, a net rate, tax, deposit,
 * minimum charge and overage penalty, with an IsDefault flag that RentalModel watches. Each taxed
 * amount has a gross twin computed through the tax helper, and string Input twins that an edit box
 * can bind to. An Input getter shows the text last typed, or the formatted number when no text is
 * held; its setter keeps the text and, if the text parses, updates the number. Changing a number
 * clears the cached text on the other side of its net/gross pair, so that box reformats while the
 * one being typed in keeps its raw text.
 */
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        /// <summary>
        /// Single rental pricing slab. Period is D/M/Y.
        /// </summary>
        public class RentalSlab : INotifyPropertyChanged
        {
            /// <summary>
            /// Typed-text caches, null until something is entered; null means the getter shows the
            /// formatted number.
            /// </summary>
            private string _taxPercentInput;
            private string _ratePerUnitInput;
            private string _ratePerUnitWtaxInput;
            private string _minimumAmountInput;
            private string _minimumAmountWtaxInput;
            private string _exceedPenaltyAmountInput;
            private string _exceedPenaltyAmountWtaxInput;
            private bool _isDefault;
            /// <summary>
            /// Period defaults to D and MinUnits to 1, while MaxUnits 0 means an open upper bound
            /// in RentalModel's band match.
            /// </summary>
            private string _period = "D";
            private int _minUnits = 1;
            private int _maxUnits;
            private double _taxPercent;
            private double _ratePerUnit;
            private double _securityDeposit;
            private double _minimumAmount;
            private string _exceedPenaltyMode = "Fixed";
            private double _exceedPenaltyAmount;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue(false)] public bool IsDefault { get => _isDefault; set { if (_isDefault == value) return; _isDefault = value; OnPropertyChanged(); } }

            [DefaultValue("D")]  public string Period       { get => _period;       set { if (_period == value) return; _period = value; OnPropertyChanged(); } }
            [DefaultValue(1)]    public int    MinUnits      { get => _minUnits;      set { if (_minUnits == value) return; _minUnits = value; OnPropertyChanged(); } }
            [DefaultValue(0)]    public int    MaxUnits      { get => _maxUnits;      set { if (_maxUnits == value) return; _maxUnits = value; OnPropertyChanged(); } }
            /// <summary>
            /// Every gross figure depends on the tax rate, so all three gross values and their
            /// cached gross texts are reset and announced.
            /// </summary>
            [DefaultValue(0.0)]  public double TaxPercent        { get => _taxPercent;        set { if (_taxPercent == value) return; _taxPercent = value; OnPropertyChanged(); OnPropertyChanged(nameof(RatePerUnitWtax)); OnPropertyChanged(nameof(MinimumAmountWtax)); OnPropertyChanged(nameof(ExceedPenaltyAmountWtax)); _ratePerUnitWtaxInput = null; OnPropertyChanged(nameof(RatePerUnitWtaxInput)); _minimumAmountWtaxInput = null; OnPropertyChanged(nameof(MinimumAmountWtaxInput)); _exceedPenaltyAmountWtaxInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountWtaxInput)); } }
            /// <summary>
            /// double.TryParse uses the current culture. Text that fails to parse, such as a
            /// half-typed value, is kept for display but leaves TaxPercent unchanged.
            /// </summary>
            [JsonIgnore] public string TaxPercentInput { get => _taxPercentInput ?? Fmt(_taxPercent); set { if (_taxPercentInput == value) return; _taxPercentInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _tp)) TaxPercent = _tp; } }
            /// <summary>
            /// Clears only the gross text cache and leaves the net text as typed, so a number being
            /// entered in RatePerUnitInput is not reformatted under the cursor while the gross box
            /// refreshes.
            /// </summary>
            [DefaultValue(0.0)]  public double RatePerUnit { get => _ratePerUnit; set { if (_ratePerUnit == value) return; _ratePerUnit = value; OnPropertyChanged(); OnPropertyChanged(nameof(RatePerUnitWtax)); _ratePerUnitWtaxInput = null; OnPropertyChanged(nameof(RatePerUnitWtaxInput)); } }
            [JsonIgnore] public string RatePerUnitInput { get => _ratePerUnitInput ?? Fmt(_ratePerUnit); set { if (_ratePerUnitInput == value) return; _ratePerUnitInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _tmp)) RatePerUnit = _tmp; } }
            /// <summary>
            /// Setting the gross value stores the net figure the helper reverses from it and clears
            /// the net text cache, mirroring RatePerUnit's setter. The comparison is on the
            /// reversed net value, so a gross entry that reverses to the current rate changes
            /// nothing.
            /// </summary>
            [JsonIgnore] public double RatePerUnitWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_ratePerUnit, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_ratePerUnit == net) return; _ratePerUnit = net; OnPropertyChanged(nameof(RatePerUnit)); OnPropertyChanged(); _ratePerUnitInput = null; OnPropertyChanged(nameof(RatePerUnitInput)); } }
            [JsonIgnore] public string RatePerUnitWtaxInput { get => _ratePerUnitWtaxInput ?? Fmt(RatePerUnitWtax); set { if (_ratePerUnitWtaxInput == value) return; _ratePerUnitWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _rwt)) RatePerUnitWtax = _rwt; } }
            /// <summary>
            /// The deposit has no gross or text twins and is not affected by TaxPercent.
            /// </summary>
            [DefaultValue(0.0)]  public double SecurityDeposit {get => _securityDeposit; set { if (_securityDeposit == value) return; _securityDeposit = value; OnPropertyChanged(); } }
            [DefaultValue(0.0)]  public double MinimumAmount { get => _minimumAmount; set { if (_minimumAmount == value) return; _minimumAmount = value; OnPropertyChanged(); OnPropertyChanged(nameof(MinimumAmountWtax)); _minimumAmountWtaxInput = null; OnPropertyChanged(nameof(MinimumAmountWtaxInput)); } }
            [JsonIgnore] public string MinimumAmountInput { get => _minimumAmountInput ?? Fmt(_minimumAmount); set { if (_minimumAmountInput == value) return; _minimumAmountInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _tmp)) MinimumAmount = _tmp; } }
            [JsonIgnore] public double MinimumAmountWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_minimumAmount, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_minimumAmount == net) return; _minimumAmount = net; OnPropertyChanged(nameof(MinimumAmount)); OnPropertyChanged(); _minimumAmountInput = null; OnPropertyChanged(nameof(MinimumAmountInput)); } }
            [JsonIgnore] public string MinimumAmountWtaxInput { get => _minimumAmountWtaxInput ?? Fmt(MinimumAmountWtax); set { if (_minimumAmountWtaxInput == value) return; _minimumAmountWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _mwt)) MinimumAmountWtax = _mwt; } }
            [DefaultValue("Fixed")] public string ExceedPenaltyMode { get => _exceedPenaltyMode; set { if (_exceedPenaltyMode == value) return; _exceedPenaltyMode = value; OnPropertyChanged(); } }
            [DefaultValue(0.0)]  public double ExceedPenaltyAmount { get => _exceedPenaltyAmount; set { if (_exceedPenaltyAmount == value) return; _exceedPenaltyAmount = value; OnPropertyChanged(); OnPropertyChanged(nameof(ExceedPenaltyAmountWtax)); _exceedPenaltyAmountWtaxInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountWtaxInput)); } }
            [JsonIgnore] public string ExceedPenaltyAmountInput { get => _exceedPenaltyAmountInput ?? Fmt(_exceedPenaltyAmount); set { if (_exceedPenaltyAmountInput == value) return; _exceedPenaltyAmountInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _tmp)) ExceedPenaltyAmount = _tmp; } }
            [JsonIgnore] public double ExceedPenaltyAmountWtax { get => ZendeRix.cs.ZendeRixHelper.TaxCalc(_exceedPenaltyAmount, _taxPercent); set { var net = ZendeRix.cs.ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_exceedPenaltyAmount == net) return; _exceedPenaltyAmount = net; OnPropertyChanged(nameof(ExceedPenaltyAmount)); OnPropertyChanged(); _exceedPenaltyAmountInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountInput)); } }
            [JsonIgnore] public string ExceedPenaltyAmountWtaxInput { get => _exceedPenaltyAmountWtaxInput ?? Fmt(ExceedPenaltyAmountWtax); set { if (_exceedPenaltyAmountWtaxInput == value) return; _exceedPenaltyAmountWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double _wt)) ExceedPenaltyAmountWtax = _wt; } }
            /// <summary>
            /// Json.NET writes a property only when its ShouldSerialize method returns true, so
            /// default values (false, zero, and an empty or Fixed mode) are left out. Period,
            /// MinUnits, MaxUnits and RatePerUnit have no such method.
            /// </summary>
            public bool ShouldSerializeIsDefault() => _isDefault;
            public bool ShouldSerializeTaxPercent() => _taxPercent != 0.0;
            public bool ShouldSerializeSecurityDeposit() => _securityDeposit != 0.0;
            public bool ShouldSerializeMinimumAmount() => _minimumAmount != 0.0;
            public bool ShouldSerializeExceedPenaltyMode() => !string.IsNullOrEmpty(_exceedPenaltyMode) && _exceedPenaltyMode != "Fixed";
            public bool ShouldSerializeExceedPenaltyAmount() => _exceedPenaltyAmount != 0.0;
            /// <summary>
            /// MemberwiseClone copies every field, including the text caches and the
            /// PropertyChanged delegate, so the copy starts with the original's subscribers.
            /// </summary>
            public ItemsModel.RentalSlab ShallowCopy() => (ItemsModel.RentalSlab)this.MemberwiseClone();

            /// <summary>
            /// Formats a value with the current decimal setting for display in editable fields.
            /// </summary>
            private static string Fmt(double v) => v.ToString("N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        }
    }
}
