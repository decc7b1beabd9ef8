/*
 * Channels a send job can use, with fixed integer values 0 to 4.
 */
namespace ZendeRix.cs;

public enum SendJobChannel
{
    Email = 0,

    WhatsApp = 1,

    Telegram = 2,

    Sms = 3,

    Other = 4,
}
