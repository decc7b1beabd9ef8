/*
 * Maps one damagestatusadd row: an int? id, a status string and the two timestamps, all set only
 * at construction.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("damagestatusadd")]
public sealed class Damagestatusadd
{
    [Column("id")] public int? Id { get; init; }
    [Column("status")] public string? Status { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
