namespace ZendeRix.cs;

/// <summary>
/// One togglable piece of item master data, identified by a stable key.
/// </summary>
public sealed record CentralSyncShareGroup(
    string Key,
    string Title,
    string Hint,
    string[] Paths,
    bool DefaultSend = true,
    bool DefaultAccept = true);
