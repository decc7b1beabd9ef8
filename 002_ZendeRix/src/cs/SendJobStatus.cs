/*
 * Send job states with fixed integers: pending 0, sending 1, failed 2.
 */
namespace ZendeRix.cs;

public enum SendJobStatus
{
    Pending = 0,

    Sending = 1,

    Failed = 2,
}
