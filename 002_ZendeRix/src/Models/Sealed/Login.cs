/*
 * Maps one row of the login table to a sealed object of nullable staff, account and contact fields
 * plus two timestamps.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("login")]
public sealed class Login
{
    [Column("id")] public int? Id { get; init; }
    [Column("staff_name")] public string? StaffName { get; init; }
    [Column("staff_power")] public string? StaffPower { get; init; }
    [Column("staff_id")] public string? StaffId { get; init; }
    [Column("Name")] public string? Name { get; init; }
    [Column("username")] public string? Username { get; init; }
    [Column("pwd")] public string? Pwd { get; init; }
    [Column("Au")] public string? Au { get; init; }
    [Column("Address")] public string? Address { get; init; }
    [Column("phoneNo")] public string? PhoneNo { get; init; }
    /// <summary>
    /// SincamobId is the only integer column besides id.
    /// </summary>
    [Column("sincamob_id")] public int? SincamobId { get; init; }
    [Column("log_v")] public string? LogV { get; init; }
    /// <summary>
    /// Unlike the other Moredetails properties in these models, this one is a plain string, so the
    /// caller must parse any structure inside it.
    /// </summary>
    [Column("moredetails")] public string? Moredetails { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
