using System.Collections.Concurrent;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models;

/// <summary>
/// Per-scope copies of the shared lists (customer list ...) for work that runs for another
/// outlet or database (a host scope pushed through PelbevanPref.PushHostOverrides). On the
/// desktop's own work no scope is active and <see cref="For{T}"/> gives null, so callers use
/// their own field.
/// </summary>
public static class ArchiveCaches
{
    private static readonly ConcurrentDictionary<(string Scope, string Key), object> _entries = new();

    /// <summary>
    /// The <paramref name="key"/> entry of the active scope, made by <paramref name="create"/> on
    /// first use; null when no scope is active.
    /// </summary>
    public static T? For<T>(string key, Func<T> create) where T : class
    {
        string? scope = PelbevanPref.HostScopeKey;
        if (string.IsNullOrEmpty(scope)) return null;
        return _entries.GetOrAdd((scope, key), _ => create()) as T;
    }
}
