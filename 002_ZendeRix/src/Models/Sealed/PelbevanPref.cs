/*
 * The global alias lets every file in the project use this type without qualifying it. The class
 * is partial, so other declarations may add members; the columns declared here keep Mode and
 * Moredetails as plain strings.
 */
global using PelbevanPref = ZendeRix.Models.Sealed.PelbevanPref;
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>pelbevan_pref</c> table from PELBEVAN.sql.</summary>
[Table("pelbevan_pref")]
public sealed partial class PelbevanPref
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("mode")]
    public string Mode { get; init; }

    [Column("moredetails")]
    public string Moredetails { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
