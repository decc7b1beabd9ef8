using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    public partial class LeadsReportVM
    {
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
