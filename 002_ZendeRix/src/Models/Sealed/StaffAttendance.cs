/*
 * Row shape for staff_attendance. A few properties carry initializers, so a new instance starts
 * with usable values instead of null.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>staff_attendance</c> table from PELBEVAN.sql.</summary>
[Table("staff_attendance")]
public sealed class StaffAttendance
{
    [Column("id")]
    public int? Id { get; init; }

    /// <summary>
    /// StaffId and Idx start as empty strings, so an instance built without them holds "" rather
    /// than null.
    /// </summary>
    [Column("staff_id")]
    public string StaffId { get; init; } = "";

    /// <summary>
    /// DateAttendance and AttDate map to separate nullable date columns, and setting one does not
    /// set the other.
    /// </summary>
    [Column("date_attendance")]
    public DateTime? DateAttendance { get; init; }

    [Column("staffname")]
    public string Staffname { get; init; }

    [Column("status")]
    public string Status { get; init; }

    [Column("dailywork")]
    public string Dailywork { get; init; }

    [Column("checkin")]
    public DateTime? Checkin { get; init; }

    [Column("checkout")]
    public DateTime? Checkout { get; init; }

    [Column("moredetails")]
    public StaffAttModel Moredetails { get; init; }

    [Column("att_date")]
    public DateTime? AttDate { get; init; }

    /// <summary>
    /// The shift and minute counts are non-nullable ints. An unset value reads as 0, which cannot
    /// be told apart from a real zero.
    /// </summary>
    [Column("shift_id")]
    public int ShiftId { get; init; }

    [Column("overtime_minutes")]
    public int OvertimeMinutes { get; init; }

    [Column("late_minutes")]
    public int LateMinutes { get; init; }

    [Column("att_source")]
    public string AttSource { get; init; } = "Manual";

    [Column("idx")]
    public string Idx { get; init; } = "";

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
