using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace ZendeRix.Models;

/// <summary>
/// One choice of a job-card field: a fixed option, a row of a database list (id/name), or a
/// level of a nested combo box (parent/level). <see cref="val"/> is whether it is selected.
/// </summary>
public partial class OptionsList : ObservableObject
{
    private bool _val;

    public string id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The option this one hangs under in a nested combo box ("" at the top).</summary>
    public string parent { get; set; } = "";
    public int level { get; set; }
    public bool val { get => _val; set => SetProperty(ref _val, value); }

    public override string ToString() => Name;

    /// <summary>The items this job-card option puts on the bill when it is chosen (001 CRM/JobCard/JobCardOptions edits them).</summary>
    public ObservableCollection<jobcardtyp.JobCardItem> Items { get; set; } = new();

    /// <summary>The item line being entered in the options window (not stored).</summary>
    [JsonIgnore] public jobcardtyp.JobCardItem JCItemOption { get; set; } = new() { Qty = 1 };

    public OptionsList ShallowCopy() => (OptionsList)MemberwiseClone();

    /// <summary>Clears the option for the next entry.</summary>
    public void Dispose()
    {
        id = "";
        Name = "";
        parent = "";
        level = 0;
        val = false;
    }
}
