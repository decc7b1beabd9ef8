/*
 * Row shape for staff_register, holding one staff member's personal, job and opening-balance
 * details. Unlike most rows here, Id is a string, and a second identifier column maps to
 * IdstaffRegister.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>staff_register</c> table from PELBEVAN.sql.</summary>
[Table("staff_register")]
public sealed class StaffRegister
{
    [Column("id")]
    public string Id { get; init; }

    [Column("idstaff_register")]
    public string IdstaffRegister { get; init; }

    [Column("fname_staff")]
    public string FnameStaff { get; init; }

    [Column("lname_staff")]
    public string LnameStaff { get; init; }

    [Column("gender_staff")]
    public string GenderStaff { get; init; }

    [Column("qualification_staff")]
    public string QualificationStaff { get; init; }

    [Column("address_staff")]
    public string AddressStaff { get; init; }

    [Column("email_staff")]
    public string EmailStaff { get; init; }

    [Column("dob_staff")]
    public DateTime? DobStaff { get; init; }

    /// <summary>
    /// AgeStaff is a string stored alongside the nullable DobStaff. Nothing here computes one from
    /// the other, so the two can disagree.
    /// </summary>
    [Column("age_staff")]
    public string AgeStaff { get; init; }

    [Column("joindate")]
    public DateTime? Joindate { get; init; }

    [Column("mob_staff")]
    public string MobStaff { get; init; }

    [Column("blood_staff")]
    public string BloodStaff { get; init; }

    [Column("job_staff")]
    public string JobStaff { get; init; }

    /// <summary>
    /// SalaryStaff and OpeningAmt are strings, so arithmetic on them needs parsing by the caller.
    /// </summary>
    [Column("salary_staff")]
    public string SalaryStaff { get; init; }

    [Column("job_id")]
    public string JobId { get; init; }

    [Column("OpeningAmt")]
    public string OpeningAmt { get; init; }

    [Column("OpeningDate")]
    public DateTime? OpeningDate { get; init; }

    /// <summary>
    /// Moredetails is typed as HRMmoreDetails, so the column value is converted to and from that
    /// class when the row is read or written.
    /// </summary>
    [Column("moredetails")]
    public HRMmoreDetails Moredetails { get; init; }

    [Column("status")]
    public string Status { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
