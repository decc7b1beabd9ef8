/*
 * Maps one row of the journal table to a sealed object with a date, separate nullable Debit and
 * Credit amounts, several text fields and an AccTransMoreDetails object.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("journal")]
public sealed class Journal
{
    [Column("id")] public int? Id { get; init; }
    [Column("Date")] public DateTime? Date { get; init; }
    /// <summary>
    /// Debit and Credit are independent columns. Nothing here requires one of them to be zero or
    /// null.
    /// </summary>
    [Column("Debit")] public double? Debit { get; init; }
    [Column("Credit")] public double? Credit { get; init; }
    [Column("Memo")] public string? Memo { get; init; }
    [Column("Particuler")] public string? Particuler { get; init; }
    [Column("Narration")] public string? Narration { get; init; }
    [Column("jvno")] public string? Jvno { get; init; }
    [Column("ac")] public string? Ac { get; init; }
    [Column("ParticulerId")] public string? ParticulerId { get; init; }
    [Column("moredetails")] public AccTransMoreDetails? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
