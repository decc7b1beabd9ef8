/*
 * Maps a jobcard row. Apart from the id and timestamps, all job card content sits in the
 * JobCardMain held by Moredetails.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("jobcard")]
public sealed class Jobcard
{
    [Column("id")] public int? Id { get; init; }
    [Column("moredetails")] public JobCardMain? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
