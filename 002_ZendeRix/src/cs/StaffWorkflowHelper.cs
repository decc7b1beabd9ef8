using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Reads and moves staff tasks (`staff_workflow`.moredetails, row id = idx) through their
    /// workflow: arrived (its time came), accepted by a staff member, snoozed, passed on, started
    /// and completed. Every step is written to the task's history.
    /// </summary>
    public static class StaffWorkflowHelper
    {
        /// <summary>The outcome of a workflow step: whether the task changed, whether it is now completed, and the message to show.</summary>
        public sealed class WorkflowResult
        {
            public bool Changed { get; init; }
            public bool TaskCompleted { get; init; }
            public string Message { get; init; } = "";
        }

        private static Staff_workflow Map(MySqlConnector.MySqlDataReader r)
        {
            var row = ZendeRixHelper.TryDeserialize<Staff_workflow>(r.IsDBNull(1) ? null : r.GetString(1)) ?? new Staff_workflow();
            row.idx = r.GetValue(0)?.ToString() ?? "";
            return row;
        }

        /// <summary>The tasks not completed yet, newest first (at most <paramref name="limit"/>).</summary>
        public static async Task<List<Staff_workflow>> LoadOpenAsync(int limit)
        {
            var list = new List<Staff_workflow>();
            await foreach (var t in PelbeVanDb.MySQLStreamAsync(
                "SELECT `id`, `moredetails` FROM `staff_workflow` WHERE JSON_VALID(`moredetails`) " +
                "AND LOWER(COALESCE(`moredetails`->>'$.IsCompleted','false')) <> 'true' ORDER BY `id` DESC LIMIT @lim;",
                Map, parameters: new Dictionary<string, object?> { ["@lim"] = Math.Max(1, limit) }))
            {
                if (!t.IsFinishedMode) list.Add(t);
            }
            return list;
        }

        /// <summary>The task with this id; null when it is gone.</summary>
        public static async Task<Staff_workflow?> LoadByIdAsync(string idx)
        {
            if (string.IsNullOrEmpty(idx)) return null;
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `moredetails` FROM `staff_workflow` WHERE `id` = @id AND JSON_VALID(`moredetails`) LIMIT 1;",
                Map, parameters: new Dictionary<string, object?> { ["@id"] = idx });
            return rows?.FirstOrDefault();
        }

        private static Task<bool> SaveAsync(Staff_workflow t)
            => PelbeVanDb.MySQLWorkAsync("UPDATE `staff_workflow` SET `moredetails` = @md WHERE `id` = @id;",
                new Dictionary<string, object?> { ["@md"] = JsonConvert.SerializeObject(t, ZendeRixHelper.JsonSettings), ["@id"] = t.idx });

        /// <summary>Loads the task, applies <paramref name="step"/> (null = nothing to change, with the message to give) and stores it.</summary>
        private static async Task<WorkflowResult> StepAsync(string idx, Func<Staff_workflow, (bool change, string message)> step)
        {
            var t = await LoadByIdAsync(idx);
            if (t == null) return new WorkflowResult { Message = "The task no longer exists." };
            var (change, message) = step(t);
            if (!change) return new WorkflowResult { Message = message, TaskCompleted = t.IsCompleted };
            if (!await SaveAsync(t)) return new WorkflowResult { Message = "The task could not be saved." };
            return new WorkflowResult { Changed = true, TaskCompleted = t.IsCompleted, Message = message };
        }

        private static bool IsMine(Staff_workflow t, string name)
            => !string.IsNullOrEmpty(name)
               && (string.Equals(t.staff_name, name, StringComparison.OrdinalIgnoreCase)
                   || (t.AssignedToNames?.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) ?? false));

        private static bool IsUnassigned(Staff_workflow t)
            => string.IsNullOrWhiteSpace(t.staff_name) && (t.AssignedToNames == null || t.AssignedToNames.Count == 0);

        private static void AssignTo(Staff_workflow t, string name)
        {
            t.staff_name = name ?? "";
            t.AssignedToNames = string.IsNullOrEmpty(name) ? new List<string>() : new List<string> { name };
        }

        /// <summary>Records once that the task's time has come.</summary>
        public static Task<WorkflowResult> MarkArrivedAsync(string idx) => StepAsync(idx, t =>
        {
            if (t.IsFinishedMode || (t.StatusHistory?.Any(l => l.Action == "Arrived") ?? false)) return (false, "");
            t.LogHistory("Arrived", "", "", t.TargetDateTime?.ToString("yyyy-MM-dd HH:mm") ?? "");
            return (true, "Task arrived");
        });

        /// <summary>The user takes an unassigned task.</summary>
        public static Task<WorkflowResult> AcceptAsync(string idx, string userId, string userName) => StepAsync(idx, t =>
        {
            if (t.IsFinishedMode) return (false, "The task is already completed.");
            if (!IsUnassigned(t) && !IsMine(t, userName)) return (false, $"The task is already taken by {t.staff_name}.");
            AssignTo(t, userName);
            t.TaskState = "Accepted";
            t.SnoozeUntilUtc = null;
            t.LogHistory("Accepted", userId, userName, "");
            return (true, "Task accepted");
        });

        /// <summary>Puts the task's prompt off for <paramref name="minutes"/> minutes.</summary>
        public static Task<WorkflowResult> SnoozeAsync(string idx, string userId, string userName, int minutes) => StepAsync(idx, t =>
        {
            if (t.IsFinishedMode) return (false, "The task is already completed.");
            t.SnoozeUntilUtc = DateTime.UtcNow.AddMinutes(Math.Max(1, minutes));
            t.LogHistory("Snoozed", userId, userName, $"{Math.Max(1, minutes)} min");
            return (true, "Task snoozed");
        });

        /// <summary>The user hands the task back: it becomes unassigned for someone else to accept.</summary>
        public static Task<WorkflowResult> PassAsync(string idx, string userId, string userName) => StepAsync(idx, t =>
        {
            if (t.IsFinishedMode) return (false, "The task is already completed.");
            if (!IsMine(t, userName)) return (false, "The task is not assigned to you.");
            var others = (t.AssignedToNames ?? new List<string>())
                .Where(n => !string.Equals(n, userName, StringComparison.OrdinalIgnoreCase)).ToList();
            t.AssignedToNames = others;
            t.staff_name = others.FirstOrDefault() ?? "";
            t.TaskState = others.Count == 0 ? "Pending" : t.TaskState;
            t.LogHistory("Passed", userId, userName, "");
            return (true, "Task passed on");
        });

        /// <summary>The user starts the task (taking it when it is unassigned).</summary>
        public static Task<WorkflowResult> StartAsync(string idx, string userId, string userName) => StepAsync(idx, t =>
        {
            if (t.IsFinishedMode) return (false, "The task is already completed.");
            if (IsUnassigned(t)) AssignTo(t, userName);
            t.TaskState = "Started";
            t.SnoozeUntilUtc = null;
            t.LogHistory("Started", userId, userName, "");
            return (true, "Task started");
        });

        /// <summary>The user completes the task.</summary>
        public static Task<WorkflowResult> CompleteAsync(string idx, string userId, string userName) => StepAsync(idx, t =>
        {
            if (t.IsCompleted) return (false, "The task is already completed.");
            t.IsCompleted = true;
            t.TaskState = "Completed";
            t.ProgressPercent = 100;
            t.LogHistory("Completed", userId, userName, "");
            return (true, "Task completed");
        });
    }
}
