/*
 * Holds a ticket requester's name, mobile and address for display, with flags telling whether the
 * optional lines have text.
 */
namespace ZendeRix.VM.Crm;

public class TicketRequesterCard
{
    // ────────────── Requester identity ──────────────
    public string Name { get; set; } = "";

    public string Mobile { get; set; } = "";

    public string Address { get; set; } = "";


    // ────────────── Visual helpers ──────────────
    public bool HasMobile => !string.IsNullOrWhiteSpace(Mobile);

    /// <summary>
    /// Computed on each read, with whitespace-only text counting as absent; the class raises no
    /// change notification, so setting a property after binding does not notify the view.
    /// </summary>
    public bool HasAddress => !string.IsNullOrWhiteSpace(Address);


    // ────────────── Optional footer label ──────────────
    public string SourceLabel { get; set; } = "";

}
