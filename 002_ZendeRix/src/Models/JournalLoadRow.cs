/*
 * A plain holder with settable, nullable string properties and no logic, so every conversion of
 * amounts or dates is left to whoever reads it.
 */
namespace ZendeRix.Models
{
    /// <summary>One journal line of the journal load query, values as read (text).</summary>
    public class JournalLoadRow
    {
        public string? Id { get; set; }
        public string? ParticulerId { get; set; }
        public string? Date { get; set; }
        public string? Jvno { get; set; }
        public string? Ac { get; set; }
        /// <summary>
        /// Amounts stay as text and may be null, so summing them needs a conversion that copes with
        /// null or blank values.
        /// </summary>
        public string? Debit { get; set; }
        public string? Credit { get; set; }
        public string? Memo { get; set; }
        public string? Note { get; set; }
        public string? Particuler { get; set; }
        public string? Narration { get; set; }
        public string? CreditOrDebit { get; set; }
        public string? Ref { get; set; }
        public string? Costcentr { get; set; }
        public string? JournalRef { get; set; }
    }
}
