/*
 * Maps one row of the purchaserequesition table, one requested item with quantity and supplier, as
 * an immutable record.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("purchaserequesition")]
public sealed class Purchaserequesition
{
    /// <summary>
    /// Slno is the only integer identifier in this record, and Uid is kept as a string.
    /// </summary>
    [Column("slno")]
    public int? Slno { get; init; }

    [Column("Date")]
    public DateTime? Date { get; init; }

    [Column("PurchaseReqNo")]
    public string PurchaseReqNo { get; init; }

    [Column("uid")]
    public string Uid { get; init; }

    [Column("Itemname")]
    public string Itemname { get; init; }

    [Column("Qty")]
    public double? Qty { get; init; }

    /// <summary>
    /// Typed as more_details, nested inside ItemsModel, and stored in the single moredetails
    /// column.
    /// </summary>
    [Column("moredetails")]
    public ItemsModel.more_details Moredetails { get; init; }

    /// <summary>
    /// Supplier name and SupplierId are both stored as strings on each row.
    /// </summary>
    [Column("Supplier")]
    public string Supplier { get; init; }

    [Column("SupplierId")]
    public string SupplierId { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
