using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// One complaint status (pelbevan_pref mode 'ComplaintStatus', this object as JSON in
    /// moredetails; Idx is the row's id). Also the model of the complaint-status entry window:
    /// SaveBtn stores the status entered, reloads the list and closes the window.
    /// </summary>
    public partial class ComplaintStatusM : ObservableObject
    {
        [ObservableProperty] public partial string Idx { get; set; } = "";
        [ObservableProperty] public partial string status { get; set; } = "";

        /// <summary>Closes the entry window.</summary>
        [JsonIgnore] public Action? CloseFn { get; set; }

        [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await Save());

        /// <summary>Inserts the status (or updates the row Idx names); an empty status is refused.</summary>
        public async Task Save()
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                MessageBox2.GetService().ShowN("Please enter a status");
                return;
            }
            string json = JsonConvert.SerializeObject(new { status = status.Trim() });
            bool ok = string.IsNullOrEmpty(Idx)
                ? await PelbeVanDb.MySQLWorkAsync("INSERT INTO `pelbevan_pref` (`mode`,`moredetails`) VALUES ('ComplaintStatus', @md);",
                    new Dictionary<string, object?> { ["@md"] = json }, "Added")
                : await PelbeVanDb.MySQLWorkAsync("UPDATE `pelbevan_pref` SET `moredetails` = @md WHERE `id` = @id AND `mode` = 'ComplaintStatus';",
                    new Dictionary<string, object?> { ["@md"] = json, ["@id"] = Idx }, "Updated");
            if (!ok) return;
            await PelbevanPref._leadStatusList.LoadComplaintStatus();
            Idx = "";
            status = "";
            CloseFn?.Invoke();
        }

        public ComplaintStatusM ShallowCopy() => (ComplaintStatusM)MemberwiseClone();

        public override string ToString() => status;
    }
}
