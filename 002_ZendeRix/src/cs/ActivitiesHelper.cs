using Newtonsoft.Json;

namespace ZendeRix.cs;

/// <summary>
/// The CRM activities (`activities`: id, moredetails JSON): calls, meetings, e-mails, tasks and
/// notes logged against a lead, and the contact search the activity and deal dialogs pick from.
/// </summary>
public static class ActivitiesHelper
{
    /// <summary>The kinds of activity that can be logged.</summary>
    public static IReadOnlyList<string> Types { get; } = new List<string> { "Call", "Meeting", "Email", "Task", "Note" };

    /// <summary>One logged activity.</summary>
    public class ActivityModel
    {
        /// <summary>The `activities` row id ("" until saved).</summary>
        [JsonIgnore] public string idx { get; set; } = "";
        /// <summary>The lead (its idx) the activity belongs to.</summary>
        public string LeadId { get; set; } = "";
        public string LeadName { get; set; } = "";
        public string Type { get; set; } = "Call";
        public string Subject { get; set; } = "";
        public string Note { get; set; } = "";
        public DateTime? DueAt { get; set; }
        public bool Done { get; set; }
        public string StaffId { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public override string ToString()
        {
            var when = (DueAt ?? CreatedAt).ToString("dd MMM yyyy HH:mm");
            var text = string.IsNullOrWhiteSpace(Subject) ? Note : Subject;
            return $"{when} · {Type}{(Done ? " ✓" : "")} · {text}";
        }
    }

    /// <summary>A lead or customer found by <see cref="SearchContactsAsync"/>.</summary>
    public class ContactHit
    {
        /// <summary>"Lead" or "Customer".</summary>
        public string Kind { get; set; } = "";
        /// <summary>The lead's idx or the customer's id.</summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Email { get; set; } = "";

        public override string ToString()
            => $"{Name}{(string.IsNullOrEmpty(Mobile) ? "" : "  ·  " + Mobile)}{(string.IsNullOrEmpty(Email) ? "" : "  ·  " + Email)}  ({Kind})";
    }

    private static ActivityModel Read(string id, string json)
    {
        ActivityModel? m = null;
        if (ZendeRixHelper.IsValidJson(json))
        {
            try { m = JsonConvert.DeserializeObject<ActivityModel>(json); } catch (JsonException) { }
        }
        m ??= new ActivityModel();
        m.idx = id;
        return m;
    }

    /// <summary>The activities of a lead, the latest first.</summary>
    public static async Task<List<ActivityModel>> GetForLeadAsync(string leadIdx)
    {
        if (string.IsNullOrWhiteSpace(leadIdx)) return new List<ActivityModel>();
        var list = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT CAST(`id` AS CHAR) AS id, `moredetails` FROM `activities` WHERE JSON_VALID(`moredetails`) AND `moredetails`->>'$.LeadId' = @lead ORDER BY `id` DESC;",
            r => Read(r["id"]?.ToString() ?? "", r["moredetails"]?.ToString() ?? ""), "",
            new Dictionary<string, object?> { ["@lead"] = leadIdx.Trim() });
        return list.OrderByDescending(a => a.DueAt ?? a.CreatedAt).ToList();
    }

    /// <summary>Stores a new activity and sets its idx to the new row id.</summary>
    public static async Task InsertAsync(ActivityModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        model.CreatedAt = DateTime.Now;
        var id = await PelbeVanDb.MySQLStringAsync("INSERT INTO `activities` (`moredetails`) VALUES (@json); SELECT LAST_INSERT_ID();",
            new Dictionary<string, object?> { ["@json"] = JsonConvert.SerializeObject(model) });
        if (string.IsNullOrWhiteSpace(id) || id.Trim() == "0")
            throw new InvalidOperationException("The activity could not be saved. " + PelbeVanDb.LastError);
        model.idx = id.Trim();
    }

    /// <summary>
    /// Leads and customers whose name, mobile or e-mail contains the term (leads first), at most
    /// <paramref name="limit"/> of each.
    /// </summary>
    public static async Task<List<ContactHit>> SearchContactsAsync(string term, int limit)
    {
        var hits = new List<ContactHit>();
        term = (term ?? "").Trim();
        if (term.Length == 0) return hits;
        if (limit <= 0) limit = 30;
        var p = new Dictionary<string, object?> { ["@term"] = "%" + term + "%", ["@limit"] = limit };

        hits.AddRange(await PelbeVanDb.MySQLSelectTAsync(
            "SELECT COALESCE(`moredetails`->>'$.idx', CAST(`id` AS CHAR)) AS idx, COALESCE(`moredetails`->>'$.FullName','') AS name, " +
            "COALESCE(`moredetails`->>'$.Mobile','') AS mob, COALESCE(`moredetails`->>'$.Email','') AS email FROM `leads` " +
            "WHERE JSON_VALID(`moredetails`) AND (`moredetails`->>'$.FullName' LIKE @term OR `moredetails`->>'$.Mobile' LIKE @term " +
            "OR `moredetails`->>'$.Email' LIKE @term OR `moredetails`->>'$.CompanyName' LIKE @term) ORDER BY `id` DESC LIMIT @limit;",
            r => new ContactHit
            {
                Kind = "Lead",
                Id = r["idx"]?.ToString() ?? "",
                Name = r["name"]?.ToString() ?? "",
                Mobile = r["mob"]?.ToString() ?? "",
                Email = r["email"]?.ToString() ?? "",
            }, "", p));

        hits.AddRange(await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `id`, `Name`, `MobNo`, COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.email' END,'') AS email FROM `customer` " +
            "WHERE `Name` LIKE @term OR `MobNo` LIKE @term ORDER BY `Name` LIMIT @limit;",
            r => new ContactHit
            {
                Kind = "Customer",
                Id = r["id"]?.ToString() ?? "",
                Name = r["Name"]?.ToString() ?? "",
                Mobile = r["MobNo"]?.ToString() ?? "",
                Email = r["email"]?.ToString() ?? "",
            }, "", p));
        return hits;
    }
}
