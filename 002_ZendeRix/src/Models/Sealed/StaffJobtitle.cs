/*
 * Row shape for staff_jobtitle, pairing a department string with a job title. It has a nullable Id
 * and non-nullable timestamps, all set once through init-only properties.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>staff_jobtitle</c> table from PELBEVAN.sql.</summary>
[Table("staff_jobtitle")]
public sealed class StaffJobtitle
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("dept")]
    public string Dept { get; init; }

    [Column("jobtitle")]
    public string Jobtitle { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
