using System;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.VM;

/// <summary>
/// A sanitized event pushed to subscribed clients. Carries only
/// identifiers and the operation, no row content.
/// </summary>
public sealed class TaskEvent
{
    /// <summary>Tenant key the event is scoped to.</summary>
    public string Tenant { get; set; } = "";

    /// <summary>Event domain, e.g. "Workflow".</summary>
    public string Type { get; set; } = "";

    /// <summary>Operation: Created | Updated | Deleted | Accepted | Snoozed | Declined | Passed ...</summary>
    public string Op { get; set; } = "";

    /// <summary>Primary key of the affected row (Staff_workflow.idx).</summary>
    public string Idx { get; set; } = "";

    /// <summary>Event time (UTC, round-trip "o").</summary>
    public string At { get; set; } = "";

    /// <summary>userId of whoever caused the change.</summary>
    public string ByUserId { get; set; } = "";
}

/// <summary>
/// Facade over the push transport: forwards pushed events as typed
/// <see cref="TaskEvent"/> callbacks and publishes local changes.
/// Without a started transport, publishing is a no-op.
/// </summary>
public static class TaskEventBusVM
{
    /// <summary>
    /// Set by StartAsync and cleared by Stop. PublishAsync treats null as "nothing to publish to".
    /// </summary>
    private static IEventBusTransport? _transport;

    /// <summary>Raised for every pushed workflow event. Subscribe in the UI VM.</summary>
    public static event EventHandler<TaskEvent>? OnEvent;

    /// <summary>
    /// Tenant key derived from the CURRENT PelbeVan server target (MysqlTemp:
    /// host|port|db). Recomputed on every access so switching the server from
    /// in-app Settings re-scopes event filtering with no restart. Falls back to
    /// a fixed key when no MySQL settings are available.
    /// </summary>
    public static string CurrentTenant
    {
        get
        {
            try
            {
                // Any exception while reading the settings falls through to the fixed key.
                var c = SettingsModel._mySql?.MysqlTemp;
                if (c != null)
                {
                    // Example: host "DB.local", port 3306, database "Hr" gives "db.local|3306|hr".
                    // Lower-casing makes differently cased settings share one tenant.
                    var key = $"{c.Host}|{c.Port}|{c.DataBase}".ToLowerInvariant();
                    if (!string.IsNullOrWhiteSpace(key)) return key;
                }
            }
            catch { }
            // Every client without MySQL settings shares this one key.
            return "pelbevan-default";
        }
    }

    /// <summary>Connect + subscribe via the supplied transport. Safe to call once.</summary>
    public static async Task StartAsync(IEventBusTransport transport)
    {
        // Set before the transport connects, so publishes made during connection already go to it.
        _transport = transport;
        // The tenant is passed as a function, so the transport reads the current server on each
        // use.
        await transport.StartAsync(
            () => CurrentTenant,
            evt =>
            {
                // Sender is null because the bus is static.
                try { OnEvent?.Invoke(null, evt); } catch { /* never let a UI handler kill the bus loop */ }
            });
    }

    /// <summary>Publish to the bus after a local CRUD. No-op when no transport is started.</summary>
    public static Task PublishAsync(string type, string op, string idx, string byUserId)
    {
        // Local changes made before StartAsync, or after Stop, are not published.
        if (_transport == null) return Task.CompletedTask;
        var evt = new TaskEvent
        {
            Tenant   = CurrentTenant,
            Type     = type ?? "",
            Op       = op ?? "",
            Idx      = idx ?? "",
            At       = DateTime.UtcNow.ToString("o"),
            ByUserId = byUserId ?? ""
        };
        // Null arguments were turned into empty strings above, so no published field is ever null.
        return _transport.PublishAsync(evt);
    }

    /// <summary>Stop and release the transport.</summary>
    public static void Stop()
    {
        try { _transport?.Stop(); } catch { /* ignore */ }
        // Cleared even if Stop throws, so later publishes become no-ops.
        _transport = null;
    }
}
