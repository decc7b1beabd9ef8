/*
 * Holds one row of the accounts query with every column as nullable text and no defaults, so any
 * column left unset stays null. Callers must handle null before use.
 */
namespace ZendeRix.Models
{
    /// <summary>One account row of the accounts query, values as read (text).</summary>
    public class FinanceAccountRow
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Mob { get; set; }
        public string? Address { get; set; }
        public string? UID { get; set; }
        public string? TaxNo { get; set; }
        public string? Sc { get; set; }
        public string? GroupID { get; set; }
        public string? SubGroupID { get; set; }
        public string? Status { get; set; }
        public string? AC { get; set; }
        /// <summary>
        /// Opening is text, not a number, so any arithmetic on it needs a parse that copes with
        /// null or non-numeric text.
        /// </summary>
        public string? Opening { get; set; }
        public string? Tablename { get; set; }
    }
}
