namespace ZendeRix.Models
{
    /// <summary>A value read out of a `moredetails` row's JSON (the floor of a table order).</summary>
    public class MoreDetailsModel
    {
        public string Floor { get; set; } = "";
    }
}
