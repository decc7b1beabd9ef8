/*
 * Maps one customerpoint row; Cusid and Giftcardno are kept as strings, while Amount is a double?
 * and Date a nullable DateTime.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("customerpoint")]
public sealed class Customerpoint
{
    [Column("biller")] public string? Biller { get; init; }
    [Column("amount")] public double? Amount { get; init; }
    [Column("cusid")] public string? Cusid { get; init; }
    [Column("date")] public DateTime? Date { get; init; }
    [Column("giftcardno")] public string? Giftcardno { get; init; }
    [Column("id")] public int? Id { get; init; }
    [Column("narration")] public string? Narration { get; init; }
    /// <summary>
    /// Not nullable, so an instance built without it holds DateTime.MinValue rather than null.
    /// </summary>
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
