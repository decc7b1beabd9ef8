namespace ZendeRix.Models
{
    /// <summary>
    /// One total row under an Excel/HTML export ("Total Amount : " and its figure); the reports pass a
    /// JSON list of these to PelbeVanExcelHelper, which writes them in bold under the grid.
    /// </summary>
    public partial class ExelTotal
    {
        public string key { get; set; } = "";
        public string value { get; set; } = "";

        /// <summary>More figures of the same total row, written in the columns after value (blank ones are skipped).</summary>
        public string value1 { get; set; } = "";

        public string value2 { get; set; } = "";

        public string value3 { get; set; } = "";
    }
}
