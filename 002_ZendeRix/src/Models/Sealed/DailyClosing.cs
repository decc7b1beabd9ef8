/*
 * Maps one daily_closing row to an immutable object; its key column is id_closing, not id as in
 * the other tables here.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("daily_closing")]
public sealed class DailyClosing
{
    [Column("id_closing")] public int? IdClosing { get; init; }
    /// <summary>
    /// The cash, tax, discount and total columns through TotalSales are all strings, so any sum or
    /// comparison must parse them first, and a null value has to be handled before parsing.
    /// </summary>
    [Column("cashinhand")] public string? Cashinhand { get; init; }
    [Column("closing_date")] public DateTime? ClosingDate { get; init; }
    [Column("closing_staff")] public string? ClosingStaff { get; init; }
    [Column("daily_tax")] public string? DailyTax { get; init; }
    [Column("daily_total_disc")] public string? DailyTotalDisc { get; init; }
    [Column("opening_amount")] public string? OpeningAmount { get; init; }
    [Column("total_cardpayment")] public string? TotalCardpayment { get; init; }
    [Column("total_credit")] public string? TotalCredit { get; init; }
    [Column("total_exp")] public string? TotalExp { get; init; }
    [Column("total_sales")] public string? TotalSales { get; init; }
    /// <summary>
    /// Typed as CashCounterList, a structured value held in one column.
    /// </summary>
    [Column("moredetails")] public CashCounterList? Moredetails { get; init; }
    [Column("mode")] public string? Mode { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
