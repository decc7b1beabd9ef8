/*
 * Pairs an outlet's cash ledger account with the time it takes effect.
 */
namespace ZendeRix.cs;

/// <summary>
/// Expr compares From as text against each row's creation time.
/// </summary>
public sealed record OutletCashLedger(string Account, string From);
