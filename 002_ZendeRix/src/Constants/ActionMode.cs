namespace ZendeRix.Constants
{
    /// <summary>The job card print templates, one per kind of bill the card stands on (the template file is named after it).</summary>
    public enum ActionMode
    {
        JobCardSale,
        JobCardOrder,
        JobCardEstimate
    }
}
