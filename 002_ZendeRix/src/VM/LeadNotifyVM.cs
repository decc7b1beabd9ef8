using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// Lead alert on a pushed "Lead" bus event: when another user saved a lead that this login's
/// staff member brought, leads or is assigned to, a small notification is shown here.
/// </summary>
public static class LeadNotifyVM
{
    /// <summary>Checks the one lead (leads.id = <paramref name="idx"/>) changed by <paramref name="byUserId"/>.</summary>
    public static async Task CheckSingleAsync(string idx, string byUserId)
    {
        if (string.IsNullOrEmpty(idx)) return;
        try
        {
            // Own saves are not announced back to the same login.
            var meId = PelbevanPref._runtime?.LoginData?.userId ?? "";
            if (!string.IsNullOrEmpty(byUserId) && string.Equals(byUserId, meId, StringComparison.Ordinal)) return;

            var json = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `leads` WHERE `id` = @id AND JSON_VALID(`moredetails`) LIMIT 1;",
                new Dictionary<string, object?> { ["@id"] = idx }, "");
            if (string.IsNullOrEmpty(json)) return;   // deleted or missing
            var lead = JsonConvert.DeserializeObject<LeadsModel>(json);
            if (lead == null) return;

            // LoginStaffId may read the database synchronously on first use; keep it off the UI thread.
            var me = await Task.Run(PelbeVanHelper1.LoginStaffId);
            if (string.IsNullOrEmpty(me)) return;
            // Same people the own-leads list filter matches.
            if (lead.AssignedTo != me && lead.LeadingStaff != me && lead.SalesAgent != me) return;

            var name = string.IsNullOrWhiteSpace(lead.FullName) ? lead.CompanyName : lead.FullName;
            try { TaskNotificationPollerVM.OnAlertSound?.Invoke(); } catch { }
            MessageBox2.GetService().ShowN("Lead updated: " + (string.IsNullOrWhiteSpace(name) ? "#" + idx : name), "Leads", 6);
        }
        catch
        {
            // Best-effort, like the task and ticket alerts.
        }
    }
}
