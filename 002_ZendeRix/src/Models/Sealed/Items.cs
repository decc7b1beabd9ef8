/*
 * Maps one row of the items table, the widest record here, to a sealed object whose properties
 * bind to columns through Column attributes. All mapped values are nullable except the two
 * timestamps. All setters are init-only except the one on Moredetails. Several quantity and date
 * columns are typed as strings, so any arithmetic or date comparison on them needs parsing by the
 * caller.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("items")]
public sealed class Items
{
    /// <summary>
    /// Property and column share the uppercase name UID here, unlike the lowercase uid column in
    /// the inventory and lpo tables.
    /// </summary>
    [Column("UID")] public string? UID { get; init; }
    [Column("Name")] public string? Name { get; init; }
    [Column("Quantityin")] public string? Quantityin { get; init; }
    [Column("Category")] public string? Category { get; init; }
    [Column("BuyingPrice")] public double? BuyingPrice { get; init; }
    [Column("SellingPrice")] public double? SellingPrice { get; init; }
    [Column("bundle")] public double? Bundle { get; init; }
    [Column("NameAli")] public string? NameAli { get; init; }
    /// <summary>
    /// Expdate, Mfgdate and LastUpdated are strings while Dated is a real DateTime, so only Dated
    /// can be compared as a date without parsing.
    /// </summary>
    [Column("expdate")] public string? Expdate { get; init; }
    [Column("VAT")] public double? VAT { get; init; }
    [Column("Disc")] public double? Disc { get; init; }
    [Column("Supplier")] public string? Supplier { get; init; }
    /// <summary>
    /// Qty is a string, unlike the double Qty in Inventory and Lpo. Code that sums stock must parse
    /// it and handle null or non-numeric text.
    /// </summary>
    [Column("Qty")] public string? Qty { get; init; }
    [Column("ReorderLevel")] public double? ReorderLevel { get; init; }
    [Column("Location")] public string? Location { get; init; }
    [Column("Description")] public string? Description { get; init; }
    [Column("code")] public string? Code { get; init; }
    [Column("MRP")] public double? MRP { get; init; }
    [Column("i")] public string? I { get; init; }
    [Column("size")] public string? Size { get; init; }
    [Column("company")] public string? Company { get; init; }
    [Column("Brand")] public string? Brand { get; init; }
    [Column("UidLis")] public int? UidLis { get; init; }
    [Column("CodeAdv")] public string? CodeAdv { get; init; }
    /// <summary>
    /// SellingPrice, SellingPrice1, SellingPrice2 and SellingPriceCtn are separate columns, and
    /// nothing here chooses between them or keeps them in step.
    /// </summary>
    [Column("SellingPrice1")] public double? SellingPrice1 { get; init; }
    [Column("SellingPrice2")] public double? SellingPrice2 { get; init; }
    [Column("BuyingPriceCtn")] public double? BuyingPriceCtn { get; init; }
    [Column("SellingPriceCtn")] public double? SellingPriceCtn { get; init; }
    [Column("Commission")] public double? Commission { get; init; }
    [Column("dpr")] public double? Dpr { get; init; }
    [Column("dqty")] public double? Dqty { get; init; }
    [Column("dsr")] public double? Dsr { get; init; }
    [Column("ispromotion")] public string? Ispromotion { get; init; }
    [Column("maxstock")] public double? Maxstock { get; init; }
    [Column("mfgdate")] public string? Mfgdate { get; init; }
    [Column("plocation")] public string? Plocation { get; init; }
    [Column("point")] public double? Point { get; init; }
    [Column("cost")] public double? Cost { get; init; }
    [Column("dated")] public DateTime? Dated { get; init; }
    [Column("main")] public string? Main { get; init; }
    [Column("porc")] public string? Porc { get; init; }
    [Column("sub")] public string? Sub { get; init; }
    [Column("verify")] public string? Verify { get; init; }
    [Column("last_updated")] public string? LastUpdated { get; init; }
    [Column("v")] public string? V { get; init; }
    [Column("w")] public string? W { get; init; }
    [Column("plu")] public string? Plu { get; init; }
    [Column("MaxDisc")] public double? MaxDisc { get; init; }
    [Column("wooid")] public string? Wooid { get; init; }
    [Column("parentid")] public string? Parentid { get; init; }
    [Column("veriation")] public string? Veriation { get; init; }
    [Column("printer")] public string? Printer { get; init; }
    [Column("printer_id")] public string? PrinterId { get; init; }
    [Column("wooid1")] public string? Wooid1 { get; init; }
    /// <summary>
    /// Moredetails has a public set, so it alone can be replaced after the object is built. Every
    /// other property is fixed once initialized.
    /// </summary>
    [Column("moredetails")] public ItemsModel.more_details? Moredetails { get; set; }
    /// <summary>
    /// MoredetailsJson carries no Column attribute, so unlike its neighbours its column name is not
    /// fixed here and rests on the mapper's naming convention.
    /// </summary>
    public string? MoredetailsJson { get; init; }
    [Column("isSale")] public string? IsSale { get; init; }
    [Column("SellingPriceWtax")] public double? SellingPriceWtax { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
