/*
 * Maps one complaints row to an immutable object whose init-only properties are set once, when the
 * object is built.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("complaints")]
public sealed class Complaints
{
    [Column("id")] public int? Id { get; init; }
    [Column("cust_id")] public string? CustId { get; init; }
    [Column("cust_name")] public string? CustName { get; init; }
    /// <summary>
    /// The moredetails column is typed as vmCustomerComplaints, a structured value rather than a
    /// string or number.
    /// </summary>
    [Column("moredetails")] public vmCustomerComplaints? Moredetails { get; init; }
    [Column("status")] public string? Status { get; init; }
    [Column("dated")] public DateTime? Dated { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
