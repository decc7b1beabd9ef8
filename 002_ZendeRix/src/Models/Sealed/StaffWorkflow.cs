/*
 * Row shape for staff_workflow. Its only data column, moredetails, is typed as the Staff_workflow
 * class, so its content is converted to and from that type.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>staff_workflow</c> table from PELBEVAN.sql.</summary>
[Table("staff_workflow")]
public sealed class StaffWorkflow
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("moredetails")]
    public Staff_workflow Moredetails { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
