using System.Globalization;

namespace ZendeRix.cs;

/// <summary>
/// Finds leads that share a mobile number and merges them into one: the kept lead takes over
/// the others' activities and deals, and the others are deleted.
/// </summary>
public static class LeadDedupHelper
{
    /// <summary>One lead of a duplicate group.</summary>
    public class DupRow
    {
        /// <summary>The `leads` row id.</summary>
        public int Id { get; set; }
        /// <summary>The lead's number (idx in its JSON; activities and deals point at it).</summary>
        public string Idx { get; set; } = "";
        public string FullName { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Email { get; set; } = "";
        public string Source { get; set; } = "";
        public DateTime? InsDate { get; set; }
    }

    /// <summary>Leads whose mobile numbers are the same digits.</summary>
    public class DupGroup
    {
        /// <summary>The shared number (digits only).</summary>
        public string Mobile { get; set; } = "";
        /// <summary>The leads, oldest row first.</summary>
        public List<DupRow> Rows { get; set; } = new();
    }

    /// <summary>The mobile as digits only, so "+91 98765-43210" and "919876543210" match.</summary>
    public static string MobileKey(string? mobile)
        => new string((mobile ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// The groups of two or more leads with the same mobile digits (blank numbers are skipped),
    /// the largest groups first, at most <paramref name="maxGroups"/>.
    /// </summary>
    public static async Task<List<DupGroup>> FindDuplicatesAsync(int maxGroups)
    {
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `id`, COALESCE(`moredetails`->>'$.idx','') AS idx, COALESCE(`moredetails`->>'$.FullName','') AS name, " +
            "COALESCE(`moredetails`->>'$.Mobile','') AS mob, COALESCE(`moredetails`->>'$.Email','') AS email, " +
            "COALESCE(`moredetails`->>'$.Source','') AS src, COALESCE(`moredetails`->>'$.InsDate','') AS ins " +
            "FROM `leads` WHERE JSON_VALID(`moredetails`) ORDER BY `id`;",
            r => new DupRow
            {
                Id = Convert.ToInt32(r["id"], CultureInfo.InvariantCulture),
                Idx = r["idx"]?.ToString() ?? "",
                FullName = r["name"]?.ToString() ?? "",
                Mobile = r["mob"]?.ToString() ?? "",
                Email = r["email"]?.ToString() ?? "",
                Source = r["src"]?.ToString() ?? "",
                InsDate = DateTime.TryParse(r["ins"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
            });

        var groups = rows
            .Select(r => (Key: MobileKey(r.Mobile), Row: r))
            .Where(x => x.Key.Length > 0)
            .GroupBy(x => x.Key)
            .Where(g => g.Count() > 1)
            .Select(g => new DupGroup { Mobile = g.Key, Rows = g.Select(x => x.Row).OrderBy(r => r.Id).ToList() })
            .OrderByDescending(g => g.Rows.Count).ThenBy(g => g.Mobile)
            .ToList();
        return maxGroups > 0 ? groups.Take(maxGroups).ToList() : groups;
    }

    /// <summary>
    /// Merges the leads <paramref name="loserIds"/> into <paramref name="survivorId"/> (row ids):
    /// their activities and deals move to the kept lead and their rows are deleted, in one
    /// transaction. Returns how many leads were merged away.
    /// </summary>
    public static async Task<int> MergeAsync(int survivorId, IEnumerable<int> loserIds)
    {
        var losers = (loserIds ?? Enumerable.Empty<int>()).Where(id => id != survivorId).Distinct().ToList();
        if (losers.Count == 0) return 0;

        var p = new Dictionary<string, object?> { ["@keep"] = survivorId };
        var names = new List<string>();
        for (int i = 0; i < losers.Count; i++)
        {
            p["@l" + i] = losers[i];
            names.Add("@l" + i);
        }
        string inList = string.Join(",", names);

        string survivorIdx = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(`moredetails`->>'$.idx','') FROM `leads` WHERE `id` = @keep;", p);
        if (string.IsNullOrWhiteSpace(survivorIdx))
            survivorIdx = survivorId.ToString(CultureInfo.InvariantCulture);

        // The losers' lead numbers, as activities and deals name them.
        string loserIdxSql = "SELECT COALESCE(`moredetails`->>'$.idx','') FROM `leads` WHERE `id` IN (" + inList + ")";
        p["@keepIdx"] = survivorIdx;
        string sql =
            "UPDATE `activities` SET `moredetails` = JSON_SET(`moredetails`, '$.LeadId', @keepIdx) " +
            "WHERE JSON_VALID(`moredetails`) AND `moredetails`->>'$.LeadId' <> '' AND `moredetails`->>'$.LeadId' IN (" + loserIdxSql + "); " +
            "UPDATE `deals` SET `moredetails` = JSON_SET(`moredetails`, '$.LeadId', @keepIdx) " +
            "WHERE JSON_VALID(`moredetails`) AND `moredetails`->>'$.LeadId' <> '' AND `moredetails`->>'$.LeadId' IN (" + loserIdxSql + "); " +
            "DELETE FROM `leads` WHERE `id` IN (" + inList + ");";
        int affected = await PelbeVanDb.MySQLWorkAffectedRowsAsync(sql, p);
        if (affected < 0)
            throw new InvalidOperationException("The leads could not be merged. " + PelbeVanDb.LastError);
        return losers.Count;
    }
}
