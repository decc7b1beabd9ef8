using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// The figures of the CRM dashboard widgets: lead counts and the newest leads (`leads`), and
    /// the ticket desk counts and the newest open tickets (SupportTicketHelper).
    /// </summary>
    public static class CrmOverviewHelper
    {
        /// <summary>Leads: open (not won or lost), hot (status named "hot"), follow-ups due by today among the open ones, won (made a customer or status "won").</summary>
        public sealed record LeadCounts(int Open, int Hot, int FollowupsDue, int Won);

        /// <summary>Tickets not resolved or closed: by status, urgent ones and those assigned to nobody.</summary>
        public sealed record TicketCounts(int Open, int Pending, int InProgress, int Urgent, int Unassigned);

        public sealed record LeadRow(string Id, string Name);

        public sealed record TicketRow(string Id, string Subject, string Status, string Priority);

        static bool Has(string? text, string word) => (text ?? "").Contains(word, StringComparison.OrdinalIgnoreCase);

        public static bool IsWon(LeadsModel l) => l.Cust || Has(l.StatusName, "won") || Has(l.Status, "won");
        public static bool IsLost(LeadsModel l) => Has(l.StatusName, "lost") || Has(l.Status, "lost");

        public static async Task<LeadCounts> GetCountsAsync()
        {
            int open = 0, hot = 0, due = 0, won = 0;
            var today = DateTime.Today;
            await foreach (var json in PelbeVanDb.MySQLStreamAsync(
                               "SELECT `moredetails` FROM `leads` WHERE JSON_VALID(`moredetails`);",
                               r => r["moredetails"] is DBNull ? "" : r["moredetails"].ToString() ?? ""))
            {
                LeadsModel? l;
                try { l = JsonConvert.DeserializeObject<LeadsModel>(json); } catch (JsonException) { continue; }
                if (l == null) continue;
                if (IsWon(l)) { won++; continue; }
                if (IsLost(l)) continue;
                open++;
                if (Has(l.StatusName, "hot") || Has(l.Status, "hot")) hot++;
                if (l.RemDate.HasValue && l.RemDate.Value.Date <= today) due++;
            }
            return new LeadCounts(open, hot, due, won);
        }

        /// <summary>The newest <paramref name="count"/> leads (id and the name shown: person, else company, else mobile).</summary>
        public static async Task<List<LeadRow>> GetRecentLeadsAsync(int count)
        {
            var list = new List<LeadRow>();
            const string sql = "SELECT `id`, COALESCE(NULLIF(`moredetails`->>'$.FullName',''), NULLIF(`moredetails`->>'$.CompanyName',''), `moredetails`->>'$.Mobile', '') AS `Name` " +
                               "FROM `leads` WHERE JSON_VALID(`moredetails`) ORDER BY `id` DESC LIMIT @n;";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql,
                               r => new LeadRow(r["id"].ToString() ?? "", r["Name"] is DBNull ? "" : r["Name"].ToString() ?? ""),
                               "", new Dictionary<string, object?> { ["@n"] = Math.Max(1, count) }))
                list.Add(row);
            return list;
        }

        static async Task<List<SupportTicketModel>> OpenTicketsAsync()
        {
            var all = await SupportTicketHelper.LoadTicketsAsync(DateTime.Today.AddYears(-50), DateTime.Today.AddYears(1));
            return all.Where(t => !string.Equals(t.Status, "Resolved", StringComparison.OrdinalIgnoreCase)
                               && !string.Equals(t.Status, "Closed", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public static async Task<TicketCounts> GetTicketCountsAsync()
        {
            var open = await OpenTicketsAsync();
            int Count(string status) => open.Count(t => string.Equals(t.Status, status, StringComparison.OrdinalIgnoreCase));
            return new TicketCounts(
                Count("Open"),
                Count("Pending"),
                Count("InProgress"),
                open.Count(t => string.Equals(t.Priority, "Urgent", StringComparison.OrdinalIgnoreCase)),
                open.Count(t => string.IsNullOrWhiteSpace((t.AssignedStaffId ?? "").Replace(",", ""))));
        }

        /// <summary>The newest <paramref name="count"/> tickets not resolved or closed.</summary>
        public static async Task<List<TicketRow>> GetRecentTicketsAsync(int count)
        {
            var open = await OpenTicketsAsync();
            return open.OrderByDescending(t => t.TicketDate).ThenByDescending(t => int.TryParse(t.Idx, out var i) ? i : 0)
                       .Take(Math.Max(1, count))
                       .Select(t => new TicketRow(t.Idx, string.IsNullOrEmpty(t.Subject) ? t.CustName : t.Subject, t.Status, t.Priority))
                       .ToList();
        }
    }
}
