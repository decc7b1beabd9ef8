/*
 * Describes one codeadv row as an immutable object: each init-only property is tied to its column
 * by exact name through the Column attribute, so a mapper that reads these attributes can fill it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("codeadv")]
public sealed class Codeadv
{
    /// <summary>
    /// Parentcode, Code and Maincode are plain strings, and nothing in this class links them to
    /// other rows.
    /// </summary>
    [Column("parentcode")] public string? Parentcode { get; init; }
    [Column("Alias")] public string? Alias { get; init; }
    [Column("Code")] public string? Code { get; init; }
    [Column("maincode")] public string? Maincode { get; init; }
    [Column("id")] public int? Id { get; init; }
    [Column("Name")] public string? Name { get; init; }
    /// <summary>
    /// Money columns are double?, while Qtyin sits beside the double? Qty as a string.
    /// </summary>
    [Column("price")] public double? Price { get; init; }
    [Column("qty")] public double? Qty { get; init; }
    [Column("qtyin")] public string? Qtyin { get; init; }
    [Column("price1")] public double? Price1 { get; init; }
    [Column("price2")] public double? Price2 { get; init; }
    [Column("mrp")] public double? Mrp { get; init; }
    [Column("size")] public string? Size { get; init; }
    [Column("verify")] public string? Verify { get; init; }
    [Column("wooid")] public string? Wooid { get; init; }
    [Column("moredetails")] public string? Moredetails { get; init; }
    [Column("codeadvcol")] public string? Codeadvcol { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
