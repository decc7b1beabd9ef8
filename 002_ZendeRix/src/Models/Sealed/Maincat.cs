/*
 * Maps one row of the maincat table: category, main and printer columns plus an
 * ItemsModel.CategoryMoreDetails object.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("maincat")]
public sealed class Maincat
{
    [Column("category")] public string? Category { get; init; }
    [Column("id")] public int? Id { get; init; }
    [Column("main")] public string? Main { get; init; }
    /// <summary>
    /// Items has columns with the same names (category, main, printer and printer_id), but no link
    /// between the two tables is declared here.
    /// </summary>
    [Column("printer")] public string? Printer { get; init; }
    [Column("printer_id")] public string? PrinterId { get; init; }
    [Column("moredetails")] public ItemsModel.CategoryMoreDetails? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
