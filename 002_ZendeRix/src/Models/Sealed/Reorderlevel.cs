/*
 * Maps one row of the reorderlevel table, pairing an item's stock with its reorder threshold, as
 * an immutable record.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("reorderlevel")]
public sealed class Reorderlevel
{
    [Column("uid")]
    public string Uid { get; init; }

    [Column("Name")]
    public string Name { get; init; }

    /// <summary>
    /// Both values are nullable. In C#, a lifted comparison such as Stock &lt; ReorderLevel yields
    /// false when either is null.
    /// </summary>
    [Column("stock")]
    public double? Stock { get; init; }

    [Column("ReorderLevel")]
    public double? ReorderLevel { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
