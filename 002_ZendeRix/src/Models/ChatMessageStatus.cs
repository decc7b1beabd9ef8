/*
 * Delivery states of a chat message, from Sending (0) to Failed.
 */
namespace ZendeRix.Models;

public enum ChatMessageStatus
{
    Sending,
    Sent,
    Delivered,
    Failed
}
