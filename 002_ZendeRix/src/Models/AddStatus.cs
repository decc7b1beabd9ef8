using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// One lead status (pelbevan_pref mode 'LeadStatus', this object as JSON in moredetails):
    /// its name and its place in the list. idx is the row's id; editing marks an entry being changed.
    /// </summary>
    public partial class AddStatus : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string idx { get; set; } = "";
        [ObservableProperty] public partial string StatusAdd { get; set; } = "";
        [ObservableProperty] public partial int Order { get; set; }
        [ObservableProperty] public partial bool editing { get; set; }

        public AddStatus ShallowCopy() => (AddStatus)MemberwiseClone();

        /// <summary>Clears the entry for the next one.</summary>
        public void Dispose()
        {
            idx = "";
            StatusAdd = "";
            Order = 0;
            editing = false;
        }

        public override string ToString() => StatusAdd;
    }
}
