/*
 * Maps one customergroup row to an immutable object with nullable columns and two required
 * timestamps.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("customergroup")]
public sealed class Customergroup
{
    [Column("CustomerGroupName")] public string? CustomerGroupName { get; init; }
    [Column("id")] public int? Id { get; init; }
    [Column("ProfitP")] public double? ProfitP { get; init; }
    [Column("orderID")] public int? OrderID { get; init; }
    /// <summary>
    /// Uses the PriceGroupMore type nested in PriceGroupMain for this single structured column.
    /// </summary>
    [Column("moredetails")] public PriceGroupMain.PriceGroupMore? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
