using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One lead source (pelbevan_pref mode 'LeadSource', this object as JSON in moredetails):
    /// its name and its id (idd; the row's id where the JSON has none).
    /// </summary>
    public partial class LeadSource : ObservableObject
    {
        [ObservableProperty] public partial string Source { get; set; } = "";
        [ObservableProperty] public partial string idd { get; set; } = "";

        public LeadSource ShallowCopy() => (LeadSource)MemberwiseClone();

        public override string ToString() => Source;
    }
}
