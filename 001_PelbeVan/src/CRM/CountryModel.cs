using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeVan.CRM
{
    /// <summary>
    /// A country added to the lead or customer country list (pelbevan_pref mode 'LeadsCountry' /
    /// 'CustomerCountry', this object as JSON in moredetails).
    /// </summary>
    public partial class CountryModel : ObservableObject
    {
        [ObservableProperty] public partial string Country { get; set; } = "";

        /// <summary>Clears the entry for the next one.</summary>
        public void Dispose() => Country = "";

        public override string ToString() => Country;
    }
}
