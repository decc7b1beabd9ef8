/*
 * Maps one row of the location table, with system and server ids as strings, a text status and an
 * ItemsModel.LocationMoreModel for extra details.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("location")]
public sealed class Location
{
    [Column("id")] public int? Id { get; init; }
    /// <summary>
    /// Named LocationName because a member may not share its enclosing type's name.
    /// </summary>
    [Column("location")] public string? LocationName { get; init; }
    [Column("system_id")] public string? SystemId { get; init; }
    [Column("server_id")] public string? ServerId { get; init; }
    [Column("moredetails")] public ItemsModel.LocationMoreModel? Moredetails { get; init; }
    [Column("status")] public string? Status { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
