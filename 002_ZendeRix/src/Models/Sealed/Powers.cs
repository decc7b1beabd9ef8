/*
 * Maps one row of the powers table to an immutable record with a list of ints and a structured
 * UserPowers column.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("powers")]
public sealed class Powers
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("power")]
    public string Power { get; init; }

    /// <summary>
    /// The attribute keeps the deatails spelling. The init accessor stops the collection from being
    /// replaced after construction, but items can still be added or removed, and
    /// ObservableCollection raises change notifications when that happens.
    /// </summary>
    [Column("deatails")]
    public ObservableCollection<int> Deatails { get; init; }

    [Column("status")]
    public string Status { get; init; }

    [Column("moredetails")]
    public UserPowers Moredetails { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
