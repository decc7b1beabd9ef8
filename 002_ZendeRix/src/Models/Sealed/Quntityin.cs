/*
 * Maps the quntityin table as an immutable record with one text column and timestamps.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("quntityin")]
public sealed class Quntityin
{
    /// <summary>
    /// Named QuntityinVal because a member cannot share its enclosing type's name.
    /// </summary>
    [Column("Quntityin")]
    public string QuntityinVal { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
