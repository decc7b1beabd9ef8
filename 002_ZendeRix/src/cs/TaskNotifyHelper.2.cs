/*
 * Signals that a daily task, ticket or lead was created or edited, through three channels in
 * order: an in-process event bus, a per-module poller, and a JSON payload upserted into a
 * preference row chosen by mode. Each channel is wrapped in its own catch-all, so a failure in one
 * does not stop the ones after it, and no exception reaches the caller. The public methods only
 * choose the mode and turn isEditing into "update" or "insert". The mode constants serve as row
 * keys, and a mode with no entry is passed to the bus unchanged.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM;
using Newtonsoft.Json;

namespace ZendeRix.cs
{
    /// <summary>
    /// Writes daily-task / ticket / lead update signals into `sincapref`,
    /// one row per `prefmode`, and notifies the in-process listeners.
    /// </summary>
    public static class TaskNotifyHelper
    {
        public const string DailyTaskMode = "DailyTaskUpdated";
        public const string TicketMode = "TicketUpdated";
        public const string LeadMode = "LeadUpdated";

        public static Task WriteDailyTaskFlag(string taskIdx, bool isEditing) =>
            WriteFlag(DailyTaskMode, taskIdx, isEditing ? "update" : "insert");

        public static Task WriteTicketFlag(string ticketIdx, bool isEditing, string assignedTo = "") =>
            WriteFlag(TicketMode, ticketIdx, isEditing ? "update" : "insert", assignedTo);

        public static Task WriteLeadFlag(string leadIdx, bool isEditing) =>
            WriteFlag(LeadMode, leadIdx, isEditing ? "update" : "insert");

        private static async Task WriteFlag(string mode, string refIdx, string op, string assignedTo = "")
        {
            // The logged-in user's id, or an empty string when the runtime or its login data is
            // null. The same value goes to the bus and into the payload.
            string roleid = PelbevanPref._runtime?.LoginData?.userId ?? "";

            // Publish the change on the in-process event bus.
            string busModule = mode switch
            {
                DailyTaskMode => "DailyTask",
                TicketMode    => "Ticket",
                LeadMode      => "Lead",
                _             => mode
            };
            try { ZendeRix.VM.TaskEventBusVM.PublishAsync(busModule, op ?? "", refIdx ?? "", roleid); } catch { }

            // Tell the per-module notification poller about the change.
            try { ZendeRix.VM.TaskNotificationPollerVM.NotifyChange(busModule); } catch { }

            try
            {
                // For example, WriteTicketFlag("42", true, "7") gives mode TicketUpdated and a
                // payload with refidx "42", op "update", assignedto "7", and ts as the current UTC
                // time in round-trip ISO 8601 form.
                var payload = JsonConvert.SerializeObject(new
                {
                    refidx          = refIdx,
                    op              = op,
                    ts              = DateTime.UtcNow.ToString("o"),
                    roleid          = roleid,
                    loginUserName   = PelbevanPref._runtime?.loginUserName ?? "",
                    assignedto      = assignedTo ?? ""
                });
                // The JSON is escaped with MEs before it is placed into the SQL text, because it
                // contains quotes.
                string sql = PelbeVanDb.UpsertPelbevanPrefByMode(mode, PelbeVanDb.MEs(payload));
                await PelbeVanDb.MySQLWorkAsync(sql);
            }
            catch { /* best-effort: never block the UI save flow */ }
        }
    }
}
