/*
 * Maps one row of the powerof table, holding two string columns plus timestamps, as an immutable
 * record.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("powerof")]
public sealed class Powerof
{
    [Column("id")]
    public int? Id { get; init; }

    /// <summary>
    /// Named PowerofVal because C# forbids a member sharing its enclosing type's name. The column
    /// itself stays powerof.
    /// </summary>
    [Column("powerof")]
    public string PowerofVal { get; init; }

    [Column("power")]
    public string Power { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
