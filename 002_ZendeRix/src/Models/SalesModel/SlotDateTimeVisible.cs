namespace ZendeRix.Models.SalesModel;

/// <summary>One booking slot picked on the bill (moredetails.bookingX.SlotStartDate): its start and end.</summary>
public class SlotDateTimeVisible
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
}
