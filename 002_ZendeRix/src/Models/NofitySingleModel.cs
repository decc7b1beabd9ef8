namespace ZendeRix.Models
{
    /// <summary>One row of a notification group: its number/reference, title, detail and amount.</summary>
    public class NofitySingleModel
    {
        public double Num { get; set; }
        public string numb { get; set; } = "";
        public string Name { get; set; } = "";
        public string SubHead { get; set; } = "";
        public double Amt { get; set; }
    }
}
