using System.ComponentModel;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    /// <summary>
    /// The one shared source of the cost-centre pickers: it loads PelbevanPref._CostCentreList
    /// and tells the pickers when the list was read again (DataChanged) or when the
    /// organisation rules turned cost centres on or off (PropertyChanged of IsCostCenterEnabled).
    /// </summary>
    public sealed class CostCentreComboHelper : INotifyPropertyChanged
    {
        public static CostCentreComboHelper Instance { get; } = new();

        private CostCentreComboHelper() { }

        public event EventHandler? DataChanged;
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>True when the organisation rules have cost centres on.</summary>
        public bool IsCostCenterEnabled => PelbevanPref._orgRules?.costCenter ?? false;

        /// <summary>
        /// Loads the cost centres (skipped by the list itself while nothing changed since the
        /// last read) and raises DataChanged after every call that read or kept them.
        /// </summary>
        public async Task EnsureLoadedAsync()
        {
            await PelbevanPref._CostCentreList.LoadCostCentre(false);
            DataChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Called after the organisation rules were saved.</summary>
        public void OnOrgRulesChanged()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCostCenterEnabled)));
    }
}
