namespace ZendeRix.Models
{
    /// <summary>An item line of the day summary: its sales and the quantity sold.</summary>
    public class ItmModel
    {
        public string item { get; set; } = "";
        public double Amount { get; set; }
        public double Count { get; set; }
    }
}
