/*
 * Row shape for stocktransfer: a quantity of an item for a location, along with an Inout text,
 * references, a status and pricing, all held in init-only properties.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>stocktransfer</c> table from PELBEVAN.sql.</summary>
[Table("stocktransfer")]
public sealed class Stocktransfer
{
    [Column("id")]
    public int? Id { get; init; }

    [Column("uid")]
    public string Uid { get; init; }

    [Column("itemname")]
    public string Itemname { get; init; }

    /// <summary>
    /// Quantity, Priceqty and Discount are nullable doubles, but Totalprice, BPrice and TotalBPrice
    /// are strings. Totals are not computed here and need parsing before use as numbers.
    /// </summary>
    [Column("quantity")]
    public double? Quantity { get; init; }

    /// <summary>
    /// LocId and Location are separate columns, as are Locref and Fromd, and this class does not
    /// keep them consistent with each other.
    /// </summary>
    [Column("loc_id")]
    public string LocId { get; init; }

    [Column("location")]
    public string Location { get; init; }

    [Column("transferdate")]
    public DateTime? Transferdate { get; init; }

    [Column("priceqty")]
    public double? Priceqty { get; init; }

    [Column("totalprice")]
    public string Totalprice { get; init; }

    [Column("inout")]
    public string Inout { get; init; }

    [Column("reff")]
    public string Reff { get; init; }

    [Column("note")]
    public string Note { get; init; }

    [Column("discount")]
    public double? Discount { get; init; }

    [Column("locref")]
    public string Locref { get; init; }

    [Column("fromd")]
    public string Fromd { get; init; }

    [Column("status")]
    public string Status { get; init; }

    [Column("transferid")]
    public string Transferid { get; init; }

    [Column("settlement")]
    public string Settlement { get; init; }

    [Column("BPrice")]
    public string BPrice { get; init; }

    [Column("TotalBPrice")]
    public string TotalBPrice { get; init; }

    /// <summary>
    /// Moredetails is typed as ItemsModel.stockTransferMore, so the column value is converted to
    /// and from that nested type.
    /// </summary>
    [Column("moredetails")]
    public ItemsModel.stockTransferMore Moredetails { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
