/*
 * Maps a row of the itemvariant table. The id, mode and refno are plain columns, the variant
 * details are held in a typed Moredetails object, and two timestamps complete the row.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("itemvariant")]
public sealed class Itemvariant
{
    [Column("id")] public int? Id { get; init; }
    [Column("mode")] public string? Mode { get; init; }
    [Column("refno")] public string? Refno { get; init; }
    [Column("moredetails")] public InvetoryModel.ItemVariant? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
