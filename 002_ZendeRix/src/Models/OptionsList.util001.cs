using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ZendeRix.Models;

public partial class OptionsList
{
    /// <summary>The items this job-card option puts on the bill when it is chosen (001 CRM/JobCard/JobCardOptions edits them).</summary>
    public ObservableCollection<jobcardtyp.JobCardItem> Items { get; set; } = new();

    /// <summary>The item line being entered in the options window (not stored).</summary>
    [JsonIgnore] public jobcardtyp.JobCardItem JCItemOption { get; set; } = new() { Qty = 1 };
}
