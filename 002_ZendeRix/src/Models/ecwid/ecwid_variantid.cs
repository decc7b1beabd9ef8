namespace ZendeRix.Models.ecwid
{
    /// <summary>Ecwid's reply to a new product combination (variant): its id.</summary>
    public class ecwid_variantid
    {
        public long id { get; set; }
    }
}
