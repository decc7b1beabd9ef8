namespace ZendeRix.VM.Services
{
    /// <summary>
    /// What the rental dialog hands back for a picked item: sold instead of rented (IsSale), or
    /// rented per Per ("Day", "Unit" ...) for Units over Start..End.
    /// </summary>
    public class BookingRentalResult
    {
        public bool IsSale { get; set; }
        public string Per { get; set; } = "";
        public int Units { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
    }
}
