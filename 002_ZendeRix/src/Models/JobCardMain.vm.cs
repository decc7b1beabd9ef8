namespace ZendeRix.Models;

public partial class JobCardMain
{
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
