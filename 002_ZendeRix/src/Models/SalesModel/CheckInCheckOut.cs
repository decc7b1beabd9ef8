namespace ZendeRix.Models.SalesModel;

/// <summary>
/// One check-in or check-out of a booking (moredetails.bookingX.chk): the time in (cin) or out
/// (cout) as "yyyy-MM-dd HH:mm:ss", the card scanned, the customer id and, for a check-in, the
/// booked slot.
/// </summary>
public class CheckInCheckOut
{
    public string cin { get; set; } = "";
    public string cout { get; set; } = "";
    public string rfid { get; set; } = "";
    /// <summary>The customer's id.</summary>
    public string id { get; set; } = "";
    /// <summary>The slot checked in to (0 on a check-out).</summary>
    public int SlotId { get; set; }
}
