namespace ZendeRix.VM.Finance;

/// <summary>A candidate party for a picker: a ledger account, a customer or a supplier,
/// so that all of them sit in one list.</summary>
/// <param name="Id">The account's id in the books.</param>
/// <param name="Kind">What the account is: "ledger", "customer", or "supplier".</param>
/// <param name="Label">The text the account is searched with.</param>
public sealed record PartyCandidate(string Id, string Kind, string Label);
