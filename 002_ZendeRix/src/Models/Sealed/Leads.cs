/*
 * Maps a leads row. Apart from the id and timestamps, everything about the lead lives in the
 * LeadsModel held by Moredetails.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("leads")]
public sealed class Leads
{
    [Column("id")] public int? Id { get; init; }
    [Column("moredetails")] public LeadsModel? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
