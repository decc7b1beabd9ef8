/*
 * Maps one row of the poslog table, pairing an invoice string with a work string and an optional
 * date, as an immutable record.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("poslog")]
public sealed class Poslog
{
    /// <summary>
    /// Date is nullable while CreatedAt and UpdatedAt are not, so only Date can be missing.
    /// </summary>
    [Column("date")]
    public DateTime? Date { get; init; }

    [Column("id")]
    public int? Id { get; init; }

    [Column("invoice")]
    public string Invoice { get; init; }

    [Column("work")]
    public string Work { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
