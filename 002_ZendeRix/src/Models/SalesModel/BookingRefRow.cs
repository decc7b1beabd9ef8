namespace ZendeRix.Models.SalesModel;

/// <summary>The number of one booked order on the bookings list.</summary>
public class BookingRefRow
{
    public string Refid { get; set; } = "";
}
