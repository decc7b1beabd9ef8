/*
 * Announces that a daily task, ticket or lead was inserted or updated through three independent
 * channels: an event-bus publish, a local poller notification, and a JSON flag stored through
 * PelbeVanDb under the mode name. The three public entry points differ only in mode and in the
 * optional assignee, which only tickets pass.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.VM;

namespace ZendeRix.cs;

public static class TaskNotifyHelper
{
    public const string DailyTaskMode = "DailyTaskUpdated";
    public const string TicketMode    = "TicketUpdated";
    public const string LeadMode      = "LeadUpdated";

    /// <summary>
    /// Called after a daily-task insert/update save.
    /// Payload: { "idRef": "5479", "op": "insert|update", "at": "...", "byUserId": "7" }
    /// </summary>
    public static Task WriteDailyTaskFlag(string taskIdx, bool isEditing)
        => WriteFlag(DailyTaskMode, taskIdx, isEditing ? "update" : "insert");

    public static Task WriteTicketFlag(string ticketIdx, bool isEditing, string assignedTo = "")
        => WriteFlag(TicketMode, ticketIdx, isEditing ? "update" : "insert", assignedTo);

    public static Task WriteLeadFlag(string leadIdx, bool isEditing)
        => WriteFlag(LeadMode, leadIdx, isEditing ? "update" : "insert");

    private static async Task WriteFlag(string mode, string refIdx, string op, string assignedTo = "")
    {
        var userId = PelbevanPref._runtime?.LoginData?.userId ?? "";

        /* push — best-effort */
        var evType = mode switch { DailyTaskMode => "DailyTask", TicketMode => "Ticket", LeadMode => "Lead", _ => mode };
        // Each step has its own empty catch, so a failure in one still lets the next run, and the
        // caller never sees an error.
        try { TaskEventBusVM.PublishAsync(evType, op ?? "", refIdx ?? "", userId); } catch { }

        /* local notify for the poller */
        try { TaskNotificationPollerVM.NotifyChange(evType); } catch { }

        try
        {
            var payload = JsonConvert.SerializeObject(new
            {
                idRef       = refIdx,
                op          = op,
                at          = DateTime.UtcNow.ToString("o"),
                byUserId    = userId,
                byUserName  = PelbevanPref._runtime?.loginUserName ?? "",
                assignedTo  = assignedTo ?? ""
            });
            // The payload is passed through MEs before it goes into the upsert keyed by the mode.
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(mode, PelbeVanDb.MEs(payload)));
        }
        catch { /* best-effort — silent */ }
    }
}
