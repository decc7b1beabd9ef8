/*
 * Maps one row of the opening table to an immutable record. The nullable properties stay null when
 * a column has no value, while the two timestamps always hold a DateTime.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("opening")]
public sealed class Opening
{
    [Column("id")]
    public int? Id { get; init; }
    [Column("cr")]
    public string Cr { get; init; }
    [Column("date")]
    public DateTime? Date { get; init; }
    [Column("amt")]
    public double? Amt { get; init; }
    [Column("Status")]
    public string Status { get; init; }
    /// <summary>
    /// A single column typed as the structured CounterOpeningModel. Turning the stored value into
    /// that object is done outside this class.
    /// </summary>
    [Column("moredetails")]
    public CounterOpeningModel Moredetails { get; init; }
    [Column("created_at")]
    public DateTime CreatedAt { get; init; }
    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
