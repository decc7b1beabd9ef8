/*
 * Row shape for stocktransferv2, keeping only a mode string and an unparsed Moredetails string.
 * This differs from Stocktransfer, whose Moredetails column is a typed class.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>stocktransferv2</c> table from PELBEVAN.sql.</summary>
[Table("stocktransferv2")]
public sealed class Stocktransferv2
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("mode")]
    public string Mode { get; init; }

    [Column("moredetails")]
    public string Moredetails { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
