using System.Threading.Tasks;
using ZendeRix.Models;
using Newtonsoft.Json;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// The leads report page and the lead profile page. The search, the filters and the rows are
    /// those of <see cref="LeadsReportModel"/>; this adds how the page starts.
    /// </summary>
    public partial class LeadsReportVM : LeadsReportModel
    {
        /// <summary>True when the view model drives the single-lead profile page.</summary>
        public bool IsProfileMode { get; set; }

        /// <summary>Search as soon as the page starts (set when opened from a reminder).</summary>
        public bool AutoLoadOnInit { get; set; }

        /// <summary>Runs once the page is shown: searches right away when asked to.</summary>
        public async Task Initialize()
        {
            if (AutoLoadOnInit)
                await LeadingSearch();
        }

        private LeadsSearchModel? _leadSearchselected;

        /// <summary>
        /// The lead picked in the search suggestions (leadsList) of the lead profile page; the page
        /// then loads that lead's history (001 Pages/Crm/vmLeadsProfile2).
        /// </summary>
        [JsonIgnore]
        public LeadsSearchModel? LeadSearchselected
        {
            get => _leadSearchselected;
            set
            {
                if (ReferenceEquals(_leadSearchselected, value)) return;
                _leadSearchselected = value;
                OnPropertyChanged();
            }
        }
    }
}
