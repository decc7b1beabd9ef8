using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models;

/// <summary>
/// A job card as stored in `jobcard`.`moredetails`: the bill it belongs to (table, invNo), the
/// job number, customer, technician, when it was taken in, and its filled template (JobCardMd).
/// </summary>
public partial class JobCardMain
{
    /// <summary>The `jobcard` row id ("" before the card is stored).</summary>
    public string idx { get; set; } = "";
    public string jobNo { get; set; } = "";
    public string invNo { get; set; } = "";
    /// <summary>The table of the bill: sales_items, estimate or orders.</summary>
    public string table { get; set; } = "";
    /// <summary>The bill mode it was saved under.</summary>
    public string mode { get; set; } = "";
    public string cusid { get; set; } = "";
    public string cusName { get; set; } = "";
    /// <summary>When the job was taken in.</summary>
    public DateTime date { get; set; }
    public string time { get; set; } = "";
    public string TechnisionId { get; set; } = "";
    public string TechnisionName { get; set; } = "";
    /// <summary>The technician's notes on the job, each with when and by whom.</summary>
    public ObservableCollection<JobCardFinding> findings { get; set; } = new();
    public bool isEditting { get; set; }
    public jobcardtyp JobCardMd { get; set; } = new();
    /// <summary>The login ids of the staff who worked on the job's bill.</summary>
    public List<string> UserList { get; set; } = new();

    // What the job-card reports stamp on a card they list (not stored with it).
    [JsonIgnore] public string slno { get; set; } = "";
    [JsonIgnore] public string CusMobile { get; set; } = "";
    [JsonIgnore] public double GTotal { get; set; }
    [JsonIgnore] public double TPaid { get; set; }
    [JsonIgnore] public double TBal { get; set; }
    [JsonIgnore] public DateTime? NextServiceDate { get; set; }
    [JsonIgnore] public string NextServiceType { get; set; } = "";
    [JsonIgnore] public string NextServiceInterval { get; set; } = "";
    [JsonIgnore] public InvMoreDetails invMoreDetails { get; set; } = new();

    /// <summary>The findings as printed.</summary>
    [JsonIgnore] public string findingsText => string.Join(Environment.NewLine, (findings ?? new()).Select(f => f.note));

    public JobCardMain ShallowCopy() => (JobCardMain)MemberwiseClone();

    /// <summary>Clears the card for the next job.</summary>
    public void Dispose()
    {
        idx = ""; jobNo = ""; invNo = ""; table = ""; mode = ""; cusid = ""; cusName = "";
        date = default; time = ""; TechnisionId = ""; TechnisionName = ""; findings = new(); isEditting = false;
        JobCardMd = new();
        UserList.Clear();
    }

    /// <summary>
    /// True when <paramref name="job"/> passes the filter card: every custom field of the filter
    /// with a value must have a field of the same head on the job whose value contains it (any case).
    /// A filter without values keeps every job.
    /// </summary>
    public bool compare(JobCardMain job, JobCardMain filter)
    {
        if (job == null) return false;
        var wanted = filter?.JobCardMd?.Data?.Where(f => !string.IsNullOrWhiteSpace(f.val)).ToList();
        if (wanted == null || wanted.Count == 0) return true;
        foreach (var f in wanted)
        {
            var field = job.JobCardMd?.Data?.FirstOrDefault(x => x.Head == f.Head);
            if (field == null || !(field.val ?? "").Contains(f.val.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }
}

/// <summary>One note in a job card's findings.</summary>
public class JobCardFinding
{
    public string note { get; set; } = "";
    /// <summary>Local time, to the minute ("yyyy-MM-dd HH:mm").</summary>
    public string at { get; set; } = "";
    public string by { get; set; } = "";
}
