namespace ZendeRix.Models.SalesModel;

/// <summary>
/// The booked period of one invoice of a scanned card, for the booking welcome screen
/// (BookingWelcomeVM.CheckTime): the customer, the invoice, and the first slot's start and the
/// last slot's end; null when the slot times are missing or don't parse.
/// </summary>
public class CheckBookingTimePeriod
{
    public string CusName { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}
