/*
 * Row shape for servicestatusadd, holding a nullable Id and a status string. Its non-nullable
 * timestamps default to DateTime.MinValue when not set.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>servicestatusadd</c> table from PELBEVAN.sql.</summary>
[Table("servicestatusadd")]
public sealed class Servicestatusadd
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("status")]
    public string Status { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
