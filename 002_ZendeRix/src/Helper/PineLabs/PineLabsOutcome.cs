/*
 * Outcomes of a payment attempt; the default value is Approved (0).
 */
namespace ZendeRix.Helper.PineLabs;

public enum PineLabsOutcome
{
    Approved,
    Cancelled,
    TimedOut,
    Voided,
    Failed,
    NetworkError,
    Error
}
