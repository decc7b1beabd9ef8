namespace ZendeRix.Models.ecwid
{
    /// <summary>
    /// Ecwid's reply to a product or order write: the new product's id (create) or how many
    /// records the update changed (update).
    /// </summary>
    public class ecwid_insert_id
    {
        public long id { get; set; }
        public int updateCount { get; set; }
    }
}
