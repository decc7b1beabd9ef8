/*
 * Lists seven outcomes, Approved through Error, with implicit values 0 to 6.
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
