namespace ZendeRix.Models
{
    /// <summary>One line of a close summary: what it is, the amount the books give, the amount counted and the difference.</summary>
    public partial class CounterCloseModel
    {
        public string Details { get; set; } = "";
        public double Amount { get; set; }
        public double Actual { get; set; }
        public double Difference { get; set; }

        /// <summary>The staff whose counter the line belongs to, as the day counter report lists it.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Staff { get; set; } = "";
    }
}
