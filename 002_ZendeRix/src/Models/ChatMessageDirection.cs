/*
 * Marks a chat message as sent from this side or received.
 */
namespace ZendeRix.Models;

public enum ChatMessageDirection
{
    Sent,
    Received
}
