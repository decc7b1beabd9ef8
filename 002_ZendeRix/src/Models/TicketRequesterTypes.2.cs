/*
 * Holds five requester type strings as constants, each value identical to its member name.
 */
namespace ZendeRix.Models;

public static class TicketRequesterTypes
{
    public const string Customer = "Customer";
    public const string Supplier = "Supplier";
    public const string Staff = "Staff";
    public const string Agent = "Agent";
    public const string Other = "Other";
}
