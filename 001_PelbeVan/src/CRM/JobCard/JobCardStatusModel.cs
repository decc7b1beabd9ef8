using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelbeVan.CRM.JobCard
{
    /// <summary>
    /// The job statuses stored as `moredetails` of the pelbevan_pref row of mode 'jobcardstatus'
    /// ({"Data":[{"Status","Ord","isActive"}]}), as the job card search and the PWA read them.
    /// </summary>
    public class JobCardStatusList
    {
        public ObservableCollection<JobCardStatusModel> Data { get; set; } = new();
    }

    /// <summary>One job status: its name, its place in the order and whether it is in use.</summary>
    public partial class JobCardStatusModel : ObservableObject
    {
        private string _status = "";
        private int _ord;
        private bool _isActive = true;

        public string Status { get => _status; set => SetProperty(ref _status, value ?? ""); }
        public int Ord { get => _ord; set => SetProperty(ref _ord, value); }
        public bool isActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        public JobCardStatusModel ShallowCopy() => new() { Status = Status, Ord = Ord, isActive = isActive };

        /// <summary>Clears the status being entered (the bound text box empties).</summary>
        public void Dispose()
        {
            Status = "";
            Ord = 0;
            isActive = true;
        }
    }
}
