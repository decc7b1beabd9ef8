/*
 * Maps one expence row to an immutable object; column names keep their own spelling, such as
 * locaction and acoountref, and the properties match them.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("expence")]
public sealed class Expence
{
    [Column("id")] public int? Id { get; init; }
    [Column("Date")] public DateTime? Date { get; init; }
    [Column("RefNo")] public string? RefNo { get; init; }
    /// <summary>
    /// C# forbids a member named after its enclosing type, so the Expence column maps to
    /// ExpenceVal.
    /// </summary>
    [Column("Expence")] public string? ExpenceVal { get; init; }
    [Column("Amount")] public double? Amount { get; init; }
    [Column("Payee")] public string? Payee { get; init; }
    [Column("PayeeRef")] public string? PayeeRef { get; init; }
    [Column("taxref")] public string? Taxref { get; init; }
    /// <summary>
    /// Tax and Amount are double?, while Taxref and the other reference columns are strings.
    /// </summary>
    [Column("tax")] public double? Tax { get; init; }
    [Column("locaction")] public string? Locaction { get; init; }
    [Column("account")] public string? Account { get; init; }
    [Column("acoountref")] public string? Acoountref { get; init; }
    [Column("expid")] public string? Expid { get; init; }
    [Column("md")] public string? Md { get; init; }
    [Column("PayeeName")] public string? PayeeName { get; init; }
    /// <summary>
    /// Typed as AccTransMoreDetails, a structured value held in one column.
    /// </summary>
    [Column("moredetails")] public AccTransMoreDetails? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
