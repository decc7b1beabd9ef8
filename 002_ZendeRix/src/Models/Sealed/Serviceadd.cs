/*
 * Row shape for serviceadd. It links an item and a customer, with a nullable Date and Edate, a
 * service text and a status, all set once through init-only properties.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>serviceadd</c> table from PELBEVAN.sql.</summary>
[Table("serviceadd")]
public sealed class Serviceadd
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("itemid")]
    public string Itemid { get; init; }

    [Column("itemname")]
    public string Itemname { get; init; }

    [Column("cusid")]
    public string Cusid { get; init; }

    [Column("cusname")]
    public string Cusname { get; init; }

    [Column("cusmobno")]
    public string Cusmobno { get; init; }

    [Column("date")]
    public DateTime? Date { get; init; }

    [Column("edate")]
    public DateTime? Edate { get; init; }

    [Column("service")]
    public string Service { get; init; }

    /// <summary>
    /// Status is free text here, and nothing in this class ties it to the rows of servicestatusadd.
    /// </summary>
    [Column("status")]
    public string Status { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
