/*
 * Holds the two room status strings as compile-time constants.
 */
namespace ZendeRix.Models;

public static class RoomStatuses
{
    public const string Active = "Active";
    public const string Maintenance = "Maintenance";
}
