/*
 * Maps one row of the production table, linking a product id to one ingredient id and that
 * ingredient's quantity, as an immutable record.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("production")]
public sealed class Production
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("prd_id")]
    public string PrdId { get; init; }

    [Column("ingredient_id")]
    public string IngredientId { get; init; }

    /// <summary>
    /// Nullable, so a row without a quantity reads as null rather than zero.
    /// </summary>
    [Column("ingredient_qty")]
    public double? IngredientQty { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
