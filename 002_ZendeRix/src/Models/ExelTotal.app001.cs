namespace ZendeRix.Models
{
    public partial class ExelTotal
    {
        /// <summary>More figures of the same total row, written in the columns after value (blank ones are skipped).</summary>
        public string value1 { get; set; } = "";
        public string value2 { get; set; } = "";
        public string value3 { get; set; } = "";
    }
}
