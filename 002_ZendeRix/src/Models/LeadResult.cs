using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>One lead result (pelbevan_pref mode 'LeadResult', this object as JSON in moredetails).</summary>
    public partial class LeadResult : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string LResult { get; set; } = "";

        /// <summary>Clears the entry for the next one.</summary>
        public void Dispose() => LResult = "";

        public override string ToString() => LResult;
    }
}
