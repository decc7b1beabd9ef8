using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// How the business closes (OrgRules.OrgClosing): by day, by shift and/or by counter, and the
    /// billing counters it has; counterTemp is the counter being entered on the rules screen.
    /// </summary>
    public partial class EndOfDayClosing : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial bool dayClosing { get; set; }
        [ObservableProperty] public partial bool shiftClosing { get; set; }
        [ObservableProperty] public partial bool counterClosing { get; set; }
        [ObservableProperty] public partial ObservableCollection<BillingCounter> counterList { get; set; } = new();
        [ObservableProperty] [property: Newtonsoft.Json.JsonIgnore] public partial BillingCounter counterTemp { get; set; } = new();

        /// <summary>The counters that are switched on.</summary>
        public List<BillingCounter> ActiveCountersForBranch() => (counterList ?? new()).Where(x => x.active).ToList();

        /// <summary>A copy whose counter list holds copies of the counters.</summary>
        public EndOfDayClosing DeepCopy()
        {
            var copy = (EndOfDayClosing)MemberwiseClone();
            copy.counterList = new ObservableCollection<BillingCounter>((counterList ?? new()).Select(x => x.ShallowCopy()));
            copy.counterTemp = (counterTemp ?? new()).ShallowCopy();
            return copy;
        }

        public void Dispose()
        {
            dayClosing = false;
            shiftClosing = false;
            counterClosing = false;
            counterList.Clear();
            counterTemp.Dispose();
        }
    }
}
