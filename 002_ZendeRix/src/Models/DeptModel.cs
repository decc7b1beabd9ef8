namespace ZendeRix.Models
{
    /// <summary>A department (category) line of the day summary: its sales and how many sold.</summary>
    public class DeptModel
    {
        public string Dept { get; set; } = "";
        public double Amount { get; set; }
        public double Count { get; set; }
    }
}
