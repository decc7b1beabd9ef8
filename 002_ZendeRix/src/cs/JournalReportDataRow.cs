/*
 * Text fields start empty rather than null, and Debit and Credit start at zero. A row where a
 * column was never set therefore still carries usable values.
 */
namespace ZendeRix.cs
{
    /// <summary>A journal line as the journal report reads it (PelbeVanFinanceHelper2).</summary>
    public class JournalReportDataRow
    {
        public int id { get; set; }
        public string ParticulerId { get; set; } = "";
        public DateTime Date { get; set; }
        public string jvno { get; set; } = "";
        public string ac { get; set; } = "";
        public double Debit { get; set; }
        public double Credit { get; set; }
        public string Memo { get; set; } = "";
        public string Perticulars { get; set; } = "";
        public string Narration { get; set; } = "";
        public string CreditOrDebit { get; set; } = "";
        public string refe { get; set; } = "";
        public string costcentr { get; set; } = "";
    }
}
