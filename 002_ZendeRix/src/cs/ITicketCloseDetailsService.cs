/*
 * Gets a ticket's closing record from its number, subject and any earlier record; may return null.
 */
namespace ZendeRix.cs;

public interface ITicketCloseDetailsService
{
    TicketClosingRecord? Ask(string ticketNumber, string subject, TicketClosingRecord? existing);
}
