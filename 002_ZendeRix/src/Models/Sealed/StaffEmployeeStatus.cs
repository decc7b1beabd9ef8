/*
 * Row shape for staff_employee_status: a nullable Id and a status name. CreatedAt and UpdatedAt
 * stay at DateTime.MinValue unless set in the initializer.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>staff_employee_status</c> table from PELBEVAN.sql.</summary>
[Table("staff_employee_status")]
public sealed class StaffEmployeeStatus
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("status_name")]
    public string StatusName { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
