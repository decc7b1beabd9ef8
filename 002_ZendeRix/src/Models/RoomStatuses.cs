namespace ZendeRix.Models;

/// <summary>Lifecycle status of a room.</summary>
public static class RoomStatuses
{
    /// <summary>
    /// nameof makes each value its member name, so renaming a member changes the text.
    /// </summary>
    public const string Active = nameof(Active);
    public const string Maintenance = nameof(Maintenance);
}
