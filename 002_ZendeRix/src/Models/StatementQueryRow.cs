/*
 * Holds one statement row with every column as nullable text, so Debit and Credit must be parsed
 * before any arithmetic; the class itself does no conversion or checking.
 */
namespace ZendeRix.Models
{
    /// <summary>One ledger row of the account statement query, values as read (text).</summary>
    public class StatementQueryRow
    {
        public string? Id { get; set; }
        public string? AccountName { get; set; }
        public string? Date { get; set; }
        public string? Name { get; set; }
        public string? Details { get; set; }
        public string? Naration { get; set; }
        public string? InvNo { get; set; }
        public string? Debit { get; set; }
        public string? Credit { get; set; }
        public string? Tablename { get; set; }
        public string? BankDate { get; set; }
        public string? CCC { get; set; }
        public string? Trnx { get; set; }
        public string? XRef { get; set; }
    }
}
