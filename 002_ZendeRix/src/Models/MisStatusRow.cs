namespace ZendeRix.Models
{
    /// <summary>One status line (label and amount) of an MIS module.</summary>
    public class MisStatusRow
    {
        public string Status { get; set; } = "";
        public double Value { get; set; }
    }
}
