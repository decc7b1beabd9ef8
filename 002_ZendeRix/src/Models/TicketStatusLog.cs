namespace ZendeRix.Models
{
    /// <summary>One status change of a support ticket; AtUtc is a round-trip ("o") UTC timestamp.</summary>
    public class TicketStatusLog
    {
        public string Status { get; set; } = "";
        public string AtUtc { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
