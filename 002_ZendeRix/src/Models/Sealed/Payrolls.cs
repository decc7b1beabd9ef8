/*
 * Holds three payroll columns without a Table attribute. The details column is typed as the
 * structured PayRollMoredetails.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

public sealed class Payrolls
{
    [Column("MoreDetails")]
    public PayRollMoredetails MoreDetails { get; init; }

    [Column("RefNo")]
    public string RefNo { get; init; }

    [Column("PMonth")]
    public string PMonth { get; init; }
}
