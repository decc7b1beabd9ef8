using System.Collections.ObjectModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>The leads held in memory for search and the pipeline (CrmStatic._leadList), filled by PelbevanCRMHelper2.LoadLeadList.</summary>
    public class LeadListModel
    {
        public ObservableCollection<LeadsSearchModel> leadList { get; set; } = new();

        public void ListLeadAdd(LeadsSearchModel lead) => leadList.Add(lead);

        /// <summary>Reads the leads again (callers do not wait for it).</summary>
        public Task LoadLead() => PelbevanCRMHelper2.LoadLeadList();
    }
}
