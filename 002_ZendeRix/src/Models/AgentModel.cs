using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// Referral agents (referrers): each is one `agent` row whose moredetails JSON is a
    /// ReferenceModel, keyed by its idx (an account number).
    /// </summary>
    public partial class AgentModel
    {
        /// <summary>The referrers loaded for filters and pickers.</summary>
        public static ReferenceListModel _referrerList { get; set; } = new();

        public partial class ReferenceModel : ObservableObject
        {
            /// <summary>The referrer's key (an AccNo number) that rows refer to.</summary>
            [ObservableProperty] public partial string idx { get; set; } = "";
            [ObservableProperty] public partial string Idd { get; set; } = "";
            [ObservableProperty] public partial string Name { get; set; } = "";
            [ObservableProperty] public partial string Mob { get; set; } = "";
            [ObservableProperty] public partial string Status { get; set; } = "";
            [ObservableProperty] public partial double OpBalance { get; set; }
            /// <summary>"cr" when the opening balance is a credit.</summary>
            [ObservableProperty] public partial string Credit { get; set; } = "";
            /// <summary>Where the referrer was added from (e.g. "leads").</summary>
            [ObservableProperty] public partial string Method { get; set; } = "";
            [ObservableProperty] public partial string Country { get; set; } = "";
            [ObservableProperty] public partial bool editing { get; set; }

            [JsonIgnore]
            public IList<CountrySingle> CountryList { get; set; } = new List<CountrySingle>();

            /// <summary>Fills CountryList with a blank entry and the configured countries.</summary>
            public void ListCountry()
            {
                CountryList = new List<CountrySingle> { new CountrySingle { country = "" } }
                    .Concat(PelbevanPref._govRules.countryCode.countryList).ToList();
                OnPropertyChanged(nameof(CountryList));
            }

            public ReferenceModel ShallowCopy() => (ReferenceModel)MemberwiseClone();
        }

        public class ReferenceListModel : IDisposable
        {
            public ObservableCollection<ReferenceModel> ReferenceList { get; set; } = new();

            /// <summary>Reads every referrer that is not disabled.</summary>
            public async Task LoadReferenceList()
            {
                var list = new List<ReferenceModel>();
                const string sql = "SELECT `moredetails` FROM `agent` WHERE COALESCE(`moredetails`->>'$.Status','') <> 'Disable';";
                await foreach (var m in PelbeVanDb.MySQLStreamAsync(sql, r =>
                                   r.IsDBNull(0) ? null : ZendeRixHelper.TryDeserialize<ReferenceModel>(r.GetString(0))))
                    if (m != null) list.Add(m);
                ReferenceList = new ObservableCollection<ReferenceModel>(list);
            }

            public void Dispose() => ReferenceList.Clear();
        }
    }
}
