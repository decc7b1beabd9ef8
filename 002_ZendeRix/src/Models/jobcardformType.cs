namespace ZendeRix.Models
{
    /// <summary>A job card type as listed for choosing: its pelbevan_pref row id, its name and its stored template.</summary>
    public class jobcardformType
    {
        public string id { get; set; } = "";
        public string Jobcardtype { get; set; } = "";
        /// <summary>The stored template (the row's moredetails JSON).</summary>
        public string moredetails { get; set; } = "";

        public override string ToString() => Jobcardtype ?? "";
    }
}
