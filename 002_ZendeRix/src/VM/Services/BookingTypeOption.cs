namespace ZendeRix.VM.Services
{
    /// <summary>One booking type offered on the booking form: its settings key and shown name.</summary>
    public class BookingTypeOption
    {
        public string Key { get; set; } = "";
        public string Display { get; set; } = "";

        public override string ToString() => Display;
    }
}
