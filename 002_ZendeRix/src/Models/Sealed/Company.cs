/*
 * Maps one company row to an immutable object.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("company")]
public sealed class Company
{
    /// <summary>
    /// C# forbids a member named after its enclosing type, so the Column attribute maps CompanyVal
    /// to the company column.
    /// </summary>
    [Column("company")] public string? CompanyVal { get; init; }
    [Column("id")] public int? Id { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
