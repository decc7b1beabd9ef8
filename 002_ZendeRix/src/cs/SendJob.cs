/*
 * Defines explicitly numbered enums for a send job's delivery channel and its status.
 */
namespace ZendeRix.cs
{
    public enum SendJobChannel
    {
        Email = 0,
        WhatsApp = 1,
        Telegram = 2,
        Sms = 3,
        Other = 4,
    }

    public enum SendJobStatus
    {
        Pending = 0,
        Sending = 1,
        Failed = 2,
    }
}
