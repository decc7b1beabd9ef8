/*
 * Per-group send and accept switches keyed by group key. A key missing from a dictionary falls
 * back to that group's default, and Copy clones both dictionaries.
 */
namespace ZendeRix.cs;

public sealed class CentralSyncShareRules {
  /// <summary>Keyed by CentralSyncShareGroup.Key.</summary>
  public Dictionary<string, bool> Send { get; set; } = new();
  public Dictionary<string, bool> Accept { get; set; } = new();

  public bool Sends(CentralSyncShareGroup g)
    => Send.TryGetValue(g.Key, out var v) ? v : g.DefaultSend;

  public bool Accepts(CentralSyncShareGroup g)
    => Accept.TryGetValue(g.Key, out var v) ? v : g.DefaultAccept;

  public CentralSyncShareRules Copy()
    => new() { Send = new(Send), Accept = new(Accept) };
}
