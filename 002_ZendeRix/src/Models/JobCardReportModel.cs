using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The technician report: its search (SearchJobCard), the job cards listed per technician
    /// (TechnisionList), the selected card, the grand total of the listed bills and the agents'
    /// commission on them.
    /// </summary>
    public partial class JobCardReportModel : ObservableObject
    {
        public JobCardSearchModel SearchJobCard { get; set; } = new();
        public ObservableCollection<JobCardMain> TechnisionList { get; set; } = new();
        [ObservableProperty] public partial JobCardMain? SelectedJobCrd { get; set; }
        [ObservableProperty] public partial double GrandTotal { get; set; }
        [ObservableProperty] public partial double TotalCommission { get; set; }

        /// <summary>Adds a card to the list and adds its bill total to the grand total.</summary>
        public void AddTechnisionList(JobCardMain job)
        {
            TechnisionList.Add(job);
            GrandTotal += job.GTotal;
        }

        /// <summary>Empties the list and its totals before a new search.</summary>
        public void ClearTechnisionList()
        {
            TechnisionList.Clear();
            GrandTotal = 0;
            TotalCommission = 0;
        }
    }
}
