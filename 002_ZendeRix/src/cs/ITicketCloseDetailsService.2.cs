namespace ZendeRix.cs
{
    /// <summary>Collects close reason +/- comment when a ticket is marked Closed.</summary>
    public interface ITicketCloseDetailsService
    {
        /// <summary>
        /// An existing closing record goes in, and the completed record comes back.
        /// </summary>
        TicketClosingRecord Ask(string ticketNumber, string subject, TicketClosingRecord existing);
    }
}
