namespace ZendeRix.Models
{
    /// <summary>A `pelbevan_pref` LeadSource row read back: its moredetails JSON as a LeadSource.</summary>
    public class LeadSourceModel
    {
        public LeadSource? moredetails { get; set; }
    }
}
