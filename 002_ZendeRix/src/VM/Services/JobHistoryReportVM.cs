using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Services
{
    /// <summary>
    /// The service history report (Services → Service history): the job cards of the search, read
    /// from the working database and from every archived database ticked in ArchivedDatabaseOptions
    /// (SettingsModel._mySql.prevDB entries flagged ArchieveDb), read-only.
    /// </summary>
    public partial class JobHistoryReportVM : JobCardMainReportModel
    {
        public ObservableCollection<JobHistoryArchiveOption> ArchivedDatabaseOptions { get; } = new();

        public bool ShowArchivedDatabaseSection => ArchivedDatabaseOptions.Count > 0;

        public JobHistoryReportVM()
        {
            JobCardSearch.DateMethod = "Date";
            _ = LoadAsync();
        }

        async Task LoadAsync()
        {
            try
            {
                await JobCardSearch.LoadJobTitles();
                await JobCardSearch.LoadJobStatus();
                await PelbeVanInvoiceHelper.LoadAllCustomer();
                await JobCardSearch.JobStaffLoad();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("JobHistoryReportVM.Load: " + ex.Message); }
        }

        /// <summary>Rebuilds the archive choices from the database settings, each ticked.</summary>
        public void RefreshArchivedDatabaseOptions()
        {
            ArchivedDatabaseOptions.Clear();
            foreach (var db in SettingsModel._mySql?.prevDB?.Where(x => x.ArchieveDb) ?? Enumerable.Empty<MySqlSettings>())
                ArchivedDatabaseOptions.Add(new JobHistoryArchiveOption(db) { IsSelected = true });
            OnPropertyChanged(nameof(ShowArchivedDatabaseSection));
        }

        [JsonIgnore] public IAsyncCommand SearchBtn => new RelayCommandAsync(async _ => await SearchHistoryAsync());
        [JsonIgnore] public IAsyncCommand ReloadBtn => new RelayCommandAsync(async _ => await SearchHistoryAsync());

        /// <summary>Searches the working database, then each ticked archive, and shows all the cards found.</summary>
        public async Task SearchHistoryAsync()
        {
            if (IsLoading) return;
            await SearchJobCard();
            var found = JobCardMainList.ToList();
            foreach (var opt in ArchivedDatabaseOptions.Where(o => o.IsSelected && o.Settings != null).ToList())
            {
                try
                {
                    using (PelbeVanDb.PushArchiveOverride(PelbeVanSettingsHelper.makeConnectionString(opt.Settings)))
                        await SearchJobCard();
                    found.AddRange(JobCardMainList);
                }
                catch (Exception ex) { MessageBox2.GetService().Debug($"JobHistoryReportVM ({opt.DataBase}): {ex.Message}"); }
            }
            JobCardMainList.Clear();
            int sl = 0;
            foreach (var job in found)
            {
                job.slno = (++sl).ToString();
                AddJobCardList(job);
            }
            loadjobCard();
        }
    }
}
