/*
 * Maps one row of the preproduction table as an immutable record. It ties a production id to one
 * item by id, name and quantity, with a status and a structured details column.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("preproduction")]
public sealed class Preproduction
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("date")]
    public DateTime? Date { get; init; }

    [Column("production_id")]
    public string ProductionId { get; init; }

    [Column("ItemIDPre")]
    public string ItemIDPre { get; init; }

    [Column("ItemNamePre")]
    public string ItemNamePre { get; init; }

    /// <summary>
    /// QuantityPre is text, unlike IngredientQty in Production, so it must be parsed before use as
    /// a number.
    /// </summary>
    [Column("QuantityPre")]
    public string QuantityPre { get; init; }

    /// <summary>
    /// Typed as productionMore, a type nested in PProduction, and stored in the single moredetails
    /// column.
    /// </summary>
    [Column("moredetails")]
    public PProduction.productionMore Moredetails { get; init; }

    [Column("status")]
    public string Status { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
