using System.Runtime.CompilerServices;

namespace ZendeRix.cs
{
    /// <summary>
    /// Complaint / diagnosis / resolution / remarks for closing a ticket.
    /// </summary>
    public sealed class TicketClosingRecord
    {
        /// <summary>
        /// Each field starts as an empty string, so an unfilled record reads blank rather than
        /// null.
        /// </summary>
        public string Complaint { get; set; } = "";
        public string Diagnosis { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string Remarks { get; set; } = "";
    }
}
