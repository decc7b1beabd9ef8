/*
 * Describes one row of the moredetails table as an immutable record. Each init-only property is
 * bound to a column by its Column attribute, so the attribute strings must match the database and
 * the property names need not.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("moredetails")]
public sealed class Moredetails
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("MoreDetails")]
    public string MoreDetails { get; init; }

    [Column("Table")]
    public string Table { get; init; }

    [Column("mode")]
    public string Mode { get; init; }

    [Column("RefNo")]
    public string RefNo { get; init; }

    /// <summary>
    /// Non-nullable, so an instance built without this value holds DateTime.MinValue, not null.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
