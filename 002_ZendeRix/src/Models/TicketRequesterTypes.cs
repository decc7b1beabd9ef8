namespace ZendeRix.Models;

/// <summary>
/// Who is the <b>requester</b> on a ticket (<see cref="TicketMod.CustomerType"/>).
/// This is the <em>kind of person</em> submitting the ticket a customer in the business,
/// a supplier, or a staff member/agent/employee pulling their own profile card is this user), not the customer's own classification.This
/// deliberately does <b>not</b> reuse <see cref="AccountTypes"/>, which classifies a ledger account
/// (customer/supplier/staff/...) and carries unrelated concepts (branch account, virtual account) that have
/// no meaning for a ticket requester.
/// <para>Persisted as text by value, see <see cref="CoreDB.Abstraction.TicketMappings"/> — never change a value once
/// written.</para>
/// </summary>
public static class TicketRequesterTypes {
    /// <summary>A person in the party directory (<c>b_customers</c>) requesting on their own behalf.</summary>
    public const string Customer = "Customer";

    /// <summary>A supplier (party directory) requesting on their own behalf.</summary>
    public const string Supplier = "Supplier";

    /// <summary>An employee profile (<see cref="TicketMod.StaffId"/>) — agents and employees. Back-office staff without a per-company profile file only.</summary>
    public const string Staff = "Staff";

    /// <summary><strong>Deprecated</strong> — never logged in before feature availability on agents/employee profile file. Agent employees now use <see cref="Staff"/> so printed details show their employee ledger code, while this user is still the one who created the ticket.</summary>
    public const string Agent = "Agent";

    /// <summary>A walk-in or one-off requester with no account behind them — name and mobile are entered as free text.</summary>
    public const string Other = "Other";
}
