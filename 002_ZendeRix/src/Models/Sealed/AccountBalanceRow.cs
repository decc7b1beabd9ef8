/*
 * Row shape for account_balance. Every property is init-only, so values are set once in an object
 * initializer, and the Column attributes map each one to its snake_case column name.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>account_balance</c> table.</summary>
[Table("account_balance")]
public sealed class AccountBalanceRow
{
    [Column("acc_id")]
    public string AccId { get; init; }

    [Column("cost_centre")]
    public string CostCentre { get; init; }

    [Column("loc_id")]
    public string LocId { get; init; }

    /// <summary>
    /// Totals and balances are nullable doubles, so a NULL column reads as null rather than 0.
    /// Anyone summing them has to decide how to treat null.
    /// </summary>
    [Column("debit_total")]
    public double? DebitTotal { get; init; }

    [Column("credit_total")]
    public double? CreditTotal { get; init; }

    [Column("current_balance")]
    public double? CurrentBalance { get; init; }

    [Column("forecast_debit")]
    public double? ForecastDebit { get; init; }

    [Column("forecast_credit")]
    public double? ForecastCredit { get; init; }

    [Column("forecasted_balance")]
    public double? ForecastedBalance { get; init; }

    [Column("next_recheck_epoch")]
    public string NextRecheckEpoch { get; init; }

    [Column("last_updated")]
    public string LastUpdated { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
