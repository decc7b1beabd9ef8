/*
 * Maps one customer row to an immutable object, with the Column attributes giving exact column
 * names whose casing varies from column to column, such as Name, MobNo and statecode.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("customer")]
public sealed class Customer
{
    /// <summary>
    /// Id is a string here, unlike the int? Id of the other tables, and SlNo is a separate int?
    /// column, so the two are not interchangeable.
    /// </summary>
    [Column("id")] public string? Id { get; init; }
    [Column("slno")] public int? SlNo { get; init; }
    [Column("Name")] public string? Name { get; init; }
    [Column("address")] public string? Address { get; init; }
    [Column("code")] public string? Code { get; init; }
    [Column("Credit")] public double? Credit { get; init; }
    [Column("DueDate")] public DateTime? DueDate { get; init; }
    [Column("Giftcard")] public string? Giftcard { get; init; }
    [Column("MobNo")] public string? MobNo { get; init; }
    [Column("UID")] public string? UID { get; init; }
    [Column("place")] public string? Place { get; init; }
    [Column("group")] public string? Group { get; init; }
    [Column("state")] public string? State { get; init; }
    [Column("GSTIN")] public string? GSTIN { get; init; }
    [Column("statecode")] public string? Statecode { get; init; }
    [Column("Point")] public double? Point { get; init; }
    [Column("opening")] public double? Opening { get; init; }
    [Column("openingDate")] public DateTime? OpeningDate { get; init; }
    [Column("status")] public string? Status { get; init; }
    /// <summary>
    /// Typed as CusMoreLis, so this one column carries a structured value instead of a scalar.
    /// </summary>
    [Column("moredetails")] public CusMoreLis? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
